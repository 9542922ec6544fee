/*
 * Holds a 65 by 65 grid of 3D correction offsets, fills it from XML and serializes it into opcode
 * records in a byte buffer. FromXML reads the comma-separated number list that follows an x-axis,
 * y-axis or z-axis element into the matching coordinate of consecutive points. ProcessCorrectData
 * emits one record per coordinate, axis by axis, and stops early when the buffer fills, reporting
 * its position through piIndexOpcode.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

using CalriNo.CommonLib.General;

namespace CalriNo.CommonLib.Protocol
{
	#region CorrTableReader
	public class CorrTableReader : BaseConfig, IBaseXmlReader
	{
		#region Variables
		private static readonly string m_strDisplayName = "Correction Table";
		/// <summary>
		/// Points per side of the grid; TotalPoints is its square, 4225, and sizes the offset
		/// array.
		/// </summary>
		public readonly int Points;
		public readonly int TotalPoints;
		public const uint Opcode = 13; //data opcode
		private Point3D[] m_lstCorrectOffsets;
		private string m_strDefaultFileName = "CorrectionTable.xml";
		private string m_strType = "CorrTableData";
		private string m_strVersion = "1.0";
		#endregion

		#region Default Constructor
		public CorrTableReader()
		{
			Points = 65;
			TotalPoints = Points * Points;
			m_lstCorrectOffsets = new Point3D[TotalPoints];			
			for (int i = 0; i < TotalPoints; i++)
			{
				// Every point starts at zero, so coordinates the XML never sets read as 0.
				m_lstCorrectOffsets[i] = new Point3D(0.0, 0.0, 0.0);
			}
		}
		#endregion
		#region Instance Property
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
		public static string DisplayName
		{
			get
			{
				return m_strDisplayName;
			}
		}
		protected Point3D[] CorrectOffsets
		{
			get
			{
				return m_lstCorrectOffsets;
			}
			set
			{
				m_lstCorrectOffsets = value;
			}
		}
		#endregion
		#region Indexer		
		/// <summary>
		/// Returns null for an index outside the array and ignores such sets; a value that is not a
		/// Point3D is stored as null.
		/// </summary>
		public Object this[int index]
		{
			get
			{
				if (index < m_lstCorrectOffsets.Length && index >= 0)
				{
					return m_lstCorrectOffsets[index];
				}
				return null;
			}
			set
			{
				if (index >= 0 && index < m_lstCorrectOffsets.Length)
				{
					m_lstCorrectOffsets[index] = value as Point3D;
				}
			}
		}
		#endregion
		#region Public Function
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
			// Empty text returns at once and leaves the table unchanged; the StreamReader overload
			// has no such check.
			if (pstrData.Length == 0)
			{
				return;
			}
			StringReader strRead = new StringReader(pstrData);
			XmlTextReader xmlRead = new XmlTextReader(strRead);
			xmlRead.DtdProcessing = DtdProcessing.Ignore;
			xmlRead.XmlResolver = null;
			FromXML(xmlRead);
			xmlRead.Close();
			strRead.Close();
		}
		public void FromXML(XmlTextReader pxmlRead)
		{
			// 0 means no axis element is pending; 1, 2 and 3 select X, Y or Z for the next text
			// node.
			int iAxis = 0;

			do
			{
				if (pxmlRead.NodeType == XmlNodeType.Element)
				{
					switch (pxmlRead.Name)
					{
						case "Data":
							string strType = pxmlRead.GetAttribute("type");
							if (strType.CompareTo(Type) != 0)
							{
								throw new FormatException("Parsing " + strType + " when expecting " + Type);
							}
							pxmlRead.Read();
							break;
						case "x-axis":
							iAxis = 1;
							pxmlRead.Read();
							break;
						case "y-axis":
							iAxis = 2;
							pxmlRead.Read();
							break;
						case "z-axis":
							iAxis = 3;
							pxmlRead.Read();
							break;
						default:
							pxmlRead.Read();
							break;
					}
				}
				else if (pxmlRead.NodeType == XmlNodeType.Text && iAxis > 0)
				{
					// Numbers fill points from index 0 in order, so the n-th number goes to point
					// n-1; points past the last number keep their earlier value.
					string strValues = pxmlRead.Value;
					string []strData = strValues.Split(',');
					int iPoint = 0;
					foreach (string strVal in strData)
					{
						// Parses in the invariant culture, like ControlConfigReader, so '.' is the
						// decimal separator whatever the device locale is.
						double dVal = Convert.ToDouble(strVal.Trim(), CultureInfo.InvariantCulture);
						switch (iAxis)
						{
							case 1:
								m_lstCorrectOffsets[iPoint].X = dVal;
								break;
							case 2:
								m_lstCorrectOffsets[iPoint].Y = dVal;
								break;
							case 3:
								m_lstCorrectOffsets[iPoint].Z = dVal;
								break;
						}
						iPoint++;
					}
					// This branch does not advance the reader, so resetting the axis sends the
					// next pass to the Read below instead of parsing the same text again.
					iAxis = 0;
				}
				else if (!pxmlRead.Read())
				{
					break;
				}
			}
			while (true);

		}

		/// <summary>
		/// Writes the records of poCorrect, not of this instance, into pbyteBuf from byte 0,
		/// skipping every opcode whose index is below piIndexOpcode. There are 1 + 3 × 4225 = 12676
		/// opcodes; index 0 only checks for 4 free bytes and writes nothing. Each later record is 8
		/// bytes, in BitConverter's platform byte order: a 2-byte command, a 2-byte location and a
		/// 4-byte value.
		/// </summary>
		public void ProcessCorrectData( CorrTableReader poCorrect, int piTableId, ref byte[] pbyteBuf, out int 
			piBufSize, ref int piIndexOpcode, out int piTotalOpcodes)
		{
			Logging.Instance.Log( LogLevel.Trace, "DataThread.ProcessCorrectData() called.");
			int iTotalRec = poCorrect.TotalPoints * 3;
			piTotalOpcodes = 1 + iTotalRec;
			int iIndex = 0;
			piBufSize = 0;
			try
			{
				byte []byteData = null;
				if (iIndex >= piIndexOpcode)
				{

					if (piBufSize + 4 > pbyteBuf.Length)
					{
						piIndexOpcode = iIndex - 1;
						return;
					}
				}
				//Opcode
				iIndex += 1;
				for (int iAxis = 0; iAxis < 3; iAxis++)
					for (int i = 0; i < poCorrect.TotalPoints; i++)
					{
						if (iIndex >= piIndexOpcode)
						{
							if (piBufSize + 8 > pbyteBuf.Length)
							{
								// When a record will not fit, piIndexOpcode gets the index before
								// it and the method returns with piBufSize counting only the bytes
								// already written.
								piIndexOpcode = iIndex - 1;
								return;
							}
							//Command
							byteData = BitConverter.GetBytes((ushort)LECOpcodes.SetCorrectionTable);
							Array.Copy(byteData, 0, pbyteBuf, piBufSize, byteData.Length);
							piBufSize += byteData.Length;

							//Location
							byteData = BitConverter.GetBytes((short)(i + poCorrect.TotalPoints * iAxis));
							Array.Copy(byteData, 0, pbyteBuf, piBufSize, byteData.Length);
							piBufSize += byteData.Length;

							//DATA
							int val = 0;
							switch (iAxis)
							{
								case (0):
									// Clamps to the Int32 range before Convert.ToInt32, which
									// rounds to the nearest integer with ties to even, so 2.5
									// becomes 2 and 3.7 becomes 4.
									val = Convert.ToInt32(Math.Max(Math.Min(((Point3D)poCorrect[i]).X, Int32.MaxValue), Int32.MinValue));
									break;
								case (1):
									val = Convert.ToInt32(Math.Max(Math.Min(((Point3D)poCorrect[i]).Y, Int32.MaxValue), Int32.MinValue));
									break;
								case (2):
									val = Convert.ToInt32(Math.Max(Math.Min(((Point3D)poCorrect[i]).Z, Int32.MaxValue), Int32.MinValue));
									break;
							}
							byteData = BitConverter.GetBytes(val);
							Array.Copy(byteData, 0, pbyteBuf, piBufSize, byteData.Length);
							piBufSize += byteData.Length;
						}
						iIndex += 1;
					}
				// After a complete pass piIndexOpcode equals the opcode count, 12676.
				piIndexOpcode = iIndex;
			}
			catch (Exception e)
			{
				// Errors are logged rather than thrown; piBufSize then holds the bytes written
				// before the failure.
				Logging.Instance.Log( LogLevel.Error,
					string.Format("DataThread.ProcessCorrectData() - Exception error = " + e.Message)
					);
				Logging.Instance.Log( LogLevel.Error, e.ToString()	);
			}
		}

		#endregion
	}
	#endregion
}
