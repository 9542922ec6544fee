/*
 * Parses an update message. After the 4-byte ID come a length-prefixed ASCII info string and then
 * length-prefixed ASCII file names until the data ends.
 */
using System;
using System.Collections;
using System.Text;

namespace CalriNo.CommonLib.Protocol
{
	public class AtUpdateReader
	{
		public static readonly int ID = 1115;
		protected ArrayList m_lstFilenames = new ArrayList();
		protected string m_strAdditionalInfo = "";

		public AtUpdateReader()
		{
		}

		public AtUpdateReader(byte[] pbyteData)
		{
			int idx = 4;
			//Read in the AdditionalInfo
			int ssize = BitConverter.ToInt32(pbyteData,idx);
			idx+=4;
			// A size of 0 or less leaves AdditionalInfo empty and reads no text.
			if(ssize>0)
			{
				AdditionalInfo = Encoding.ASCII.GetString(pbyteData, idx, ssize);
				idx+=ssize;
			}
			while(idx<pbyteData.Length)
			{
				int size = BitConverter.ToInt32(pbyteData,idx);
				idx+=4;
				string name = Encoding.ASCII.GetString(pbyteData, idx, size);
				idx+=size;
				// A zero-length name consumes only its 4-byte prefix and is not added.
				if(name.Length>0)
				{
					m_lstFilenames.Add(name);
				}
			}
		}

		public ArrayList FileNames
		{
			get{return m_lstFilenames;}
		}
		
		public string AdditionalInfo
		{
			get{return m_strAdditionalInfo;}
			set{m_strAdditionalInfo = value;}
		}
	}
}
