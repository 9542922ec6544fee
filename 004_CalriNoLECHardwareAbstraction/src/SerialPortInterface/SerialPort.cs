/*
 * Serial line settings as enums with explicit numeric codes for parity, stop bits, handshake and
 * DTR and RTS control modes.
 */
namespace CalriNo.LECHardwareAbstraction.SerialPortInterface
{
    public enum Parity
    {
        none = 0,
        odd = 1,
        even = 2,
        mark = 3,
        space = 4,
    }

    public enum StopBits
    {
        /// <summary>
        /// These values are codes, not counts: two is 2 but onePointFive is 1.
        /// </summary>
        one = 0,
        onePointFive = 1,
        two = 2,
    }

    public enum Handshake
    {
        none = 0,
        XonXoff = 1,
        CtsRts = 2,
        DsrDtr = 3,
    }

    public enum DTRControlFlows
    {
        disable = 0,
        enable = 1,
        handshake = 2,
    }
    public enum RTSControlFlows
    {
        disable = 0,
        enable = 1,
        handshake = 2,
        toggle = 3,
    }
}
