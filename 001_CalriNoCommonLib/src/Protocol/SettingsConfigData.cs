/*
 * Adds XML writing to the settings that SettingsConfigReader loads, so one object can both read
 * and write them. The string overloads hand this object to XmlHelper, and the writer overloads
 * emit the header, the Settings element and the footer.
 */
using System;
using System.Xml;

namespace CalriNo.CommonLib.Protocol
{
	public class SettingsConfigData : SettingsConfigReader, IBaseXmlWriter		
	{	
		public SettingsConfigData()
		{
		}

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

			String strTabIndent = XmlHelper.Indent(puiTabIndent);

			// The child element names match the ones SettingsConfigReader looks up. Booleans are
			// written as True or False, which Convert.ToBoolean reads back, so the output
			// round-trips through FromXML.
			poWrite.WriteStartElement("Settings");

			// Write the friendly name
			poWrite.WriteWhitespace("\r\n"+strTabIndent + "\t");
			poWrite.WriteElementString( "FriendlyName", this.FriendlyName);

			// Write the head SN
			poWrite.WriteWhitespace("\r\n"+strTabIndent + "\t");
			poWrite.WriteElementString( "HeadSerialNumber", this.HeadSN.ToString());


			// Write the local mode
			poWrite.WriteWhitespace("\r\n"+strTabIndent + "\t");
			poWrite.WriteElementString( "LocalMode", this.LocalMode.ToString());

			// Write the BreakOK
			poWrite.WriteWhitespace("\r\n"+strTabIndent + "\t");
			poWrite.WriteElementString( "BreakOK", this.BreakConnectOK.ToString());
			
			// Write the client
			poWrite.WriteWhitespace("\r\n"+strTabIndent + "\t");
			poWrite.WriteElementString( "Client", this.HostClient);

			//Write the pendant
			poWrite.WriteWhitespace("\r\n"+strTabIndent + "\t");
			poWrite.WriteElementString( "Pendant", this.HostPendant);

			//Write the user
			poWrite.WriteWhitespace("\r\n"+strTabIndent + "\t");
			poWrite.WriteElementString( "User", this.UserPassword);
	
			//Write the admin
			poWrite.WriteWhitespace("\r\n"+strTabIndent + "\t");
			poWrite.WriteElementString( "Admin", this.AdminPassword);

			// Write the Logging Level
			poWrite.WriteWhitespace("\r\n"+strTabIndent + "\t");
			poWrite.WriteElementString( "LoggingLevel", this.LoggingLevel.ToString());


			// Each child sits on its own line one tab deeper than puiTabIndent; the closing tag
			// returns to puiTabIndent itself.
			poWrite.WriteWhitespace("\r\n"+strTabIndent);

			poWrite.WriteEndElement();					
		}

		public void ToXMLHeader(XmlTextWriter poWrite)
		{
			// The root element is named AdminData, not the Type value, and carries Version.
			XmlHelper.ToXMLHeader(poWrite, "AdminData", Version);
		}

		public void ToXMLFooter(XmlTextWriter poWrite)
		{
			XmlHelper.ToXMLFooter(poWrite);
		}
	}
}
