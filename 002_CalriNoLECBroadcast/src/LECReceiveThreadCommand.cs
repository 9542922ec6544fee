using System;

namespace CalriNo.LECBroadcast
{
    /// <summary>
    /// The kind of advertised data getBroadcastData asks for: the numbers of the advertisement
    /// opcodes (ServerAdData.System, ServerAdData.StatList).
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public enum LECReceiveThreadCommand
    {
        GetSystemInfo = 1,
        GetStatisticInfo = 7
    }

    /// <summary>
    /// Second parameter of the ExternalStart job command (AtJob): external start mode off or on.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public enum EXTERNAL_START_ENABLE : short
    {
        DISABLED = 0,
        ENABLED = 1
    }
}
