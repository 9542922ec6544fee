/*
 * Holds the data channel's port, log, stream and controller file settings with defaults, and fills
 * them from the DataChannel element of an XML document. The string and stream overloads build an
 * XmlTextReader with DTDs ignored and no resolver. The reader overload skips everything until
 * DataChannel starts, reads its child elements, and returns at its end tag. Unlike the other
 * readers it checks no type attribute.
 */
using System;
using System.IO;
using System.Xml;

using CalriNo.CommonLib.General;

namespace CalriNo.CommonLib.Protocol
{
	#region DataConfigReader
	public class DataConfigReader : BaseConfig, IBaseXmlReader
	{
		#region Variables
		private static readonly string m_strDisplayName = "Data Information";
		public const uint Opcode = 9;
		private string m_strDefaultFileName = "";
		private string m_strType = "DataConfigData";
		private string m_strVersion = "1.0";
		private int m_iPort = 12200;
		private string m_strLogFile = "DataThread.txt";
		private string m_strStreamFile = "StreamData.txt";
		private bool m_bEnableStreamToFile = false;
		private string m_strControlFile = "";
		#endregion

		#region Default Constructor
		public DataConfigReader()
		{
		}
		#endregion
		#region Instance Property
		public override string DefaultFileName
		{
			get
			{
				return m_strDefaultFileName;
			}
		}

		public override string Type
		{
			get
			{
				return m_strType;
			}
		}

		public override string Version
		{
			get
			{
				return m_strVersion;
			}
		}
		public static string DisplayName
		{
			get
			{
				return m_strDisplayName;
			}
		}
		public int Port
		{
			get
			{
				return m_iPort;
			}
			set
			{
				m_iPort = value;
			}
		}
		public string LogFile
		{
			get
			{
				return m_strLogFile;
			}
			set
			{
				m_strLogFile = value;
			}
		}
		public string StreamFile
		{
			get
			{
				return m_strStreamFile;
			}
			set
			{
				m_strStreamFile = value;
			}
		}
		public bool EnableStreamToFile
		{
			get
			{
				return m_bEnableStreamToFile;
			}
			set
			{
				m_bEnableStreamToFile = value;
			}
		}
		public string ControlFile
		{
			get
			{
				// An empty setting falls back to ControlConfigReader's default file name,
				// ControlConfig.xml.
				if (m_strControlFile.Length == 0)
				{
					ControlConfigReader oControl = new ControlConfigReader();
					return oControl.DefaultFileName;
				}
				return m_strControlFile;
			}
			set
			{
				m_strControlFile = value;
			}
		}
		#endregion

		#region Method Section
		#region Public Function
		public void FromXML(StreamReader poData)
		{
			XmlTextReader xmlRead = new XmlTextReader(poData);
			xmlRead.DtdProcessing = DtdProcessing.Ignore;
			xmlRead.XmlResolver = null;
			FromXML(xmlRead);
			xmlRead.Close();
		}

		public void FromXML(string pstrData)
		{
			// Empty text returns at once with all settings unchanged; the StreamReader overload
			// has no such check.
			if (pstrData.Length == 0)
			{
				return;
			}
			StringReader strRead = new StringReader(pstrData);
			XmlTextReader xmlRead = new XmlTextReader(strRead);
			xmlRead.DtdProcessing = DtdProcessing.Ignore;
			xmlRead.XmlResolver = null;
			FromXML(xmlRead);
			xmlRead.Close();
			strRead.Close();
		}

		public void FromXML(XmlTextReader pxmlRead)
		{
			// Stays false until the DataChannel start tag, so same-named elements earlier in the
			// document are ignored.
			bool bFound = false;
			do
			{
				if (pxmlRead.NodeType == XmlNodeType.Element && bFound != false )
				{					
					switch (pxmlRead.Name)
					{
						case "Port":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
							{
								// Convert.ToInt32 throws FormatException on non-numeric text,
								// which ends the parse.
								Port = Convert.ToInt32(pxmlRead.Value);
							}
							break;						
						case "LogFile":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
							{
								LogFile = pxmlRead.Value;
							}
							else
							{
								// Only LogFile is cleared by an empty element; the other settings
								// keep their value.
								LogFile = "";
							}
							break;
						case "StreamFile":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
							{
								StreamFile = pxmlRead.Value;
							}
							break;
						case "EnableStreamToFile":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
							{
								EnableStreamToFile = Convert.ToBoolean(pxmlRead.Value);
							}
							break;						
						case "ControlFile":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
							{
								ControlFile = pxmlRead.Value;
							}
							break;
						default:
							pxmlRead.Read();
							break;
					}
					continue;
				}
				else if (pxmlRead.NodeType == XmlNodeType.Element && pxmlRead.Name.CompareTo("DataChannel") == 0)
				{
					bFound = true;
					// Returns if the document ends right after the start tag.
					if( pxmlRead.Read() == false )
					{
						return;
					}
					continue;
				}
				else if (pxmlRead.NodeType == XmlNodeType.EndElement && pxmlRead.Name.CompareTo("DataChannel") == 0)
				{
					// Stops at DataChannel's end tag, leaving the reader there so nothing after it
					// is read.
					return;
				}

				if (!pxmlRead.Read())
				{
					break;
				}
			}
			while (true);
		}
		#endregion
		#endregion
	}
	#endregion
}
