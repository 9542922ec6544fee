namespace CalriNo.LocalManager.Hosts
{
    /// <summary>
    /// Common control surface for every host type; the manager drives each host through it.
    /// </summary>
    public interface IHostControl
    {
        bool Initialize();
        void StartHostAPI();
        void AssumeControl();
        void ReleaseControl();
        void Disconnect();

        event UpdateClientInfoHandler OnUpdateClientInfo;  // Events in an interface are NOT implemented
        event InputCommandHandler OnInputCommand;          // in derived classes (MUST implement all 
                                                           // event handler registrations in derived classes)

        HostTypes ThisHostType { get; }
        /// <summary>
        /// Settable so the manager can tell each host which host currently holds control.
        /// </summary>
        HostTypes HostInControl { get; set; }
    }
}
