/*
 * Adds XML output to DataConfigReader's data-channel settings. The string overloads pass this
 * object to XmlHelper. The XmlTextWriter overload writes a DataChannel element whose five children
 * use the names DataConfigReader.FromXML reads, so the output can be read back.
 */
using System;
using System.Xml;

namespace CalriNo.CommonLib.Protocol
{
	public class DataConfigData : DataConfigReader, IBaseXmlWriter
	{
		#region Default Constructor
		public DataConfigData()
		{
		}
		#endregion
		#region Method Section
		#region Public Function
		public string ToXML()
		{
			return XmlHelper.ToXML(this, 0, true);
		}
		public string ToXML(uint puiTabIndent)
		{
			return XmlHelper.ToXML(this, puiTabIndent, true);
		}
		public string ToXMLHeader()
		{
			return XmlHelper.ToXMLHeader(this);
		}
		public string ToXMLFooter()
		{
			return XmlHelper.ToXMLFooter(this);
		}
		public void ToXML(XmlTextWriter poWrite, uint puiTabIndent)
		{
			string strTabs = XmlHelper.Indent(puiTabIndent);

			// Each child goes on its own line one tab deeper than puiTabIndent, and the closing
			// tag returns to the outer indent.
			poWrite.WriteStartElement("DataChannel");
			poWrite.WriteWhitespace("\r\n" + strTabs + "\t");
			poWrite.WriteElementString("Port", Port.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabs + "\t");
			// Reads through the ControlFile getter, so an empty setting is written as the
			// controller's default file name.
			poWrite.WriteElementString("ControlFile", ControlFile);
			poWrite.WriteWhitespace("\r\n" + strTabs + "\t");
			poWrite.WriteElementString("LogFile", LogFile);
			poWrite.WriteWhitespace("\r\n" + strTabs + "\t");
			poWrite.WriteElementString("EnableStreamToFile", EnableStreamToFile.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabs + "\t");
			poWrite.WriteElementString("StreamFile", StreamFile);
			poWrite.WriteWhitespace("\r\n" + strTabs);
			poWrite.WriteEndElement();
		}
		public void ToXMLHeader(XmlTextWriter poWrite)
		{
			// Passes the fixed type AdminData rather than this class's Type value.
			XmlHelper.ToXMLHeader(poWrite, "AdminData", Version);
		}
		public void ToXMLFooter(XmlTextWriter poWrite)
		{
			XmlHelper.ToXMLFooter(poWrite);
		}
		#endregion
		#endregion
	}
}
