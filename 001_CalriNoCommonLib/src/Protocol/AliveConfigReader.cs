/*
 * Reads only the AliveChannel section of a configuration document, taking its Port and LogFile.
 * That includes the AliveChannel section in the layout that AdminConfigData writes. Text and
 * stream input are wrapped in an XmlTextReader that ignores DTDs and has no resolver. The
 * XmlTextReader overload then skips everything before the AliveChannel start tag and stops at its
 * end tag.
 */
using System;
using System.IO;
using System.Xml;

namespace CalriNo.CommonLib.Protocol
{
    public class AliveConfigReader : BaseConfig, IBaseXmlReader
    {
        public const uint Opcode = 14;

        #region Constructor
        public AliveConfigReader()
        {
        }
        #endregion

        #region Public Properties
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
        static public string DisplayName
        {
            get { return m_strDisplayName; }
        }

        /// <summary>
        /// Parsed with Convert.ToInt32. Unlike AdminConfigData's ushort APort, it accepts negative
        /// values and values above 65535.
        /// </summary>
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
        #endregion


        #region Public Methods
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
            if (pstrData.Length == 0)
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

        /// <summary>
        /// Returns on the AliveChannel end tag and leaves the reader positioned on it. Without that
        /// tag, it returns at end of input. Inside the section, any Port or LogFile element is
        /// applied, however deeply it is nested.
        /// </summary>
        public void FromXML(XmlTextReader pxmlRead)
        {
            bool bIsAlive = false;

            while (true)
            {
                if (pxmlRead.NodeType == XmlNodeType.Element && bIsAlive == true)
                {
                    switch (pxmlRead.Name)
                    {
                        case "Port":
                            pxmlRead.Read();
                            if (pxmlRead.NodeType == XmlNodeType.Text)
                            {
                                Port = Convert.ToInt32(pxmlRead.Value);
                            }

                            break;

                        // An empty LogFile element clears the name to an empty string. An empty
                        // Port, by contrast, keeps its previous value.
                        case "LogFile":
                            pxmlRead.Read();

                            if (pxmlRead.NodeType == XmlNodeType.Text)
                            {
                                LogFile = pxmlRead.Value;
                            }
                            else
                            {
                                LogFile = "";
                            }
                            break;

                        default:
                            pxmlRead.Read();
                            break;
                    }
                }
                else
                {
                    // End tags are not elements, so this else branch handles both entering the
                    // section and the closing tag that ends the read.
                    if (pxmlRead.NodeType == XmlNodeType.Element &&
                        pxmlRead.Name.CompareTo("AliveChannel") == 0)
                    {
                        bIsAlive = true;

                        if (!pxmlRead.Read())
                        {
                            return;
                        }
                    }
                    else if (pxmlRead.NodeType == XmlNodeType.EndElement &&
                        pxmlRead.Name.CompareTo("AliveChannel") == 0)
                    {
                        return;
                    }
                    else
                    {
                        // Until the section starts, every node is passed over here, including
                        // elements named Port or LogFile.
                        if (!pxmlRead.Read())
                        {
                            return;
                        }
                    }
                }
            }
        }
        #endregion

        #region Private Variables
        private string m_strDefaultFileName = "";
        private static readonly string m_strDisplayName = "Alive Information";
        private string m_strType = "AliveConfigData";
        private string m_strVersion = "1.0";

        /// <summary>
        /// Kept when the section or its elements are absent. A document with no AliveChannel is
        /// read to the end and changes nothing.
        /// </summary>
        private int m_iPort = 12203;
        private string m_strLogFile = "AliveThread.txt";
        #endregion
    }
}
