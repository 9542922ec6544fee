/*
 * Holds a lens configuration as settable properties with built-in defaults, and fills them from
 * XML whose Data element must carry the type LensConfigData. The string and stream overloads of
 * FromXML wrap their input in an XmlTextReader that ignores DTDs and has no resolver, then hand it
 * to the reader overload. That overload walks every node and parses the text of each known element
 * into its property. Absent elements leave the current values in place, so a partial document
 * overrides only what it names. Equals and GetHashCode cover all lens and table values plus the
 * inherited ServerName, while EqualsTable1 and EqualsTable2 each compare one table's five values.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Globalization;
using CalriNo.CommonLib.Extension;

namespace CalriNo.CommonLib.Protocol
{
	/// <summary>
	/// Summary description for LensConfigReader
	/// </summary>
	public class LensConfigReader : BaseConfig, IBaseXmlReader
	{
		#region Constructors
		/// <summary>
		/// Constructor for a Lens Configuration class.
		/// </summary>
		public LensConfigReader() : base()
		{
		}
		#endregion

		#region Types and Constants
		public const uint Opcode = 2;

		/// <summary>
		/// Gain and rotation text is parsed with a fixed en-US culture, so "1.25" reads as 1.25
		/// whatever the machine's culture. The integer fields are parsed with the current culture
		/// instead.
		/// </summary>
		private CultureInfo usCulture = new CultureInfo("en-US", false);
		private string m_strDefaultFileName = "LensConfig.xml";
		private string m_strType = "LensConfigData";
		private string m_strVersion = "1.0";
		private static readonly string m_strDisplayName = "Lens Configuration";

		/// <summary>
		/// The lens name is kept as UTF-16 bytes, and the LensName getter turns them back into an
		/// ASCII string.
		/// </summary>
		protected byte[] m_byteLensName = new UnicodeEncoding().GetBytes("Default");
		private bool m_bCalibrateFlag = false;
		private int m_iKFactor = 500;
		private int m_iZKFactor = 500;
		private int m_iFocalLength = 163;
		private int m_iAperture = 15;
		private short m_sZMode = 0;
		private short m_sTable1XOffset = 0;
		private short m_sTable1YOffset = 0;
		private short m_sTable2XOffset = 0;
		private short m_sTable2YOffset = 0;
		private float m_fTable1XGain = 1f;
		private float m_fTable1YGain = 1f;
		private float m_fTable2XGain = 1f;
		private float m_fTable2YGain = 1f;
		private float m_fTable1Rotation = 0f;
		private float m_fTable2Rotation = 0f;

		#region IBaseXmlWriter Members
		/// <summary>
		/// These three overrides give BaseConfig the file name, the type string that the Data
		/// element is checked against, and the version.
		/// </summary>
		public override string DefaultFileName
		{
			get { return m_strDefaultFileName; }
		}

		public override string Type
		{
			get { return m_strType; }
		}

		public override string Version
		{
			get { return m_strVersion; }
		}
		#endregion
		#endregion

		#region Properties
		public static string DisplayName
		{
			get { return m_strDisplayName; }
		}

		public string LensName
		{
			get
			{
				// Converting to ASCII replaces each non-ASCII character with '?', so "Lens"
				// shrinks from 8 bytes to 4. Two names that differ only in non-ASCII characters
				// read back the same.
				byte[] labyAscii = Encoding.Convert(Encoding.Unicode, Encoding.ASCII, m_byteLensName);
				// The decoded length comes from ArrayEx.ValueLength over the whole ASCII buffer,
				// with 0 passed as its value argument, rather than from the buffer length itself.
				return Encoding.ASCII.GetString(labyAscii, 0, ArrayEx.ValueLength(labyAscii, 0, labyAscii.Length, Encoding.ASCII));
			}
			set { m_byteLensName = new UnicodeEncoding().GetBytes(value); }
		}

		public bool CalibrateFlag
		{
			get { return m_bCalibrateFlag; }
			set { m_bCalibrateFlag = value; }
		}

		public int KFactor
		{
			get { return m_iKFactor; }
			set { m_iKFactor = value; }
		}

		public int ZKFactor
		{
			get { return m_iZKFactor; }
			set { m_iZKFactor = value; }
		}

		public int FocalLength
		{
			get { return m_iFocalLength; }
			set { m_iFocalLength = value; }
		}

		public int Aperture
		{
			get { return m_iAperture; }
			set { m_iAperture = value; }
		}

		public short ZMode
		{
			get { return m_sZMode; }
			set { m_sZMode = value; }
		}

		public short Table1XOffset
		{
			get { return m_sTable1XOffset; }
			set { m_sTable1XOffset = value; }
		}

		public short Table1YOffset
		{
			get { return m_sTable1YOffset; }
			set { m_sTable1YOffset = value; }
		}

		public short Table2XOffset
		{
			get { return m_sTable2XOffset; }
			set { m_sTable2XOffset = value; }
		}

		public short Table2YOffset
		{
			get { return m_sTable2YOffset; }
			set { m_sTable2YOffset = value; }
		}

		public float Table1XGain
		{
			get { return m_fTable1XGain; }
			set { m_fTable1XGain = value; }
		}

		public float Table1YGain
		{
			get { return m_fTable1YGain; }
			set { m_fTable1YGain = value; }
		}

		public float Table2XGain
		{
			get { return m_fTable2XGain; }
			set { m_fTable2XGain = value; }
		}

		public float Table2YGain
		{
			get { return m_fTable2YGain; }
			set { m_fTable2YGain = value; }
		}

		public float Table1Rotation
		{
			get { return m_fTable1Rotation; }
			set { m_fTable1Rotation = value; }
		}

		public float Table2Rotation
		{
			get { return m_fTable2Rotation; }
			set { m_fTable2Rotation = value; }
		}
		#endregion

		#region XML Management
		/// <summary>
		/// Read the lens configuration from the provided stream.
		/// </summary>
		/// <param name="poData">The stream to use</param>
		public void FromXML(StreamReader poData)
		{
			XmlTextReader loXmlRead = new XmlTextReader(poData);
			// DTDs are ignored and external resources are not resolved, and both are set before
			// any node is read.
			loXmlRead.DtdProcessing = DtdProcessing.Ignore;
			loXmlRead.XmlResolver = null;
			FromXML(loXmlRead);
			loXmlRead.Close();
		}

		/// <summary>
		/// Read the lens configuration from the provided string.
		/// </summary>
		/// <param name="pstrData">String to parse</param>
		public void FromXML(string pstrData)
		{
			// An empty string leaves every property as it was, while a null string throws at the
			// Length check.
			if (pstrData.Length == 0)
				return;

			StringReader loRead = new StringReader(pstrData);
			XmlTextReader loXmlRead = new XmlTextReader(loRead);
			loXmlRead.DtdProcessing = DtdProcessing.Ignore;
			loXmlRead.XmlResolver = null;
			FromXML(loXmlRead);
			loXmlRead.Close();
			loRead.Close();
		}

		/// <summary>
		/// Read the lens configuration from the provided XML reader.
		/// </summary>
		/// <param name="pxmlRead">The reader to use</param>
		public void FromXML(XmlTextReader pxmlRead)
		{
			// Parsing starts at the reader's current node without an initial Read. A fresh reader
			// reports NodeType None, so the else branch performs the first Read, and a reader
			// passed in mid-document is parsed from where it stands.
			while (true)
			{
				// Each known element takes exactly one Read to reach its text, which leaves the
				// reader on a Text node, so the next pass falls to the else branch and reads on.
				// For an empty element such as <KFactor/>, that one Read lands on the following
				// node, which the next pass handles itself, so no element is skipped.
				if (pxmlRead.NodeType == XmlNodeType.Element)
				{
					switch (pxmlRead.Name)
					{
						case "Data":
						{
							string lstrType = pxmlRead.GetAttribute("type");
							// Any other type, for example PerformanceMatrixData, raises
							// FormatException naming both types.
							if (lstrType.CompareTo(Type) != 0)
								throw new FormatException("Parsing " + lstrType + " when expecting " + Type);
							pxmlRead.Read();
							break;
						}
						case "LensName":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								LensName = pxmlRead.Value;
							break;
						case "CalFlag":
							// Convert.ToBoolean accepts True or False in any letter case and
							// throws FormatException for other text such as 1.
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								CalibrateFlag = Convert.ToBoolean(pxmlRead.Value);
							break;
						case "KFactor":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								KFactor = Convert.ToInt32(pxmlRead.Value);
							break;
						case "ZKFactor":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								ZKFactor = Convert.ToInt32(pxmlRead.Value);
							break;
						case "FocalLen":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								FocalLength = Convert.ToInt32(pxmlRead.Value);
							break;
						case "Aperture":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								Aperture = Convert.ToInt32(pxmlRead.Value);
							break;
						case "ZMode":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								ZMode = Convert.ToInt16(pxmlRead.Value);
							break;
						case "Tbl1XOff":
							// Offsets are shorts, so text outside -32768 to 32767 throws
							// OverflowException from Convert.ToInt16.
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								Table1XOffset = Convert.ToInt16(pxmlRead.Value);
							break;
						case "Tbl1YOff":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								Table1YOffset = Convert.ToInt16(pxmlRead.Value);
							break;
						case "Tbl2XOff":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								Table2XOffset = Convert.ToInt16(pxmlRead.Value);
							break;
						case "Tbl2YOff":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								Table2YOffset = Convert.ToInt16(pxmlRead.Value);
							break;
						case "Tbl1XGain":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								Table1XGain = Convert.ToSingle(pxmlRead.Value, usCulture);
							break;
						case "Tbl1YGain":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								Table1YGain = Convert.ToSingle(pxmlRead.Value, usCulture);
							break;
						case "Tbl2XGain":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								Table2XGain = Convert.ToSingle(pxmlRead.Value, usCulture);
							break;
						case "Tbl2YGain":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								Table2YGain = Convert.ToSingle(pxmlRead.Value, usCulture);
							break;
						case "Tbl1Rotation":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								Table1Rotation = Convert.ToSingle(pxmlRead.Value, usCulture);
							break;
						case "Tbl2Rotation":
							pxmlRead.Read();
							if (pxmlRead.NodeType == XmlNodeType.Text)
								Table2Rotation = Convert.ToSingle(pxmlRead.Value, usCulture);
							break;
						default:
							// Unknown elements are stepped over with one Read, and any text they
							// hold is then passed by the else branch.
							pxmlRead.Read();
							break;
					}
				}
				else if (!pxmlRead.Read())
				{
					// Read returns false only at the end of input, so this is the sole exit apart
					// from an exception.
					break;
				}
			}
		}
		#endregion

		#region Comparison
		public override bool Equals(object obj)
		{
			// Objects can be equal only if they have exactly the same runtime type, so a subclass
			// instance never equals a LensConfigReader.
			if (obj == null || GetType() != obj.GetType())
				return false;

			LensConfigReader loOther = (LensConfigReader)obj;
			if (Table1Rotation != loOther.Table1Rotation) return false;
			if (Table2Rotation != loOther.Table2Rotation) return false;
			if (Aperture != loOther.Aperture) return false;
			if (ZMode != loOther.ZMode) return false;
			if (CalibrateFlag != loOther.CalibrateFlag) return false;
			if (Table1XGain != loOther.Table1XGain) return false;
			if (Table1XOffset != loOther.Table1XOffset) return false;
			if (Table1YGain != loOther.Table1YGain) return false;
			if (Table1YOffset != loOther.Table1YOffset) return false;
			if (FocalLength != loOther.FocalLength) return false;
			if (KFactor != loOther.KFactor) return false;
			// Names are compared after the ASCII conversion in the LensName getter, using
			// culture-sensitive string.CompareTo.
			if (LensName.CompareTo(loOther.LensName) != 0) return false;
			if (Table2XGain != loOther.Table2XGain) return false;
			if (Table2XOffset != loOther.Table2XOffset) return false;
			if (Table2YGain != loOther.Table2YGain) return false;
			if (Table2YOffset != loOther.Table2YOffset) return false;
			// ServerName is inherited from BaseConfig, so two configurations with identical lens
			// values still differ if their server names do.
			if (ServerName.CompareTo(loOther.ServerName) != 0) return false;
			if (ZKFactor != loOther.ZKFactor) return false;
			return true;
		}

		public override int GetHashCode()
		{
			// Combines the same fields as Equals with the 17/37 scheme in default unchecked int
			// arithmetic, so large values wrap instead of throwing. With all defaults the first
			// step gives 17*37 + 0 = 629, since 0f hashes to 0.
			int liHash = 17;
			liHash = 37 * liHash + Table1Rotation.GetHashCode();
			liHash = 37 * liHash + Table2Rotation.GetHashCode();
			liHash = 37 * liHash + Aperture.GetHashCode();
			liHash = 37 * liHash + ZMode.GetHashCode();
			liHash = 37 * liHash + CalibrateFlag.GetHashCode();
			liHash = 37 * liHash + Table1XGain.GetHashCode();
			liHash = 37 * liHash + Table1XOffset.GetHashCode();
			liHash = 37 * liHash + Table1YGain.GetHashCode();
			liHash = 37 * liHash + Table1YOffset.GetHashCode();
			liHash = 37 * liHash + FocalLength.GetHashCode();
			liHash = 37 * liHash + KFactor.GetHashCode();
			liHash = 37 * liHash + LensName.GetHashCode();
			liHash = 37 * liHash + Table2XGain.GetHashCode();
			liHash = 37 * liHash + Table2XOffset.GetHashCode();
			liHash = 37 * liHash + Table2YGain.GetHashCode();
			liHash = 37 * liHash + Table2YOffset.GetHashCode();
			liHash = 37 * liHash + ServerName.GetHashCode();
			liHash = 37 * liHash + ZKFactor.GetHashCode();
			return liHash;
		}

		/// <summary>
		/// Compares only the rotation, gains and offsets of table 1, ignoring the lens name, the
		/// server name and all other values.
		/// </summary>
		public bool EqualsTable1(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
				return false;

			LensConfigReader loOther = (LensConfigReader)obj;
			if (Table1Rotation != loOther.Table1Rotation) return false;
			if (Table1XGain != loOther.Table1XGain) return false;
			if (Table1XOffset != loOther.Table1XOffset) return false;
			if (Table1YGain != loOther.Table1YGain) return false;
			if (Table1YOffset != loOther.Table1YOffset) return false;
			return true;
		}

		/// <summary>
		/// Applies the same check as EqualsTable1 to the five table 2 values.
		/// </summary>
		public bool EqualsTable2(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
				return false;

			LensConfigReader loOther = (LensConfigReader)obj;
			if (Table2Rotation != loOther.Table2Rotation) return false;
			if (Table2XGain != loOther.Table2XGain) return false;
			if (Table2XOffset != loOther.Table2XOffset) return false;
			if (Table2YGain != loOther.Table2YGain) return false;
			if (Table2YOffset != loOther.Table2YOffset) return false;
			return true;
		}
		#endregion
	}
}
