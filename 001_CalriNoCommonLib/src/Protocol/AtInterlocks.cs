/*
 * Builds the binary interlock message and reads the interlock setting from an XML service message.
 * The Config byte and the binary parsing come from AtInterlocksReader. The binary form is the
 * 4-byte ID followed by Config widened to a 4-byte int.
 */
using System;
using System.Xml;
using System.IO;

namespace CalriNo.CommonLib.Protocol
{
	public class AtInterlocks : AtInterlocksReader
	{
		public AtInterlocks()
		{
		}

		public byte[] ToBytes()
		{
			// On a little-endian host the Config byte lands at offset 4 of the 8-byte message,
			// which is the byte the reader's constructor takes.
			byte[] config = BitConverter.GetBytes((int)Config);			
			int iLength = 4+config.Length;
			byte[] data = new byte[iLength];
			int idx = 0;

			Array.Copy(BitConverter.GetBytes(AtInterlocksReader.ID) ,0,data,idx,4);
			idx+=4;
			Array.Copy(config, 0, data, idx, config.Length);
			idx+=config.Length;

			return data;
		}

		/// <summary>
		/// Returns false when a Data element's type is not ServiceData, a Msg id is not
		/// SetInterlockEnable, or no SetInterlockEnable Msg comes.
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
						if("SetInterlockEnable".CompareTo(xmlRead.GetAttribute("id"))==0)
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
					
					if(bTag)
					{
						string strConfig = xmlRead.GetAttribute("config");
						// The config attribute is read from the matching Msg element as hex, so
						// "1F" gives 31; Convert.ToByte throws on non-hex text or values above FF.
						Config = Convert.ToByte(strConfig,16);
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
