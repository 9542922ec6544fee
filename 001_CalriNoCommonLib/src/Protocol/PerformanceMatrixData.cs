/*
 * Holds the performance matrix values and moves them to and from XML: five percentage factors
 * defaulting to 1, plus an orientation and three offsets defaulting to 0. The string and stream
 * overloads of FromXML build a DTD-ignoring XmlTextReader, and the reader overload walks every
 * node, setting each property whose element it finds. Writing is split. ToXML with a writer emits
 * only the child elements and line breaks, while the header, the footer and the string-returning
 * forms are delegated to XmlHelper with this object, its Type and its Version.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;

namespace CalriNo.CommonLib.Protocol
{
	/// <summary>
	/// Summary description for PerformanceMatrixData.
	/// </summary>
	public class PerformanceMatrixData : BaseConfig, IBaseXmlReader, IBaseXmlWriter
	{
		#region Constructors
		/// <summary>
		/// Constructor for a Performance Matrix class.
		/// </summary>
		public PerformanceMatrixData() : base()
		{
		}
		#endregion

		#region Types and Constants
		public const uint Opcode = 16;

		/// <summary>
		/// Doubles are both written and parsed with en-US, so a value written as 0.5 reads back as
		/// 0.5 even on a machine whose culture uses a decimal comma.
		/// </summary>
		private CultureInfo usCulture = new CultureInfo("en-US", false);
		private string m_strDefaultFileName = "GlobalConfig.xml";
		private string m_strVersion = "1.0";
		private string m_strType = "PerformanceMatrixData";
		private static readonly string m_strDisplayName = "Performance Matrix Information";

		private double m_dblMarkSpeed = 1d;
		private double m_dblLaserPower = 1d;
		private double m_dblLaserPowerComp = 1d;
		private double m_dblPulseWidth = 1d;
		private double m_dblPeriod = 1d;
		private ushort m_Orientation = 0;
		private short m_sXOffset = 0;
		private short m_sYOffset = 0;
		private short m_sZOffset = 0;

		#region IBaseXmlWriter Members
		public override string DefaultFileName
		{
			get { return m_strDefaultFileName; }
		}

		public override string Version
		{
			get { return m_strVersion; }
		}


		public override string Type
		{
			get { return m_strType; }
		}
		#endregion
		#endregion

		#region Properties
		public static string DisplayName
		{
			get { return m_strDisplayName; }
		}

		public double MarkSpeedPercent
		{
			get { return m_dblMarkSpeed; }
			set { m_dblMarkSpeed = value; }
		}

		public double LaserPowerPercent
		{
			get { return m_dblLaserPower; }
			set { m_dblLaserPower = value; }
		}

		public double LaserPowerCompPercent
		{
			get { return m_dblLaserPowerComp; }
			set { m_dblLaserPowerComp = value; }
		}

		public double PulseWidthPercent
		{
			get { return m_dblPulseWidth; }
			set { m_dblPulseWidth = value; }
		}

		public double PeriodPercent
		{
			get { return m_dblPeriod; }
			set { m_dblPeriod = value; }
		}

		public ushort FieldOrientation
		{
			get { return m_Orientation; }
			set { m_Orientation = value; }
		}

		public short XOffset
		{
			get { return m_sXOffset; }
			set { m_sXOffset = value; }
		}

		public short YOffset
		{
			get { return m_sYOffset; }
			set { m_sYOffset = value; }
		}

		public short ZOffset
		{
			get { return m_sZOffset; }
			set { m_sZOffset = value; }
		}
		#endregion

		#region XML Management
		/// <summary>
		/// Read the performance matrix from the provided string.
		/// </summary>
		/// <param name="pstrData">String to parse</param>
		public void FromXML(string pstrData)
		{
			// Empty input leaves all properties unchanged.
			if (pstrData.Length == 0)
				return;

			StringReader loRead = new StringReader(pstrData);
			XmlTextReader loXmlRead = new XmlTextReader(loRead);
			loXmlRead.DtdProcessing = DtdProcessing.Ignore;
			loXmlRead.XmlResolver = null;
			FromXML(loXmlRead);
			loXmlRead.Close();
			loRead.Close();
		}

		/// <summary>
		/// Read the performance matrix from the provided stream.
		/// </summary>
		/// <param name="poData">The stream to use</param>
		public void FromXML(StreamReader poData)
		{
			XmlTextReader loXmlRead = new XmlTextReader(poData);
			loXmlRead.DtdProcessing = DtdProcessing.Ignore;
			loXmlRead.XmlResolver = null;
			FromXML(loXmlRead);
			loXmlRead.Close();
		}

		/// <summary>
		/// Read the performance matrix from the provided XML reader.
		/// </summary>
		/// <param name="pxmlRead">The reader to use</param>
		public void FromXML(XmlTextReader pxmlRead)
		{
			// No type attribute is checked here, so a Data element of any type falls to the
			// default case. This reader accepts any document and simply picks up the element names
			// it knows.
			while (true)
			{
				// One Read per known element moves onto its text, and the next pass finds a
				// non-element node and reads on. For an empty element, that Read lands directly on
				// the next node, which is then handled as usual.
				if (pxmlRead.NodeType == XmlNodeType.Element)
				{
					switch (pxmlRead.Name)
					{
						case "MarkSpeed":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								MarkSpeedPercent = Convert.ToDouble(pxmlRead.Value, usCulture);
							break;
						case "XOffset":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								XOffset = Convert.ToInt16(pxmlRead.Value);
							break;
						case "YOffset":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								YOffset = Convert.ToInt16(pxmlRead.Value);
							break;
						case "ZOffset":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								ZOffset = Convert.ToInt16(pxmlRead.Value);
							break;
						case "FieldOrientation":
							// FieldOrientation is unsigned, so negative text such as -1 throws
							// OverflowException.
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								FieldOrientation = Convert.ToUInt16(pxmlRead.Value);
							break;
						case "LaserPower":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								LaserPowerPercent = Convert.ToDouble(pxmlRead.Value, usCulture);
							break;
						case "LaserPowerComp":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								LaserPowerCompPercent = Convert.ToDouble(pxmlRead.Value, usCulture);
							break;
						case "PulseWidth":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								PulseWidthPercent = Convert.ToDouble(pxmlRead.Value, usCulture);
							break;
						case "Period":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								PeriodPercent = Convert.ToDouble(pxmlRead.Value, usCulture);
							break;
						default:
							pxmlRead.Read();
							break;
					}
				}
				else if (!pxmlRead.Read())
				{
					break;
				}
			}
		}

		public string ToXML()
		{
			// The two string forms differ only in the indent level they pass to XmlHelper.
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
		/// Write the performance matrix to the provided stream.
		/// </summary>
		/// <param name="poWrite">The stream to use</param>
		/// <param name="puiTabIndent">The indentation level</param>
		public void ToXML(XmlTextWriter poWrite, uint puiTabIndent)
		{
			// Each element goes on a new line, one tab deeper than the indent for puiTabIndent.
			// The final line break carries only that indent, so whatever is written next, such as
			// a closing tag, lines up one level out.
			string lstrIndent = XmlHelper.Indent(puiTabIndent);
			poWrite.WriteWhitespace("\r\n" + lstrIndent + "\t");
			// The write order differs from the read order, which does not matter because the
			// reader dispatches on element names.
			poWrite.WriteElementString("LaserPower", LaserPowerPercent.ToString(usCulture));
			poWrite.WriteWhitespace("\r\n" + lstrIndent + "\t");
			poWrite.WriteElementString("LaserPowerComp", LaserPowerCompPercent.ToString(usCulture));
			poWrite.WriteWhitespace("\r\n" + lstrIndent + "\t");
			poWrite.WriteElementString("Period", PeriodPercent.ToString(usCulture));
			poWrite.WriteWhitespace("\r\n" + lstrIndent + "\t");
			poWrite.WriteElementString("PulseWidth", PulseWidthPercent.ToString(usCulture));
			poWrite.WriteWhitespace("\r\n" + lstrIndent + "\t");
			poWrite.WriteElementString("MarkSpeed", MarkSpeedPercent.ToString(usCulture));
			poWrite.WriteWhitespace("\r\n" + lstrIndent + "\t");
			// Offsets and orientation are written with the current culture, matching the
			// culture-less Convert calls that read them.
			poWrite.WriteElementString("XOffset", XOffset.ToString());
			poWrite.WriteWhitespace("\r\n" + lstrIndent + "\t");
			poWrite.WriteElementString("YOffset", YOffset.ToString());
			poWrite.WriteWhitespace("\r\n" + lstrIndent + "\t");
			poWrite.WriteElementString("ZOffset", ZOffset.ToString());
			poWrite.WriteWhitespace("\r\n" + lstrIndent + "\t");
			poWrite.WriteElementString("FieldOrientation", FieldOrientation.ToString());
			poWrite.WriteWhitespace("\r\n" + lstrIndent);
		}

		/// <summary>
		/// Write the XML header to the provided stream.
		/// </summary>
		/// <param name="poWrite">The stream to use</param>
		public void ToXMLHeader(XmlTextWriter poWrite)
		{
			// The header receives this object's Type override, PerformanceMatrixData, and its
			// Version override, 1.0.
			XmlHelper.ToXMLHeader(poWrite, Type, Version);
		}

		/// <summary>
		/// Write the XML footer to the provided stream.
		/// </summary>
		/// <param name="poWrite">The stream to use</param>
		public void ToXMLFooter(XmlTextWriter poWrite)
		{
			XmlHelper.ToXMLFooter(poWrite);
		}
		#endregion
	}
}
