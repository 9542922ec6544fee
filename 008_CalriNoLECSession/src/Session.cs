using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using CalriNo.CommonLib.Protocol;
using CalriNo.CommonLib.Threading;

namespace CalriNo.LECSession
{
	/// <summary>
	/// A message event of the controller (the two words of an EventData).
	/// </summary>
	[ComVisible(false)]
	public delegate void MessageEventHandler(uint puiPayloadHigh, uint puiPayloadLow);

	/// <summary>
	/// A data event of the controller: the low half of its PayloadHigh is the data id, the high
	/// half the error code; the data is the register words as XML.
	/// </summary>
	[ComVisible(false)]
	public delegate void DataEventHandler(uint puiDataID, uint puiErrorCode, string pstrData);

	[ComVisible(false)]
	public delegate void ConnectionEventHandler(string pstrName, bool pbConnected);

	[ComVisible(false)]
	public delegate void ConnectionNotify(string pstrName, bool pbConnected);

	/// <summary>
	/// A session with a controller's stream host: the data channel at the given port, priority at
	/// port+1, events at port+2 and alive at port+3. Timeouts are in seconds.
	/// </summary>
	[ComVisible(false)]
	public sealed class Session
	{
		//=========================================================================
		// Error codes (the numbers of the LMC_ERR names)
		//=========================================================================
		public const uint Success = 0;
		public const uint Error_CommunicationLink = 2;
		public const uint Error_InvalidParameter = 9;
		public const uint Error_NetworkConnection = 10;
		public const uint Error_RemoteAccess = 13;
		public const uint Error_BroadCastType = 15;
		public const uint Error_Timeout = 24;
		public const uint Error_Exception = 23;
		public const uint Error_DataExists = 26;
		public const uint Error_StateError = 29;
		public const uint Error_NotFound = 30;

		/// <summary>
		/// Seconds between keep-alive packets, and seconds without an answer before the alive
		/// channel counts as lost (the controller drops the session after as long).
		/// </summary>
		private const int HeartbeatPeriod = 1;
		private const uint HeartbeatTimeout = 5;

		public event MessageEventHandler OnMessageEvent;
		public event DataEventHandler OnDataEvent;
		public event ConnectionEventHandler OnConnectionEvent;

		private TcpClient m_oDataChannel = null;
		private TcpClient m_oPriorityChannel = null;
		private LECEventThread m_oEventThread = null;
		private LECAliveThread m_oAliveThread = null;
		private object m_oDataLock = new object();
		private object m_oPriorityLock = new object();

		/// <summary>
		/// Kept for the whole session: a list processing period set by one stream stays in force
		/// for the wobbles of later ones.
		/// </summary>
		private AtJob m_oJob = new AtJob();

		public Session()
		{
		}

		#region Login / Logout
		public uint loginSession(string pstrLocalIP, string pstrAddress, int piPort, string pstrUser, string pstrPassword, uint puiTimeout)
		{
			if (m_oDataChannel != null)
			{
				return Error_StateError;
			}
			if (pstrAddress == null || pstrAddress.Length == 0 || piPort <= 0)
			{
				return Error_InvalidParameter;
			}

			try
			{
				DateTime dtEnd = DateTime.Now.AddSeconds(puiTimeout);

				m_oDataChannel = Connect(pstrLocalIP, pstrAddress, piPort, dtEnd);
				if (m_oDataChannel != null)
				{
					m_oPriorityChannel = Connect(pstrLocalIP, pstrAddress, piPort + 1, dtEnd);
				}
				if (m_oPriorityChannel != null)
				{
					m_oEventThread = new LECEventThread(pstrLocalIP, pstrAddress, piPort + 2);
					m_oEventThread.OnEventNotify += new LECEventThread.EventNotify(EventNotification);
					m_oEventThread.OnDataNotify += new LECEventThread.DataNotify(DataNotification);

					if (Start(m_oEventThread, null, dtEnd))
					{
						m_oAliveThread = new LECAliveThread(pstrLocalIP, pstrAddress, piPort + 3, HeartbeatTimeout, HeartbeatPeriod);
						m_oAliveThread.OnConnectionNotify += new ConnectionNotify(ConnectionNotification);

						if (Start(m_oAliveThread, m_oAliveThread, dtEnd))
						{
							return Success;
						}
					}
				}

				Close();
				return Error_CommunicationLink;
			}
			catch (System.Exception)
			{
				Close();
				return Error_Exception;
			}
		}

		public uint logoutSession(uint puiTimeout)
		{
			if (m_oDataChannel == null)
			{
				return Error_NetworkConnection;
			}

			try
			{
				StopThreads();

				// Terminate makes the controller restart its channels for the next login.
				lock (m_oPriorityLock)
				{
					m_oPriorityChannel.SendTimeout = Milliseconds(puiTimeout);
					Write(m_oPriorityChannel, (uint)RemoteCommands.AtAction, AbortBytes(AbortReason.Terminate));
				}
			}
			catch (System.Exception)
			{
			}

			Close();
			return Success;
		}
		#endregion

		#region Fixed data
		public uint requestFixedData(int piType, string pstrStorageName, out string pstrData, uint puiTimeout)
		{
			pstrData = "";

			if (pstrStorageName == null || pstrStorageName.Length == 0)
			{
				return Error_InvalidParameter;
			}

			MemoryStream oRequest = new MemoryStream();
			BinaryWriter oWrite = new BinaryWriter(oRequest);
			oWrite.Write(piType);
			WriteText(oWrite, pstrStorageName);

			BinaryReader oAnswer;
			uint uiRetVal = Request(RemoteCommands.FixedDataRead, oRequest.ToArray(), puiTimeout, out oAnswer);
			if (uiRetVal == Success)
			{
				pstrData = ReadText(oAnswer);
			}
			return uiRetVal;
		}

		public uint sendFixedData(string pstrData, string pstrStorageName, uint puiTimeout)
		{
			if (pstrData == null || pstrStorageName == null || pstrStorageName.Length == 0)
			{
				return Error_InvalidParameter;
			}

			MemoryStream oRequest = new MemoryStream();
			BinaryWriter oWrite = new BinaryWriter(oRequest);
			WriteText(oWrite, pstrStorageName);
			WriteText(oWrite, pstrData);

			BinaryReader oAnswer;
			return Request(RemoteCommands.FixedDataWrite, oRequest.ToArray(), puiTimeout, out oAnswer);
		}
		#endregion

		#region Jobs
		/// <summary>
		/// Sends a JobData document to the board as one job (BeginJob, its commands, EndJob); it
		/// returns once the job is sent, the events tell when it runs.
		/// </summary>
		public uint sendStreamData(string pstrData, uint puiTimeout)
		{
			byte[] ayJob;
			uint uiRetVal = BuildJob(pstrData, out ayJob);
			if (uiRetVal != Success)
			{
				return uiRetVal;
			}

			lock (m_oDataLock)
			{
				if (m_oDataChannel == null)
				{
					return Error_NetworkConnection;
				}
				try
				{
					m_oDataChannel.SendTimeout = Milliseconds(puiTimeout);
					Write(m_oDataChannel, (uint)RemoteCommands.Job, ayJob);
				}
				catch (System.Exception oEx)
				{
					return ErrorOf(oEx);
				}
			}
			return Success;
		}

		public uint saveJobData(int piStorage, string pstrJobName, string pstrData, int piOverwrite, uint puiTimeout)
		{
			if ((piStorage != 1 && piStorage != 2) || pstrJobName == null || pstrJobName.Length == 0)
			{
				return Error_InvalidParameter;
			}

			byte[] ayJob;
			uint uiRetVal = BuildJob(pstrData, out ayJob);
			if (uiRetVal != Success)
			{
				return uiRetVal;
			}

			MemoryStream oRequest = new MemoryStream();
			BinaryWriter oWrite = new BinaryWriter(oRequest);
			oWrite.Write(piStorage);
			oWrite.Write(piOverwrite);
			WriteText(oWrite, pstrJobName);
			oWrite.Write(ayJob.Length);
			oWrite.Write(ayJob);

			BinaryReader oAnswer;
			return Request(RemoteCommands.JobSave, oRequest.ToArray(), puiTimeout, out oAnswer);
		}

		/// <summary>
		/// The job file names of storage 1 (flash) or 2 (USB), one per line.
		/// </summary>
		public uint requestJobNameList(int piStorage, out int piCount, out string pstrList, uint puiTimeout)
		{
			piCount = 0;
			pstrList = "";

			if (piStorage != 1 && piStorage != 2)
			{
				return Error_InvalidParameter;
			}

			BinaryReader oAnswer;
			uint uiRetVal = Request(RemoteCommands.JobList, BitConverter.GetBytes(piStorage), puiTimeout, out oAnswer);
			if (uiRetVal == Success)
			{
				int iCount = oAnswer.ReadInt32();
				string[] ayNames = new string[iCount];
				for (int i = 0; i < iCount; i++)
				{
					ayNames[i] = ReadText(oAnswer);
				}
				piCount = iCount;
				pstrList = String.Join("\n", ayNames);
			}
			return uiRetVal;
		}
		#endregion

		#region Priority
		/// <summary>
		/// Sends a ServiceData message (Abort, Suspend, Resume, GetRegisters, SetInterlockEnable,
		/// Restart) on the priority channel. An Abort for a job waits for the controller's
		/// acknowledge and then marks the end of the aborted data on the data channel.
		/// </summary>
		public uint sendPriorityData(string pstrData, uint puiTimeout)
		{
			if (pstrData == null)
			{
				return Error_InvalidParameter;
			}

			byte[] ayData = null;
			AbortReason enumReason = AbortReason.Job;

			try
			{
				switch (new AtPriority().FromXML(pstrData))
				{
					case PriorityIDs.Abort:
						enumReason = ReadAbortReason(pstrData);
						ayData = AbortBytes(enumReason);
						break;
					case PriorityIDs.Suspend:
						ayData = BitConverter.GetBytes(AtSuspendReader.ID);
						break;
					case PriorityIDs.Resume:
						ayData = BitConverter.GetBytes(AtResumeReader.ID);
						break;
					case PriorityIDs.Registers:
						ayData = BitConverter.GetBytes(AtRegistersReader.ID);
						break;
					case PriorityIDs.Interlocks:
						AtInterlocks oInterlocks = new AtInterlocks();
						if (oInterlocks.FromXML(pstrData))
						{
							ayData = oInterlocks.ToBytes();
						}
						break;
					case PriorityIDs.Restart:
						AtRestart oRestart = new AtRestart();
						if (oRestart.FromXML(pstrData))
						{
							ayData = oRestart.ToBytes();
						}
						break;
				}
			}
			catch (System.Exception)
			{
				ayData = null;
			}

			if (ayData == null)
			{
				return Error_BroadCastType;
			}

			bool bAbortJob = (BitConverter.ToInt32(ayData, 0) == AtAbortReader.ID && enumReason == AbortReason.Job);

			lock (m_oPriorityLock)
			{
				if (m_oPriorityChannel == null)
				{
					return Error_NetworkConnection;
				}
				try
				{
					m_oPriorityChannel.SendTimeout = Milliseconds(puiTimeout);
					m_oPriorityChannel.ReceiveTimeout = Milliseconds(puiTimeout);
					Write(m_oPriorityChannel, (uint)RemoteCommands.AtAction, ayData);

					if (bAbortJob)
					{
						ReadFully(m_oPriorityChannel.GetStream(), 4);
					}
				}
				catch (System.Exception oEx)
				{
					return ErrorOf(oEx);
				}
			}

			if (bAbortJob)
			{
				lock (m_oDataLock)
				{
					if (m_oDataChannel == null)
					{
						return Error_NetworkConnection;
					}
					try
					{
						m_oDataChannel.SendTimeout = Milliseconds(puiTimeout);
						Write(m_oDataChannel, (uint)RemoteCommands.AtAction, AbortBytes(AbortReason.Job));
					}
					catch (System.Exception oEx)
					{
						return ErrorOf(oEx);
					}
				}
			}
			return Success;
		}
		#endregion

		#region Thread notifications
		private void EventNotification(uint puiPayloadHigh, uint puiPayloadLow)
		{
			MessageEventHandler handler = OnMessageEvent;
			if (handler != null)
			{
				handler(puiPayloadHigh, puiPayloadLow);
			}
		}

		private void DataNotification(uint puiPayloadHigh, uint puiPayloadLow, string pstrData)
		{
			DataEventHandler handler = OnDataEvent;
			if (handler != null)
			{
				handler(puiPayloadHigh & 0xFFFF, puiPayloadHigh >> 16, pstrData);
			}
		}

		private void ConnectionNotification(string pstrName, bool pbConnected)
		{
			ConnectionEventHandler handler = OnConnectionEvent;
			if (handler != null)
			{
				handler(pstrName, pbConnected);
			}
		}
		#endregion

		#region Helpers
		private static int Milliseconds(uint puiTimeout)
		{
			return (int)Math.Min((long)puiTimeout * 1000, int.MaxValue);
		}

		private static IPEndPoint LocalEndPoint(string pstrLocalIP)
		{
			if (pstrLocalIP == null || pstrLocalIP == "" || pstrLocalIP == "0.0.0.0")
			{
				return new IPEndPoint(IPAddress.Any, 0);
			}
			return new IPEndPoint(IPAddress.Parse(pstrLocalIP), 0);
		}

		/// <summary>
		/// Connects, retrying until the end time; null when it never succeeds.
		/// </summary>
		private static TcpClient Connect(string pstrLocalIP, string pstrAddress, int piPort, DateTime pdtEnd)
		{
			while (true)
			{
				TcpClient oClient = new TcpClient(LocalEndPoint(pstrLocalIP));
				try
				{
					oClient.Connect(pstrAddress, piPort);
					oClient.NoDelay = true;
					return oClient;
				}
				catch (SocketException)
				{
					oClient.Close();
				}
				if (DateTime.Now >= pdtEnd)
				{
					return null;
				}
				Thread.Sleep(250);
			}
		}

		/// <summary>
		/// Starts a channel thread (it connects while starting), retrying until the end time.
		/// </summary>
		private static bool Start(BaseThread poThread, LECAliveThread poAlive, DateTime pdtEnd)
		{
			while (true)
			{
				if (poAlive != null)
				{
					// The alive thread counts its timeout from this tick.
					poAlive.LastTimeTick = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
				}
				if (poThread.StartThread())
				{
					return true;
				}
				if (DateTime.Now >= pdtEnd)
				{
					return false;
				}
				Thread.Sleep(250);
			}
		}

		/// <summary>
		/// StopThread is called only while a worker runs, and once.
		/// </summary>
		private void StopThreads()
		{
			if (m_oAliveThread != null && m_oAliveThread.IsThreadRunning)
			{
				m_oAliveThread.StopThread();
			}
			if (m_oEventThread != null && m_oEventThread.IsThreadRunning)
			{
				m_oEventThread.StopThread();
			}
			m_oAliveThread = null;
			m_oEventThread = null;
		}

		private void Close()
		{
			StopThreads();

			lock (m_oPriorityLock)
			{
				if (m_oPriorityChannel != null)
				{
					m_oPriorityChannel.Close();
					m_oPriorityChannel = null;
				}
			}
			lock (m_oDataLock)
			{
				if (m_oDataChannel != null)
				{
					m_oDataChannel.Close();
					m_oDataChannel = null;
				}
			}
		}

		/// <summary>
		/// Header and payload go out in one write.
		/// </summary>
		private static void Write(TcpClient poChannel, uint puiOpcode, byte[] pbyteData)
		{
			TransmitPacket oPacket = new TransmitPacket();
			oPacket.Address = IPAddress.Parse("127.0.0.1");
			oPacket.RequestAddress = IPAddress.Parse("127.0.0.1");
			oPacket.Opcode = puiOpcode;
			oPacket.DataSize = (uint)pbyteData.Length;
			oPacket.Data = pbyteData;

			byte[] ayPacket = oPacket.ToBytes();
			poChannel.GetStream().Write(ayPacket, 0, ayPacket.Length);
		}

		private static byte[] ReadFully(NetworkStream poStream, int piCount)
		{
			byte[] ayData = new byte[piCount];
			int iRead = 0;
			while (iRead < piCount)
			{
				int iNow = poStream.Read(ayData, iRead, piCount - iRead);
				if (iNow <= 0)
				{
					throw new EndOfStreamException();
				}
				iRead += iNow;
			}
			return ayData;
		}

		/// <summary>
		/// Sends a request on the data channel and reads its answer. Returns the answer's code as
		/// an error code; on Success the reader stands after the code.
		/// </summary>
		private uint Request(RemoteCommands penumCommand, byte[] pbyteRequest, uint puiTimeout, out BinaryReader poAnswer)
		{
			poAnswer = null;

			lock (m_oDataLock)
			{
				if (m_oDataChannel == null)
				{
					return Error_NetworkConnection;
				}
				try
				{
					m_oDataChannel.SendTimeout = Milliseconds(puiTimeout);
					m_oDataChannel.ReceiveTimeout = Milliseconds(puiTimeout);
					Write(m_oDataChannel, (uint)penumCommand, pbyteRequest);

					NetworkStream oStream = m_oDataChannel.GetStream();
					TransmitPacket oHeader = new TransmitPacket(ReadFully(oStream, TransmitPacket.FixedPacketSize));
					byte[] ayAnswer = ReadFully(oStream, (int)oHeader.DataSize);
					if (oHeader.Opcode != (uint)penumCommand || ayAnswer.Length < 4)
					{
						return Error_CommunicationLink;
					}
					poAnswer = new BinaryReader(new MemoryStream(ayAnswer));
				}
				catch (System.Exception oEx)
				{
					return ErrorOf(oEx);
				}
			}

			switch ((RemoteAnswers)poAnswer.ReadUInt32())
			{
				case RemoteAnswers.Done:
					return Success;
				case RemoteAnswers.NotFound:
					return Error_NotFound;
				case RemoteAnswers.Exists:
					return Error_DataExists;
				case RemoteAnswers.AccessFailed:
					return Error_RemoteAccess;
				case RemoteAnswers.BadRequest:
					return Error_InvalidParameter;
			}
			return Error_Exception;
		}

		private static uint ErrorOf(System.Exception poException)
		{
			SocketException oSocket = poException.InnerException as SocketException;
			if (oSocket != null && (oSocket.SocketErrorCode == SocketError.TimedOut || oSocket.SocketErrorCode == SocketError.WouldBlock))
			{
				return Error_Timeout;
			}
			if (poException is IOException || poException is SocketException || poException is ObjectDisposedException)
			{
				return Error_CommunicationLink;
			}
			return Error_Exception;
		}

		/// <summary>
		/// The job as the board takes it: its begin commands, its objects, its end commands.
		/// </summary>
		private uint BuildJob(string pstrData, out byte[] pbyteJob)
		{
			pbyteJob = null;

			if (pstrData == null)
			{
				return Error_InvalidParameter;
			}

			lock (m_oJob)
			{
				try
				{
					m_oJob.Clear();
					if (!m_oJob.FromXML(pstrData))
					{
						return Error_BroadCastType;
					}

					ArrayList lstCommands = m_oJob.ToBeginJobCommands();
					lstCommands.AddRange(m_oJob.ToCommands());
					lstCommands.AddRange(m_oJob.ToEndJobCommands());
					pbyteJob = m_oJob.ToBytes(lstCommands);
				}
				catch (System.Exception)
				{
					return Error_BroadCastType;
				}
			}
			return Success;
		}

		private static byte[] AbortBytes(AbortReason penumReason)
		{
			byte[] ayData = new byte[8];
			Array.Copy(BitConverter.GetBytes(AtAbortReader.ID), 0, ayData, 0, 4);
			Array.Copy(BitConverter.GetBytes((int)penumReason), 0, ayData, 4, 4);
			return ayData;
		}

		/// <summary>
		/// The reason attribute of the Abort message; Job when there is none.
		/// </summary>
		private static AbortReason ReadAbortReason(string pstrData)
		{
			XmlTextReader xmlRead = new XmlTextReader(new StringReader(pstrData));
			xmlRead.XmlResolver = null;
			try
			{
				while (xmlRead.Read())
				{
					if (xmlRead.NodeType == XmlNodeType.Element && xmlRead.Name == "Msg")
					{
						string strReason = xmlRead.GetAttribute("reason");
						if (strReason != null)
						{
							return (AbortReason)Enum.Parse(typeof(AbortReason), strReason);
						}
						break;
					}
				}
			}
			finally
			{
				xmlRead.Close();
			}
			return AbortReason.Job;
		}

		private static void WriteText(BinaryWriter poWrite, string pstrText)
		{
			byte[] ayText = Encoding.UTF8.GetBytes(pstrText);
			poWrite.Write(ayText.Length);
			poWrite.Write(ayText);
		}

		private static string ReadText(BinaryReader poRead)
		{
			int iLength = poRead.ReadInt32();
			return Encoding.UTF8.GetString(poRead.ReadBytes(iLength));
		}
		#endregion
	}
}
