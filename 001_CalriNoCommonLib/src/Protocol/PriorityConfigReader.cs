/*
 * Loads the priority channel settings, a port and a log file name, from XML held in a stream or a
 * string. Both wrappers build an XmlTextReader that ignores DTDs and has no resolver, then pass it
 * to the XmlTextReader overload. That overload scans forward to a PriorityChannel element and
 * reads its Port and LogFile children until the matching end tag. A value that is not found keeps
 * its default or whatever an earlier read set.
 */
using System;
using System.IO;
using System.Xml;
using CalriNo.CommonLib.Extension;

namespace CalriNo.CommonLib.Protocol
{
	public class PriorityConfigReader : BaseConfig, IBaseXmlReader
	{
		public const uint Opcode = 10;
		private string m_strDefaultFileName = "";
		private string m_strType = "PriorityConfigData";
		private string m_strVersion = "1.0";

		private int m_iPort = 12201;
		private string m_strLogFile = "PriorityThread.txt";

		public	PriorityConfigReader()
		{
		}

		public override string DefaultFileName
		{
			get { return m_strDefaultFileName; }
		}

		public override string Type
		{
			get { return m_strType; }
		}

		public override string Version
		{
			get { return m_strVersion; }
		}

		///<summary>
		/// property to get Monitor display name
		///</summary>
		public static string DisplayName
		{
			get { return m_strDisplayName; }
		}

		public int Port
		{
			get { return m_iPort; }
			set{ m_iPort = value; }
		}

		public string LogFile
		{
			get { return m_strLogFile; }
			set { m_strLogFile = value; }
		}

		public void FromXML(StreamReader poData)
		{
			XmlTextReader aXMLRead = new XmlTextReader(poData);
			aXMLRead.DtdProcessing = DtdProcessing.Ignore;
			aXMLRead.XmlResolver = null;


			FromXML(aXMLRead);

			aXMLRead.Close();
		}

		public void FromXML(String pstrData)
		{
			// An empty string leaves every setting as it was; a null string throws on this check.
			if (pstrData.Length == 0)
			{
				return;
			}

			StringReader aStringReader = new StringReader(pstrData);
			XmlTextReader aXMLRead = new XmlTextReader(aStringReader);
			aXMLRead.DtdProcessing = DtdProcessing.Ignore;
			aXMLRead.XmlResolver = null;


			FromXML(aXMLRead);

			aXMLRead.Close();
			aStringReader.Close();

		}

		public void FromXML(XmlTextReader pxmlRead)
		{
			bool beginReaderData = false;

			// Children count only after the opening PriorityChannel tag sets beginReaderData, and
			// the loop stops at its end tag or when Read reports end of input. For
			// <PriorityChannel><Port>80</Port><LogFile/></PriorityChannel>, Port becomes 80.
			// LogFile becomes empty, because the node after it is the end tag rather than text,
			// and continue re-examines that node so the loop then stops on it.
			while(true)
			{
				if( pxmlRead.NodeType == XmlNodeType.Element &&
					beginReaderData == true)
				{
					switch(pxmlRead.Name)
					{
						case "Port":
							pxmlRead.Read();
							if( pxmlRead.NodeType == XmlNodeType.Text)
							{
								Port = Convert.ToInt32(pxmlRead.Value);
							}
							continue;
						case "LogFile":
							pxmlRead.Read();
							if( pxmlRead.NodeType == XmlNodeType.Text)
							{
								LogFile = pxmlRead.Value;
							}
							else
							{
								LogFile = "";
							}
							continue;
					}
					pxmlRead.Read();
				}
				else if( pxmlRead.NodeType == XmlNodeType.Element &&
					pxmlRead.Name.CompareTo("PriorityChannel")==0)
				{
					beginReaderData = true;

					if(pxmlRead.Read() == false)
						break;
				}
				else if( pxmlRead.NodeType == XmlNodeType.EndElement &&
					pxmlRead.Name.CompareTo("PriorityChannel")==0)
				{
					break;
				}
				else
				{

					if(pxmlRead.Read() == false)
						break;
				}
			}
		}
		private static readonly String m_strDisplayName = "Priority Information";
	};
}
