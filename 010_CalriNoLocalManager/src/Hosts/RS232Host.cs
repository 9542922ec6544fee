namespace CalriNo.LocalManager.Hosts
{
    public class RS232Host : IHostControl
    {
        /// <summary>
        /// This is the backing delegate for the custom event accessors. It stays null until a
        /// handler subscribes.
        /// </summary>
        private UpdateClientInfoHandler m_oUpdateClientInfo = null;
        public event UpdateClientInfoHandler OnUpdateClientInfo
        {
            add { m_oUpdateClientInfo += value; }
            remove { m_oUpdateClientInfo -= value; }
        }
        private InputCommandHandler m_oInputCommand = null;
        public event InputCommandHandler OnInputCommand
        {
            add { m_oInputCommand += value; }
            remove { m_oInputCommand -= value; }
        }

        private HostTypes hostType = HostTypes.RS232;
        public HostTypes ThisHostType
        {
            get { return hostType; }
        }

        private HostTypes hostInControl;
        public HostTypes HostInControl
        {
            get { return hostInControl; }
            set { hostInControl = value; }
        }

        public RS232Host()
        {
        }

        public bool Initialize()
        {
            return false;
        }

        public void StartHostAPI()
        {
        }

        public void AssumeControl()
        {
            // The null check stops the call from throwing NullReferenceException when no handler
            // is subscribed.
            if (m_oUpdateClientInfo != null)
                m_oUpdateClientInfo(ClientConnectionStatus.Local, "RS-232 Host", "0.0.0.0", 0);
        }

        public void ReleaseControl()
        {
            // We don't need to release control with a serial port. We are always in control.
        }

        public void Disconnect()
        {
        }
    }
}
