using System;

using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;
using CalriNo.CommonInteropLib.PInvoke;
using CalriNo.LocalManager.Hosts.Utilities;

namespace CalriNo.LocalManager.Hosts
{
	public class BluetoothHost : IHostControl
	{
		#region Event Delegate Definition
		public event UpdateClientInfoHandler	OnUpdateClientInfo;
		public event InputCommandHandler		OnInputCommand;
		#endregion

		#region Local Variables
		private	HostTypes		hostType		= HostTypes.Bluetooth;
		private	HostTypes		hostInControl;
        #endregion

		public BluetoothHost()
		{
		}

		#region IHostControl Implementation
		public bool Initialize()
		{
            return false;
		}

        public void StartHostAPI()
        {
            return;
        }

		public void AssumeControl()
		{
			// The null check keeps the raise from throwing when nobody has subscribed.
			if ( OnUpdateClientInfo != null )
			{
				// No client...
                OnUpdateClientInfo( ClientConnectionStatus.Local, "Bluetooth Host", "0.0.0.0", 0 );
			}
		}

		public void ReleaseControl()
		{
		}

		public void Disconnect()
		{
		}
		#endregion

		#region Local Accessors
		public HostTypes ThisHostType
		{
			get
			{
				return this.hostType;
			}
		}

		public HostTypes HostInControl
		{
			get
			{
				return this.hostInControl;
			}
			set
			{
				this.hostInControl = value;
			}
		}
		#endregion
	}
}
