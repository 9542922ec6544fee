/*
 * Describes action data for the protocol layer: it gives BaseConfig type ActionData, version 1.0
 * and an empty default file name, and carries opcode 3 and the action's raw bytes in the public
 * ActionContent array.
 */
using System;
using System.IO;

namespace CalriNo.CommonLib.Protocol
{
	public class ActionReader : BaseConfig, IBaseXmlReader
	{
		public ActionReader()
		{
		}

		public ActionReader(byte[] pbPacketStream)
		{
		}

		public const uint Opcode = 3;
		public byte[] ActionContent;

		private string m_strDefaultFileName = "";
		public override string DefaultFileName
		{
			get { return m_strDefaultFileName; }
		}
		private string m_strType = "ActionData";
		public override string Type
		{
			get { return m_strType; }
		}
		private string m_strVersion = "1.0";
		public override string Version
		{
			get { return m_strVersion; }
		}

		public void FromXML(StreamReader poData)
		{
		}

		public void FromXML(string pstrData)
		{
		}
	}
}
