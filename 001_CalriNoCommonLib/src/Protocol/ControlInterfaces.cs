/*
 * Declares the contracts for turning objects into XML text or into bytes, and for loading them
 * back from XML. UserConfigReader implements the reader side, and XmlHelper drives the writer
 * side.
 */
#pragma warning disable 1591
using System;
using System.Xml;

namespace CalriNo.CommonLib.Protocol
{
    #region Xml Interface
    /// <summary>
    /// General prototype for XML serialization methods.
    /// </summary>
    public interface IBaseXmlWriter
    {
        String ToXML();
        String ToXML(uint puiTabIndent);
        String ToXMLHeader();
        String ToXMLFooter();
        /// <summary>
        /// XmlHelper.ToXML calls the header, this body overload and the footer in turn on one
        /// shared writer.
        /// </summary>
        void ToXML(XmlTextWriter poWrite, uint puiTabIndent);
        void ToXMLHeader(XmlTextWriter poWrite);
        void ToXMLFooter(XmlTextWriter poWrite);
    }

    public interface IBaseXmlReader
    {
        void FromXML(System.IO.StreamReader poData);
        void FromXML(string pstrData);
        String Type { get; }
    } 
    #endregion

    public interface IByteData
    {
        byte[] ToBytes();
    } 
}
#pragma warning restore 1591
