/*
 * Holds controller settings and fills them from XML: six file names kept as ASCII byte arrays,
 * plus motion, axis, servo, interlock and pipeline values. The string and stream overloads of
 * FromXML wrap their input in an XmlTextReader with DTDs ignored and no resolver. They then hand
 * it to the XmlTextReader overload, which walks the nodes once. That overload maps known element
 * names to properties through a static name table that is built on first use and shared by all
 * instances. Each field starts with a default, so any element absent from the XML leaves that
 * default in place.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Globalization;
using System.Text;
using CalriNo.CommonLib.Extension;

namespace CalriNo.CommonLib.Protocol
{
	#region ControlConfigReader
	public class ControlConfigReader : BaseConfig, IBaseXmlReader
	{
		#region Variables
		/// <summary>
		/// Used for the float values only; useUserOverride false keeps the user's regional settings
		/// from changing the number format, so "0.5" parses as one half on any machine.
		/// </summary>
		CultureInfo usCulture = new CultureInfo("en-US", false);
		public const uint Opcode = 5;
		private static readonly string m_strDisplayName = "Controller Configuration";
		private string m_strDefaultFileName = "ControlConfig.xml";
		private string m_strType = "ControlConfigData";
		private string m_strVersion = "1.0";
		private int m_iCardType = 8;
		/// <summary>
		/// File names are stored as ASCII bytes; the string properties below convert both ways, and
		/// their setters turn any non-ASCII character into '?'.
		/// </summary>
		protected byte []m_byteCorrFile1 = new ASCIIEncoding().GetBytes("LECCorr1");
		protected byte []m_byteCorrFile2 = new ASCIIEncoding().GetBytes("LECCorr2");
		protected byte []m_byteLaserFile = new ASCIIEncoding().GetBytes("LECLaser");
		protected byte []m_byteLensFile = new ASCIIEncoding().GetBytes("LECLens");
		protected byte []m_byteUserFile = new ASCIIEncoding().GetBytes("LECUser");
		protected byte []m_bytePerformanceFile = new ASCIIEncoding().GetBytes("LECGlobalConfig");
		bool m_bMotfCapable = true;
		float m_fMotfEncoderCal = 1.0f;
		float m_fMotfCalGain = 1.0f;
		ushort m_usMotfMode = 0;
		short m_sMotfDirection = 0;
		uint m_uiAxisDACRange = 1;
		int m_iJumpPeriodOffset = 0;
		int m_iMarkPeriodOffset = 0;
		uint m_uiServoConfig = 0x0;
		ushort m_usInterlockConfig = 0x0;
		uint m_uiPipelineDelay = 0;
		#endregion

		#region Default Constructor
		public ControlConfigReader()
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

		public int CardType
		{
			get
			{
				return m_iCardType;
			}
		}
		public string CorrFile1
		{
			get
			{
				// Decodes only as many bytes as the ValueLength extension reports, not necessarily
				// the whole array; the other five file-name getters work the same way.
				return System.Text.ASCIIEncoding.ASCII.GetString(m_byteCorrFile1, 0, 
					m_byteCorrFile1.ValueLength(0, m_byteCorrFile1.Length, System.Text.ASCIIEncoding.ASCII) );
			}
			set
			{
				// Replaces the array with a new one sized to the value; a null value throws from
				// GetBytes.
				m_byteCorrFile1 = new System.Text.ASCIIEncoding().GetBytes(value);
			}
		}
		public string CorrFile2
		{
			get
			{
				return System.Text.ASCIIEncoding.ASCII.GetString(m_byteCorrFile2, 0, 
					m_byteCorrFile2.ValueLength(0, m_byteCorrFile2.Length, System.Text.ASCIIEncoding.ASCII) );
			}
			set
			{
				m_byteCorrFile2 = new System.Text.ASCIIEncoding().GetBytes(value);
			}
		}
		public string LaserFile
		{
			get
			{
				return System.Text.ASCIIEncoding.ASCII.GetString(m_byteLaserFile, 0, 
					m_byteLaserFile.ValueLength(0, m_byteLaserFile.Length, System.Text.ASCIIEncoding.ASCII) );
			}
			set
			{
				m_byteLaserFile = new System.Text.ASCIIEncoding().GetBytes(value);
			}
		}
		public string LensFile
		{
			get
			{
				return System.Text.ASCIIEncoding.ASCII.GetString(m_byteLensFile, 0, 
					m_byteLensFile.ValueLength(0, m_byteLensFile.Length, System.Text.ASCIIEncoding.ASCII) );
			}
			set
			{
				m_byteLensFile = new System.Text.ASCIIEncoding().GetBytes(value);
			}
		}
		public string UserFile
		{
			get
			{
				return System.Text.ASCIIEncoding.ASCII.GetString(m_byteUserFile, 0, 
					m_byteUserFile.ValueLength(0, m_byteUserFile.Length, System.Text.ASCIIEncoding.ASCII) );
			}
			set
			{
				m_byteUserFile = new System.Text.ASCIIEncoding().GetBytes(value);
			}
		}
		public string PerformanceFile
		{
			get
			{
				return System.Text.ASCIIEncoding.ASCII.GetString(m_bytePerformanceFile, 0, 
					m_bytePerformanceFile.ValueLength(0, m_bytePerformanceFile.Length, System.Text.ASCIIEncoding.ASCII) );
			}
			set
			{
				m_bytePerformanceFile = new System.Text.ASCIIEncoding().GetBytes(value);
			}
		}
		public bool MotfCapable
		{
			get
			{
				return m_bMotfCapable;
			}
			set
			{
				m_bMotfCapable = value;
			}
		}
		public float MotfEncoderCal
		{
			get
			{
				return m_fMotfEncoderCal;
			}
			set
			{
				m_fMotfEncoderCal = value;
			}
		}
		public float MotfCalGain
		{
			get
			{
				return m_fMotfCalGain;
			}
			set
			{
				m_fMotfCalGain = value;
			}
		}
		public ushort MotfMode
		{
			get
			{
				return m_usMotfMode;
			}
			set
			{
				m_usMotfMode = value;
			}
		}
		public short MotfDirection
		{
			get
			{
				return m_sMotfDirection;
			}
			set
			{
				m_sMotfDirection = value;
			}
		}
		public uint AxisDACRange
		{
			get
			{
				return m_uiAxisDACRange;
			}
			set
			{
				m_uiAxisDACRange = value;
			}
		}
		public int JumpPeriodOffset
		{
			get
			{
				return m_iJumpPeriodOffset;
			}
			set
			{
				m_iJumpPeriodOffset = value;
			}
		}
		public int MarkPeriodOffset
		{
			get
			{
				return m_iMarkPeriodOffset;
			}
			set
			{
				m_iMarkPeriodOffset = value;
			}
		}
		public uint ServoConfig
		{
			get
			{
				return m_uiServoConfig;
			}
			set
			{
				m_uiServoConfig = value;
			}
		}
		public ushort InterlockConfig
		{
			get
			{
				return m_usInterlockConfig;
			}
			set
			{
				m_usInterlockConfig = value;
			}
		}
		public uint PipelineDelay
		{
			get
			{
				return m_uiPipelineDelay;
			}
			set
			{
				m_uiPipelineDelay = value;
			}
		}
		#endregion
		#region Public Function
		public void FromXML(StreamReader poData)
		{
			XmlTextReader xmlRead = new XmlTextReader(poData);
			// Ignoring DTDs and clearing the resolver keeps the parser from processing a document
			// type declaration or fetching external resources while reading.
			xmlRead.DtdProcessing = DtdProcessing.Ignore;
			xmlRead.XmlResolver = null;
			FromXML(xmlRead);
			xmlRead.Close();
		}
		public void FromXML(string pstrData)
		{
			StringReader strRead = new StringReader(pstrData);
			XmlTextReader xmlRead = new XmlTextReader(strRead);
			xmlRead.DtdProcessing = DtdProcessing.Ignore;
			xmlRead.XmlResolver = null;
			FromXML(xmlRead);
			xmlRead.Close();
			strRead.Close();
		}
		/// <summary>
		/// Maps element names to case numbers for the switch below; built on the first FromXML call
		/// and then reused by every instance.
		/// </summary>
		private static Hashtable s_MethodKeys = null;
		public void FromXML(XmlTextReader pxmlRead)
		{
			if (s_MethodKeys == null )
			{
				Hashtable oHash = new Hashtable(38, 0.5f);

				oHash.Add("Data", 0);
				oHash.Add("CorrFile1", 1);
				oHash.Add("CorrFile2", 2);
				oHash.Add("LaserFile", 3);
				oHash.Add("LensFile", 4);
				oHash.Add("UserFile", 5);
				oHash.Add("PerformanceFile", 6);
				oHash.Add("MotfCapable", 7);
				oHash.Add("MotfEncoderCal", 8);
				oHash.Add("MotfCalGain", 9);
				oHash.Add("MotfMode", 10);
				oHash.Add("MotfDirection", 11);
				oHash.Add("AxisDACRange", 12);
				oHash.Add("JumpPeriodOffset", 13);
				oHash.Add("MarkPeriodOffset", 14);
				oHash.Add("ServoConfig", 15);
				// The XML names differ from the properties they set: IntlockConfig fills
				// InterlockConfig and LaserPipelineDelay fills PipelineDelay, so documents must
				// use these spellings.
				oHash.Add("IntlockConfig", 16);
				oHash.Add("LaserPipelineDelay", 17);

				s_MethodKeys = oHash;					
			}

			// Each pass either handles an element or advances one node. Handled cases step onto
			// the element's content and continue, leaving the reader on that node so the next
			// pass's else branch moves past it.
			do
				{
					if( pxmlRead.NodeType == XmlNodeType.Element)
					{				
						// Names not in the table give null and are skipped, so extra or misspelled
						// elements are passed over without error.
						object oKey = s_MethodKeys[pxmlRead.Name];
						if (oKey == null)
						{
							pxmlRead.Read();
							continue;
						}
						switch((int)oKey )
						{
							case 0:
								// Compares the type attribute with ControlConfigData and throws
								// FormatException on any other type, so no later elements are
								// read.
								string strType = pxmlRead.GetAttribute("type");
								if (strType.CompareTo(Type) != 0)
								{
									throw new FormatException("Parsing " + strType + " when expecting " + Type);
								}
								pxmlRead.Read();							
								continue;
							case 1:
								// Steps to the element's content; an empty element leads to a
								// non-text node, so the property keeps its current value.
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									CorrFile1 = pxmlRead.Value;
								}
								continue;
							case 2:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									CorrFile2 = pxmlRead.Value;
								}
								continue;
							case 3:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									LaserFile = pxmlRead.Value;
								}
								continue;
							case 4:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									LensFile = pxmlRead.Value;
								}
								continue;
							case 5:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									UserFile = pxmlRead.Value;
								}
								continue;
							case 6:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									PerformanceFile = pxmlRead.Value;
								}
								continue;
							case 7:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									// Convert.ToBoolean accepts True or False in any letter case;
									// other text throws FormatException and ends the parse.
									MotfCapable = Convert.ToBoolean(pxmlRead.Value);
								}
								continue;
							case 8:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									MotfEncoderCal = Convert.ToSingle(pxmlRead.Value, usCulture);
								}
								continue;
							case 9:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									MotfCalGain = Convert.ToSingle(pxmlRead.Value, usCulture);
								}
								continue;
							case 10:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									// Integer fields use Convert's current-culture parse; text
									// outside the target type's range, such as 70000 for the
									// ushort MotfMode, throws OverflowException.
									MotfMode = Convert.ToUInt16(pxmlRead.Value);
								}
								continue;
							case 11:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									MotfDirection = Convert.ToInt16(pxmlRead.Value);
								}
								continue;
							case 12:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									AxisDACRange = Convert.ToUInt32(pxmlRead.Value);
								}
								continue;
							case 13:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									JumpPeriodOffset = Convert.ToInt32(pxmlRead.Value);
								}
								continue;
							case 14:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									MarkPeriodOffset = Convert.ToInt32(pxmlRead.Value);
								}
								continue;
							case 15:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									// Parsed as base-16 text, so 1F yields 31; InterlockConfig
									// below is read the same way into 16 bits.
									ServoConfig = Convert.ToUInt32(pxmlRead.Value, 16);
								}
								continue;
							case 16:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									InterlockConfig = Convert.ToUInt16(pxmlRead.Value, 16);
								}
								continue;
							case 17:
								pxmlRead.Read();
								if( pxmlRead.NodeType == XmlNodeType.Text)
								{
									PipelineDelay = Convert.ToUInt32(pxmlRead.Value);
								}
								continue;
							default:
								pxmlRead.Read();
								continue;
						}
					}
					else if (!pxmlRead.Read() )
					{
						// Read returns false at the end of input, the loop's only exit other than
						// an exception.
						break;
					}
				}
				while(true);
		}
		#endregion
	}
	#endregion
}
