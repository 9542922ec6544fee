using System;
using System.IO;
using System.Text;
using CalriNo.CommonLib.Extension;

namespace CalriNo.CommonLib.Protocol
{
	public class StatInfoReader : BaseConfig, IBaseXmlReader
	{
		public const uint Opcode = 7;
		private string m_strDefaultFileName = "";
		private string m_strType = "StatInfoData";
		private string m_strVersion = "1.0";


		/// <summary>
		/// Default stream version text is sent as ASCII bytes; StreamVersion round-trips through
		/// ASCII encoding, so non-ASCII characters are not preserved.
		/// </summary>
		protected byte[]                m_byteStreamVersion = (new ASCIIEncoding()).GetBytes("StreamVersion=2");
		private bool m_bXPositionAck = false;
		private bool m_bYPositionAck = false;
		private short m_sXPosition = 0;
		private short m_sYPosition = 0;

		private short m_sXActualPosition = 0;
		private short m_sYActualPosition = 0;

		private bool m_bXTemperatureStatus = false;
		private bool m_bYTemperatureStatus = false;
		private short m_sControllerTemperatureStatus = 0;

		private bool m_bXPowerStatus = false;
		private bool m_bYPowerStatus = false;

		private ushort m_usInterlock = 0;
		private uint m_uiCurrentDIO = 0;

		private ushort m_usJobMarker = 0;
		private int m_iJobDataCounter = 0;

		public StatInfoReader()
		{
		}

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

	
		///<summary>
		/// property to get Monitor display name
		///</summary>
		public static string DisplayName
		{
			get
			{
				return m_strDisplayName;
			}
		}


		/// <summary>
		/// Stream Version
		/// </summary>
		public string StreamVersion
		{
			get { return System.Text.Encoding.ASCII.GetString(m_byteStreamVersion, 0, m_byteStreamVersion.Length);}
			// Setting a null value throws from GetBytes.
			set{m_byteStreamVersion = (new ASCIIEncoding()).GetBytes(value); }
		}

		/// <summary>
		/// Indicates whether x motor is blocked
		/// </summary>
		public bool XPositionAck
		{
			get { return m_bXPositionAck; }
			set{ m_bXPositionAck = value; }
		}

		/// <summary>
		/// Indicates whether y motor is blocked
		/// </summary>
		public bool YPositionAck
		{
			get { return m_bYPositionAck; }
			set{ m_bYPositionAck = value; }
		}

		/// <summary>
		/// Indicates the x motor's current position
		/// </summary>
		public short XPosition
		{
			get { return m_sXPosition; }
			set{ m_sXPosition = value; }
		}
		/// <summary>
		/// Indicates the y motor's current position
		/// </summary>
		public short YPosition
		{
			get { return m_sYPosition; }
			set{ m_sYPosition = value; }
		}
		/// <summary>
		/// Indicates the x motor's current actual position
		/// </summary>
		public short XActualPosition
		{
			get { return m_sXActualPosition; }
			set{ m_sXActualPosition = value; }
		}
		/// <summary>
		/// Indicates the y motor's current actual position
		/// </summary>
		public short YActualPosition
		{
			get { return m_sYActualPosition; }
			set{ m_sYActualPosition = value; }
		}

		/// <summary>
		/// Indicates whether x motor's temperature is over the limit
		/// </summary>
		public bool XTemperatureStatus
		{
			get { return m_bXTemperatureStatus; }
			set{ m_bXTemperatureStatus = value; }
		}
		/// <summary>
		/// Indicates whether y motor's temperature is over the limit
		/// </summary>
		public bool YTemperatureStatus
		{
			get { return m_bYTemperatureStatus; }
			set{ m_bYTemperatureStatus = value; }
		}
		/// <summary>
		/// Indicates whether controller's temperature is over the limit
		/// </summary>
		public short ControllerTemperatureStatus
		{
			get { return m_sControllerTemperatureStatus; }
			set{ m_sControllerTemperatureStatus = value; }
		}

		/// <summary>
		/// Indicates whether is x motor out of power
		/// </summary>
		public bool XPowerStatus
		{
			get { return m_bXPowerStatus; }
			set{ m_bXPowerStatus = value; }
		}
		/// <summary>
		/// Indicates whether is y motor out of power
		/// </summary>
		public bool YPowerStatus
		{
			get { return m_bYPowerStatus; }
			set{ m_bYPowerStatus = value; }
		}

		/// <summary>
		/// Indicates which interlock of the system is enabled
		/// </summary>
		public ushort Interlock
		{
			get { return m_usInterlock; }
			set{ m_usInterlock = value; }
		}
		/// <summary>
		/// Indicates the current input signal
		/// </summary>
		public uint CurrentDIO
		{
			get { return m_uiCurrentDIO; }
			set{ m_uiCurrentDIO = value; }
		}
		/// <summary>
		/// Indicates which job marker is active
		/// </summary>
		public ushort JobMarker
		{
			get { return m_usJobMarker; }
			set{ m_usJobMarker = value; }
		}
		/// <summary>
		/// Indicates how many points has been drawed
		/// </summary>
		public int JobDataCounter
		{
			get { return m_iJobDataCounter; }
			set{ m_iJobDataCounter = value; }
		}

		/// <summary>
		/// Both parse methods ignore their input, so status values are only ever set through the
		/// properties.
		/// </summary>
		public void FromXML(StreamReader poData)
		{
		}

		public void FromXML(String pstrData)
		{
		}
		private static readonly String m_strDisplayName = "Status Information";		
	};
}
