/*
 * Parses a fixed-layout system information record from bytes, writes it back to bytes, and renders
 * it as XML. The byte-array constructor walks the packet with one cursor. It copies each text
 * field into an m_byte buffer and decodes integers and IPv4 addresses into properties. An optional
 * leading "StreamVersion=" header decides whether two optional fields are present. ToBytes writes
 * the buffers and properties back at the same fixed offsets, and ToXML emits one element per field
 * in the same order.
 */
using System;
using System.Text;
using System.Xml;

using CalriNo.CommonLib.Extension;

namespace CalriNo.CommonLib.Protocol
{
    public class SysInfoData : SysInfoReader, IBaseXmlWriter, IByteData
    {
        #region Initialize
        public SysInfoData()
        {
            
        }

        public SysInfoData(String pstrServerName)
        {
            m_strServerName = pstrServerName;
        }

        /// <summary>
        /// Fields are read at fixed widths in order. With stream version 2, the header, serial,
        /// platform, application, object-extension and FPGA fields end at offset 20+16+12+12+12+8 =
        /// 80, the three status words end at 92, the storage path at 156, the two free-storage
        /// words at 164 and the MAC field at 181. A packet shorter than this layout makes
        /// Array.Copy, BitConverter or the byte indexing throw.
        /// </summary>
        public SysInfoData(Byte[] pbPacketStream)
        {
            Int32 i = 0;
            Int32 iStreamVersion = 0; // Stream Version을 판별할때 사용

            // Only the count ArrayEx.ValueLength returns for the first 20 bytes is copied, so the
            // buffer can be shorter than the 20-byte field.
            Int32 iCount = ArrayEx.ValueLength(pbPacketStream, i, 20, Encoding.ASCII);
            m_byteStreamVersion = new Byte[iCount];
            Array.Copy(pbPacketStream, i, m_byteStreamVersion, 0, iCount);

            String strTemp = this.StreamVersion.TrimEnd('\0');
            // When the marker is present, the number after '=' becomes the version (e.g.
            // "StreamVersion=2" gives 2) and the cursor moves past the 20-byte header. Otherwise
            // the version stays 0 and the cursor stays at 0, so the next field is read from the
            // packet start. Int32.Parse throws if the text after '=' is not a number.
            if (strTemp.IndexOf("StreamVersion=") > -1)
            {
                iStreamVersion = Int32.Parse(strTemp.Substring(strTemp.IndexOf('=') + 1, strTemp.Length - (strTemp.IndexOf('=') + 1)));
                i += 20;
            }
            iCount = ArrayEx.ValueLength(pbPacketStream, i, 16, Encoding.ASCII);
            m_byteManufactureSerialNumber = new Byte[iCount];
            Array.Copy(pbPacketStream, i, m_byteManufactureSerialNumber, 0, iCount);
            // The cursor always moves by the full field width, whatever length was copied, so
            // later offsets stay fixed.
            i += 16;
            m_bytePlatformVersion = new Byte[12];
            Array.Copy(pbPacketStream, i, m_bytePlatformVersion, 0, 12);
            i += 12;
            m_byteApplicationVersion = new Byte[12];
            Array.Copy(pbPacketStream, i, m_byteApplicationVersion, 0, 12);
            i += 12;
            // Version 2 or higher carries a 12-byte object-extension field. Below that the field
            // is absent and m_byteObjectExtensionVersion is not assigned here.
            if (iStreamVersion > 1)
            {
                m_byteObjectExtensionVersion = new Byte[12];
                Array.Copy(pbPacketStream, i, m_byteObjectExtensionVersion, 0, 12);
                i += 12;
            }          
            m_byteFPGAFirmwareVersion = new Byte[8];
            Array.Copy(pbPacketStream, i, m_byteFPGAFirmwareVersion, 0, 8);
            i += 8;

            // Each 4-byte word is read as a signed Int32 and cast to UInt32, keeping the bit
            // pattern: -1 becomes 4294967295 in an unchecked context.
            StateCode = (UInt32)BitConverter.ToInt32(pbPacketStream, i);
            i += 4;
            LastError = (UInt32)BitConverter.ToInt32(pbPacketStream, i);
            i += 4;
            FreeTempStorage = (UInt32)BitConverter.ToInt32(pbPacketStream, i);
            i += 4;

            Int32 iPathLength = ArrayEx.ValueLength(pbPacketStream, i, 64);
            m_bytePermStoragePath = new Byte[iPathLength];
            Array.Copy(pbPacketStream, i, m_bytePermStoragePath, 0, iPathLength);
            i += 64;

            FreePermStorage = (UInt32)BitConverter.ToInt32(pbPacketStream, i);
            i += 4;

            // Version 1 or higher adds the 4-byte free USB storage word; otherwise FreeUSBStorage
            // is not assigned and the cursor does not move.
            if (iStreamVersion > 0)
            {
                FreeUSBStorage = (UInt32)BitConverter.ToInt32(pbPacketStream, i);
                i += 4;
            }

            iCount = ArrayEx.ValueLength(pbPacketStream, i, 17, Encoding.ASCII);
            m_byteMACAddress = new Byte[iCount];

            Array.Copy(pbPacketStream, i, m_byteMACAddress, 0, iCount);
            i += 17;


            String strBuffer;
            strBuffer = String.Format("{0}.{1}.{2}.{3}", Convert.ToInt32(pbPacketStream[i]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x01]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x02]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x03]));
            NetMask = System.Net.IPAddress.Parse(strBuffer);
            i += BaseConfig.iIPLength;

            NetAssignType = (UInt32)BitConverter.ToInt32(pbPacketStream, i);
            i += 4;                                                         

            strBuffer = String.Format("{0}.{1}.{2}.{3}", Convert.ToInt32(pbPacketStream[i]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x01]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x02]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x03]));
            Address = System.Net.IPAddress.Parse(strBuffer);
            i += BaseConfig.iIPLength;

            strBuffer = String.Format("{0}.{1}.{2}.{3}", Convert.ToInt32(pbPacketStream[i]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x01]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x02]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x03]));
            ConnectedAddress = System.Net.IPAddress.Parse(strBuffer);
            i += BaseConfig.iIPLength;

            iCount = ArrayEx.ValueLength(pbPacketStream, i, 80);
            m_byteFriendlyName = new Byte[iCount];
            Array.Copy(pbPacketStream, i, m_byteFriendlyName, 0, iCount);
            i += 80;

            iCount = ArrayEx.ValueLength(pbPacketStream, i, 80);
            m_byteConnectedJobName = new Byte[iCount];
            Array.Copy(pbPacketStream, i, m_byteConnectedJobName, 0, iCount);
            i += 80;

            // The port occupies an 8-byte field; only the low 32 bits of the UInt64 survive the
            // cast.
            TCPPortNumber = (UInt32)BitConverter.ToUInt64(pbPacketStream, i);
            i += 8;

            // The head serial number is copied at its full 16 bytes rather than trimmed by
            // ValueLength like the other text fields.
            m_byteMarkHeadSerialNumber = new Byte[16];
            Array.Copy(pbPacketStream, i, m_byteMarkHeadSerialNumber, 0, 16);
            i += 16;

            // The display name joins the friendly name and the MAC text: "Head" and "AB" give
            // "Head (AB)". Without MAC text it is the friendly name alone, and macAddress is set
            // to an empty string.
            if (NodeMACAddress.Length > 0)
            {
                m_strServerName = FriendlyName + " (" + NodeMACAddress + ")";
                this.macAddress = NodeMACAddress;
            }
            else
            {
                m_strServerName = FriendlyName;
                this.macAddress = "";
            }
        }
        #endregion

        #region IByteData 멤버

        /// <summary>
        /// Rebuilds the packet in the layout the parser uses for stream version 2 or higher: the
        /// object-extension and USB fields are always written. Array.Copy throws if any m_byte
        /// buffer it reads is null.
        /// </summary>
        public byte[] ToBytes()
        {
            Byte[] bStateCode = BitConverter.GetBytes(StateCode);
            Byte[] bLastError = BitConverter.GetBytes(LastError);
            Byte[] bFreeTempStorage = BitConverter.GetBytes(FreeTempStorage);
            Byte[] bFreePermStorage = BitConverter.GetBytes(FreePermStorage);
            Byte[] bFreeUSBStorage = BitConverter.GetBytes(FreeUSBStorage);
            Byte[] bNetMask = new Byte[BaseConfig.iIPLength];
            // A null address leaves a zero-filled array of BaseConfig.iIPLength bytes. Otherwise
            // IPAddress.Address is a 64-bit value, so GetBytes yields 8 bytes.
            if(NetMask != null)
            {
                bNetMask = BitConverter.GetBytes(NetMask.Address);
            }
            Byte[] bNetAssignType = BitConverter.GetBytes(NetAssignType);
            Byte[] bAddress = new Byte[BaseConfig.iIPLength];
            if (Address != null)
            {
                bAddress = BitConverter.GetBytes(Address.Address);
            }
            Byte[] bConnectedAddress = new Byte[BaseConfig.iIPLength];
            if (ConnectedAddress != null)
            {
                bConnectedAddress = BitConverter.GetBytes(ConnectedAddress.Address);
            }
            Byte[] bTCPPortNumber = BitConverter.GetBytes(TCPPortNumber);

            // The leading 80 covers the 20-byte header, the 16-byte serial and the 12+12+12+8
            // version fields. The 64, 17, the two 80s and the 16 are the path, MAC, friendly-name,
            // job-name and head-serial widths. Each ternary adds padding when an address array is
            // shorter than BaseConfig.iIPLength, so the field keeps its full width.
            Byte[] bStream = new Byte[80 + bStateCode.Length + bLastError.Length + 
                                       bFreeTempStorage.Length + 64 + bFreePermStorage.Length + bFreeUSBStorage.Length +
                                       17 + bNetMask.Length + ((bNetMask.Length < BaseConfig.iIPLength) ? (BaseConfig.iIPLength - bNetMask.Length) : 0) +
                                       bNetAssignType.Length + bAddress.Length + ((bAddress.Length < BaseConfig.iIPLength) ? (BaseConfig.iIPLength - bAddress.Length) : 0) +
                                       bConnectedAddress.Length + ((bConnectedAddress.Length < BaseConfig.iIPLength) ? (BaseConfig.iIPLength - bConnectedAddress.Length) : 0) +
                                       80 + 80 + bTCPPortNumber.Length + 16];
            Int32 i = 0;
           
            // A buffer shorter than its field is copied at its own length while the cursor jumps
            // the full width. The gap stays zero because a new byte array is zero-filled.
            Array.Copy(m_byteStreamVersion, 0, bStream, i, m_byteStreamVersion.Length);
            i += 20;
            Array.Copy(m_byteManufactureSerialNumber, 0, bStream, i, m_byteManufactureSerialNumber.Length);
            i += 16;
            Array.Copy(m_bytePlatformVersion, 0, bStream, i, m_bytePlatformVersion.Length);
            i += 12;
            Array.Copy(m_byteApplicationVersion, 0, bStream, i, m_byteApplicationVersion.Length);
            i += 12;
            Array.Copy(m_byteObjectExtensionVersion, 0, bStream, i, m_byteObjectExtensionVersion.Length);
            i += 12;
            Array.Copy(m_byteFPGAFirmwareVersion, 0, bStream, i, m_byteFPGAFirmwareVersion.Length);
            i += 8;
            Array.Copy(bStateCode, 0, bStream, i, bStateCode.Length);
            i += bStateCode.Length;
            Array.Copy(bLastError, 0, bStream, i, bLastError.Length);
            i += bLastError.Length;
            Array.Copy(bFreeTempStorage, 0, bStream, i, bFreeTempStorage.Length);
            i += bFreeTempStorage.Length;
            Array.Copy(m_bytePermStoragePath, 0, bStream, i, m_bytePermStoragePath.Length);
            i += 64;
            Array.Copy(bFreePermStorage, 0, bStream, i, bFreePermStorage.Length);
            i += bFreePermStorage.Length;
            Array.Copy(bFreeUSBStorage, 0, bStream, i, bFreeUSBStorage.Length);
            i += bFreeUSBStorage.Length;
            Array.Copy(m_byteMACAddress, 0, bStream, i, m_byteMACAddress.Length);
            i += 17;
            Array.Copy(bNetMask, 0, bStream, i, bNetMask.Length);
            i += bNetMask.Length;
            // Skipping the shortfall gives each address field at least BaseConfig.iIPLength bytes,
            // matching the padding counted in the allocation.
            if (bNetMask.Length < BaseConfig.iIPLength)
            {
                i += (BaseConfig.iIPLength - bNetMask.Length);
            }
            Array.Copy(bNetAssignType, 0, bStream, i, bNetAssignType.Length);
            i += bNetAssignType.Length;
            Array.Copy(bAddress, 0, bStream, i, bAddress.Length);
            i += bAddress.Length;
            if (bAddress.Length < BaseConfig.iIPLength)
            {
                i += (BaseConfig.iIPLength - bAddress.Length);
            }
            Array.Copy(bConnectedAddress, 0, bStream, i, bConnectedAddress.Length);
            i += bConnectedAddress.Length;
            if (bConnectedAddress.Length < BaseConfig.iIPLength)
            {
                i += (BaseConfig.iIPLength - bConnectedAddress.Length);
            }
            Array.Copy(m_byteFriendlyName, 0, bStream, i, m_byteFriendlyName.Length);
            i += 80;
            Array.Copy(m_byteConnectedJobName, 0, bStream, i, m_byteConnectedJobName.Length);
            i += 80;
            // TCPPortNumber is a UInt32 here, so GetBytes gives 4 bytes, which the allocation
            // counts through bTCPPortNumber.Length.
            Array.Copy(bTCPPortNumber, 0, bStream, i, bTCPPortNumber.Length);
            i += bTCPPortNumber.Length;
            Array.Copy(m_byteMarkHeadSerialNumber, 0, bStream, i, m_byteMarkHeadSerialNumber.Length);
            i += 16;

            return bStream;
        }
        #endregion

        #region IBaseXmlWriter 멤버

        public string ToXML()
        {
            return XmlHelper.ToXML(this, 0, false);
        }
        public string ToXML(uint puiTabIndent)
        {
            return XmlHelper.ToXML(this, puiTabIndent, false);
        }
        public string ToXMLHeader()
        {
            return XmlHelper.ToXMLHeader(this);
        }
        public string ToXMLFooter()
        {
            return XmlHelper.ToXMLFooter(this);
        }
        
        /// <summary>
        /// Writes one element per field in packet order, each followed by a line break and the
        /// caller's indent plus one tab. The last break uses the bare indent, so whatever follows
        /// starts at the caller's level. NetMask, Address and ConnectedAddress are dereferenced
        /// with ToString here, so they must be non-null, unlike in ToBytes. The stream-version
        /// header is not written.
        /// </summary>
        public void ToXML(XmlTextWriter poWrite, uint puiTabIndent)
        {

            String strTabIndent = XmlHelper.Indent(puiTabIndent);

            poWrite.WriteElementString("MSN", this.ManufactureSerialNumber);
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("PVer", this.PlatformVersion);
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("AVer", this.ApplicationVersion);
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("ObjExtVer", this.ObjectExtensionVersion);
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("FPGAFirmVer", this.FPGAFirmwareVersion);
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("StateCode", this.StateCode.ToString());
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("LastError", this.LastError.ToString());
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("FreeTempStorage", this.FreeTempStorage.ToString());
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("PermStoragePath", this.PermStoragePath);
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("FreePermStorage", this.FreePermStorage.ToString());
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("FreeUSBStorage", this.FreeUSBStorage.ToString());
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("MAC", this.NodeMACAddress);
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("NetMask", this.NetMask.ToString());
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("NetAssign", this.NetAssignType.ToString());
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("IP", this.Address.ToString());
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("ConnectIP", this.ConnectedAddress.ToString());
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("FriendlyName", this.FriendlyName);
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("ConnectJob", this.ConnectedJobName);
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("Port", this.TCPPortNumber.ToString());
            poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
            poWrite.WriteElementString("HSN", this.MarkHeadSerialNumber);
            poWrite.WriteWhitespace("\r\n" + strTabIndent);
        }

        /// <summary>
        /// Passes this record's Type and Version to XmlHelper to write the opening markup.
        /// </summary>
        public void ToXMLHeader(XmlTextWriter poWrite)
        {
            XmlHelper.ToXMLHeader(poWrite, this.Type, this.Version);
        }

        public void ToXMLFooter(XmlTextWriter poWrite)
        {
            XmlHelper.ToXMLFooter(poWrite);
        }
        #endregion
    }
}
