using System;
using System.Net;

namespace CalriNo.LECBroadcast
{
    // This Class is used to pass the advertisement information to device
    // controls. It contains all information about the advertisement 
    // (Type of server, IPAddress of server, self-defined update status).
	[System.Runtime.InteropServices.ComVisible(false)]
	public class AdvertiseEventArgs 
		: EventArgs
	{
        private readonly string m_strType;

        private readonly IPAddress m_ipAddress;

        private readonly uint m_uiStatus;

		// First parameter: What type of device
		// Second parameter: Server address
		// Third params: Update status 
        public AdvertiseEventArgs(string type, IPAddress address, uint status)
		{
			m_strType = type;
			m_ipAddress = address;
			m_uiStatus = status;
		}

		// Return the server's type as string
		public string Type 
		{ 
			get{ return m_strType; } 
		}

		// Return Server address
		public IPAddress Address 
		{ 
			get{	return m_ipAddress;	} 
		}
        
       // Return Update status
		public uint Status
		{ 
			get{ return m_uiStatus;	} 
		}
	}
}
