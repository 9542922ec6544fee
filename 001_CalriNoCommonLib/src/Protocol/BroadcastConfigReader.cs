/*
 * Reads broadcast settings from the BroadcastChannel section of XML: the address, the port and
 * retransmit entries kept sorted by time. The string and stream overloads wrap their input in an
 * XmlTextReader for the scanning overload, and the fields keep their defaults when elements are
 * absent.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Collections;

namespace CalriNo.CommonLib.Protocol
{
	public class BroadcastConfigReader : BaseConfig, IBaseXmlReader
	{
		public const uint Opcode = 0x00000008;

		private string m_strDefaultFileName = "";
		private string m_strType = "BroadcastConfigData";
		private string m_strVersion = "1.0";
		private static readonly string m_strDisplayName = "Broadcast Information";
		private IPAddress m_ipAddress = IPAddress.Parse("224.168.100.2");
		private int m_iPort=11000;
		/// <summary>
		/// Holds boxed TransmitInfo values in ascending Time order; it is never cleared here, so
		/// repeated FromXML calls add to it.
		/// </summary>
		private ArrayList m_lstTransmitData = new ArrayList();

		public BroadcastConfigReader()
		{
		}

		public override string DefaultFileName 
		{
			get { return m_strDefaultFileName;}
		}

		public override string Type 
		{
			get { return m_strType;}
		}

		public override string Version 
		{
			get { return m_strVersion;}
		}

		public static string DisplayName 
		{
			get { return m_strDisplayName;}
		}
		
		public IPAddress Address 
		{
			get { return m_ipAddress;}
			set { m_ipAddress = value;}
		}
		
		public int Port 
		{
			get { return m_iPort;}
			set { m_iPort = value;}
		}

		public ArrayList TransmitData 
		{
			get { return m_lstTransmitData;}
			set { m_lstTransmitData = value;}
		}

		#region IBaseXmlReader Members

		public void FromXML(StreamReader poData)
		{
			XmlTextReader xmlRead = new XmlTextReader(poData);
			xmlRead.XmlResolver = null;
			this.FromXML(xmlRead);
			xmlRead.Close();
		}

		public void FromXML(string pstrData)
		{
			if(pstrData.Length==0)
				return;
			StringReader strRead = new StringReader(pstrData);
			XmlTextReader xmlRead = new XmlTextReader(strRead);
			xmlRead.XmlResolver = null;
			this.FromXML(xmlRead);
			xmlRead.Close();
			strRead.Close();
		}

		#endregion

		/// <summary>
		/// Ignores elements until a BroadcastChannel start element, then reads the Address, Port
		/// and Retransmit children and returns at the BroadcastChannel end tag. A continue
		/// re-examines the current node without reading.
		/// </summary>
		public void FromXML(XmlTextReader pxmlRead)
		{
			bool bBroadcastChannel = false;
			while(true)
			{
				if(pxmlRead.NodeType==XmlNodeType.Element)
				{
					if(bBroadcastChannel!=false)
					{
						switch(pxmlRead.Name)
						{
							case "Address":
							{
								pxmlRead.Read();
								if(pxmlRead.NodeType!=XmlNodeType.Text)
									continue;
								// IPAddress.Parse throws FormatException on bad text, and
								// Convert.ToInt32 does the same for a non-numeric port.
								Address = IPAddress.Parse(pxmlRead.Value);
								continue;
							}
							case "Port":
							{
								pxmlRead.Read();
								if(pxmlRead.NodeType!=XmlNodeType.Text)
									continue;
								Port = Convert.ToInt32(pxmlRead.Value);
								continue;
							}
							case "Retransmit":
							{
								string type = pxmlRead.GetAttribute("type");
								string time = pxmlRead.GetAttribute("time");
								// The Read steps past the Retransmit element; without it, continue
								// would meet the same element again and loop forever.
								InsertSort(new TransmitInfo(type, Convert.ToInt32(time)));
								pxmlRead.Read();
								continue;
							}
						}
					}
					else if(pxmlRead.Name.CompareTo("BroadcastChannel")==0)
					{
						bBroadcastChannel = true;
						if(!pxmlRead.Read())
							return;
						// The Read has already moved to the next node, so continue examines that
						// node instead of skipping it.
						continue;
					}
				}
				else if((pxmlRead.NodeType==XmlNodeType.EndElement)&&(pxmlRead.Name.CompareTo("BroadcastChannel")==0))
				{
					return;
				}
				if(!pxmlRead.Read())
					break;
			}
		}

		/// <summary>
		/// Inserts before the first entry with a larger Time, so equal times keep their arrival
		/// order: 10, 20, 30 plus another 20 places the new 20 after the old one.
		/// </summary>
		private void InsertSort(TransmitInfo poTransmit)
		{
			for(int idx = 0; idx < TransmitData.Count; idx++)
			{
				if(((TransmitInfo)TransmitData[idx]).Time>poTransmit.Time)
				{
					TransmitData.Insert(idx, poTransmit);
					return;
				}
			}
			TransmitData.Add(poTransmit);
		}
	}

	public struct TransmitInfo
	{
		private string m_strTransmitType;
		private int m_iTime;

		public string TransmitType
		{
			get{return m_strTransmitType;}
			set{m_strTransmitType = value;}
		}

		public int Time
		{
			get{return m_iTime;}
			set{m_iTime = value;}
		}
		
		public TransmitInfo(string pstrType, int piTime)
		{
			m_strTransmitType = pstrType;
			m_iTime = piTime;
		}
	}
}
