using System;
using System.IO;
using System.Xml;

namespace CalriNo.CommonLib.Protocol
{
    /// <summary>
    /// Tells a configuration file's kind from the type attribute of its Data element and reads it
    /// with the matching reader.
    /// </summary>
    public class IdentifyReader
    {
        private static readonly Type[] m_ayReaders =
        {
            typeof(AdminConfigData), typeof(ControlConfigReader), typeof(LaserConfigReader),
            typeof(LensConfigReader), typeof(UserConfigReader), typeof(CorrTableReader),
            typeof(PerformanceMatrixData)
        };

        /// <summary>
        /// The file read by the reader whose Type equals Data/@type, or null for any other type.
        /// </summary>
        public static BaseConfig IdentifyConfigurationFile(string pstrPath)
        {
            string strData = File.ReadAllText(pstrPath);
            string strType = null;

            using (XmlTextReader xmlRead = new XmlTextReader(new StringReader(strData)))
            {
                xmlRead.XmlResolver = null;
                while (xmlRead.Read())
                {
                    if (xmlRead.NodeType == XmlNodeType.Element)
                    {
                        if (xmlRead.Name == "Data")
                        {
                            strType = xmlRead.GetAttribute("type");
                        }
                        break;
                    }
                }
            }

            foreach (Type oType in m_ayReaders)
            {
                IBaseXmlReader oReader = (IBaseXmlReader)Activator.CreateInstance(oType);
                if (oReader.Type == strType)
                {
                    oReader.FromXML(strData);
                    return (BaseConfig)oReader;
                }
            }

            return null;
        }
    }
}
