/*
 * Holds a laser's settings with built-in defaults and fills them from an XML document.
 * Construction first applies the field defaults, then Initialize seeds the correction table with
 * 256 entries and the init and deinit lists with placeholders. Every FromXML overload ends in the
 * XmlTextReader overload. That overload empties the three lists and walks the nodes, matching each
 * element name to a property and checking a Data element's type attribute against Type. A setting
 * whose element is absent keeps its current value, while the lists hold only what the document
 * supplies. Text settings are kept as byte arrays and decoded on each get.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Text;
using System.Xml.Serialization;
using System.Globalization;
using CalriNo.CommonLib.Extension;

namespace CalriNo.CommonLib.Protocol
{
    /// <summary>
    /// Contains the Laser configuration information.
    /// </summary>
	public class LaserConfigReader : BaseConfig, IBaseXmlReader
	{
        #region Constructor
        /// <summary>
        /// Field initializers have already run when this body starts, so every list exists and is
        /// empty before Initialize fills it.
        /// </summary>
        public LaserConfigReader()
        {
            // The list fields start empty here, so each of Initialize's fill blocks runs on a new
            // instance.
            Initialize();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Overrides BaseConfig and returns the fixed file name held in m_strDefaultFileName.
        /// </summary>
        public override String DefaultFileName 
        { 
            get {return m_strDefaultFileName;} 
        }
        /// <summary>
        /// FromXML compares this value with the type attribute of any Data element and throws
        /// FormatException when they differ.
        /// </summary>
        public override String Type 
        { 
            get {return m_strType;} 
        }
        public override String Version 
        { 
            get {return m_strVersion;} 
        }

        /// <summary>
        /// Static, so callers can show the name without creating an instance.
        /// </summary>
        public static String DisplayName 
        { 
            get{return m_strDisplayName;} 
        }

        /// <summary>
        /// FromXML sets this from the FixedFreq element with Convert.ToBoolean. That call accepts
        /// true or false in any letter case; other text such as 1 throws FormatException.
        /// </summary>
        public bool FixedFreq
        {
            get{return m_bFixedFreq;}
            set{m_bFixedFreq = value;}
        }
        
        public bool FixedPW
		{
			get{return m_bFixedPW;}
            set{m_bFixedPW = value;}
		}

		public bool FixedWatts
		{
			get{return m_bFixedWatts;}
            set{m_bFixedWatts = value;}
		}

		/// <summary>
		/// Filled from an element named WattsUnits, not WattsFlag.
		/// </summary>
		public bool WattsFlag
		{
			get{return m_bWattsFlag;}
            set{m_bWattsFlag = value;}
		}

		public bool ExtPwrCtrl
		{
			get{return m_bExtPwrCtrl;}
            set{m_bExtPwrCtrl = value;}
		}

		public bool UseExtPwrCtrl
		{
			get{return m_bUseExtPwrCtrl;}
            set{m_bUseExtPwrCtrl = value;}
		}

		/// <summary>
		/// Filled from the VisPtr element.
		/// </summary>
		public bool VisiblePointer
		{
			get{return m_bVisiblePointer;}
            set{m_bVisiblePointer = value;}
		}

        /// <summary>
        /// Filled from LENAHigh. The other Laser...High flags are read from LONHigh, LON2High,
        /// LMOD1High, LMOD2High and LFPKHigh in the same way.
        /// </summary>
        public bool LaserEnableHigh
        {
            get{return m_bLaserEnableHigh;}
            set{m_bLaserEnableHigh = value;}
        }
        
        public bool LaserOnHigh
		{
			get{return m_bLaserOnHigh;}
            set{m_bLaserOnHigh = value;}
		}

		public bool LaserOn2High
		{
			get{return m_bLaserOn2High;}
            set{m_bLaserOn2High = value;}
		}

		public int LaserOn2Cfg
		{
			// Parsed from LON2Cfg as a 32-bit integer. Text that is not a whole number throws
			// FormatException.
			get{return m_iLaserOn2Cfg;}
            set{m_iLaserOn2Cfg = value;}
		}

        /// <summary>
        /// mode true=7-bit mode, false = binary mode
        /// </summary>
        public bool LaserPowerMode
		{
			// FromXML sets true only when the LsrPwrMode text, once lowercased, equals 7bit, so
			// 7BIT gives true. Any other text, such as binary, gives false, and an empty element
			// leaves the value unchanged.
			get{return m_bLaserPowerMode;}
            set{m_bLaserPowerMode = value;}
		}

		public bool LaserMOD1High
		{
			get{return m_bLaserMOD1High;}
            set{m_bLaserMOD1High = value;}
		}

		public bool LaserMOD2High
		{
			get{return m_bLaserMOD2High;}
            set{m_bLaserMOD2High = value;}
		}

		public bool LaserFPKHigh
		{
			get{return m_bLaserFPKHigh;}
            set{m_bLaserFPKHigh = value;}
		}

		/// <summary>
		/// Filled from InitLaser. The InitStrings list is kept whatever this flag holds.
		/// </summary>
		public bool InitLaser
		{
			get{return m_bInitLaser;}
            set {m_bInitLaser = value;}
		}

		/// <summary>
		/// Set by a MinPulse element or by the min attribute of a Pulse element, and the later one
		/// in the document wins. For example, Pulse min=5 followed by MinPulse 8 leaves 8.
		/// </summary>
		public int MinPulseWidth
		{
			get{return m_iMinPulseWidth;}
            set{m_iMinPulseWidth = value;}
		}

		/// <summary>
		/// Set by MaxPulse or by Pulse's max attribute. Nothing here checks that it stays at or
		/// above MinPulseWidth.
		/// </summary>
		public int MaxPulseWidth
		{
			get{return m_iMaxPulseWidth;}
            set{m_iMaxPulseWidth = value;}
		}

		/// <summary>
		/// Set by MinBits or by the min attribute of Bits, whichever comes later.
		/// </summary>
		public int MinBits
		{
			get{return m_iMinBits;}
            set{m_iMinBits = value;}
		}

		public int MaxBits
		{
			get{return m_iMaxBits;}
            set{m_iMaxBits = value;}
		}

		/// <summary>
		/// Filled from InitBits. It is not checked against MinBits or MaxBits.
		/// </summary>
		public int InitBits
		{
			get{return m_iInitBits;}
            set{m_iInitBits = value;}
		}

		/// <summary>
		/// Filled from FpsPos. FpsWidth comes from the FpsWidth element.
		/// </summary>
		public int FpsPosition
		{
			get{return m_iFpsPosition;}
            set{m_iFpsPosition = value;}
		}

		public int FpsWidth
		{
			get{return m_iFpsWidth;}
            set{m_iFpsWidth = value;}
		}

		/// <summary>
		/// Filled from LsrPwrDly and defaults to 500.
		/// </summary>
		public int LaserPowerDelay
		{
			get{return m_iLaserPowerDelay;}
            set{m_iLaserPowerDelay = value;}
		}

		/// <summary>
		/// Filled from TickleWidth1. TickleWidth2 uses the TickleWidth2 element.
		/// </summary>
		public int TickleWidth
		{
			get{return m_iTickleWidth;}
            set{m_iTickleWidth = value;}
		}

		/// <summary>
		/// Parsed from TickleFreq1 with usCulture and narrowed from double to float. Text like 5.5
		/// therefore reads as 5.5 whatever the machine's decimal separator is.
		/// </summary>
		public float TickleFrequency
		{
			get{return m_fTickleFrequency;}
            set{m_fTickleFrequency = value;}
		}

        public int TickleWidth2
        {
            get {return m_iTickleWidth2;}
            set {m_iTickleWidth2 = value;}
        }

        public float TickleFrequency2
        {
            get {return m_fTickleFrequency2;}
            set {m_fTickleFrequency2 = value;}
        }

        /// <summary>
        /// Set by MinDuty or by Duty's min attribute. The default range is 0 to 100.
        /// </summary>
        public int MinDutyCycle
        {
            get{return m_iMinDutyCycle;}
            set {m_iMinDutyCycle = value;}
        }

        public int MaxDutyCycle
        {
            get{return m_iMaxDutyCycle;}
            set{m_iMaxDutyCycle = value;}
        }

		/// <summary>
		/// Filled from LsrType. LaserPowerMap comes from LsrPowerMap.
		/// </summary>
		public int LaserType
		{
			get{return m_iLaserType;}
            set{m_iLaserType = value;}
		}

		public int LaserPowerMap
		{
			get{return m_iLaserPowerMap;}
            set{m_iLaserPowerMap = value;}
		}

        /// <summary>
        /// Holds boxed ints. After construction it has 256 entries where entry i holds i, so
        /// CorrTable[10] is 10. FromXML clears it and appends one value per Entry element in
        /// document order, so a document without Entry elements leaves it empty.
        /// </summary>
        public ArrayList CorrTable
        {
            get
            {
                return m_lstCorrTable;
            }
            set
            {
                // Replaces the list object. FromXML and Initialize use whatever list is current,
                // and a null list makes their Count checks throw.
                m_lstCorrTable = value;
            }
        }

		/// <summary>
		/// Filled from InitType as a 32-bit integer.
		/// </summary>
		public int InitType
        {
            get{return m_iInitType;}
            set{m_iInitType = value;}
        }

		/// <summary>
		/// Parsed with Convert.ToUInt32, so negative text such as -1 throws OverflowException. The
		/// default is 0.
		/// </summary>
		public uint BaudRate
		{
			get{return m_uiBaudRate;}
            set{m_uiBaudRate = value;}
		}

		/// <summary>
		/// Set by MinFreq or by Freq's min attribute, both parsed with usCulture. The default range
		/// is 0.02 to 250.
		/// </summary>
		public float MinFrequency
		{
			get{return m_fMinFrequency;}
            set{m_fMinFrequency = value;}
		}

		public float MaxFrequency
		{
			get{return m_fMaxFrequency;}
            set{m_fMaxFrequency = value;}
		}

		/// <summary>
		/// Set by MinWatts or by Watts's min attribute. MaxWatts pairs with it, with defaults 0 and
		/// 70.
		/// </summary>
		public float MinWatts
		{
			get{return m_fMinWatts;}
            set{m_fMinWatts = value;}
		}

		public float MaxWatts
		{
			get{return m_fMaxWatts;}
            set{m_fMaxWatts = value;}
		}

		/// <summary>
		/// Set by MinVolts or by Volts's min attribute. The default range is 0 to 10.
		/// </summary>
		public float MinVolts
		{
			get{return m_fMinVolts;}
            set{m_fMinVolts = value;}
		}

		public float MaxVolts
		{
			get{return m_fMaxVolts;}
            set{m_fMaxVolts = value;}
		}

		/// <summary>
		/// Filled from LsrEnaDly as an unsigned integer. EnableTimeout below comes from LsrEnaTmo.
		/// </summary>
		public uint EnableDelay
		{
			get{return m_uiEnableDelay;}
            set{m_uiEnableDelay = value;}
		}

		public uint EnableTimeout
		{
			get{return m_uiEnableTimeout;}
            set{m_uiEnableTimeout = value;}
		}

        /// <summary>
        /// Kept internally as UTF-16 bytes, unlike the other text settings, which are kept as
        /// ASCII.
        /// </summary>
        public String LaserName
        {
            get
            {
                // Re-encodes the stored UTF-16 bytes as ASCII. Any character outside ASCII comes
                // back as the ASCII encoder's replacement character, so such names do not
                // round-trip.
                byte[] byValue = Encoding.Convert(Encoding.Unicode, Encoding.ASCII, m_byteLaserName);
                // Decodes only the number of bytes that ValueLength reports for the range from 0
                // to the array length, not necessarily the whole array.
                return Encoding.ASCII.GetString(byValue, 0, byValue.ValueLength(0, byValue.Length, Encoding.ASCII));
            }
            set
            {
                // UnicodeEncoding with no arguments writes little-endian UTF-16 without a
                // byte-order mark. A null value throws ArgumentNullException.
                m_byteLaserName = new UnicodeEncoding().GetBytes(value);
            }
        }

        /// <summary>
        /// Filled from the InitStrEOL element. It starts as a zero-length array.
        /// </summary>
        public String LineEnd
        {
            get
            {
                // Like LaserName, decodes only the prefix whose length ValueLength returns.
                return Encoding.ASCII.GetString(m_byteLineEnd, 0, m_byteLineEnd.ValueLength(0, m_byteLineEnd.Length, Encoding.ASCII));
            }
            set
            {
                // Encoded as ASCII, so non-ASCII characters are stored as the replacement
                // character.
                m_byteLineEnd = new ASCIIEncoding().GetBytes(value);
            }
        }

        /// <summary>
        /// Filled from InitStrDelim and stored as ASCII bytes the same way as LineEnd.
        /// </summary>
        public String Delimiter
        {
            get
            {
                return Encoding.ASCII.GetString(m_byteDelimiter, 0, m_byteDelimiter.ValueLength(0, m_byteDelimiter.Length, Encoding.ASCII));
            }
            set
            {
                m_byteDelimiter = new ASCIIEncoding().GetBytes(value);
            }
        }

        /// <summary>
        /// Filled from the Interlock element. It holds whatever text that element carries.
        /// </summary>
        public String InterlockTxtFile
        {
            get
            {
                return Encoding.ASCII.GetString(m_byteInterlockTxtFile, 0, m_byteInterlockTxtFile.ValueLength(0, m_byteInterlockTxtFile.Length, Encoding.ASCII));
            }
            set
            {
                m_byteInterlockTxtFile = new ASCIIEncoding().GetBytes(value);
            }
        }

		/// <summary>
		/// Each item is a byte[] holding ASCII text. There are 20 one-byte placeholders until
		/// FromXML reads a document, which leaves only its InitString elements.
		/// </summary>
		public ArrayList InitStrings
		{
			get{return m_lstInitStrings;}
            set{m_lstInitStrings = value;}
		}

		/// <summary>
		/// Each item is a byte[] holding ASCII text. There are 10 one-byte placeholders until
		/// FromXML reads a document, which leaves only its DeinitString elements.
		/// </summary>
		public ArrayList DeinitStrings
        {
            get{return m_lstDeinitStrings;}
            set{m_lstDeinitStrings = value;}
        }

		/// <summary>
		/// Filled from LsrTiming as an unsigned integer. The default is 49.
		/// </summary>
		public uint LaserTiming
		{
			get{return m_uiLaserTiming;}
            set{m_uiLaserTiming = value;}
		}

		/// <summary>
		/// Filled from LsrModDly as an unsigned integer. The default is 0.
		/// </summary>
		public uint LaserModDelay
        {
            get{return m_uiLaserModDelay;}
            set{m_uiLaserModDelay = value;}
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Initializes all the object data with data from an xml
        /// data structure. If the Data has a type which does not match
        /// the type data_string, an exception is thrown.        
        /// </summary>
        /// <param name="poData">StreamReader containing the XML data.</param>
        public void FromXML(StreamReader poData)
        {
            // Wraps the caller's StreamReader. Parsing starts at that reader's current position.
            XmlTextReader xmlRead = new XmlTextReader(poData);
            // The DTD is skipped and no resolver is set, so no DTD or external entity is loaded
            // while reading.
            xmlRead.DtdProcessing = DtdProcessing.Ignore;
            xmlRead.XmlResolver = null;
            // All parsing happens in the XmlTextReader overload. An exception thrown there skips
            // the Close below and propagates to the caller.
            FromXML(xmlRead);
            xmlRead.Close();
        }

        /// <summary>
        /// Initializes all the object data with data from an xml
        /// data structure. If the Data has a type which does not match
        /// the type data_string, an exception is thrown.        
        /// </summary>
        /// <param name="pstrData">Xml-stringified string representation of the LaserConfig object.</param>
        public void FromXML(String pstrData)
        {
            if (pstrData.Length==0)
                return;

            // Wraps the string so the same reader setup as the stream overload can be used.
            StringReader reader = new StringReader(pstrData);
            XmlTextReader xmlRead = new XmlTextReader(reader);
            xmlRead.DtdProcessing = DtdProcessing.Ignore;
            xmlRead.XmlResolver = null;
            // An exception from parsing propagates before either Close call runs.
            FromXML(xmlRead);
            xmlRead.Close();
            reader.Close();
        }

        /// <summary>
        /// Initializes all the object data with data from an xml
        /// data structure. If the Data has a type which does not match
        /// the type data_string, an exception is thrown.        
        /// </summary>
        /// <param name="pxmlRead">XmlTextReader containing the XML data.</param>
        public void FromXML(XmlTextReader pxmlRead)
        {
            // The lists are emptied before reading, so their contents afterward come only from
            // this document, not from Initialize's defaults or an earlier load.
            if (CorrTable.Count!=0)
                CorrTable.Clear();

            if (InitStrings.Count != 0)
                InitStrings.Clear();

            if (DeinitStrings.Count != 0)
                DeinitStrings.Clear();

            // Loops until Read returns false. Every branch advances the reader at least once, so
            // no node is examined twice.
            while (true)
            {
                // Only element nodes are dispatched. Text, whitespace and end tags fall through to
                // the else branch and are skipped.
                if (pxmlRead.NodeType == XmlNodeType.Element)
                {
                    switch(pxmlRead.Name)
                    {
                        // The Data element is the only check on the document's kind. Its type must
                        // equal Type, for example LaserConfigData, or FormatException is thrown
                        // and reading stops with earlier settings already applied.
                        case "Data":
                            {
                                String value = pxmlRead.GetAttribute("type");
                                if (value.CompareTo(Type)!=0)
                                    throw new FormatException("Parsing " + value + " when expecting " + Type);
                                // Moves into the Data element's content so that its child elements
                                // reach this switch on later iterations.
                                pxmlRead.Read();
                                break;
                            }
                        case "FixedFreq": 
                            {
                                // Moves to the element's content. If that node is Text, it is
                                // parsed. Otherwise, as with an empty element, the setting keeps
                                // its value and the node is handled by the next iteration.
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    FixedFreq=System.Convert.ToBoolean(pxmlRead.Value);
                                break;
                            }
                        case "FixedPW":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    FixedPW=System.Convert.ToBoolean(pxmlRead.Value);
                                break;
                            }
                        case "FixedWatts":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    FixedWatts=System.Convert.ToBoolean(pxmlRead.Value);
                                break;
                            }
                        case "WattsUnits":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    WattsFlag=System.Convert.ToBoolean(pxmlRead.Value);
                                break;
                            }
                        case "ExtPwrCtrl":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    ExtPwrCtrl=System.Convert.ToBoolean(pxmlRead.Value);
                                break;
                            }
                        case "UseExtPwrCtrl":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    UseExtPwrCtrl=System.Convert.ToBoolean(pxmlRead.Value);
                                break;
                            }
                        case "VisPtr":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    VisiblePointer=System.Convert.ToBoolean(pxmlRead.Value);
                                break;
                            }
                        case "LENAHigh":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    LaserEnableHigh=System.Convert.ToBoolean(pxmlRead.Value);
                                break;
                            }
                        case "LONHigh":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    LaserOnHigh=System.Convert.ToBoolean(pxmlRead.Value);
                                break;
                            }
                        case "LON2High":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    LaserOn2High=System.Convert.ToBoolean(pxmlRead.Value);
                                break;
                            }
                        case "LON2Cfg":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    LaserOn2Cfg=System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
                        case "LsrPwrMode":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                {
                                    // ToLower uses the current culture. Only the exact text 7bit
                                    // after lowercasing selects true.
                                    if (pxmlRead.Value.ToLower().CompareTo("7bit")==0)
                                        LaserPowerMode = true;    // 7-bit mode
                                    else
                                        LaserPowerMode = false;  // binary mode
                                }
                                break;
                            }
                        case "LMOD1High":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    LaserMOD1High=System.Convert.ToBoolean(pxmlRead.Value);
                                break;
                            }
                        case "LMOD2High":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    LaserMOD2High=System.Convert.ToBoolean(pxmlRead.Value);
                                break;
                            }
                        case "LFPKHigh":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    LaserFPKHigh=System.Convert.ToBoolean(pxmlRead.Value);
                                break;
                            }
						case "InitLaser":
							{
								pxmlRead.Read();
								if (pxmlRead.NodeType == XmlNodeType.Text)
									InitLaser=System.Convert.ToBoolean(pxmlRead.Value);
								break;
							}
                        case "MinPulse":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    MinPulseWidth=System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
                        case "MaxPulse":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    MaxPulseWidth=System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
                        // Attributes are read before Read is called, because they belong to the
                        // current element. A missing attribute reaches Convert.ToInt32 as null,
                        // which gives 0.
                        case "Pulse":
                            {
                                MinPulseWidth=System.Convert.ToInt32(pxmlRead.GetAttribute("min"));
                                MaxPulseWidth=System.Convert.ToInt32(pxmlRead.GetAttribute("max"));
                                pxmlRead.Read();
                                break;
                            }
                        case "MinBits":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    MinBits=System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
                        case "MaxBits":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    MaxBits=System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
                        case "Bits":
                            {
                                MinBits=System.Convert.ToInt32(pxmlRead.GetAttribute("min"));
                                MaxBits=System.Convert.ToInt32(pxmlRead.GetAttribute("max"));
                                pxmlRead.Read();
                                break;
                            }
                        case "InitBits":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    InitBits=System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
                        case "FpsPos":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    FpsPosition=System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
                        case "FpsWidth":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    FpsWidth=System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
                        case "LsrPwrDly":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    LaserPowerDelay=System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
                        case "TickleWidth1":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    TickleWidth=System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
                        case "TickleFreq1":
                            {
                                pxmlRead.Read();
                                // Decimal text is parsed with usCulture as a double and then cast
                                // to float, so very precise values lose digits.
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    TickleFrequency=(float)System.Convert.ToDouble(pxmlRead.Value, usCulture);
                                break;
                            }
                        case "TickleWidth2":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    TickleWidth2 = System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
                        case "TickleFreq2":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    TickleFrequency2 = (float)System.Convert.ToDouble(pxmlRead.Value, usCulture);
                                break;
                            }
                        case "MinDuty":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    MinDutyCycle=System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
                        case "MaxDuty":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    MaxDutyCycle=System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
                        case "Duty":
                            {
                                MinDutyCycle=System.Convert.ToInt32(pxmlRead.GetAttribute("min"));
                                MaxDutyCycle=System.Convert.ToInt32(pxmlRead.GetAttribute("max"));
                                pxmlRead.Read();
                                break;
                            }
                        case "LsrType":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    LaserType=System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
                        case "LsrPowerMap":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    LaserPowerMap=System.Convert.ToInt32(pxmlRead.Value);
                                break;
                            }
						case "InitType":
							{
								pxmlRead.Read();
								if (pxmlRead.NodeType == XmlNodeType.Text)
									InitType=System.Convert.ToInt32(pxmlRead.Value);
								break;
							}
                        case "BaudRate":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    BaudRate=System.Convert.ToUInt32(pxmlRead.Value);
                                break;
                            }
                        case "MinFreq":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    MinFrequency=(float)System.Convert.ToDouble(pxmlRead.Value, usCulture);
                                break;
                            }
                        case "MaxFreq":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    MaxFrequency=(float)System.Convert.ToDouble(pxmlRead.Value, usCulture);
                                break;
                            }
                        case "Freq":
                            {
                                // Freq, Watts and Volts read their min and max attributes with
                                // usCulture. A missing attribute gives 0.
                                MinFrequency=(float)System.Convert.ToDouble(pxmlRead.GetAttribute("min"), usCulture);
                                MaxFrequency=(float)System.Convert.ToDouble(pxmlRead.GetAttribute("max"), usCulture);
                                pxmlRead.Read();
                                break;
                            }
                        case "MinWatts":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    MinWatts=(float)System.Convert.ToDouble(pxmlRead.Value, usCulture);
                                break;
                            }
                        case "MaxWatts":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    MaxWatts=(float)System.Convert.ToDouble(pxmlRead.Value, usCulture);
                                break;
                            }
                        case "Watts":
                            {
                                MinWatts = (float)System.Convert.ToDouble(pxmlRead.GetAttribute("min"), usCulture);
                                MaxWatts = (float)System.Convert.ToDouble(pxmlRead.GetAttribute("max"), usCulture);
                                pxmlRead.Read();
                                break;
                            }
                        case "MinVolts":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    MinVolts=(float)System.Convert.ToDouble(pxmlRead.Value, usCulture);
                                break;
                            }
                        case "MaxVolts":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    MaxVolts=(float)System.Convert.ToDouble(pxmlRead.Value, usCulture);
                                break;
                            }
                        case "Volts":
                            {
                                MinVolts=(float)System.Convert.ToDouble(pxmlRead.GetAttribute("min"), usCulture);
                                MaxVolts=(float)System.Convert.ToDouble(pxmlRead.GetAttribute("max"), usCulture);
                                pxmlRead.Read();
                                break;
                            }
                        case "LsrEnaDly":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    EnableDelay=System.Convert.ToUInt32(pxmlRead.Value);
                                break;
                            }
                        case "LsrEnaTmo":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    EnableTimeout=System.Convert.ToUInt32(pxmlRead.Value);
                                break;
                            }
                        // Each Entry text is converted to an int and appended. Duplicates are
                        // kept, and the count is not limited to 256.
                        case "Entry":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                {
                                    // Text that is not a whole number throws FormatException,
                                    // leaving the entries appended before it in place.
                                    CorrTable.Add(System.Convert.ToInt32(pxmlRead.Value));
                                }
                                break;
                            }
                        case "LsrName":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    LaserName=pxmlRead.Value;
                                break;
                            }
                        case "InitStrEOL":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    LineEnd=pxmlRead.Value;
                                break;
                            }
                        case "InitStrDelim":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    Delimiter=pxmlRead.Value;
                                break;
                            }
                        case "Interlock":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    InterlockTxtFile=pxmlRead.Value;
                                break;
                            }
                        // Each InitString text becomes a new ASCII byte array. Empty InitString
                        // elements add nothing, so the list can end up shorter than the number of
                        // elements.
                        case "InitString":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    InitStrings.Add(new ASCIIEncoding().GetBytes(pxmlRead.Value));
                                break;
                            }
                        // DeinitString follows the same rule, appending one ASCII byte array per
                        // element that has text.
                        case "DeinitString":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    DeinitStrings.Add(new ASCIIEncoding().GetBytes(pxmlRead.Value));
                                break;
                            }
                        case "LsrTiming":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    LaserTiming=System.Convert.ToUInt32(pxmlRead.Value);
                                break;
                            }
                        case "LsrModDly":
                            {
                                pxmlRead.Read();
                                if (pxmlRead.NodeType == XmlNodeType.Text)
                                    LaserModDelay=System.Convert.ToUInt32(pxmlRead.Value);
                                break;
                            }
                        // Unknown elements are passed over with a single Read. Their text then
                        // goes through the else branch and their children reach the switch, so
                        // unknown wrappers do not hide known settings nested inside them.
                        default:
                            {
                                pxmlRead.Read();
                                break;
                            }
                    }
                }
                else
                {
                    // Read returns false only at the end of input, which is the one way out of the
                    // loop.
                    if (!pxmlRead.Read())
                        break;
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Fills the three lists with defaults, but only lists that are currently empty.
        /// </summary>
        private void Initialize()
        {
            int i;
            //Initialize all stuff only when ArrayList are empty
            if (CorrTable.Count == 0)
            {
                // Builds the identity table, so the value at position i is i, from 0 to 255.
                for(i=0;i<256;i++)
                {
                    CorrTable.Add(i);
                }
            }

            // One array is created and added to every slot, so all placeholders in both lists
            // refer to the same one-byte array.
            byte[] temp = new byte[1];
            if (InitStrings.Count == 0)
            {
                for(i=0;i<20;i++)
                {
                    // Adds 20 references to the shared placeholder.
                    InitStrings.Add(temp);
                }
            }
            if (DeinitStrings.Count == 0)
            {
                for(i=0;i<10;i++)
                {
                    // Adds 10 references to the same placeholder used for InitStrings.
                    DeinitStrings.Add(temp);
                }
            }
        }
        #endregion

        #region Public Fields
        /// <summary>
        /// A const value is compiled into any assembly that reads it, so those assemblies must be
        /// rebuilt if it changes.
        /// </summary>
        public const uint Opcode = 6;
        #endregion

        #region Private Data
        /// <summary>
        /// Shared by every instance and returned by the static DisplayName property.
        /// </summary>
        static private readonly String m_strDisplayName = "Laser Configuration";
        //US culture used to parse "wierdly" formatted numbers (i.e. TickleFrequency)
        private CultureInfo usCulture = new CultureInfo("en-US", false);     // US culture as default
        private String m_strDefaultFileName = "LaserConfig.xml";
        /// <summary>
        /// This value is what a Data element's type attribute must match in FromXML.
        /// </summary>
        private String m_strType = "LaserConfigData";
        private String m_strVersion = "1.0";

        /// <summary>
        /// These defaults apply until FromXML finds the matching element. Most of the signal-level
        /// flags start as true.
        /// </summary>
        private bool m_bFixedFreq = true;
        private bool m_bFixedPW = true;
        private bool m_bFixedWatts = true;
        private bool m_bWattsFlag = false;
        private bool m_bExtPwrCtrl = false;
        private bool m_bUseExtPwrCtrl = false;
        private bool m_bVisiblePointer = false;
        private bool m_bLaserEnableHigh = true;
        private bool m_bLaserOnHigh = true;
        private bool m_bLaserOn2High = true;
        private int m_iLaserOn2Cfg = 2; //means 0b10
        private bool m_bLaserPowerMode = false;
        private bool m_bLaserMOD1High = true;
        private bool m_bLaserMOD2High = true;
        private bool m_bLaserFPKHigh = true;
        private bool m_bInitLaser = false;
        /// <summary>
        /// The default pulse width range is 2 to 65535.
        /// </summary>
        private int m_iMinPulseWidth = 2;
        private int m_iMaxPulseWidth = 65535;
        private int m_iMinBits = 1;
        private int m_iMaxBits = 100;
        private int m_iInitBits = 1;
        private int m_iFpsPosition = 30;
        private int m_iFpsWidth = 0;
        private int m_iLaserPowerDelay = 500;
        private int m_iTickleWidth = 1;
        private float m_fTickleFrequency = 5.0F;
        private int m_iTickleWidth2 = 1;
        private float m_fTickleFrequency2 = 5.0F;
        private int m_iMinDutyCycle = 0;
        private int m_iMaxDutyCycle = 100;
        private int m_iLaserType = 1;
        private int m_iLaserPowerMap = 0;
        /// <summary>
        /// Created empty here. Initialize fills it with 256 identity entries during construction.
        /// </summary>
        private ArrayList m_lstCorrTable = new ArrayList();
        private int m_iInitType = 0;
        private uint m_uiBaudRate = 0;
        private float m_fMinFrequency = 0.02F;
        private float m_fMaxFrequency = 250;
        private float m_fMinWatts = 0.0F;
        private float m_fMaxWatts = 70;
        private float m_fMinVolts = 0.0F;
        private float m_fMaxVolts = 10;
        private uint m_uiEnableDelay = 0;
        private uint m_uiEnableTimeout = 0;
        /// <summary>
        /// Stored as UTF-16 bytes, while the next three fields hold ASCII bytes. All four are
        /// protected, so derived classes can reach the raw bytes directly.
        /// </summary>
        protected byte[] m_byteLaserName =  new UnicodeEncoding().GetBytes("Default Laser");
        /// <summary>
        /// Start as zero-length arrays until the matching property is set.
        /// </summary>
        protected byte[] m_byteLineEnd =  new ASCIIEncoding().GetBytes("");
        protected byte[] m_byteDelimiter =  new ASCIIEncoding().GetBytes("");
        protected byte[] m_byteInterlockTxtFile =  new ASCIIEncoding().GetBytes("");
        /// <summary>
        /// Both lists are empty here and receive their placeholders from Initialize.
        /// </summary>
        private ArrayList m_lstInitStrings = new ArrayList();
        private ArrayList m_lstDeinitStrings = new ArrayList();
        /// <summary>
        /// The default is 49 until an LsrTiming element is read.
        /// </summary>
        private uint m_uiLaserTiming = 49;
        private uint m_uiLaserModDelay = 0;

        #endregion

    }
}
