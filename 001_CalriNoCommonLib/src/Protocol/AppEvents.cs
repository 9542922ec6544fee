/*
 * Numbers the application events as fixed int codes from 0x00 to 0x10 and hides them from COM.
 * Codes 0x0D and 0x0E are not assigned, so the values cannot be treated as a dense range.
 */
#pragma warning disable 1591

namespace CalriNo.CommonLib.Protocol
{
    #region AppEvents
    /// <summary>
    /// Application Events enum.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public enum AppEvents : int
    {
        BeginJob = 0x00,
        EndJob = 0x01,
        BeginObject = 0x02,
        EndObject = 0x03,
        BeginTask = 0x04,
        EndTask = 0x05,
        MarkProgress = 0x06,
        UpdateSysInfo = 0x07,
        UpdateStatInfo = 0x08,
        JobAbort = 0x9,
        ConnectionLost = 0x0A,
        Error = 0x0B,
        DriverError = 0x0C,
        FixDataProcessed = 0x0F,
        GetRegisters = 0x10,
    };
    #endregion

}
#pragma warning restore 1591
