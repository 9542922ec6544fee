/*
 * Holds message ID 1117; the byte-array constructor reads no fields.
 */
namespace CalriNo.CommonLib.Protocol
{
	public class AtResumeReader
	{
		public static readonly int ID = 1117;

		public AtResumeReader()
		{
		}

		public AtResumeReader(byte[] pbyteData)
		{
		}
	}
}
