/*
 * Holds message ID 1118; the byte-array constructor reads no fields.
 */
namespace CalriNo.CommonLib.Protocol
{
	public class AtRegistersReader
	{
		public static readonly int ID = 1118;

		public AtRegistersReader()
		{
		}

		public AtRegistersReader(byte[] pbyteData)
		{
		}
	}
}
