/*
 * Holds a user calibration set and loads it from XML: X, Y and Z offsets as shorts, X and Y gains,
 * a rotation, and six text variables kept as ASCII bytes. The string and stream overloads of
 * FromXML wrap their input in an XmlTextReader with no resolver and hand it to the XmlTextReader
 * overload. That overload walks every node and maps known element names to property setters
 * through a Hashtable. Equality, hashing and the + operator look only at the rotation, the two
 * gains and the X and Y offsets.
 */
#pragma warning disable 1591

using System;
using System.Collections;
using System.Globalization;
using System.Xml;
using System.IO;

using CalriNo.CommonLib.Extension;


namespace CalriNo.CommonLib.Protocol
{    
    #region UserConfigReader
    /// <summary>
    /// Supplies DefaultFileName, Type and Version by overriding members of BaseConfig. Type is also
    /// the value FromXML demands in the type attribute of the Data element.
    /// </summary>
    public class UserConfigReader : BaseConfig, IBaseXmlReader
    {
        #region Data/Type/Version
        
        public const uint Opcode = 15;
        private static readonly string m_strDisplayName = "User Configuration";
        
        private string m_strDefaultFileName = "UserConfig.xml";

        /// <summary>
        /// FromXML throws FormatException unless the Data element's type attribute matches this
        /// text. A header written by XmlHelper.ToXMLHeader(writer, "UserConfigData", "1.0") is
        /// therefore accepted.
        /// </summary>
        private string m_strType = "UserConfigData";
        /// <summary>
        /// The rev attribute is not compared against this version when parsing.
        /// </summary>
        private string m_strVersion = "1.0";


        public override string DefaultFileName { get { return m_strDefaultFileName; } }

        public override string Type { get { return m_strType; } }
        public override string Version { get { return m_strVersion; } }
        public static string DisplayName { get { return m_strDisplayName; } }
        #endregion

        #region Registers
        /// <summary>
        /// These defaults stay in force for any element the XML lacks, since FromXML only
        /// overwrites the values it finds.
        /// </summary>
        private short m_sXOffset = 0;
        private short m_sYOffset = 0;
        private short m_sZOffset = 0;

        /// <summary>
        /// Gains of 1.0 and a rotation of 0 are the neutral starting point that operator + builds
        /// on, adding each source gain minus 1.
        /// </summary>
        private float m_fXGain = 1.0f;
        private float m_fYGain = 1.0f;
        private float m_fRotation = 0.0f; 

        public UserConfigReader()
        {
        }

        /// <summary>
        /// Offsets span the short range -32768 to 32767. FromXML parses them with Convert.ToInt16,
        /// which throws OverflowException outside that range and FormatException on non-numeric
        /// text.
        /// </summary>
        public short XOffset { get { return m_sXOffset; } set { m_sXOffset = value; } }
        public short YOffset { get { return m_sYOffset; } set { m_sYOffset = value; } }
        public short ZOffset { get { return m_sZOffset; } set { m_sZOffset = value; } }

        public float XGain { get { return m_fXGain; } set { m_fXGain = value; } }
        public float YGain { get { return m_fYGain; } set { m_fYGain = value; } }
        public float Rotation { get { return m_fRotation; } set { m_fRotation = value; } }

        /// <summary>
        /// Each user variable is kept as ASCII bytes. The setters re-encode with ASCIIEncoding,
        /// which turns characters outside ASCII into '?'.
        /// </summary>
        protected Byte[] m_byteUserVar1 = new System.Text.ASCIIEncoding().GetBytes("");
        protected Byte[] m_byteUserVar2 = new System.Text.ASCIIEncoding().GetBytes("");
        protected Byte[] m_byteUserVar3 = new System.Text.ASCIIEncoding().GetBytes("");

        protected Byte[] m_byteUserVar4 = new System.Text.ASCIIEncoding().GetBytes("");
        protected Byte[] m_byteUserVar5 = new System.Text.ASCIIEncoding().GetBytes("");
        protected Byte[] m_byteUserVar6 = new System.Text.ASCIIEncoding().GetBytes("");

        /// <summary>
        /// The getter decodes only the first bytes of the array, as many as the ValueLength
        /// extension returns for the whole array under ASCII.
        /// </summary>
        public String UserVar1 { get { return System.Text.Encoding.ASCII.GetString(m_byteUserVar1, 0, m_byteUserVar1.ValueLength(0, m_byteUserVar1.Length, System.Text.Encoding.ASCII)); } set { m_byteUserVar1 = new System.Text.ASCIIEncoding().GetBytes(value); } }
        public String UserVar2 { get { return System.Text.Encoding.ASCII.GetString(m_byteUserVar2, 0, m_byteUserVar2.ValueLength(0, m_byteUserVar2.Length, System.Text.Encoding.ASCII)); } set { m_byteUserVar2 = new System.Text.ASCIIEncoding().GetBytes(value); } }
        public String UserVar3 { get { return System.Text.Encoding.ASCII.GetString(m_byteUserVar3, 0, m_byteUserVar3.ValueLength(0, m_byteUserVar3.Length, System.Text.Encoding.ASCII)); } set { m_byteUserVar3 = new System.Text.ASCIIEncoding().GetBytes(value); } }
        
        public String UserVar4 { get { return System.Text.Encoding.ASCII.GetString(m_byteUserVar4, 0, m_byteUserVar4.ValueLength(0, m_byteUserVar4.Length, System.Text.Encoding.ASCII)); } set { m_byteUserVar4 = new System.Text.ASCIIEncoding().GetBytes(value); } }
        public String UserVar5 { get { return System.Text.Encoding.ASCII.GetString(m_byteUserVar5, 0, m_byteUserVar5.ValueLength(0, m_byteUserVar5.Length, System.Text.Encoding.ASCII)); } set { m_byteUserVar5 = new System.Text.ASCIIEncoding().GetBytes(value); } }
        public String UserVar6 { get { return System.Text.Encoding.ASCII.GetString(m_byteUserVar6, 0, m_byteUserVar6.ValueLength(0, m_byteUserVar6.Length, System.Text.Encoding.ASCII)); } set { m_byteUserVar6 = new System.Text.ASCIIEncoding().GetBytes(value); } }
        #endregion

        #region XML Reader

        /// <summary>
        /// Parses from a stream with external resource resolution turned off; the reader is closed
        /// once the parse returns normally.
        /// </summary>
        public void FromXML(StreamReader poData)
        {
            XmlTextReader xmlRead = new XmlTextReader(poData);
            xmlRead.XmlResolver = null;
            FromXML(xmlRead);
            xmlRead.Close();
        }

        /// <summary>
        /// An empty string leaves every value unchanged. The string must not be null, since its
        /// Length is read first.
        /// </summary>
        public void FromXML(string pstrData)
        {
            if (pstrData.Length == 0)
                return;

            StringReader strReader = new StringReader(pstrData);
            XmlTextReader xmlRead = new XmlTextReader(strReader);
            xmlRead.XmlResolver = null;

            FromXML(xmlRead);

            xmlRead.Close();
            strReader.Close();
        }

        /// <summary>
        /// The Hashtable in FromXML maps names to these values. The XML tags differ from the names,
        /// such as XOff for XOffset and Data for Type.
        /// </summary>
        private enum Elements
        {
            Type,
            XOffset,
            YOffset,
            ZOffset,
            XGain,
            YGain,
            Rotation,
            UserVar1,
            UserVar2,
            UserVar3,
            UserVar4,
            UserVar5,
            UserVar6,
        }

        /// <summary>
        /// Walks the whole node stream once. Each pass tests the current node and then advances
        /// with Read, so a new reader's start state, which is not an element, is simply stepped
        /// over. Elements with unknown names are ignored but their children are still visited, so a
        /// known element nested inside one is still read.
        /// </summary>
        public void FromXML(XmlTextReader pxmlRead)
        {
            #region Element Switch String-Int

            // Lookup keys are exact element names as returned by Name, compared case-sensitively.
            // A name not in the table gives null and maps to -1 below, which matches no case.
            Hashtable enumStrings = new Hashtable(12 * 2);

            enumStrings.Add("Data", (int)Elements.Type);
            enumStrings.Add("XOff", (int)Elements.XOffset);
            enumStrings.Add("YOff", (int)Elements.YOffset);
            enumStrings.Add("ZOff", (int)Elements.ZOffset);
            enumStrings.Add("XGain", (int)Elements.XGain);
            enumStrings.Add("YGain", (int)Elements.YGain);
            enumStrings.Add("Rotation", (int)Elements.Rotation);
            enumStrings.Add("UserVar1", (int)Elements.UserVar1);
            enumStrings.Add("UserVar2", (int)Elements.UserVar2);
            enumStrings.Add("UserVar3", (int)Elements.UserVar3);
            enumStrings.Add("UserVar4", (int)Elements.UserVar4);
            enumStrings.Add("UserVar5", (int)Elements.UserVar5);
            enumStrings.Add("UserVar6", (int)Elements.UserVar6);

            #endregion

            while (true)
            {
                if (pxmlRead.NodeType == XmlNodeType.Element)
                {
                    String strName = pxmlRead.Name;
                    String strType;

                    switch (enumStrings[strName] == null ? -1 : (int)enumStrings[strName])
                    {
                        #region case Type:
                        case (int)Elements.Type:
                            strType = pxmlRead.GetAttribute("type");

                            // A Data element without the expected type ends the parse with a
                            // FormatException naming both types; values read before it stay set.
                            if (strType.CompareTo(this.Type) != 0)
                                throw new FormatException("Parsing " + strType + " when expecting " + this.Type);
                            
                            // Continue re-tests the node Read reached, so a first child that
                            // directly follows the start tag is not skipped.
                            pxmlRead.Read();
                            continue;
                        #endregion
                        #region case XOffset:
                        // Read steps to the node after the start tag. For <XOff>12</XOff> that
                        // node is the text 12, so XOffset becomes 12, and the Read at the loop end
                        // then moves on to the end tag.
                        case (int)Elements.XOffset:
                            pxmlRead.Read();
                            if (pxmlRead.NodeType == XmlNodeType.Text)
                                this.XOffset = Convert.ToInt16(pxmlRead.Value);
                            break; 
                        #endregion                        
                        #region case YOffset:
                        case (int)Elements.YOffset:
                            pxmlRead.Read();
                            if (pxmlRead.NodeType == XmlNodeType.Text)
                                this.YOffset = Convert.ToInt16(pxmlRead.Value);
                            break; 
                        #endregion                        
                        #region case ZOffset:
                        case (int)Elements.ZOffset:
                            pxmlRead.Read();
                            if (pxmlRead.NodeType == XmlNodeType.Text)
                                this.ZOffset = Convert.ToInt16(pxmlRead.Value);
                            break; 
                        #endregion                        
                        #region case XGain:
                        // Gains and rotation parse with the invariant culture, so a period is the
                        // decimal mark whatever the machine's locale.
                        case (int)Elements.XGain:
                            pxmlRead.Read();
                            if (pxmlRead.NodeType == XmlNodeType.Text)
                                this.XGain = Convert.ToSingle(pxmlRead.Value, CultureInfo.InvariantCulture);
                            break; 
                        #endregion                        
                        #region case YGain:
                        case (int)Elements.YGain:
                            pxmlRead.Read();
                            if (pxmlRead.NodeType == XmlNodeType.Text)
                                this.YGain = Convert.ToSingle(pxmlRead.Value, CultureInfo.InvariantCulture);
                            break; 
                        #endregion                        
                        #region case Rotation:
                        case (int)Elements.Rotation:
                            pxmlRead.Read();
                            if (pxmlRead.NodeType == XmlNodeType.Text)
                                this.Rotation = Convert.ToSingle(pxmlRead.Value, CultureInfo.InvariantCulture);
                            break; 
                        #endregion

                        #region case UserVar1:
                        // The text goes through the UserVar1 setter, so it is stored as ASCII
                        // bytes like the other user variables.
                        case (int)Elements.UserVar1:
                            pxmlRead.Read();
                            if (pxmlRead.NodeType == XmlNodeType.Text)
                                this.UserVar1 = pxmlRead.Value;
                            break;
                        #endregion                        
                        #region case UserVar2:
                        case (int)Elements.UserVar2:
                            pxmlRead.Read();
                            if (pxmlRead.NodeType == XmlNodeType.Text)
                                this.UserVar2 = pxmlRead.Value;
                            break;
                        #endregion                        
                        #region case UserVar3:
                        case (int)Elements.UserVar3:
                            pxmlRead.Read();
                            if (pxmlRead.NodeType == XmlNodeType.Text)
                                this.UserVar3 = pxmlRead.Value;
                            break;
                        #endregion

                        #region case UserVar4:
                        case (int)Elements.UserVar4:
                            pxmlRead.Read();
                            if (pxmlRead.NodeType == XmlNodeType.Text)
                                this.UserVar4 = pxmlRead.Value;
                            break;
                        #endregion
                        #region case UserVar5:
                        case (int)Elements.UserVar5:
                            pxmlRead.Read();
                            if (pxmlRead.NodeType == XmlNodeType.Text)
                                this.UserVar5 = pxmlRead.Value;
                            break;
                        #endregion
                        #region case UserVar6:
                        case (int)Elements.UserVar6:
                            pxmlRead.Read();
                            if (pxmlRead.NodeType == XmlNodeType.Text)
                                this.UserVar6 = pxmlRead.Value;
                            break;
                            #endregion
                    }
                }

                // Read returns false at the end of input, which is the only normal exit. The
                // reader is left open for the caller to close.
                if (pxmlRead.Read() == false)
                    break;
            }
        }
        #endregion

        #region Equals

        /// <summary>
        /// Equality covers Rotation, XGain, XOffset, YGain and YOffset only. Two readers that
        /// differ just in ZOffset or the user variables compare equal, and instances of different
        /// runtime types never do.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null or is different type return false.
            if (obj == null || GetType() != obj.GetType())
                return false;

            // The following cast is safe.
            UserConfigReader p = (UserConfigReader)obj ;
            
            // Floats are compared exactly, so gains that differ in the last bit are unequal.
            return ((Rotation == p.Rotation) && (XGain == p.XGain) && (XOffset == p.XOffset) &&
                         (YGain == p.YGain) && (YOffset == p.YOffset));
        }

        /// <summary>
        /// Mixes the same five values as Equals, so equal objects hash alike. The multiply-add
        /// chain wraps on overflow in the default unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            int hashcode = 17;
            hashcode = hashcode * 37 + Rotation.GetHashCode();
            hashcode = hashcode * 37 + XGain.GetHashCode();
            hashcode = hashcode * 37 + XOffset.GetHashCode();
            hashcode = hashcode * 37 + YGain.GetHashCode();
            hashcode = hashcode * 37 + YOffset.GetHashCode();
            
            return hashcode;
        }

        #endregion

        #region Operator +/-
        /// <summary>
        /// Adds poSrc into poRet in place and returns poRet itself, so a + b changes a. ZOffset and
        /// the user variables are not touched.
        /// </summary>
        public static UserConfigReader operator +(UserConfigReader poRet, UserConfigReader poSrc)
        {
            // Gains combine as deviations from 1: XGain 1.1 plus a source of 1.2 gives 1.1 + 0.2 =
            // 1.3.
            poRet.XGain += poSrc.XGain - 1.0f;
            poRet.YGain += poSrc.YGain - 1.0f;

            // Short additions wrap instead of throwing in an unchecked context: 30000 plus 5000
            // gives -30536.
            poRet.XOffset += poSrc.XOffset;
            poRet.YOffset += poSrc.YOffset;

            poRet.Rotation += poSrc.Rotation;

            return poRet;
        }

        #endregion

    }
    #endregion

}
#pragma warning restore 1591
