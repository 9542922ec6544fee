/*
 * Holds message ID 1116; the byte-array constructor reads no fields.
 */
namespace CalriNo.CommonLib.Protocol
{
	public class AtSuspendReader
	{
		public static readonly int ID = 1116;

		public AtSuspendReader()
		{
		}

		public AtSuspendReader(byte[] pbyteData)
		{
		}
	}
}
