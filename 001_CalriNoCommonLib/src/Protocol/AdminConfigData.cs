/*
 * Holds the admin configuration, which is a set of channel sections for data, priority, event,
 * alive and broadcast plus a general Settings block, and moves it to and from XML. The string and
 * stream FromXML overloads wrap their input in an XmlTextReader that ignores DTDs and has no
 * resolver, so no external entities are fetched. They then pass that reader to the XmlTextReader
 * overload, which sets properties by element name. ToXML with a writer emits the same section
 * layout, so its output reads back into the same values. Every field starts at a default, and
 * reading overwrites only what the document contains.
 */
using System;
using System.Xml;
using System.IO;

namespace CalriNo.CommonLib.Protocol
{
	public class AdminConfigData : BaseConfig, IBaseXmlReader, IBaseXmlWriter
	{
        public const uint Opcode = 10;

		#region Constructor
		public AdminConfigData()
		{
		}
		#endregion
		
		#region Public Property
		public override string DefaultFileName
		{
					
			get
			{
				return m_strDefaultFileName;
			}
		}

		public override string Version
		{
			get
			{
				return m_strVersion;
			}
		}
		
		/// <summary>
		/// Static, so the name is available without an instance and is the same for all of them.
		/// </summary>
		static public string DisplayName 
		{
		    get {return m_strDisplayName;}
		}

		public override string Type
		{
			get
			{
				return m_strType;
			}
		}

		/// <summary>
		/// Set from a Port element read while the DataChannel flag is set, and written back as the
		/// DataChannel Port.
		/// </summary>
		public ushort DPort
		{
			get
			{
				return m_usDPort;
			}
			set
			{
				m_usDPort = value;
			}
		}

		public string DLogFile
		{
			get
			{
				return m_strDLogFile;
			}
			set
			{
				m_strDLogFile = value;
			}
		}

		public string ControlFile
		{
			get
			{
				return m_strControlFile;
			}
			set
			{
				m_strControlFile = value;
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
	
		/// <summary>
		/// Written with bool.ToString as True or False, which Convert.ToBoolean reads back
		/// regardless of case.
		/// </summary>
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
	
		/// <summary>
		/// Set from a Port element read while the PriorityChannel flag is set.
		/// </summary>
		public ushort PPort
		{
			get
			{
				return m_usPPort;
			}
			set
			{
				m_usPPort = value;
			}
		}

		public string PLogFile
		{
			get
			{
				return m_strPLogFile;
			}
			set
			{
				m_strPLogFile = value;
			}
		}
		
		/// <summary>
		/// Set from a Port element read while the EventChannel flag is set.
		/// </summary>
		public ushort EPort
		{
			get
			{
				return m_usEPort;
			}
			set
			{
				m_usEPort = value;
			}
		}

		public string ELogFile
		{
			get
			{
				return m_strELogFile;
			}
			set
			{
				m_strELogFile = value;
			}
		}

		/// <summary>
		/// Set from a Port element read while the AliveChannel flag is set; AliveConfigReader reads
		/// this same section.
		/// </summary>
		public ushort APort
		{
			get
			{
				return m_usAPort;
			}
			set
			{
				m_usAPort = value;
			}
		}

		public string ALogFile
		{
			get
			{
				return m_strALogFile;
			}
			set
			{
				m_strALogFile = value;
			}
		}

		/// <summary>
		/// Catch-all for any Port read while no channel flag is set: under BroadcastChannel, under
		/// Settings, or before any section starts.
		/// </summary>
		public ushort BPort
		{
			get
			{
				return m_usBPort;
			}
			set
			{
				m_usBPort = value;
			}
		}
		
		public string Address
		{
			get
			{
				return m_strAddress;
			}
			set
			{
				m_strAddress = value;
			}
		}
		
		/// <summary>
		/// Filled only from a Retransmit element whose type attribute is exactly SysInfoData; any
		/// other type fills StatTime instead.
		/// </summary>
		public ushort SysTime
		{
			get
			{
				return m_usSysTime;
			}
			set
			{
				m_usSysTime = value;
			}
		}
		
		public string SysType
		{
			get
			{
				return m_strSysType;
			}
			set
			{
				m_strSysType = value;
			}
		}
		
		/// <summary>
		/// Filled from any Retransmit element whose type is not SysInfoData, so a second
		/// SysInfoData-typed entry would never land here.
		/// </summary>
		public ushort StatTime
		{
			get
			{
				return m_usStatTime;
			}
			set
			{
				m_usStatTime = value;
			}
		}
		
		public string StatType
		{
			get
			{
				return m_strStatType;
			}
			set
			{
				m_strStatType = value;
			}
		}
		
		public string FriendlyName
		{
			get
			{
				return m_strFriendlyName;
			}
			set
			{
				m_strFriendlyName = value;
			}
		}
		
		public string HeadSerialNumber
		{
			get
			{
				return m_strHeadSerialNumber;
			}
			set
			{
				m_strHeadSerialNumber = value;
			}
		}
		
		public bool LocalMode
		{
			get
			{
				return m_bLocalMode;
			}
			set
			{
				m_bLocalMode = value;
			}
		}
		
		public bool BreakOK
		{
			get
			{
				return m_bBreakOK;
			}
			set
			{
				m_bBreakOK = value;
			}
		}
		
		public string Client
		{
			get
			{
				return m_strClient;
			}
			set
			{
				m_strClient = value;
			}
		}

		public string Pendant
		{
			get
			{
				return m_strPendant;
			}
			set
			{
				m_strPendant = value;
			}
		}

		public string User
		{
			get
			{
				return m_strUser;
			}
			set
			{
				m_strUser = value;
			}
		}

		public string Admin
		{
			get
			{
				return m_strAdmin;
			}
			set
			{
				m_strAdmin = value;
			}
		}

		/// <summary>
		/// Parsed with Convert.ToUInt16, so the document value must be a whole number from 0 to
		/// 65535.
		/// </summary>
		public ushort LoggingLevel
		{
			get
			{
				return m_usLoggingLevel;
			}
			set
			{
				m_usLoggingLevel  = value;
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
				m_strLogFile  = value;
			}
		}		
		#endregion

		#region Public Methods
		/// <summary>
		/// An empty string returns at once and leaves every property unchanged. Otherwise the text
		/// is parsed in memory, and both readers are closed after the shared parse.
		/// </summary>
		public void FromXML(string pstrData)
		{
			if(pstrData.Length == 0)
			{
				return;
			}
			
			StringReader oReader = new StringReader(pstrData);
			XmlTextReader xmlRead = new XmlTextReader(oReader);
			xmlRead.DtdProcessing = DtdProcessing.Ignore;
			xmlRead.XmlResolver = null;
		
			FromXML(xmlRead);
			xmlRead.Close();
			oReader.Close();
		}
		
		public void FromXML(StreamReader poData)
		{
			XmlTextReader xmlRead = new XmlTextReader(poData);
			xmlRead.DtdProcessing = DtdProcessing.Ignore;
			xmlRead.XmlResolver = null;
		
			FromXML(xmlRead);
			xmlRead.Close();
		}
		
		/// <summary>
		/// Loops until a Read fails at end of input. An element node is handled by name and then
		/// advanced with one Read, while any other node (text, whitespace, end tag) is skipped by
		/// the else branch. The four flags record the channel section most recently opened. They
		/// are cleared only when another section element starts, not at end tags. For example, a
		/// Port placed after the DataChannel end tag but before the next section still sets DPort.
		/// </summary>
		public void FromXML(XmlTextReader pxmlRead)
		{
			bool bIsData = false;
			bool bIsPriority = false;
			bool bIsEvent = false;
			bool bIsAlive = false;
			
			while(true)
			{	
				if(pxmlRead.NodeType == XmlNodeType.Element)
				{
					switch(pxmlRead.Name)
					{
						// Each section case sets at most one flag and reads once, so the loop
						// steps into the section's children instead of seeing the section element
						// again.
						case "DataChannel":
							bIsData = true;
							bIsPriority = false;
							bIsEvent = false;
							bIsAlive = false;
							pxmlRead.Read();
							break;

						case "PriorityChannel":				
							bIsData = false;
							bIsPriority = true;
							bIsEvent = false;
							bIsAlive = false;
							pxmlRead.Read();
							break;

						case "EventChannel":				
							bIsData = false;
							bIsPriority = false;
							bIsEvent = true;
							bIsAlive = false;
							pxmlRead.Read();
							break;

						case "AliveChannel":
							bIsData = false;
							bIsPriority = false;
							bIsEvent = false;
							bIsAlive = true;
							pxmlRead.Read();
							break;

						// BroadcastChannel has no flag of its own. With all flags false, a Port
						// inside it goes to BPort and a LogFile inside it is dropped.
						case "BroadcastChannel":				
						case "Settings":
							bIsData = false;
							bIsPriority = false;
							bIsEvent = false;
							bIsAlive = false;			
							pxmlRead.Read();
							break;

						// Retransmit carries its data in attributes and has no text. A missing
						// time attribute gives 0 through Convert.ToUInt16. Non-numeric text, or a
						// value outside 0 to 65535, throws out of FromXML.
						case "Retransmit":
							if(pxmlRead.GetAttribute("type") == "SysInfoData")
							{
								SysTime = Convert.ToUInt16(pxmlRead.GetAttribute("time"));
								SysType = pxmlRead.GetAttribute("type");
							}
							else
							{
								StatTime = Convert.ToUInt16(pxmlRead.GetAttribute("time"));
								StatType = pxmlRead.GetAttribute("type");
							}
							pxmlRead.Read();
							break;
						
						// One Read moves onto the element's text. Example: a Port element with
						// text 9000 inside EventChannel sets EPort to 9000. An empty Port element
						// yields a non-text node, and the port keeps its previous value.
						case "Port":				
							pxmlRead.Read();			
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								if(bIsData)
								{
									DPort = Convert.ToUInt16(pxmlRead.Value);
								}
								else if(bIsPriority)
								{
									PPort = Convert.ToUInt16(pxmlRead.Value);
								}
								else if(bIsEvent)
								{
									EPort = Convert.ToUInt16(pxmlRead.Value);
								}
								else if(bIsAlive)
								{
									APort = Convert.ToUInt16(pxmlRead.Value);
								}
								else
								{
									BPort = Convert.ToUInt16(pxmlRead.Value);
								}
							}
						
							break;
						
						// Unlike Port, a LogFile read with no channel flag set (for example under
						// Settings) is stored nowhere.
						case "LogFile":
							pxmlRead.Read();			
							
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								if(bIsData)
								{
									DLogFile = pxmlRead.Value;
								}
								else if(bIsPriority)
								{
									PLogFile = pxmlRead.Value;
								}
								else if(bIsEvent)
								{
									ELogFile = pxmlRead.Value;
								}
								else if(bIsAlive)
								{
									ALogFile = pxmlRead.Value;
								}
							}
						
							break;
						
						// This case and the Settings cases below apply no matter which section
						// encloses the element, because they ignore the flags.
						case "ControlFile":
							pxmlRead.Read();			
							
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								ControlFile = pxmlRead.Value;
							}
						
							break;
						
						case "StreamFile":
							pxmlRead.Read();			
							
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								StreamFile = pxmlRead.Value;
							}
						
							break;
						
						case "Address":
							pxmlRead.Read();			
							
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								Address = pxmlRead.Value;
							}
						
							break;
						
						case "FriendlyName":
							pxmlRead.Read();			
							
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								FriendlyName = pxmlRead.Value;
							}
						
							break;
						
						case "HeadSerialNumber":
							pxmlRead.Read();			
							
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								HeadSerialNumber = pxmlRead.Value;
							}
						
							break;
						
						case "Client":
							pxmlRead.Read();			
							
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								Client = pxmlRead.Value;
							}
						
							break;
						
						case "Pendant":
							pxmlRead.Read();			
							
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								this.Pendant = pxmlRead.Value;
							}
						
							break;

						case "User":
							pxmlRead.Read();			
							
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								this.User = pxmlRead.Value;
							}
						
							break;

						case "Admin":
							pxmlRead.Read();			
							
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								this.Admin = pxmlRead.Value;
							}
						
							break;

						// Text other than true or false (in any case) makes Convert.ToBoolean
						// throw a FormatException.
						case "EnableStreamToFile":
							pxmlRead.Read();			
							
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								EnableStreamToFile = Convert.ToBoolean(pxmlRead.Value);
							}
						
							break;
						case "LocalMode":
							pxmlRead.Read();			
							
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								LocalMode = Convert.ToBoolean(pxmlRead.Value);
							}
						
							break;

						case "BreakOK":
							pxmlRead.Read();			
							
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								BreakOK = Convert.ToBoolean(pxmlRead.Value);
							}
						
							break;
						case "LoggingLevel":
							pxmlRead.Read();			
							
							if(pxmlRead.NodeType == XmlNodeType.Text)
							{
								LoggingLevel = Convert.ToUInt16(pxmlRead.Value);
							}
						
							break;

						// Unknown elements are stepped into rather than skipped whole. A known
						// element name nested inside an unknown one is therefore still applied.
						default:
							pxmlRead.Read();			
							break;
					}	
				}
				else
				{
					// The only way out of the loop. After an element's unchecked Read reaches end
					// of input, NodeType becomes None, so the next pass lands here and Read
					// returns false.
					if(!pxmlRead.Read())
					{
						return;
					}
				}
			}
		}
		
		
		/// <summary>
		/// Gives the same result as ToXML(0).
		/// </summary>
		public string ToXML()
		{
			return XmlHelper.ToXML(this, 0, false);
		}
		
		public string ToXML(uint puiTabIndent)
		{
			return XmlHelper.ToXML(this, puiTabIndent, false);
		}
		
		
		public string ToXMLHeader()
		{
			return XmlHelper.ToXMLHeader(this);
		}
		
		
		public string ToXMLFooter()
		{
			return XmlHelper.ToXMLFooter(this);
		}
		
		/// <summary>
		/// Writes the six sections in a fixed order: Data, Priority, Event, Alive, Broadcast, then
		/// Settings. Each child goes on its own line, prefixed by CRLF, the XmlHelper.Indent string
		/// and two tabs. Every field is written even when its string is empty. The resulting empty
		/// element has no text node, so reading it back leaves that field unchanged instead of
		/// clearing it.
		/// </summary>
		public void ToXML(XmlTextWriter poWrite, uint puiTabIndent)
		{
			string strTab = XmlHelper.Indent(puiTabIndent);
			
			poWrite.WriteWhitespace("\r\n" + strTab + "\t");
			poWrite.WriteStartElement("DataChannel");
				
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				// Ports are written as decimal text from ushort.ToString, which FromXML parses
				// back with Convert.ToUInt16.
				poWrite.WriteElementString("Port", this.DPort.ToString());

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("ControlFile", this.ControlFile);

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("LogFile", this.DLogFile);

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("EnableStreamToFile", this.EnableStreamToFile.ToString());
				
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("StreamFile", this.StreamFile);

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
			poWrite.WriteEndElement();
			
			poWrite.WriteWhitespace("\r\n" + strTab);
			poWrite.WriteStartElement("PriorityChannel");
				
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("Port", this.PPort.ToString());
				
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("LogFile", this.PLogFile);
				
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
			poWrite.WriteEndElement();
			
			poWrite.WriteWhitespace("\r\n" + strTab);
			poWrite.WriteStartElement("EventChannel");
				
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("Port", this.EPort.ToString());

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("LogFile", this.ELogFile);
				
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
			poWrite.WriteEndElement();
			
			poWrite.WriteWhitespace("\r\n" + strTab);
			poWrite.WriteStartElement("AliveChannel");
				
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("Port", this.APort.ToString());

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("LogFile", this.ALogFile);

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
			poWrite.WriteEndElement();
			
			poWrite.WriteWhitespace("\r\n" + strTab);
			poWrite.WriteStartElement("BroadcastChannel");
				
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("Port", this.BPort.ToString());
				
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("Address", this.Address);
				
				// Two Retransmit elements: the first carries SysType and SysTime, the second
				// StatType and StatTime. FromXML tells them apart only by the type value. If
				// SysType is changed away from SysInfoData, both entries read back into the Stat
				// pair, and SysTime keeps its previous value.
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteStartElement("Retransmit");
				poWrite.WriteAttributeString("type", this.SysType);
				poWrite.WriteAttributeString("time", this.SysTime.ToString());
				poWrite.WriteEndElement();

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteStartElement("Retransmit");
				poWrite.WriteAttributeString("type", this.StatType);
				poWrite.WriteAttributeString("time", this.StatTime.ToString());
				poWrite.WriteEndElement();

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
			poWrite.WriteEndElement();
			
			poWrite.WriteWhitespace("\r\n" + strTab);
			poWrite.WriteStartElement("Settings");
				
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("FriendlyName", this.FriendlyName);

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("HeadSerialNumber", this.HeadSerialNumber);
				
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("LocalMode", this.LocalMode.ToString());
				
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("BreakOK", this.BreakOK.ToString());

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("Client", this.Client);
				
				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("Pendant", this.Pendant);

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("User", this.User);

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("Admin", this.Admin);

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
				poWrite.WriteWhitespace("\t");
				poWrite.WriteElementString("LoggingLevel", this.LoggingLevel.ToString());

				poWrite.WriteWhitespace("\r\n" + strTab + "\t");
			poWrite.WriteEndElement();
			
			poWrite.WriteWhitespace("\r\n" + strTab);
		}

		/// <summary>
		/// Passes this instance's Type and Version, which are AdminData and 1.0 here.
		/// </summary>
		public void ToXMLHeader(XmlTextWriter poWrite)
		{
			XmlHelper.ToXMLHeader(poWrite, this.Type, this.Version);
		}
		
		
		public void ToXMLFooter(XmlTextWriter poWrite)
		{
			XmlHelper.ToXMLFooter(poWrite);
		}
		#endregion
		
		#region Private Variables
		/// <summary>
		/// Identity values for this kind of config. None has a setter, so they are the same for
		/// every instance.
		/// </summary>
		private string m_strDefaultFileName = "AdminConfig.xml";
		private string m_strVersion = "1.0";
		private static readonly string m_strDisplayName = "Admin Config Information";
		private string m_strType = "AdminData";
		
		//Data channel settings...
		private ushort m_usDPort = 12200;
		/// <summary>
		/// Channel defaults below survive any read of a document that lacks the matching element,
		/// because FromXML assigns only what it finds.
		/// </summary>
		private string m_strDLogFile = "";
		private string m_strControlFile = "LECControlConfig.xml";
		private string m_strStreamFile = "StreamData.txt";
		private bool m_bEnableStreamToFile = false;
		
		//Priority channel settings...
		private ushort m_usPPort = 12201;
		private string m_strPLogFile = "";
		
		//Event channel settings...
		private ushort m_usEPort = 12202;
		private string m_strELogFile = "";
		
		//Alive Channel settings...
		private ushort m_usAPort = 12203;
		private string m_strALogFile = ""; 
		
		//Broadcast channel settings...
		private ushort m_usBPort = 11000;

		private string m_strAddress = "224.168.100.2";
		
		private ushort m_usSysTime = 5;
		/// <summary>
		/// Must stay SysInfoData so that the first Retransmit that ToXML writes maps back to the
		/// Sys pair on reading.
		/// </summary>
		private string m_strSysType = "SysInfoData";
		
		private ushort m_usStatTime = 5;
		private string m_strStatType = "StatInfoData";
		
		//Settings...
		private string m_strFriendlyName = "LEC-1";
		private string m_strHeadSerialNumber = "TBD";
		private bool m_bLocalMode = false;
		private bool m_bBreakOK = false;
		private string m_strClient = "LANStream";
		private string m_strPendant = "QTERMJ10";
		private string m_strUser = "000000";
		private string m_strAdmin = "000000";
		private ushort m_usLoggingLevel = 0;
		
		private string m_strLogFile = "";
		#endregion
	}
}
