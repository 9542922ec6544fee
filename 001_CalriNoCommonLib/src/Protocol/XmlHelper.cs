/*
 * Turns IBaseXmlWriter implementations into XML strings and writes the shared Data envelope around
 * them. The Object overloads write on one XmlTextWriter over a StringWriter. An object that does
 * not implement the interface yields no text. The XmlTextWriter overload of ToXMLHeader writes the
 * XML declaration and opens a Data element carrying type and rev attributes. ToXMLFooter closes
 * that element and the document, so the two must be paired on one writer.
 */
#pragma warning disable 1591

using System;
using System.Xml;
using System.IO;

namespace CalriNo.CommonLib.Protocol
{
    #region XmlHelper
    /// <summary>
    /// Provides utilities and helper methods for working with XmlReader/XmlWriter.
    /// </summary>
    public class XmlHelper
    {
        #region To XML - 4 Variations

        /// <summary>
        /// With bFragment true, only the body from ToXML is returned, without the declaration or
        /// the Data envelope. The indent count is passed through unchanged.
        /// </summary>
        public static String ToXML(Object poWriter, uint puiTabIndent, bool bFragment)
        {
            IBaseXmlWriter baseWriter = poWriter as IBaseXmlWriter;

            if (baseWriter == null)
                return "";

            StringWriter strWriter = new StringWriter();
            XmlTextWriter xmlWrite = new XmlTextWriter(strWriter);

            if (bFragment == false)
                baseWriter.ToXMLHeader(xmlWrite);

            baseWriter.ToXML(xmlWrite, puiTabIndent);

            if (bFragment == false)
                baseWriter.ToXMLFooter(xmlWrite);

            // The writer is closed before the text is read, so buffered output reaches the
            // StringWriter, whose text stays readable after Close.
            xmlWrite.Close();
            strWriter.Close();

            return strWriter.ToString();
        }

        public static String ToXMLHeader(Object poWriter)
        {
            IBaseXmlWriter baseWriter = poWriter as IBaseXmlWriter;

            if (baseWriter == null)
                return "";

            StringWriter strWriter = new StringWriter();
            XmlTextWriter xmlWrite = new XmlTextWriter(strWriter);

            baseWriter.ToXMLHeader(xmlWrite);

            xmlWrite.Close();
            strWriter.Close();

            return strWriter.ToString();
        }

        public static String ToXMLFooter(Object poWriter)
        {
            IBaseXmlWriter baseWriter = poWriter as IBaseXmlWriter;

            if (baseWriter == null)
                return "";

            StringWriter strWriter = new StringWriter();
            XmlTextWriter xmlWrite = new XmlTextWriter(strWriter);

            baseWriter.ToXMLFooter(xmlWrite);

            xmlWrite.Close();
            strWriter.Close();

            return strWriter.ToString();
        } 
        #endregion

        #region To Xml

        /// <summary>
        /// Leaves the Data element open; ToXMLFooter must follow on the same writer to close it.
        /// </summary>
        public static void ToXMLHeader(XmlTextWriter poWrite, string strObjectType, string strRevision)
        {
            poWrite.WriteStartDocument();
            poWrite.WriteWhitespace("\r\n");

            poWrite.WriteStartElement("Data");
            poWrite.WriteAttributeString("type", strObjectType);
            poWrite.WriteAttributeString("rev", strRevision);
        }

        public static void ToXMLFooter(XmlTextWriter poWrite)
        {
            poWrite.WriteEndElement();

            poWrite.WriteEndDocument();
        } 
        #endregion

        #region Tab Indent

        /// <summary>
        /// Builds puiTabIndent tab characters: for example, 3 gives three tabs and 0 gives none.
        /// </summary>
        public static String Indent(uint puiTabIndent)
        {
            string strIndent = "";

            for (uint i = 0; i < puiTabIndent; i++)
                strIndent += "\t";

            return strIndent;
        }
        #endregion
    }
    #endregion
}
#pragma warning restore 1591
