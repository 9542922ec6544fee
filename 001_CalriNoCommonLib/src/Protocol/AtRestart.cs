/*
 * Builds the restart message, which is only the 4-byte ID from AtRestartReader, and recognises the
 * matching XML service message. Elements other than Data and Msg are skipped while scanning.
 */
using System;
using System.IO;
using System.Xml;

namespace CalriNo.CommonLib.Protocol
{
	public class AtRestart : AtRestartReader
	{
		public AtRestart()
		{
		}

		public byte[] ToBytes()
		{
			int All = 4;
			byte[] data = new byte[All];
			int idx = 0;

			Array.Copy(BitConverter.GetBytes(AtRestartReader.ID) ,0,data,idx,4);
			idx+=4;
			return data;
		}

		/// <summary>
		/// Accepts ServiceData with Msg id Restart and stops at the first match; false on any other
		/// type or id, or with no Msg.
		/// </summary>
		public bool FromXML(string pstrData)
		{
			StringReader strRead = new StringReader(pstrData);
			XmlTextReader xmlRead = new XmlTextReader(strRead);
			xmlRead.XmlResolver = null;
			bool bTag = false;

			bool bTest = xmlRead.Read();
			while(bTest)
			{
				if(xmlRead.NodeType==XmlNodeType.Element)
				{
					if(xmlRead.Name.CompareTo("Data")==0)
					{
						if("ServiceData".CompareTo(xmlRead.GetAttribute("type"))==0)
						{
						}
						else
						{
							xmlRead.Close();
							strRead.Close();
							return false;
						}
					}
					else if(xmlRead.Name.CompareTo("Msg")==0)
					{
						// A Msg without an id attribute compares unequal here and makes the method
						// return false.
						if("Restart".CompareTo(xmlRead.GetAttribute("id"))==0)
						{
							bTag = true;
						}
						else
						{
							xmlRead.Close();
							strRead.Close();
							return false;
						}
					}
					
					// The first Msg element decides the result: a Restart id ends the scan at
					// once, and the method returns true.
					if(bTag)
					{
						break;
					}
				}
				bTest = xmlRead.Read();
			}

			xmlRead.Close();
			strRead.Close();
			return bTag;		
		}
	}
}
