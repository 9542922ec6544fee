using System.Net;
using OpenNETCF.Net;

namespace CalriNo.CommonLib.Extension
{
	public static class IPAddressEx
	{
		/// <summary>
		/// This machine's IPv4 address on its first adapter that is up, loopback only when there
		/// is no other.
		/// </summary>
		public static IPAddress CurrentAddress
		{
			get
			{
				AdapterCollection adapters = Networking.GetAdapters();
				return adapters.Count > 0 ? IPAddress.Parse(adapters.Item(0).CurrentIpAddress) : IPAddress.Loopback;
			}
		}
	}
}
