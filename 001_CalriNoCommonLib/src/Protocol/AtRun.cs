/*
 * Carries a run request with a storage name, a repeat count and a remove-after-run flag, and
 * converts it to and from a binary message. The layout is the ID, the name length, the ASCII name,
 * the 4-byte repeat count and a 1-byte flag.
 */
using System;
using System.Text;

namespace CalriNo.CommonLib.Protocol
{
	public class AtRun
	{
		public static readonly int ID = 1114;

		private string m_strStorageName = "";
		private int m_iRepeatCount = 0;
		private bool m_bRemoveAfterRun = true;

		public AtRun()
		{
		}

		public AtRun(byte[] pbyteData)
		{
			int idx = 4;
			// Expects the layout ToBytes writes, starting at offset 4 past the ID; a name length
			// beyond the array makes GetString throw.
			int iNameLength = BitConverter.ToInt32(pbyteData,idx);
			idx+=4;

			StorageName = Encoding.ASCII.GetString(pbyteData, idx, iNameLength);
			idx+=iNameLength;

			RepeatCount = BitConverter.ToInt32(pbyteData,idx);
			idx+=4;

			RemoveAfterRun = BitConverter.ToBoolean(pbyteData,idx);
			idx+=1;
		}

		public string StorageName
		{
			get{return m_strStorageName;}
			set{m_strStorageName = value;}
		}

		public int RepeatCount
		{
			get{return m_iRepeatCount;}
			set{m_iRepeatCount = value;}
		}

		public bool RemoveAfterRun
		{
			get{return m_bRemoveAfterRun;}
			set{m_bRemoveAfterRun = value;}
		}
		
		public byte[] ToBytes()
		{
			byte[] abyteRepeatCount = BitConverter.GetBytes(RepeatCount);
			byte[] abyteRemoveAfterRun = BitConverter.GetBytes(RemoveAfterRun);
			// ASCII uses one byte per character, so StorageName.Length is also the byte count; the
			// name "ab" makes 4+4+2+4+1 = 15 bytes.
			int All = 8 + StorageName.Length + abyteRepeatCount.Length + abyteRemoveAfterRun.Length;
			byte[] data = new byte[All];
			int idx = 0;

			Array.Copy(BitConverter.GetBytes(AtRun.ID) ,0,data,idx,4);
			idx+=4;
			Array.Copy(BitConverter.GetBytes(StorageName.Length) ,0,data,idx,4);
			idx+=4;
			ASCIIEncoding asciiEncoding = new ASCIIEncoding();
			Array.Copy(asciiEncoding.GetBytes(StorageName) ,0,data,idx,StorageName.Length);
			idx+=StorageName.Length;
			Array.Copy(abyteRepeatCount, 0, data, idx, abyteRepeatCount.Length);
			idx+=abyteRepeatCount.Length;
			Array.Copy(abyteRemoveAfterRun, 0, data, idx, abyteRemoveAfterRun.Length);
			idx+=abyteRemoveAfterRun.Length;

			return data;
		}
	}
}
