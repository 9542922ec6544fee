/*
 * Builds and parses a framed transmit packet. The frame holds an ASCII identifier, a 4-byte
 * protocol version, two 8-byte address fields whose first four bytes hold an IPv4 address, a
 * 4-byte opcode, a 4-byte payload length and then the payload. The byte-array constructor reads
 * these in order with one cursor. It stops early at the first check that fails and keeps the
 * Initialize defaults for every field it has not reached. ToBytes writes the same layout from the
 * current fields, taking the length word from Data rather than from DataSize.
 */
using System;
using System.Text;

using CalriNo.CommonLib.Extension;

namespace CalriNo.CommonLib.Protocol
{
    public class TransmitPacket
    {
        #region Initialize
        /// <summary>
        /// The identifier as ASCII bytes: the parser compares the stream's prefix against it, and
        /// ToBytes writes it first.
        /// </summary>
        public readonly byte[] Protocol = (new System.Text.ASCIIEncoding()).GetBytes(TransmitIdentify);
        public const Int32 IPLength = 8;

        public const String TransmitIdentify = BasePacket.TransmitIdentify;
        /// <summary>
        /// Header bytes ahead of the payload (identifier, version, two address fields, opcode and
        /// length). A 6-character identifier gives 6+4+16+4+4 = 34.
        /// </summary>
        public static Int32 FixedPacketSize = TransmitIdentify.Length + 4 + (2 * IPLength) + 4 + 4;
         
        private UInt32 m_uiProtocolVersion;
        private System.Net.IPAddress m_ipAddress;
        private System.Net.IPAddress m_ipRequestAddress;
        private UInt32 m_uiOpcode;
        private UInt32 m_uiDataSize;

        public Byte[] Data;

        /// <summary>
        /// Sets the defaults that a short or unrecognised stream leaves in place: version 1, opcode
        /// and size 0, null addresses, with Data still null.
        /// </summary>
        private void Initialize()
        {
            m_uiProtocolVersion = 1;
            m_uiOpcode = 0;
            m_uiDataSize = 0;
            m_ipAddress = null;
            m_ipRequestAddress = null;
        }

        public TransmitPacket()
        {
            Initialize();
        }

        public TransmitPacket(Byte[] pbPacketStream)
        {
            Initialize();
            Int32 i = 0;

            // An empty stream, or one not starting with the identifier, yields a default packet
            // rather than an exception.
            if (i >= pbPacketStream.Length)
            {
                return;
            }

            if (!ArrayEx.CompareTo(pbPacketStream, Protocol, Protocol.Length))
            {
                return;
            }

            i += Protocol.Length;

            if (i + 4 > pbPacketStream.Length)
            {
                return;
            }
            m_uiProtocolVersion = BitConverter.ToUInt32(pbPacketStream, i);
            i += 4;

            // Only four bytes must remain before the address is read, yet the cursor then moves
            // the full IPLength of 8.
            if (i + 4 > pbPacketStream.Length)
            {
                return;
            }
            String strBuffer;
            strBuffer = String.Format("{0}.{1}.{2}.{3}", Convert.ToInt32(pbPacketStream[i]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x01]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x02]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x03]));

            m_ipAddress = System.Net.IPAddress.Parse(strBuffer);
            i += IPLength;
            // extra 4 byte = padding.

            if (i + 4 > pbPacketStream.Length)
            {
                return;
            }
            strBuffer = String.Format("{0}.{1}.{2}.{3}", Convert.ToInt32(pbPacketStream[i]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x01]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x02]),
                                                         Convert.ToInt32(pbPacketStream[i + 0x03]));

            m_ipRequestAddress = System.Net.IPAddress.Parse(strBuffer);
            i += IPLength;
            // extra 4 byte = padding.

            if (i + 4 > pbPacketStream.Length)
            {
                return;
            }
            m_uiOpcode = (UInt32)BitConverter.ToInt32(pbPacketStream, i);
            i += 4;

            if (i + 4 > pbPacketStream.Length)
            {
                return;
            }
            m_uiDataSize = (UInt32)BitConverter.ToInt32(pbPacketStream, i);
            i += 4;

            // With no bytes after the length word, or a declared length larger than what remains,
            // Data stays null while DataSize keeps the value read. For example, a length of 10
            // with 6 bytes left leaves Data null and DataSize 10.
            if (i >= pbPacketStream.Length)
            {
                return;
            }

            if (m_uiDataSize > (UInt32)(pbPacketStream.Length - i))
            {
                return;
            }

            // A zero length leaves Data null rather than an empty array.
            if (m_uiDataSize > 0)
            {
                this.Data = new Byte[m_uiDataSize];
                Array.Copy(pbPacketStream, i, this.Data, 0, (Int32)m_uiDataSize);
                i += (Int32)m_uiDataSize;
            }
        }
        #endregion

        #region Method
        public UInt32 ProtocolVersion
        {
            get
            {
                return m_uiProtocolVersion;
            }
            set
            {
                m_uiProtocolVersion = value;
            }
        }

        public System.Net.IPAddress Address
        {
            get
            {
                return m_ipAddress;
            }
            set
            {
                m_ipAddress = value;
            }
        }

        public System.Net.IPAddress RequestAddress
        {
            get
            {
                return m_ipRequestAddress;
            }
            set
            {
                m_ipRequestAddress = value;
            }
        }

        public UInt32 Opcode
        {
            get
            {
                return m_uiOpcode;
            }
            set
            {
                m_uiOpcode = value;
            }
        }

        public UInt32 DataSize
        {
            get
            {
                return m_uiDataSize;
            }
            set
            {
                m_uiDataSize = value;
            }
        }

        /// <summary>
        /// Writes the header and payload in parse order. DataSize is ignored: the length word is
        /// Data.Length, or 0 when Data is null.
        /// </summary>
        public Byte[] ToBytes()
        {
            Byte[] bProtocolVersion = BitConverter.GetBytes(m_uiProtocolVersion);
            Byte[] bAddress = new Byte[IPLength];
            if (m_ipAddress != null)
            {
                bAddress = BitConverter.GetBytes(m_ipAddress.Address);
            }
            Byte[] bRequestAddress = new Byte[IPLength];
            if (m_ipRequestAddress != null)
            {
                bRequestAddress = BitConverter.GetBytes(m_ipRequestAddress.Address);
            }
            Byte[] bOpcode = BitConverter.GetBytes(m_uiOpcode);
            Byte[] bDataSize = BitConverter.GetBytes((Data != null) ? (UInt32)Data.Length : 0);


            // The total is Protocol.Length + 28 + payload length: 34 + 10 = 44 for a 6-character
            // identifier and a 10-byte payload. The ternaries add room when an address array is
            // shorter than IPLength.
            Byte[] bStream = new Byte[Protocol.Length + bProtocolVersion.Length +
                                        IPLength + ((bAddress.Length < IPLength) ? (IPLength - bAddress.Length) : 0) +
                                        IPLength + ((bRequestAddress.Length < IPLength) ? (IPLength - bRequestAddress.Length) : 0) +
                                        bOpcode.Length + bDataSize.Length + ((Data != null) ? Data.Length : 0)];

            Int32 i = 0;
            Array.Copy(Protocol, 0, bStream, i, Protocol.Length);
            i += Protocol.Length;
            Array.Copy(bProtocolVersion, 0, bStream, i, bProtocolVersion.Length);
            i += bProtocolVersion.Length;
            Array.Copy(bAddress, 0, bStream, i, bAddress.Length);
            i += bAddress.Length;
            if (bAddress.Length < IPLength)
            {
                i += (IPLength - bAddress.Length);
            }
            Array.Copy(bRequestAddress, 0, bStream, i, bRequestAddress.Length);
            i += bRequestAddress.Length;
            if (bRequestAddress.Length < IPLength)
            {
                i += (IPLength - bRequestAddress.Length);
            }
            Array.Copy(bOpcode, 0, bStream, i, bOpcode.Length);
            i += bOpcode.Length;
            Array.Copy(bDataSize, 0, bStream, i, bDataSize.Length);
            i += bDataSize.Length;

            if (Data != null)
            {
                Array.Copy(Data, 0, bStream, i, Data.Length);
                i += Data.Length;
            }

            return bStream;
        }
        #endregion
    }
}
