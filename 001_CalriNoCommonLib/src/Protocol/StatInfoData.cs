/*
 * Decodes a status packet from a byte array into fields held by the StatInfoReader base, encodes
 * those fields back into bytes, and writes them as XML elements. The constructor first copies
 * ASCII version text from at most the first 20 bytes. Only when that text contains
 * "StreamVersion=" does it skip the 20-byte slot and parse the number after '='; that number
 * decides whether the digital I/O value is read as 2 bytes, as 4 bytes, or not at all. ToBytes
 * writes the fields in the same order with BitConverter and always reserves the 20-byte slot. The
 * XML methods pass the enclosing element to XmlHelper and write only the field elements
 * themselves.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.IO.Ports;

namespace CalriNo.CommonLib.Protocol
{
	/// <summary>
	/// All field state comes from the base class; this type only adds conversions between that
	/// state and bytes or XML.
	/// </summary>
	public class StatInfoData : StatInfoReader, IBaseXmlWriter, IByteData
	{
		public StatInfoData()
			: base()
		{
		}

		/// <summary>
		/// Reads each field at iIndex, then advances iIndex by that field's width, in the machine
		/// byte order BitConverter uses; if the array is too short for any read, BitConverter
		/// throws.
		/// </summary>
		public StatInfoData(byte[] pbPacketStream)
		{
			int iIndex = 0;

			// Stream version major
			int streamversion = 0;

			// Get the GCS Stream
			int nLen = Extension.ArrayEx.ValueLength(pbPacketStream, iIndex, 20, Encoding.ASCII);
			// The copy is kept even when the text lacks the version marker, and ToBytes later
			// writes these same bytes into its 20-byte slot.
			m_byteStreamVersion = new byte[nLen];
			Array.Copy(pbPacketStream, iIndex, m_byteStreamVersion, 0, nLen);

			// 1.0.0 packets didn't have the Stream version along with the PC counter, so only worry about this data if
			// there is data in this variable

			string strStreamVersion = StreamVersion.TrimEnd('\0');
			// Example: for "StreamVersion=2" the '=' is at index 13, so Substring(14, 1) gives "2"
			// and streamversion becomes 2; text after '=' that is not a number makes Int32.Parse
			// throw FormatException.
			if (strStreamVersion.IndexOf("StreamVersion=") > -1)
			{
				streamversion = Int32.Parse(strStreamVersion.Substring(strStreamVersion.IndexOf('=') + 1,
					strStreamVersion.Length - (strStreamVersion.IndexOf('=') + 1)));

				// Fields start at offset 20 only when the marker is found; otherwise they start at
				// offset 0 and streamversion stays 0.
				iIndex += 20;
			}

			// ToBoolean treats any nonzero byte as true. For version 2 the offsets run: X ack 20,
			// Y ack 21, positions 22 to 29, temperature flags 30 and 31, controller temperature
			// 32, power flags 34 and 35, Interlock 36, DIO 38.
			XPositionAck  = BitConverter.ToBoolean(pbPacketStream, iIndex);
			iIndex++;
			YPositionAck  = BitConverter.ToBoolean(pbPacketStream, iIndex);
			iIndex++;
			XPosition = BitConverter.ToInt16(pbPacketStream, iIndex);
			iIndex += 2;
			YPosition = BitConverter.ToInt16(pbPacketStream, iIndex);
			iIndex += 2;
			XActualPosition = BitConverter.ToInt16(pbPacketStream, iIndex);
			iIndex += 2;
			YActualPosition = BitConverter.ToInt16(pbPacketStream, iIndex);
			iIndex += 2;
			XTemperatureStatus  = BitConverter.ToBoolean(pbPacketStream, iIndex);
			iIndex++;
			YTemperatureStatus = BitConverter.ToBoolean(pbPacketStream, iIndex);
			iIndex++;
			ControllerTemperatureStatus = BitConverter.ToInt16(pbPacketStream, iIndex);
			iIndex += 2;
			XPowerStatus = BitConverter.ToBoolean(pbPacketStream, iIndex);
			iIndex++;
			YPowerStatus = BitConverter.ToBoolean(pbPacketStream, iIndex);
			iIndex++;
			Interlock = BitConverter.ToUInt16(pbPacketStream, iIndex);
			iIndex += 2;

			// When streamversion is 0, or any value other than 1 or 2, neither branch runs:
			// CurrentDIO is not set here and JobMarker follows Interlock directly.
			if (streamversion == 1)
			{
				CurrentDIO = BitConverter.ToUInt16(pbPacketStream, iIndex);
				iIndex += 2;
			}
			else if (streamversion == 2)
			{
				CurrentDIO = BitConverter.ToUInt32(pbPacketStream, iIndex);
				iIndex += 4;
			}
			
			// Worked totals: version 2 ends at byte 48, version 1 at byte 46, and a packet without
			// the marker at byte 24.
			JobMarker = BitConverter.ToUInt16(pbPacketStream, iIndex);
			iIndex += 2;
			JobDataCounter = BitConverter.ToInt32(pbPacketStream, iIndex);
			iIndex += 4;
		}

		#region IByteData Members

		/// <summary>
		/// Always writes a 20-byte version slot followed by the fields. Counting only the lengths
		/// from the next lines, for example: 20 + 1+1+2+2+2+2+1+1+2+1+1+2 + DIO + 2 + 4. The DIO
		/// takes 2 bytes for stream version 1, as the constructor reads it, and else 4.
		/// </summary>
		public byte[] ToBytes()
		{
			byte[] bXPosAck = BitConverter.GetBytes(XPositionAck);
			byte[] bYPosAck = BitConverter.GetBytes(YPositionAck);
			byte[] bXPos = BitConverter.GetBytes(XPosition);
			byte[] bYPos = BitConverter.GetBytes(YPosition);
			byte[] bXAPos = BitConverter.GetBytes(XActualPosition);
			byte[] bYAPos = BitConverter.GetBytes(YActualPosition);
			byte[] bXTemp = BitConverter.GetBytes(XTemperatureStatus);
			byte[] bYTemp = BitConverter.GetBytes(YTemperatureStatus);
			byte[] bCntrTemp = BitConverter.GetBytes(ControllerTemperatureStatus);
			byte[] bXPower = BitConverter.GetBytes(XPowerStatus);
			byte[] bYPower = BitConverter.GetBytes(YPowerStatus);
			byte[] bInterlock = BitConverter.GetBytes(Interlock);
			// The test compares the exact trimmed text, so only "StreamVersion=1" takes the ushort
			// cast, which keeps only the low 16 bits; any other text, including a copy without the
			// marker, takes the other branch.
			byte[] bCurrentDIO = (StreamVersion.TrimEnd('\0') == "StreamVersion=1") ? BitConverter.GetBytes((ushort)CurrentDIO) : BitConverter.GetBytes(CurrentDIO);
			byte[] bJobMarker = BitConverter.GetBytes(this.JobMarker);
			byte[] bJobDataCntr = BitConverter.GetBytes(JobDataCounter);

			// A new array starts zeroed, so a shorter version text leaves zero padding in the
			// slot; for example, the 15 bytes of "StreamVersion=2" are followed by 5 zeros.
			byte[] byteStream = new byte[20 + bXPosAck.Length + bYPosAck.Length + bXPos.Length + bYPos.Length + bXAPos.Length
				+ bYAPos.Length + bXTemp.Length + bYTemp.Length + bCntrTemp.Length + bXPower.Length + bYPower.Length 
				+ bInterlock.Length + bCurrentDIO.Length + bJobMarker.Length + bJobDataCntr.Length];

			int nStreamIndex = 0;

			Array.Copy(this.m_byteStreamVersion, 0, byteStream, nStreamIndex, m_byteStreamVersion.Length);
			// The index advances by a fixed 20 regardless of the copied length, which keeps later
			// fields at the offsets the constructor uses when it finds the marker.
			nStreamIndex += 20;

			Array.Copy(bXPosAck, 0, byteStream, nStreamIndex, bXPosAck.Length);
			nStreamIndex += bXPosAck.Length;

			Array.Copy(bYPosAck, 0, byteStream, nStreamIndex, bYPosAck.Length);
			nStreamIndex += bYPosAck.Length;

			Array.Copy(bXPos, 0, byteStream, nStreamIndex, bXPos.Length);
			nStreamIndex += bXPos.Length;

			Array.Copy(bYPos, 0, byteStream, nStreamIndex, bYPos.Length);
			nStreamIndex += bYPos.Length;

			Array.Copy(bXAPos, 0, byteStream, nStreamIndex, bXAPos.Length);
			nStreamIndex += bXAPos.Length;

			Array.Copy(bYAPos, 0, byteStream, nStreamIndex, bYAPos.Length);
			nStreamIndex += bYAPos.Length;

			Array.Copy(bXTemp, 0, byteStream, nStreamIndex, bXTemp.Length);
			nStreamIndex += bXTemp.Length;

			Array.Copy(bYTemp, 0, byteStream, nStreamIndex, bYTemp.Length);
			nStreamIndex += bYTemp.Length;

			Array.Copy(bCntrTemp, 0, byteStream, nStreamIndex, bCntrTemp.Length);
			nStreamIndex += bCntrTemp.Length;

			Array.Copy(bXPower, 0, byteStream, nStreamIndex, bXPower.Length);
			nStreamIndex += bXPower.Length;

			Array.Copy(bYPower, 0, byteStream, nStreamIndex, bYPower.Length);
			nStreamIndex += bYPower.Length;

			Array.Copy(bInterlock, 0, byteStream, nStreamIndex, bInterlock.Length);
			nStreamIndex += bInterlock.Length;

			Array.Copy(bCurrentDIO, 0, byteStream, nStreamIndex, bCurrentDIO.Length);
			nStreamIndex += bCurrentDIO.Length;

			Array.Copy(bJobMarker, 0, byteStream, nStreamIndex, bJobMarker.Length);
			nStreamIndex += bJobMarker.Length;

			Array.Copy(bJobDataCntr, 0, byteStream, nStreamIndex, bJobDataCntr.Length);
			nStreamIndex += bJobDataCntr.Length;

			return byteStream;
		}
		#endregion

		#region IXmlWriter Members and overrides

		/// <summary>
		/// Uses indent 0.
		/// </summary>
		public string ToXML()
		{
			return XmlHelper.ToXML(this, 0, false);
		}
		public string ToXML(UInt32 puiTabIndent)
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
		/// Writes only the field elements, each followed by a newline and the indent; the first
		/// eleven separators add one extra tab. ToString renders the boolean fields as "True" or
		/// "False".
		/// </summary>
		public void ToXML(XmlTextWriter poWrite, UInt32 puiTabIndent)
		{
			string strTabIndent = XmlHelper.Indent(puiTabIndent);

			poWrite.WriteElementString("XPosAck", this.XPositionAck.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
			poWrite.WriteElementString("YPosAck", this.YPositionAck.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
			poWrite.WriteElementString("XPos", this.XPosition.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
			poWrite.WriteElementString("YPos", this.YPosition.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
			poWrite.WriteElementString("XActPos", this.XActualPosition.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
			poWrite.WriteElementString("YActPos", this.YActualPosition.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
			poWrite.WriteElementString("XTemp", this.XTemperatureStatus.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
			poWrite.WriteElementString("YTemp", this.YTemperatureStatus.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
			poWrite.WriteElementString("ContrlTemp", this.ControllerTemperatureStatus.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
			poWrite.WriteElementString("XPower", this.XPowerStatus.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
			poWrite.WriteElementString("YPower", this.YPowerStatus.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent + "\t");
			poWrite.WriteElementString("Interlock", this.Interlock.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent);
			poWrite.WriteElementString("CurrentDIO", this.CurrentDIO.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent);
			poWrite.WriteElementString("JobMarker", this.JobMarker.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent);
			poWrite.WriteElementString("JobDataCntr", this.JobDataCounter.ToString());
			poWrite.WriteWhitespace("\r\n" + strTabIndent);
		}
		public void ToXMLHeader(XmlTextWriter poWrite)
		{
			// Passes this object's Type and Version so the helper can label the enclosing element.
			XmlHelper.ToXMLHeader(poWrite, Type, Version);
		}
		public void ToXMLFooter(XmlTextWriter poWrite)
		{
			XmlHelper.ToXMLFooter(poWrite);
		}
		#endregion
		

	}
}
