/*
 * Loads device settings (mode flags, logging level, names, host strings and passwords) from XML in
 * a stream or a string. Both wrappers build an XmlTextReader that ignores DTDs and has no
 * resolver, and pass it to the XmlTextReader overload. That overload waits for a Settings start
 * tag, maps each child's name to a case number through a shared lookup table, and stores the
 * child's text in the matching property. Reading stops at the Settings end tag or at end of input.
 * Absent elements keep their current values, so reading into a used object overwrites only what
 * the XML contains.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using CalriNo.CommonLib.Extension;

namespace CalriNo.CommonLib.Protocol
{
	public class SettingsConfigReader : BaseConfig, IBaseXmlReader
	{
		public const uint Opcode = 12;
		private string m_strDefaultFileName = "";
		private string m_strType = "SettingsConfigData";
		private string m_strVersion = "1.0";

		bool    m_bLocalMode = false;
		int     m_iLoggingLevel = 0;
		String  m_strFriendlyName = "";
		String hostClient = "";
		String hostPendant = "";
		String userPassword = "";
		String adminPassword = "";
		string  m_strHeadSN = "";

		/// <summary>
		/// Written and read under the element name BreakOK.
		/// </summary>
		bool breakConnectOK = false;
		

		public SettingsConfigReader()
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
			get
			{
				return m_strDisplayName;
			}
		}

		public bool LocalMode
		{
			get { return m_bLocalMode; }
			set{ m_bLocalMode = value; }
		}

		public int LoggingLevel
		{
			get { return m_iLoggingLevel; }
			set{ m_iLoggingLevel = value; }
		}

		public String FriendlyName
		{
			get { return m_strFriendlyName; }
			set{ m_strFriendlyName = value; }
		}		
		public string HostClient
		{
			get{return hostClient;}
			set{hostClient = value;}
		}
		public string HostPendant
		{
			get{return hostPendant;}
			set{hostPendant = value;}
		}
		public string UserPassword
		{
			get{return userPassword;}
			set{userPassword = value;}
		}
		public string AdminPassword
		{
			get{return adminPassword;}
			set{adminPassword = value;}

		}
		public string HeadSN
		{
			get{return m_strHeadSN;}
			set{m_strHeadSN = value;}
		}
		public bool BreakConnectOK
		{
			get{return breakConnectOK;}
			set{breakConnectOK = value;}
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
			// An empty string leaves every setting unchanged; a null string throws on this check.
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

		/// <summary>
		/// Static, so one name-to-case table is shared by every instance and is built on the first
		/// FromXML(XmlTextReader) call.
		/// </summary>
		static Hashtable hashtable = null;

		public void FromXML(XmlTextReader pxmlRead)
		{
			if(hashtable == null)
			{
				hashtable = new Hashtable(20, 0.5F);
				hashtable.Add( "LocalMode", 0);
				hashtable.Add( "LoggingLevel", 1);
				hashtable.Add( "FriendlyName", 2);
				hashtable.Add( "HeadSerialNumber", 3);

				hashtable.Add( "Client", 4);
				hashtable.Add( "Pendant", 5);
				hashtable.Add( "User", 6);
				hashtable.Add( "Admin", 7);
				hashtable.Add( "BreakOK", 8);
			}

			bool beginReaderData = false;

			while(true)
			{
				if(pxmlRead.NodeType == XmlNodeType.Element && beginReaderData == true)
				{
					// Lookup is by exact, case-sensitive name; an unknown child returns null and
					// is stepped over by the Read below.
					object obj = hashtable[pxmlRead.Name];

					if(obj != null)
					{
						switch((int)obj)
						{
							case 0:	// "LocalMode"
								// Each case moves onto the child's content and uses it only if it
								// is a text node. continue then re-examines that node rather than
								// reading past it, so an empty child does not swallow the next
								// element.
								pxmlRead.Read();
								if(pxmlRead.NodeType == XmlNodeType.Text)
								{
									// Convert.ToBoolean accepts True or False in any letter case
									// and throws FormatException on other text.
									LocalMode = Convert.ToBoolean(pxmlRead.Value);
								}
								continue;
							case 1:	// "LoggingLevel"
								pxmlRead.Read();
								if(pxmlRead.NodeType == XmlNodeType.Text)
								{
									// Non-numeric text throws FormatException.
									LoggingLevel = Convert.ToInt32(pxmlRead.Value);
								}
								continue;
							case 2:	// "FriendlyName"
								pxmlRead.Read();
								if(pxmlRead.NodeType == XmlNodeType.Text)
								{
									FriendlyName= pxmlRead.Value;	
								}
								continue;
							case 3:	// "HeadSerialNumber"
								pxmlRead.Read();
								if(pxmlRead.NodeType == XmlNodeType.Text)
								{
									HeadSN= pxmlRead.Value;	
								}
								continue;
							case 4:
								pxmlRead.Read();
								if(pxmlRead.NodeType == XmlNodeType.Text)
								{
									HostClient= pxmlRead.Value;	
								}
								continue;

							case 5:
								pxmlRead.Read();
								if(pxmlRead.NodeType == XmlNodeType.Text)
								{
									HostPendant= pxmlRead.Value;	
								}
								continue;
							case 6:
								pxmlRead.Read();
								if(pxmlRead.NodeType == XmlNodeType.Text)
								{
									UserPassword = pxmlRead.Value;	
								}
								continue;
							case 7:
								pxmlRead.Read();
								if(pxmlRead.NodeType == XmlNodeType.Text)
								{
									AdminPassword= pxmlRead.Value;	
								}
								continue;
							case 8:
								pxmlRead.Read();
								if(pxmlRead.NodeType == XmlNodeType.Text)
								{
									BreakConnectOK = Convert.ToBoolean(pxmlRead.Value);	
								}
								continue;
						}
					}

					pxmlRead.Read();
				}
				else if( pxmlRead.NodeType == XmlNodeType.Element &&
					pxmlRead.Name.CompareTo("Settings")==0)
				{
					// Elements before this tag are skipped by the final branch, even if their
					// names are in the table.
					beginReaderData = true;

					if(pxmlRead.Read() == false)
						break;
				}
				else if( pxmlRead.NodeType == XmlNodeType.EndElement &&
					pxmlRead.Name.CompareTo("Settings")==0)
				{
					// The reader is left on the Settings end tag, so a caller parsing a larger
					// document resumes from there.
					break;
				}
				else
				{

					if(pxmlRead.Read() == false)
						break;
				}
			}
		}

		private static readonly String m_strDisplayName = "Settings Information";		
	};

}
