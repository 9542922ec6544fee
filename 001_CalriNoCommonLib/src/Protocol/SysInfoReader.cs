/*
 * Holds device system information with defaults. Most text values are kept as ASCII byte arrays,
 * the friendly name and connected job name as UTF-16 bytes, and numbers and IP addresses as plain
 * values. Each text property decodes its array when read and replaces the array with a fresh
 * encoding when set; the arrays are protected, so subclasses can also fill them directly. The
 * State_ constants are bit values for StateCode. FromXML walks an XML reader looking only for the
 * Data element and rejects the document when its type attribute does not match Type.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.IO.Ports;
using System.Net;
using System.ComponentModel;
using OpenNETCF.ComponentModel;
namespace CalriNo.CommonLib.Protocol
{
	public class SysInfoReader : BaseConfig, IBaseXmlReader
{	
    //@ ATTRIBUTES *********************************************************************

		public const uint Opcode = 0x0001;

		/// <summary>
		/// Text arrays are sized to their current value, not to a fixed width; this default is 15
		/// bytes.
		/// </summary>
		protected byte[] m_byteStreamVersion = (new ASCIIEncoding()).GetBytes("StreamVersion=2");
		protected byte[] m_byteManufactureSerialNumber = (new ASCIIEncoding()).GetBytes("0000000000000000");
		protected byte[] m_bytePlatformVersion = (new ASCIIEncoding()).GetBytes("4.2.0");
		protected byte[] m_byteApplicationVersion = (new ASCIIEncoding()).GetBytes("1.0.0");
		protected byte[] m_byteObjectExtensionVersion = (new ASCIIEncoding()).GetBytes("1.0.0");
		protected byte[] m_byteFPGAFirmwareVersion = (new ASCIIEncoding()).GetBytes("20060101");

		/// <summary>
		/// State_Available is 0, and every other state is a distinct single bit from 0x01 to 0x400,
		/// so states can be combined with | and tested with &amp;.
		/// </summary>
		public const uint State_Available			= 0x00;
		public const uint State_ClientTCP			= 0x01;
		public const uint State_ClientSerial		= 0x02;
		public const uint State_ClientLocal			= 0x04;
		public const uint State_Restarting			= 0x08;
		public const uint State_Waiting				= 0x10;
		public const uint State_Pausing				= 0x20;
		public const uint State_WaitingTCP			= 0x40;
		public const uint State_NotAvailable		= 0x80;
		public const uint State_Error				= 0x100;
		public const uint State_NotFound			= 0x200;
		public const uint State_FPGAFirmwareError	= 0x400;
		private uint m_uiStateCode = 0;

		private uint m_uiLastError = 0;

		protected byte[] m_bytePermStoragePath = (new ASCIIEncoding()).GetBytes("");
		protected byte[] m_byteUSBStoragePath = (new ASCIIEncoding()).GetBytes("");
		private uint m_uiFreeTempStorage = 24000;
		private uint m_uiFreePermStorage = 32000;
		private uint m_uiFreeUSBStorage = 0;

		protected byte[] m_byteMACAddress = (new ASCIIEncoding()).GetBytes("00:00:00:00:00:00");
		private IPAddress m_ipNetMask = IPAddress.Parse("255.255.255.255");

		private string m_strDefaultFileName = "";
		private string m_strType = "SysInfoData";
		private string m_strVersion = "1.0";
		private static readonly string m_strDisplayName = "System Information";

		private uint m_uiNetAssignType = 1;
		private IPAddress m_ipAddress = IPAddress.Parse("127.0.0.1");
		private IPAddress m_ipConnectedAddress = IPAddress.Parse("0.0.0.0");
		/// <summary>
		/// UTF-16 (UnicodeEncoding, little-endian) takes two bytes per character, so "LECDevice" is
		/// stored as 18 bytes.
		/// </summary>
		protected byte[] m_byteFriendlyName = (new UnicodeEncoding()).GetBytes("LECDevice");
		protected byte[] m_byteConnectedJobName = (new UnicodeEncoding()).GetBytes("");
		private ulong m_ulTCPPortNumber = 8631;

		protected byte[] m_byteMarkHeadSerialNumber = (new ASCIIEncoding()).GetBytes("0000000000000000");
		
	// *********************************************** END DEFINE CLASS ATTRIBUTES *****

	// @ CONSTRUCTORS *******************************************************************
		public SysInfoReader()
			: base()
		{
		}
		// @ ACCESSORS **********************************************************************

		#region IConfigData Members

		public override string DefaultFileName
		{
			get
			{
				return m_strDefaultFileName;
			}
		}
		/// <summary>
		/// FromXML compares the Data element's type attribute with this value, so an XML document
		/// must declare "SysInfoData" to be accepted.
		/// </summary>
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

		#endregion
		/// <summary>
		/// Static, so it can be read without an instance; the readonly field cannot change after
		/// type initialization.
		/// </summary>
		public static string DisplayName
		{   // local accessor.
			get
			{
				return m_strDisplayName;
			}
		}
		public string StreamVersion
		{   // local accessor.
			get
			{
				// Decodes only the first ValueLength bytes of the array, so the string may be
				// shorter than the array, while the setter stores the full encoding of the value.
				return Encoding.ASCII.GetString(m_byteStreamVersion, 0, Extension.ArrayEx.ValueLength (m_byteStreamVersion, 0, m_byteStreamVersion.Length, Encoding.ASCII ) );
			}
			set
			{
				// ASCIIEncoding stores any non-ASCII character as '?', and a null value makes
				// GetBytes throw ArgumentNullException before the array is replaced; the same
				// applies to every ASCII setter below.
				m_byteStreamVersion = (new ASCIIEncoding()).GetBytes (value ) ;
			}
		}
		public string ManufactureSerialNumber
		{   // local accessor.
			get
			{
				return Encoding.ASCII.GetString(m_byteManufactureSerialNumber, 0, Extension.ArrayEx.ValueLength (m_byteManufactureSerialNumber, 0, m_byteManufactureSerialNumber.Length, Encoding.ASCII ) );
			}
			set
			{
				m_byteManufactureSerialNumber = (new ASCIIEncoding()).GetBytes (value ) ;
			}
		}
		public string PlatformVersion
		{
			get
			{
				return Encoding.ASCII.GetString(m_bytePlatformVersion, 0, Extension.ArrayEx.ValueLength (m_bytePlatformVersion, 0, m_bytePlatformVersion.Length, Encoding.ASCII ) );
			}
			set
			{
				m_bytePlatformVersion = (new ASCIIEncoding()).GetBytes (value ) ;
			}
		}
		public string ApplicationVersion
		{
			get
			{
				return Encoding.ASCII.GetString(m_byteApplicationVersion, 0, Extension.ArrayEx.ValueLength (m_byteApplicationVersion, 0, m_byteApplicationVersion.Length, Encoding.ASCII ) );
			}
			set
			{
				m_byteApplicationVersion = (new ASCIIEncoding()).GetBytes (value ) ;
			}
		}
		public string ObjectExtensionVersion
		{   // local accessor.
			get
			{
				return Encoding.ASCII.GetString(m_byteObjectExtensionVersion, 0, Extension.ArrayEx.ValueLength (m_byteObjectExtensionVersion, 0, m_byteObjectExtensionVersion.Length, Encoding.ASCII ) );
			}
			set
			{
				m_byteObjectExtensionVersion = (new ASCIIEncoding()).GetBytes (value ) ;
			}
		}

		public string FPGAFirmwareVersion
		{   // local accessor.
			get
			{
				return Encoding.ASCII.GetString(m_byteFPGAFirmwareVersion, 0, Extension.ArrayEx.ValueLength (m_byteFPGAFirmwareVersion, 0, m_byteFPGAFirmwareVersion.Length, Encoding.ASCII ) );
			}
			set
			{
				m_byteFPGAFirmwareVersion = (new ASCIIEncoding()).GetBytes (value ) ;
			}
		}

		/// <summary>
		/// No check is made, so any uint is accepted, whether a single State_ bit, a combination of
		/// bits, or another value.
		/// </summary>
		public uint StateCode
		{   
			// local accessor.
			get
			{
				return m_uiStateCode;
			}
			set
			{
				m_uiStateCode = value;
			}
		}

		public uint LastError
		{
			// local accessor
			get
			{
				return m_uiLastError;
			}
			set
			{
				m_uiLastError = value;
			}
		}

		public string PermStoragePath
		{   // local accessor.
			get
			{
				return Encoding.ASCII.GetString(m_bytePermStoragePath, 0, Extension.ArrayEx.ValueLength (m_bytePermStoragePath, 0, m_bytePermStoragePath.Length, Encoding.ASCII ) );
			}
			set
			{
				m_bytePermStoragePath = (new ASCIIEncoding()).GetBytes (value ) ;
			}
		}
		public string USBStoragePath
		{   // local accessor.
			get
			{
				return Encoding.ASCII.GetString(m_byteUSBStoragePath, 0, Extension.ArrayEx.ValueLength (m_byteUSBStoragePath, 0, m_byteUSBStoragePath.Length, Encoding.ASCII ) );
			}
			set
			{
				m_byteUSBStoragePath = (new ASCIIEncoding()).GetBytes (value ) ;
			}
		}
		public uint FreeTempStorage
		{   // local accessor.
			get
			{
				return m_uiFreeTempStorage;
			}
			set
			{
				m_uiFreeTempStorage = value;
			}
		}
		public uint FreePermStorage
		{   // local accessor.
			get
			{
				return m_uiFreePermStorage;
			}
			set
			{
				m_uiFreePermStorage = value;
			}
		}
		public uint FreeUSBStorage
		{   // local accessor.
			get
			{
				return m_uiFreeUSBStorage;
			}
			set
			{
				m_uiFreeUSBStorage = value;
			}
		}

		public string NodeMACAddress
		{   // local accessor.
			get
			{
				return Encoding.ASCII.GetString(m_byteMACAddress, 0, Extension.ArrayEx.ValueLength (m_byteMACAddress, 0, m_byteMACAddress.Length, Encoding.ASCII ) );
			}
			set
			{
				m_byteMACAddress = (new ASCIIEncoding()).GetBytes (value ) ;
			}
		}
		public IPAddress NetMask
		{   // local accessor.
			get
			{
				return m_ipNetMask;
			}
			set
			{
				m_ipNetMask = value;
			}
		}
		public uint NetAssignType
		{   // local accessor.
			get
			{
				return m_uiNetAssignType;
			}
			set
			{
				m_uiNetAssignType = value;
			}
		}
		public IPAddress Address
		{   // local accessor.
			get
			{
				return m_ipAddress;
			}
			set
			{
				m_ipAddress = value;
			}
		}
		public IPAddress ConnectedAddress
		{   // local accessor.
			get
			{
				return m_ipConnectedAddress;
			}
			set
			{
				m_ipConnectedAddress = value;
			}
		}
		public string FriendlyName
		{   // local accessor.
			get
			{
                // Encoding.Convert narrows each UTF-16 character to one ASCII byte, using '?'
                // outside ASCII; for example, the 18 default bytes become the 9 bytes of
                // "LECDevice". TrimEnd then removes trailing NULs that the decoded span may still
                // contain.
                Byte[] ba = Encoding.Convert(Encoding.Unicode, Encoding.ASCII, m_byteFriendlyName);
                return Encoding.ASCII.GetString(ba, 0, Extension.ArrayEx.ValueLength(ba, 0, ba.Length, Encoding.ASCII)).TrimEnd('\0');
			}
			set
			{
				// The setter stores UTF-16 while the getter returns ASCII, so a value such as "é"
				// reads back as "?".
				m_byteFriendlyName = (new UnicodeEncoding()).GetBytes (value ) ;
			}
		}
		public string ConnectedJobName
		{   // local accessor.
			get
			{
				// Uses the same UTF-16 to ASCII conversion as FriendlyName, but without trimming
				// trailing NULs.
				Byte[] ba = Encoding.Convert(Encoding.Unicode, Encoding.ASCII, m_byteConnectedJobName );
				return Encoding.ASCII.GetString(ba, 0, Extension.ArrayEx.ValueLength (ba, 0, ba.Length, Encoding.ASCII ) );
			}
			set
			{
				m_byteConnectedJobName = (new UnicodeEncoding()).GetBytes (value ) ;
			}
		}
		public ulong TCPPortNumber
		{   // local accessor.
			get
			{
				return m_ulTCPPortNumber;
			}
			set
			{
				m_ulTCPPortNumber = value;
			}
		}

		public string MarkHeadSerialNumber
		{   // local accessor.
			get
			{
				return Encoding.ASCII.GetString(m_byteMarkHeadSerialNumber, 0, Extension.ArrayEx.ValueLength (m_byteMarkHeadSerialNumber, 0, m_byteMarkHeadSerialNumber.Length, Encoding.ASCII ) );
			}
			set
			{
				m_byteMarkHeadSerialNumber = (new ASCIIEncoding()).GetBytes (value ) ;
			}
		}
		public void FromXML(StreamReader poData)
		{
			// Wraps the stream in an XmlTextReader and closes that reader once parsing returns.
			XmlTextReader xmlRead = new XmlTextReader(poData);
			FromXML(xmlRead);
			xmlRead.Close();
		}
		public void FromXML(string pstrData)
		{
			// The StringReader lets XML text be parsed straight from a string; both readers are
			// closed after parsing.
			StringReader sr = new StringReader(pstrData);
			XmlTextReader xmlRead = new XmlTextReader(sr);
			FromXML(xmlRead);
			xmlRead.Close();
			sr.Close();
		}
		/// <summary>
		/// Scans forward node by node until Read returns false. Only the Data element is examined,
		/// and every other element passes by without being stored.
		/// </summary>
		public void FromXML(XmlTextReader pxmlRead)
		{
			String strValue;
			while (true)
			{
				if (pxmlRead.NodeType == XmlNodeType.Element)
				{
					// The switch matches by value and is case sensitive, so an element named
					// "data" is not handled.
					switch (string.Intern (pxmlRead.Name))
					{
					case "Data":
						// A Data element without a type attribute gives null here, and the
						// CompareTo call then throws NullReferenceException rather than
						// FormatException.
						strValue = pxmlRead.GetAttribute("type"); // Order attribute
						if (strValue.CompareTo(Type) != 0)
						{
							throw new FormatException("Parsing " + strValue + " when expecting " + Type);
						}
						// Reading and then continuing re-tests the new current node at the top of
						// the loop; falling through to the bottom Read would skip that node. At
						// the end of input, NodeType becomes None and the next bottom Read ends
						// the loop.
						pxmlRead.Read();
						continue;
					}
				}
				if (!pxmlRead.Read())
					break;
			}
		}
	}
}
