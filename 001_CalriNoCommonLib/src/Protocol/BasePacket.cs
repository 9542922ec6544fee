/*
 * Gathers shared packet constants: the MsgServerAd message value and four-character identify
 * strings for the server, client, transmit and receive sides.
 */
using System;
using CalriNo.CommonLib.Protocol;

namespace CalriNo.CommonLib.Protocol
{
	#region Base Packet Class
	public class BasePacket
	{
		public const int MsgServerAd = 0x00000001;
		public const String ServerIdentify = "LECs";
		public const String ClientIdentify = "LECc";
		public const String TransmitIdentify = "LECt";
		public const String ReceiveIdentify = "LECr";

		public BasePacket()
		{
		}
	}
	#endregion
}
