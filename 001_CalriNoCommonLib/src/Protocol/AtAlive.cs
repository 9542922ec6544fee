using System;

namespace CalriNo.CommonLib.Protocol
{
	/// <summary>
	/// The keep-alive record a PC sends on the alive channel: the ID, the enable flag (one byte)
	/// and the retry time in seconds, in the layout AtAliveReader reads.
	/// </summary>
	public class AtAlive : AtAliveReader
	{
		public AtAlive()
		{
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[9];

			Array.Copy(BitConverter.GetBytes(AtAliveReader.ID), 0, data, 0, 4);
			data[4] = (byte)(Enable ? 1 : 0);
			Array.Copy(BitConverter.GetBytes(RetryTime), 0, data, 5, 4);

			return data;
		}
	}
}
