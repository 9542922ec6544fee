/*
 * Holds which transforms and correction tables an update applies, and fills them from the
 * ApplyTransforms and ApplyTable XML elements. The string and stream entry points both wrap their
 * input in an XmlTextReader and share one scanning loop.
 */
using System;
using System.Xml;
using System.IO;
using System.Xml.Serialization;

namespace CalriNo.CommonLib.Protocol
{
	[XmlRoot("UpdateCorrInfo")]
	public class AtUpdateCorrInfo : IBaseXmlReader
	{
		/// <summary>
		/// These are flag values, so the default of all three is 7, and an XML value of 5 selects
		/// Rotation and Gain.
		/// </summary>
		public enum TransformType
		{
			Rotation = 1,
			Gain = 4,
			Offset = 2
		}

		public enum TableType
		{
			Correction1 = 1,
			Correction2 = 2
		}

		private TransformType m_eApplyTransforms = TransformType.Rotation | TransformType.Gain | TransformType.Offset;
		private TableType m_eApplyTable = TableType.Correction1 | TableType.Correction2;
		
		public AtUpdateCorrInfo()
		{
		}

		/// <summary>
		/// Unknown names fall back to Correction1, so XML text selects one table and never the
		/// combined default of 3.
		/// </summary>
		protected TableType ConvertTableType(string pstrValue)
		{
			switch(pstrValue)
			{
				case "Correction1":
				{
					return TableType.Correction1;
				}
				case "Correction2":
				{
					return TableType.Correction2;
				}
				default:
				{
					return TableType.Correction1;
				}
			}
		}

		public TransformType ApplyTransforms
		{
			get {return m_eApplyTransforms;}
			set{m_eApplyTransforms = value;}
		}

		public TableType ApplyTable
		{
			get {return m_eApplyTable;}
			set{m_eApplyTable = value;}
		}

		#region IBaseXmlReader Members

		public string Type
		{
			get
			{
				return null;
			}
		}

		public void FromXML(string pstrData)
		{
			if(pstrData.Length==0)
				return;
			StringReader strRead = new StringReader(pstrData);
			XmlTextReader xmlRead = new XmlTextReader(strRead);
			xmlRead.XmlResolver = null;
			FromXML(xmlRead);
			xmlRead.Close();
			strRead.Close();
		}
		#endregion

		void IBaseXmlReader.FromXML(StreamReader poData)
		{
			XmlTextReader xmlRead = new XmlTextReader(poData);
			xmlRead.XmlResolver = null;
			this.FromXML(xmlRead);
			xmlRead.Close();
		}

		public void FromXML(XmlTextReader pxmlRead)
		{
			while(true)
			{
				if(pxmlRead.NodeType==XmlNodeType.Element)
				{
					switch(pxmlRead.Name)
					{
						case "ApplyTransforms":
						{
							// If the content is not text, as with an empty element, continue
							// re-examines that node without reading; after a value is read, the
							// loop's own Read moves on.
							pxmlRead.Read();
							if(pxmlRead.NodeType!=XmlNodeType.Text)
								continue;
							ApplyTransforms = (TransformType)Convert.ToInt32(pxmlRead.Value);
							continue;
						}
						case "ApplyTable":
						{
							pxmlRead.Read();
							if(pxmlRead.NodeType!=XmlNodeType.Text)
								continue;
							ApplyTable = ConvertTableType(pxmlRead.Value);
							continue;
						}
					}
				}
				if(!pxmlRead.Read())
					break;
			}
		}
	}
}
