/*
 * Declares the shared vocabulary of the local manager: command and response codes for the host
 * API, client connection states, host kinds, and the delegate signatures for job, client,
 * host-control, input and info-request events. None of the enums assign explicit values, so each
 * member's number is its position counted from zero. Inserting or reordering members therefore
 * shifts every later value.
 */
using System;

namespace CalriNo.LocalManager
{
    /// <summary>
    /// Unknown is declared last, after 42 other members, so its underlying value is 42.
    /// </summary>
    public enum APICommands
    {
        Abort,
        ClearJobList,
        CloseCOMPort,
        COMWriteLine,
        EnableBroadcasting,
        ExecuteJobContinuous,
        ExecuteJobOnce,
        ForceLog,
        GetAdminPIN,
        GetDHCPMode,

        GetFlashJobFileList,

        GetHostControlStatus,
        GetHostInControl,
        GetJobStatus,
        GetKFactor,
        GetLastError,
        GetLocalGateway,
        GetLocalIP,
        GetNodeFriendlyName,
        GetRemoteIP,
        GetSubnetMask,
        GetUSBJobFileList,

        GetUserPIN,
        HardwareReset,
        LoadFlashJob,
        LoadHardwareDefaults,
        LoadUSBJob,
        OpenCOMPort,
        ReleaseHostControl,
        RemoveJob,
        ResetAlignmentGlobals,
        ResetPerformanceGlobals,
      
        SetAdminPIN,
        SetAlignmentGlobals,
        SetDHCPMode,
        SetLocalGateway,
        SetLocalIP,
        SetNodeFriendlyName,
        SetPerformanceGlobals,
        SetSubnetMask,
        SetUserPIN,
        TakeHostControl,
        Unknown,
    }

    /// <summary>
    /// ACK is value 0, so a default-initialized APIResponses reads as ACK rather than as an error.
    /// </summary>
    public enum APIResponses
    {
        ACK,
        IN_CONTROL,
        NOT_IN_CONTROL,
        ERROR_ARGS,
        ERROR_COMMAND,
        ERROR_SOFTWARE,
        ERROR_NOT_IN_HOST_CONTROL,
        ERROR_NO_FILES_FOUND,
        ERROR_NO_DRIVE,
        ERROR_JOB_BUSY,
        ERROR_CANNOT_OPEN_PORT,
        ERROR_PORT_NOT_OPEN,
        ERROR_PORT_TIMEOUT,
        ERROR_WRONG_HOST_TYPE,
        ERROR_PORT_NUMBER,
        ERROR_CANNOT_CREATE_PORT,
    }

    /// <summary>
    /// Startup is value 0 and is therefore the default state of an uninitialized field of this
    /// type.
    /// </summary>
    public enum ClientConnectionStatus
    {
        Startup,
        Available,
        Wait,
        Connected,
        Aborting,
        Paused,
        Local,
    }

    /// <summary>
    /// Pendant is value 0, so default(HostTypes) names the pendant host.
    /// </summary>
    public enum HostTypes
    {
        Pendant,
        LANStream,
        GUI,
        Bluetooth,
        LAN,
        RS232,
    }

    public delegate void WatchDogHandler();
    public delegate void AsyncJobEventHandler(LECEngine.JobOpStatus jobStatus, 
                                                     String jobName);
    public delegate void AsyncUpdateClientDataHandler(UInt32 stateCodeValue, String clientName,
                                       String clientAddress, String clientJob, Int32 lastError);
    public delegate void AsyncUpdateHostInControlHandler(HostTypes hostInControl);
    public delegate void UpdateClientInfoHandler(ClientConnectionStatus stateCode,
                                                string clientName, String clientAddress,
                                                int lastError);
    /// <summary>
    /// When several handlers are subscribed, invoking the delegate returns only the last handler's
    /// array.
    /// </summary>
    public delegate string[] InputCommandHandler(HostTypes requestingHost, String[] commandString);
    public delegate void InputIdleHandler(string pstrValue);
    public delegate void InputValueHandler(byte pbValue);
    public delegate void AssumeHostControlHandler();
    /// <summary>
    /// With several subscribers, each call overwrites the out value and the caller sees the last
    /// one.
    /// </summary>
    public delegate void StatusInfoRequestHandler(out LECHardwareAbstraction.Utilities.StatusInfo statusInfo);
    public delegate void SystemInfoRequestHandler(string friendlyName, string headSerialNum, out LECHardwareAbstraction.Utilities.SystemInfo sysInfo);
}
