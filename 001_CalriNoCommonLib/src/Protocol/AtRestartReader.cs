/*
 * Holds message ID 1120; the restart message is the ID alone, so nothing is read.
 */
namespace CalriNo.CommonLib.Protocol
{
	public class AtRestartReader
	{
		public static readonly int ID = 1120;

		public AtRestartReader()
		{
		}

		public AtRestartReader(byte[] pbyteData)
		{
		}
	}
}
