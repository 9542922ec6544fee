/*
 * Builds and parses a binary packet that starts with the ASCII bytes of BasePacket.ServerIdentify.
 * These are followed by a protocol version, two IPv4 addresses, a packet count and number, an
 * opcode, a payload length and the payload. The byte-array constructor decodes a received stream
 * into the fields, and ToBytes writes them back out in the same order and widths, so its output
 * can be read by that constructor. Numbers go through BitConverter, so they use the machine's byte
 * order in both directions.
 */
using System;
using System.Net;
using System.Text;
using CalriNo.CommonLib.Extension;

namespace CalriNo.CommonLib.Protocol
{
	public class ServerAdPacket
	{
		public readonly byte[] Protocol = (new ASCIIEncoding().GetBytes(BasePacket.ServerIdentify));
		/// <summary>
		/// Width in bytes of each address slot on the wire; decoding reads only the first four
		/// bytes of a slot but skips all eight.
		/// </summary>
		public static int iIPLength = 8;

		private uint m_uiProtocolVersion;
		private IPAddress m_ipAddress;
		private IPAddress m_ipRequestAddress;
		private ushort m_usPacketCount;
		private ushort m_usPacketNumber;
		private uint m_uiOpcode;
		private uint m_uiDataSize;
		public byte[] Data;

		public ServerAdPacket()
		{
			m_uiProtocolVersion = 1;
			m_usPacketCount = 1;
			m_usPacketNumber = 0;
			m_uiOpcode = 0;
			m_uiDataSize = 0;
			m_ipAddress = null;
			m_ipRequestAddress = null;
		}
		public ServerAdPacket(byte[] pbPacketStream)
		{
			// With P = Protocol.Length, the offsets are: version at P, address at P+4, request
			// address at P+12, packet count at P+20, packet number at P+22, opcode at P+24, data
			// size at P+28, payload from P+32.
			int idx = 0;

			// If the leading bytes do not match Protocol, every field keeps its type default:
			// version 0, null addresses, zero count, number, opcode and size, and null Data.
			if (!pbPacketStream.CompareTo(Protocol, Protocol.Length))
				return;
			idx += Protocol.Length;

			m_uiProtocolVersion = BitConverter.ToUInt32(pbPacketStream, idx);
			idx += 4;

			String strBuffer = String.Format("{0}.{1}.{2}.{3}",
				Convert.ToInt32(pbPacketStream[idx]),
				Convert.ToInt32(pbPacketStream[idx + 1]),
				Convert.ToInt32(pbPacketStream[idx + 2]),
				Convert.ToInt32(pbPacketStream[idx + 3]));

			m_ipAddress = IPAddress.Parse(strBuffer);

			idx += iIPLength;

			strBuffer = String.Format("{0}.{1}.{2}.{3}",
				Convert.ToInt32(pbPacketStream[idx]),
				Convert.ToInt32(pbPacketStream[idx + 1]),
				Convert.ToInt32(pbPacketStream[idx + 2]),
				Convert.ToInt32(pbPacketStream[idx + 3]));

			m_ipRequestAddress = IPAddress.Parse(strBuffer);

			idx += iIPLength;

			m_usPacketCount = BitConverter.ToUInt16(pbPacketStream, idx);
			idx += 2;

			m_usPacketNumber = BitConverter.ToUInt16(pbPacketStream, idx);
			idx += 2;

			// The signed read is cast to uint, which keeps its bit pattern.
			m_uiOpcode = (uint)BitConverter.ToInt32(pbPacketStream, idx);
			idx += 4;

			m_uiDataSize = (uint)BitConverter.ToInt32(pbPacketStream, idx);
			idx += 4;

			if(m_uiDataSize > 0)
			{
				// A declared payload longer than the remaining bytes throws instead of reading
				// past the end; a size of zero leaves Data null.
				if (m_uiDataSize > (uint)(pbPacketStream.Length - idx))
					throw new ArgumentException("Packet data size exceeds packet length.", "pbPacketStream");
				Data = new byte[m_uiDataSize];
				Array.Copy(pbPacketStream, idx, Data, 0, (int)m_uiDataSize);
				idx += (int)m_uiDataSize;
			}
		}


		///<summary>
		/// Protocol Version
		///</summary>
		public uint ProtocolVersion
		{
			get { return m_uiProtocolVersion; }
			set{ m_uiProtocolVersion = value; }
		}

		///<summary>
		/// Current IP address
		///</summary>
		public IPAddress Address
		{
			get { return m_ipAddress; }
			set{ m_ipAddress = value; }
		}

		///<summary>
		/// Request IP address
		///</summary>
		public IPAddress RequestAddress
		{
			get { return m_ipRequestAddress; }
			set{ m_ipRequestAddress = value; }
		}

		public ushort PacketCount
		{
			get { return m_usPacketCount; }
			set{ m_usPacketCount = value; }
		}

		public ushort PacketNumber
		{
			get { return m_usPacketNumber; }
			set{ m_usPacketNumber = value; }
		}

		public uint Opcode
		{
			get { return m_uiOpcode; }
			set{ m_uiOpcode = value; }
		}

		public uint DataSize
		{
			get { return m_uiDataSize; }
			set{ m_uiDataSize = value; }
		}

		public byte[] ToBytes()
		{
			byte[] bProtocolVersion = BitConverter.GetBytes(m_uiProtocolVersion); 
			byte[] bIPAddress = new byte[iIPLength];
			if (m_ipAddress != null)
				bIPAddress = BitConverter.GetBytes(m_ipAddress.Address);
			byte[] bIPRequestAddress = new byte[iIPLength];
			if (m_ipRequestAddress != null)
				bIPRequestAddress = BitConverter.GetBytes(m_ipRequestAddress.Address);
			byte[] bPacketCount = BitConverter.GetBytes(m_usPacketCount);
			byte[] bPacketNumber = BitConverter.GetBytes(m_usPacketNumber);
			byte[] bOpcode = BitConverter.GetBytes(m_uiOpcode);
			byte[] bDataSize = BitConverter.GetBytes(m_uiDataSize);

			// The size is the sum of every field width plus Data.Length; the padding terms keep
			// each address slot at iIPLength bytes.
			byte[] Image = new byte[Protocol.Length + bProtocolVersion.Length +
				bIPAddress.Length + (bIPAddress.Length < iIPLength ? (iIPLength - bIPAddress.Length) : 0) + 
				bIPRequestAddress.Length + (bIPRequestAddress.Length < iIPLength ? (iIPLength - bIPRequestAddress.Length) : 0) + 
				bPacketCount.Length + bPacketNumber.Length +
				bOpcode.Length +
				bDataSize.Length + (Data == null ? 0 : Data.Length)];

			int idx = 0;
			Array.Copy(Protocol, 0, Image, idx, Protocol.Length);
			idx += Protocol.Length;

			Array.Copy(bProtocolVersion, 0, Image, idx, bProtocolVersion.Length);
			idx += bProtocolVersion.Length;

			Array.Copy(bIPAddress, 0, Image, idx, bIPAddress.Length);
			idx += bIPAddress.Length;
			if (bIPAddress.Length < iIPLength)
				idx += (iIPLength - bIPAddress.Length);

			Array.Copy(bIPRequestAddress, 0, Image, idx, bIPRequestAddress.Length);
			idx += bIPRequestAddress.Length;
			if (bIPRequestAddress.Length < iIPLength)
				idx += (iIPLength - bIPRequestAddress.Length);

			Array.Copy(bPacketCount, 0, Image, idx, bPacketCount.Length);
			idx += bPacketCount.Length;

			Array.Copy(bPacketNumber, 0, Image, idx, bPacketNumber.Length);
			idx += bPacketNumber.Length;

			Array.Copy(bOpcode, 0, Image, idx, bOpcode.Length);
			idx += bOpcode.Length;

			Array.Copy(bDataSize, 0, Image, idx, bDataSize.Length);
			idx += bDataSize.Length;


			// The payload is copied only when DataSize is nonzero, and Data must then be non-null;
			// the image length is counted from Data.Length, not from DataSize.
			if(m_uiDataSize > 0)
			{
				Array.Copy(Data, 0, Image, idx, Data.Length);
				idx += Data.Length;
			}

			return Image;
		}

	}
}
