/*
 * Declares event delegate signatures. Update, abort and adjust follow the sender-plus-arguments
 * pattern, while the others pass a flag, an integer or nothing.
 */
using CalriNo.LECHardwareAbstraction;

namespace CalriNo.LocalManager.Hosts.Utilities
{
    public delegate void UpdateEventHandler(object sender, UpdateEventArgs e);
    public delegate void AbortCompleteEventHandler();
    public delegate void AbortEventHandler(object sender, AbortEventArgs e);
    public delegate void MessagesEventHandler(bool pbEnable);
    public delegate void AdjustEventHandler(object sender, AdjustEventArgs e);
    public delegate void ExceptionMessageEventHandler(int piMessage);

}
