using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CalriNo.CommonLib.Extension
{
	public static class IPAddressEx
	{
		/// <summary>
		/// This machine's IPv4 address on its first interface that is up, loopback only when there
		/// is no other.
		/// </summary>
		public static IPAddress CurrentAddress
		{
			get
			{
				foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (nic.OperationalStatus == OperationalStatus.Down)
						continue;
					foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses)
					{
						if (info.Address.AddressFamily != AddressFamily.InterNetwork)
							continue;
						if (!IPAddress.IsLoopback(info.Address))
							return info.Address;
					}
				}
				return IPAddress.Loopback;
			}
		}
	}
}
