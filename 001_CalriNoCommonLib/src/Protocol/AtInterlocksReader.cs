/*
 * Holds the interlock Config byte and parses it from a binary message by skipping the 4-byte ID
 * and taking offset 4.
 */
namespace CalriNo.CommonLib.Protocol
{
	public class AtInterlocksReader
	{
		public static readonly int ID = 1119;

		private byte m_byteConfig = 0;

		public AtInterlocksReader()
		{
		}

		public AtInterlocksReader(byte[] pbyteData)
		{
			int idx = 4;
			Config = pbyteData[idx];
			idx += 4;
		}

		public byte Config
		{
			get
			{
				return m_byteConfig;
			}

			set
			{
				m_byteConfig = value;
			}
		}
	}
}
