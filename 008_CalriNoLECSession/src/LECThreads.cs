/*
 * Two background loops built on BaseThread, each opening its own TCP connection to a remote
 * address and port, optionally bound to a local address. The alive loop sends one heartbeat per
 * HeartbeatPeriod seconds and returns false when nothing has been read within RetryTime seconds.
 * It raises OnConnectionNotify on connect and on terminate. The event loop reads a fixed-size
 * packet header and then the body it announces, splitting the body into records. Records carrying
 * register data become an XML hardware-state string for OnDataNotify, and the rest go to
 * OnEventNotify. In both loops, an interrupt sets a flag so the current pass ends early and
 * returns true.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Runtime.InteropServices;
using CalriNo.CommonLib.Protocol;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Threading;

namespace CalriNo.LECSession
{
	#region WORKER THREADS
	/// <summary>
	/// Alive Monitoring Thread.
	/// 
	/// </summary>
	[ComVisible(false)]
	internal class LECAliveThread : BaseThread
	{
		/// <summary>
		/// Called directly on connect with true and on terminate with false, so a handler must be
		/// attached before the thread starts.
		/// </summary>
		public event ConnectionNotify OnConnectionNotify;

		private int remoteIPPort;
		private TcpClient tcpAliveChannel;
		private AtAlive aliveData;
		private TransmitPacket transmitData;
		private NetworkStream tcpAliveStream;
		/// <summary>
		/// Set by InterruptWorkThread and cleared by the pass that notices it.
		/// </summary>
		private bool m_bInterrupted;
		private uint heartbeatRetry;
		private int heartbeatPeriod;
		private string localIPAddress = "";
		private string remoteIPAddress = "";
		/// <summary>
		/// Local time in whole seconds at the last read, or at construction; the timeout is
		/// measured from it.
		/// </summary>
		private long lastTimeTick = (DateTime.Now.Ticks / TimeSpan.TicksPerSecond);

		public LECAliveThread(string localAddress, string remoteAddress, int remotePort, uint heartbeatTimeout, int heartbeatPeriod)
		{
			localIPAddress = localAddress;
			remoteIPAddress = remoteAddress;
			remoteIPPort = remotePort;
			RetryTime = heartbeatTimeout;
			HeartbeatPeriod = heartbeatPeriod;
			ChildTerminateWait = 0;
		}

		protected bool Interrupted
		{
			get { return m_bInterrupted; }
			set { m_bInterrupted = value; }
		}

		public long LastTimeTick
		{
			get { return lastTimeTick; }
			set { lastTimeTick = value; }
		}

		public uint RetryTime
		{
			get { return heartbeatRetry; }
			set { heartbeatRetry = value; }
		}

		public int HeartbeatPeriod
		{
			get { return heartbeatPeriod; }
			set { heartbeatPeriod = value; }
		}

		/// <summary>
		/// Closes the stream before the client and nulls both, so further calls do nothing.
		/// </summary>
		public void Dispose()
		{
			if (tcpAliveStream != null)
			{
				tcpAliveStream.Close();
				tcpAliveStream = null;
			}

			if (tcpAliveChannel != null)
			{
				tcpAliveChannel.Close();
				tcpAliveChannel = null;
			}
		}

		protected override bool InitializeWorkThread()
		{
			try
			{
				IPEndPoint oLocalEndPoint;
				if (localIPAddress == "0.0.0.0" || localIPAddress == "")
				{
					oLocalEndPoint = new IPEndPoint(IPAddress.Any, 0);
				}
				else
				{
					oLocalEndPoint = new IPEndPoint(IPAddress.Parse(localIPAddress), 0);
				}
				tcpAliveChannel = new TcpClient(oLocalEndPoint);
				tcpAliveChannel.Connect(remoteIPAddress, remoteIPPort);

				// Lingering is disabled, so Close returns at once; the 1-second value is ignored
				// while it is off.
				tcpAliveChannel.LingerState = new LingerOption(false, 1);

				aliveData = new AtAlive();
				transmitData = new TransmitPacket();

				tcpAliveStream = tcpAliveChannel.GetStream();

				// A failure anywhere above, including one from the handler, closes what was opened
				// and returns false.
				OnConnectionNotify(remoteIPAddress, true);
			}
			catch (System.Exception)
			{
				Dispose();
				return false;
			}

			return base.InitializeWorkThread();
		}

		/// <summary>
		/// One pass waits HeartbeatPeriod seconds, sends one alive packet, takes up to 4 bytes if
		/// any have arrived, then checks the timeout. An interrupt during the wait skips the send
		/// and returns true.
		/// </summary>
		protected override bool ExecuteWorkThread()
		{
			try
			{
				Logging.Instance.Log(LoggingLevels.Trace, "LECAlive.ExecuteWorkThread() - Start Executing Work.");

				if (Interrupted)
				{
					Interrupted = false;

					return true;
				}

				if (tcpAliveStream == null)
					return false;

				aliveData.Enable = true;
				aliveData.RetryTime = RetryTime;

				Byte[] ayAliveData = aliveData.ToBytes();

				// Sleeping in 1-second steps means an interrupt is noticed within about a second;
				// a period of 0 or less sends at once.
				for (int iSecond = 0; iSecond < HeartbeatPeriod; iSecond++)
				{
					System.Threading.Thread.Sleep(1000);
					if (Interrupted)
					{
						Interrupted = false;

						return true;
					}
				}

				if (tcpAliveStream.CanWrite)
				{
					transmitData.Address = IPAddress.Parse("127.0.0.1");
					transmitData.RequestAddress = IPAddress.Parse("127.0.0.1");
					transmitData.Opcode = (uint)LECTransmitParameters.TRANSMIT_OP_ALIVE_PACKET;
					transmitData.DataSize = (uint)ayAliveData.Length;
					transmitData.Data = ayAliveData;

					Byte[] ayTransmitData = transmitData.ToBytes();

					tcpAliveStream.Write(ayTransmitData, 0, ayTransmitData.Length);
				}
				else
				{
					return false;
				}

				if (!tcpAliveStream.CanRead)
				{
					return false;
				}

				// Any received data counts as a reply. DataAvailable does not block, and only 4
				// bytes are taken per pass.
				if (tcpAliveStream.DataAvailable == true)
				{
					//update last packet rx, this packet is not important for sending, however it is useful to check packet has been received from the server. 
					LastTimeTick = (DateTime.Now.Ticks / TimeSpan.TicksPerSecond);

					Byte[] ayData = new Byte[4];

					tcpAliveStream.Read(ayData, 0, ayData.Length);

					Logging.Instance.Log(LoggingLevels.Trace, "LECAlive.ExecuteWorkThread() - Read {0} bytes.", ayData.Length);
				}

				// With RetryTime 10 and the last read at second 1000, every pass from second 1010
				// on returns false. The tick starts at construction, so the first reply must
				// arrive within RetryTime of then.
				long lCurrentTimeTick = (DateTime.Now.Ticks / TimeSpan.TicksPerSecond);
				long lTimeTickDifference = lCurrentTimeTick - LastTimeTick;

				if (lTimeTickDifference >= RetryTime)
				{
					Logging.Instance.Log("LECAlive.ExecuteWorkThread() - No packet received within timeout period. Abort.");

					return false;
				}
			}
			catch (System.Exception)
			{
				Logging.Instance.Log("LECAlive.ExecuteWorkThread() - Exception thrown. Abort.");
				return false;
			}

			return true;
		}

		protected override bool TerminateWorkThread()
		{
			// Disconnect is reported before the socket is closed.
			OnConnectionNotify(remoteIPAddress, false);

			Dispose();
			return base.TerminateWorkThread();
		}

		protected override void InterruptWorkThread(bool pbAbort)
		{
			// The flag is set before the base call so the running pass can see it.
			Interrupted = true;
			base.InterruptWorkThread(pbAbort);
		}
	}


	/// <summary>
	/// Event Monitoring Thread.
	/// 
	/// </summary>
	[ComVisible(false)]
	internal class LECEventThread : BaseThread
	{
		/// <summary>
		/// Each handler receives the two 32-bit payload words of one event record; DataNotify also
		/// gets the register data as XML.
		/// </summary>
		public delegate void EventNotify(uint puiPayloadHigh, uint puiPayloadLow);
		public delegate void DataNotify(uint puiPayloadHigh, uint puiPayloadLow, string pstrData);

		public event EventNotify OnEventNotify;
		public event DataNotify OnDataNotify;

		private int remoteIPPort;
		private TcpClient tcpEventChannel;
		private NetworkStream tcpEventStream;
		private bool m_bInterrupted;
		private string localIPAddress = "";
		private string remoteIPAddress = "";

		public LECEventThread(string localAddress, string remoteAddress, int remotePort)
		{
			localIPAddress = localAddress;
			remoteIPAddress = remoteAddress;
			remoteIPPort = remotePort;
			ChildTerminateWait = 1;
		}

		protected bool Interrupted
		{
			get { return m_bInterrupted; }
			set { m_bInterrupted = value; }
		}

		public void Dispose()
		{
			if (tcpEventStream != null)
			{
				tcpEventStream.Close();
				tcpEventStream = null;
			}

			if (tcpEventChannel != null)
			{
				tcpEventChannel.Close();
				tcpEventChannel = null;
			}
		}

		protected override bool InitializeWorkThread()
		{
			try
			{
				IPEndPoint oLocalEndPoint;
				if (localIPAddress == "0.0.0.0" || localIPAddress == "")
				{
					oLocalEndPoint = new IPEndPoint(IPAddress.Any, 0);
				}
				else
				{
					oLocalEndPoint = new IPEndPoint(IPAddress.Parse(localIPAddress), 0);
				}
				tcpEventChannel = new TcpClient(oLocalEndPoint);
				tcpEventChannel.Connect(remoteIPAddress, remoteIPPort);
				// Turns Nagle's algorithm off, so small writes on this socket are sent without
				// waiting to be combined.
				tcpEventChannel.NoDelay = true;

				tcpEventChannel.LingerState = new LingerOption(false, 1);

				tcpEventStream = tcpEventChannel.GetStream();
			}
			catch (System.Exception)
			{
				Dispose();
				return false;
			}

			return base.InitializeWorkThread();
		}

		/// <summary>
		/// One pass handles one packet: it polls until data arrives or an interrupt comes, reads
		/// the full header, reads exactly DataSize body bytes, then walks the body record by
		/// record. A short read, a zero opcode or size, or a malformed record returns false.
		/// </summary>
		protected override bool ExecuteWorkThread()
		{
			try
			{
				Logging.Instance.Log(LoggingLevels.Trace, "LECEvent.ExecuteWorkThread() - Start Executing Work.");

				if (tcpEventStream == null)
					return false;

				if (!tcpEventStream.CanRead)
					return false;

				Byte[] ayReadData = new Byte[TransmitPacket.FixedPacketSize];

				// Polls every millisecond instead of blocking in Read, so an interrupt can end the
				// wait.
				while (!tcpEventStream.DataAvailable && !Interrupted)
				{
					System.Threading.Thread.Sleep(1);
				}

				if (Interrupted)
				{
					Interrupted = false;

					return true;
				}

				// The header may come in several pieces; a read of zero means the stream closed.
				int iReadCount = 0;
				while (iReadCount < ayReadData.Length)
				{
					int iNow = tcpEventStream.Read(ayReadData, iReadCount, ayReadData.Length - iReadCount);
					if (iNow <= 0)
					{
						return false;
					}
					iReadCount += iNow;
				}

				Logging.Instance.Log(LoggingLevels.Trace, "LECEvent.ExecuteWorkThread() - Read {0} bytes.", ayReadData.Length);

				TransmitPacket oTransmitData = new TransmitPacket(ayReadData);

				// A zero opcode or an empty body ends the pass with false.
				if (oTransmitData.Opcode <= 0)
				{
					return false;
				}

				if (oTransmitData.DataSize == 0)
				{
					return false;
				}

				int iActualRead = 0;
				MemoryStream oDataStream = new MemoryStream();
				// The chunk is the socket receive buffer size, at least 1. Each read asks only for
				// the bytes still missing, so bytes of the next packet are never consumed;
				// DataSize 10000 with an 8192-byte buffer reads 8192 and then 1808.
				Byte[] ayChunk = new Byte[Math.Max(tcpEventChannel.ReceiveBufferSize, 1)];
				while (iActualRead != oTransmitData.DataSize)
				{
					int iWanted = (int)Math.Min(ayChunk.Length, oTransmitData.DataSize - iActualRead);
					iReadCount = tcpEventStream.Read(ayChunk, 0, iWanted);

					Logging.Instance.Log(LoggingLevels.Trace, "LECEvent.ExecuteWorkThread() - Read {0} bytes.", iReadCount);

					// A zero read means the connection closed; the size check below then returns
					// false.
					if (iReadCount <= 0)
					{
						break;
					}

					oDataStream.Write(ayChunk, 0, iReadCount);
					iActualRead += iReadCount;
				}

				if (iActualRead != oTransmitData.DataSize)
				{
					return false;
				}

				Byte[] ayDataBuffer = oDataStream.ToArray();

				Logging.Instance.Log(LoggingLevels.Trace, "LECEvent.ExecuteWorkThread() - Detected an FPGA event.");

				Byte[] ayEvent = new Byte[EventData.ToBytesSize];
				int iOffset = 0;
				// Each record starts with a fixed-size EventData header. When the low 16 bits of
				// PayloadHigh are below 65, the header is followed by PayloadLow 32-bit register
				// words.
				while (iOffset < ayDataBuffer.Length)
				{
					if (ayDataBuffer.Length - iOffset < EventData.ToBytesSize)
					{
						return false;
					}

					Array.Copy(ayDataBuffer, iOffset, ayEvent, 0, EventData.ToBytesSize);
					EventData oEvent = new EventData(ayEvent);

					if ((oEvent.PayloadHigh & 0x0000FFFF) < 65)
					{
						// Rejects a word count that would run past the buffer; 40 bytes left after
						// the header allow at most 10 words.
						if (oEvent.PayloadLow > (ayDataBuffer.Length - iOffset - EventData.ToBytesSize) / 4)
						{
							return false;
						}

						Byte[] ayData = new Byte[oEvent.PayloadLow * 4];
						Array.Copy(ayDataBuffer, iOffset + EventData.ToBytesSize, ayData, 0, oEvent.PayloadLow * 4);
						// Skips the register words here; the header size is added after the branch
						// for both kinds of record.
						iOffset += ((int)(oEvent.PayloadLow) * 4);
						string strData = RegistersToXml(ayData);
						//only handles xml data events
						OnDataNotify(oEvent.PayloadHigh, oEvent.PayloadLow, strData);
						Logging.Instance.Log(LoggingLevels.Trace, "LECEvent.ExecuteWorkThread() - Data Notify Sent: {0}, {1}, {2}, {3}", (oEvent.PayloadHigh & 0x0000FFFF), (oEvent.PayloadHigh >> 16), (oEvent.PayloadLow & 0x0000FFFF), (oEvent.PayloadLow >> 16));
					}
					else
					{
						if (oEvent.PayloadHigh == (uint)LECOpcodes.BeginJob)	//just a nicer way of spotting "first EOC event"
						{
							Logging.Instance.LogTemp(0, "BeginJobEventReceived", Environment.TickCount);
						}
						if (oEvent.PayloadHigh == (uint)LECOpcodes.EndJob)	//just a nicer way of spotting "last LEOC event"
						{
							Logging.Instance.LogTemp(0, "EndJobEventReceived", Environment.TickCount);
						}
						// Every other record is passed on as its two payload words only.
						OnEventNotify(oEvent.PayloadHigh, oEvent.PayloadLow);
					}
					iOffset += EventData.ToBytesSize;
				}

				Logging.Instance.Log(LoggingLevels.Trace, "LECEvent.ExecuteWorkThread() - End Executing Work.");
				return true;
			}
			catch (System.Exception)
			{
				Logging.Instance.Log("LECEvent.ExecuteWorkThread() - Exception thrown. Abort.");
				return false;
			}
		}

		protected override bool TerminateWorkThread()
		{
			Dispose();
			return base.TerminateWorkThread();
		}

		protected override void InterruptWorkThread(bool pbAbort)
		{
			Interrupted = true;
			base.InterruptWorkThread(pbAbort);
		}

		/// <summary>
		/// Reads the bytes as consecutive 32-bit registers, each numbered by byte offset divided by
		/// 4. Only listed numbers are written, as children of a Data element typed HardwareState,
		/// and BitConverter reads them in machine byte order.
		/// </summary>
		private string RegistersToXml(byte[] regData)
		{
			StringWriter oWriter = new StringWriter();
			System.Xml.XmlTextWriter xmlWrite = new System.Xml.XmlTextWriter(oWriter);

			xmlWrite.WriteStartDocument();
			xmlWrite.WriteWhitespace("\r\n");

			xmlWrite.WriteStartElement("Data");
			xmlWrite.WriteAttributeString("type", "HardwareState");
			xmlWrite.WriteAttributeString("rev", "1.0");

			for (int i = 0; i < regData.Length; i += 4)
			{
				string Name = "RegName";
				bool skip = false;
				bool hex = false;
				bool word = false;
				bool int16 = false;
				bool int32 = false;
				int nReg = i / 4;

				switch (nReg)
				{
					case 17:
						Name = "ServoStatus";
						hex = true;
						break;
					case 18:
						Name = "XDAC";
						int16 = true;
						break;
					case 19:
						Name = "YDAC";
						int16 = true;
						break;
					case 20:
						Name = "ZDAC";
						int16 = true;
						break;
					case 21:
						Name = "A1DAC";
						word = true;
						break;
					case 22:
						Name = "A2DAC";
						word = true;
						break;
					case 24:
						Name = "XY2Chan1";
						int16 = true;
						break;
					case 25:
						Name = "XY2Chan2";
						int16 = true;
						break;
					case 26:
						Name = "XY2Chan3";
						int16 = true;
						break;
					case 27:
						Name = "XY2Status";
						hex = true;
						break;
					case 29:
						Name = "LaserPower";
						word = true;
						break;
					case 31:
						Name = "MOTFPosition";
						int32 = true;
						break;
					case 32:
						// Register 32 becomes five elements, the raw value and four fields. For
						// 0x4C15: IN is 0x5 from bits 0-3, OUT is 0x3 from bits 10-13, Control is
						// 0x3 from bits 14-16 shifted left with bit 4 as its lowest bit, and
						// Interlock is 0x0 from bits 6-9.
						uint reg = BitConverter.ToUInt32(regData, i);

						xmlWrite.WriteWhitespace("\r\n\t");
						xmlWrite.WriteElementString("DIO", "0x" + reg.ToString("X"));

						uint temp = (reg & 0x0000000F);
						xmlWrite.WriteWhitespace("\r\n\t");
						xmlWrite.WriteElementString("DIO.IN", "0x" + temp.ToString("X"));

						temp = (reg & 0x00003C00) >> 10;
						xmlWrite.WriteWhitespace("\r\n\t");
						xmlWrite.WriteElementString("DIO.OUT", "0x" + temp.ToString("X"));

						temp = (reg & 0x0001C000) >> 14;
						temp = temp << 1;

						if ((reg & 0x00000010) != 0)
						{
							temp = temp | 1;
						}

						xmlWrite.WriteWhitespace("\r\n\t");
						xmlWrite.WriteElementString("DIO.Control", "0x" + temp.ToString("X"));

						temp = (reg & 0x000003C0) >> 6;
						xmlWrite.WriteWhitespace("\r\n\t");
						xmlWrite.WriteElementString("DIO.Interlock", "0x" + temp.ToString("X"));

						// Moves to the next register so the shared writer below adds nothing more
						// for this one.
						continue;
					case 37:
						Name = "XVectCmd";
						int16 = true;
						break;
					case 38:
						Name = "YVectCmd";
						int16 = true;
						break;
					case 39:
						Name = "ZVectCmd";
						int16 = true;
						break;
					default:
						skip = true;
						break;
				}

				if (!skip)
				{
					xmlWrite.WriteWhitespace("\r\n\t");

					if (hex)
					{
						uint hexReg = BitConverter.ToUInt32(regData, i);
						xmlWrite.WriteElementString(Name, "0x" + hexReg.ToString("X"));
					}
					else if (word)
					{
						// Only the low two bytes at this offset are read, as an unsigned value.
						ushort wordReg = BitConverter.ToUInt16(regData, i);
						xmlWrite.WriteElementString(Name, wordReg.ToString());
					}
					else if (int16)
					{
						// Only the low two bytes are read, as a signed value, so 0xFFFF shows as
						// -1.
						System.Int16 int16Reg = BitConverter.ToInt16(regData, i);
						xmlWrite.WriteElementString(Name, int16Reg.ToString());
					}
					else if (int32)
					{
						System.Int32 int32Reg = BitConverter.ToInt32(regData, i);
						xmlWrite.WriteElementString(Name, int32Reg.ToString());
					}
				}
			}

			xmlWrite.WriteWhitespace("\r\n");
			xmlWrite.WriteEndElement();
			xmlWrite.WriteEndDocument();
			return oWriter.ToString();
		}
	}
	#endregion
}
