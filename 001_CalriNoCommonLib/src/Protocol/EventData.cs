using System;

namespace CalriNo.CommonLib.Protocol
{
	/// <summary>
	/// One event of the event channel: two 32-bit words, PayloadHigh then PayloadLow, in the
	/// machine's byte order.
	/// </summary>
	public class EventData
	{
		public const int ToBytesSize = 8;

		public EventData()
		{
		}

		public EventData(byte[] pbyteData)
		{
			PayloadHigh = BitConverter.ToUInt32(pbyteData, 0);
			PayloadLow = BitConverter.ToUInt32(pbyteData, 4);
		}

		public uint PayloadHigh
		{
			get { return m_uiPayloadHigh; }
			set { m_uiPayloadHigh = value; }
		}

		public uint PayloadLow
		{
			get { return m_uiPayloadLow; }
			set { m_uiPayloadLow = value; }
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[ToBytesSize];

			Array.Copy(BitConverter.GetBytes(PayloadHigh), 0, data, 0, 4);
			Array.Copy(BitConverter.GetBytes(PayloadLow), 0, data, 4, 4);

			return data;
		}

		private uint m_uiPayloadHigh = 0;
		private uint m_uiPayloadLow = 0;
	}
}
