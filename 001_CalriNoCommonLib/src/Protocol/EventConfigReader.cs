/*
 * Holds the event channel's port and log file, starting from 12202 and EventThread.txt and
 * overwritten from XML text. The StreamReader overload reads the whole stream and passes it to the
 * string overload, which changes only the fields whose elements it finds. Type, Version and
 * DefaultFileName are the BaseConfig overrides that name this record's kind.
 */
using System;
using System.IO;
using System.Xml;

namespace CalriNo.CommonLib.Protocol
{
    /// <summary>
    /// The EventChannel section of the admin settings: the event channel's port and log file.
    /// </summary>
    public class EventConfigReader : BaseConfig, IBaseXmlReader
    {
        public const uint Opcode = 11;

        public EventConfigReader()
        {
        }

        public override string DefaultFileName
        {
            get { return ""; }
        }

        public override string Type
        {
            get { return "EventConfigData"; }
        }

        public override string Version
        {
            get { return "1.0"; }
        }

        static public string DisplayName
        {
            get { return "Event Information"; }
        }

        public int Port
        {
            get { return m_iPort; }
            set { m_iPort = value; }
        }

        public string LogFile
        {
            get { return m_strLogFile; }
            set { m_strLogFile = value; }
        }

        public void FromXML(StreamReader poData)
        {
            FromXML(poData.ReadToEnd());
        }

        /// <summary>
        /// Reads the first EventChannel element; an empty string, or text without one, keeps the
        /// defaults of 12202 and EventThread.txt.
        /// </summary>
        public void FromXML(string pstrData)
        {
            if (pstrData.Length == 0)
            {
                return;
            }

            XmlDocument oDoc = new XmlDocument();
            // No external resource named in the text is loaded while the document is parsed.
            oDoc.XmlResolver = null;
            oDoc.LoadXml(pstrData);
            // The leading // finds an EventChannel element at any depth; when there are several,
            // the first in document order is read.
            XmlNode oChannel = oDoc.SelectSingleNode("//EventChannel");
            if (oChannel == null)
            {
                return;
            }

            XmlNode oPort = oChannel.SelectSingleNode("Port");
            // An empty Port element keeps the earlier value; for example <Port>12300</Port> sets
            // 12300. Text that is not an integer makes Convert.ToInt32 throw, and nothing here
            // catches it.
            if (oPort != null && oPort.InnerText.Length > 0)
            {
                Port = Convert.ToInt32(oPort.InnerText);
            }

            XmlNode oLogFile = oChannel.SelectSingleNode("LogFile");
            // Unlike Port, an empty LogFile element is taken as it is and sets an empty file name.
            if (oLogFile != null)
            {
                LogFile = oLogFile.InnerText;
            }
        }

        private int m_iPort = 12202;
        private string m_strLogFile = "EventThread.txt";
    }
}
