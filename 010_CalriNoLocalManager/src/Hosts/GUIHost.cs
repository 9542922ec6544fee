/*
 * Implements IHostControl for the GUI host type: Initialize returns false, StartHostAPI and the
 * control methods return at once, ThisHostType is fixed to HostTypes.GUI, and HostInControl stores
 * whatever the caller assigns.
 */
using System;

using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;

namespace CalriNo.LocalManager.Hosts
{
	public class GUIHost : IHostControl
	{
		#region Event Delegate Definition
		public event UpdateClientInfoHandler	OnUpdateClientInfo;
		public event InputCommandHandler		OnInputCommand;
		#endregion
		
		#region Local Variables
		private	HostTypes		hostType = HostTypes.GUI;
		private	HostTypes       hostInControl;
		#endregion

		public GUIHost()
		{
		}

		#region IHostControl Implementation
		public bool Initialize()
		{
			return false;
		}

        public void StartHostAPI()
        {
            
        }

        public void AssumeControl()
		{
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

		/// <summary>
		/// Plain storage: the assigned value is kept as given and never checked.
		/// </summary>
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
