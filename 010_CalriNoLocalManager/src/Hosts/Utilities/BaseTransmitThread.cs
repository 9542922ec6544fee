using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using CalriNo.CommonLib.Extension;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;
using CalriNo.CommonLib.Threading;

namespace CalriNo.LocalManager.Hosts.Utilities
{
	/// <summary>
	/// A base for Transmit threads.  Transmit threads are the general idea of the Local Manager, and
	/// is actually susceptible to re-initiation as described here.  Any class off of this base will
	/// be working in the same port as the local manager.  The base will initialize, listen, accept,
	/// execute work threads, and terminate.  This base needs to be overwritten to create a useful to
	/// the child thread.
	/// </summary>
	public class BaseTransmitThread : BaseThread
	{
		/// <summary>
		/// Tcp Listener for new incoming traffic.
		/// </summary>
		private TcpListener m_oListen = null;
		/// <summary>
		/// Used to set the thread to retire.
		/// </summary>
		private bool m_bAbort = false;
		
		/// <summary>
		/// Maximum buffer size allowed (binary value).  This is essential for data transmissions that must occur partially before
		/// it can be completely read and processed.
		/// </summary>
		private int m_iMaxBufferSize = 0;

		/// <summary>
		/// IP address to connect
		/// </summary>
		private IPAddress m_ipConnectAddress = IPAddress.Any;

		/// <summary>
		/// Port on which to connect
		/// </summary>
		private System.UInt32 m_uiConnectPort = 12200u;

		/// <summary>
		/// Send a response acknowledgment after a packet is received. True if yes, else false.
		/// </summary>
		private bool m_bSendResponseAck = false;

		/// <summary>
		/// The opened Tcp socket which attempts to capture new incoming connections.
		/// </summary>
		private Socket oConnect = null;

		/// <summary>
		/// The thread's IP address of where data is coming from.
		/// </summary>
		private IPEndPoint oEnd = null;


		/// <summary>
		/// Constructor
		/// </summary>
		public BaseTransmitThread()
		{
		}


		/// <summary>
		/// Action to perform after the packet is completely read (overload)
		/// </summary>
		/// <param name="puiOpcode">Incoming opcode</param>
		/// <param name="pbyteData">Incoming data</param>
		/// <returns>True if success, false otherwise</returns>
		protected virtual bool Action(System.UInt32 puiOpcode, byte[] pbyteData)
		{
			int iTemp = 0;
			
			return Action(puiOpcode, pbyteData, out iTemp);
		}
		

		/// <summary>
		/// Action to perform after the packet is completely read (Empty Base).
		/// </summary>
		/// <param name="puiOpcode">Incoming opcode</param>
		/// <param name="pbyteData">Incoming data</param>
		/// <param name="piDataSent">Returns the amount of data the listener is expecting/sending.</param>
		/// <returns>True if success, false otherwise</returns>
		protected virtual bool Action(System.UInt32 puiOpcode, byte[] pbyteData, out int piDataSent)
		{
			piDataSent = 0;
			return true;
		}
		
		/// <summary>
		/// Connection established.  
		/// </summary>
		/// <param name="pipAddress"></param>
		protected virtual void ConnectionEstablished(IPAddress pipAddress)
		{
			Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.ConnectionEstablished() called.");
		}
		
		
		/// <summary>
		/// Connection lost.  
		/// </summary>
		/// <param name="pipAddress"></param>
		/// <returns>True if keep connection open, false if close</returns>
		protected virtual bool ConnectionLost(IPAddress pipAddress)
		{
			Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.ConnectionLost() called.");
			return true;
		}


		/// <summary>
		/// Waiting on a connection (Empty Base)
		/// </summary>
		protected virtual void ConnectionWait()
		{
		}


		/// <summary>
		/// Perform an action while waiting (Empty Base)
		/// </summary>
		protected virtual void PerformActionWhileWaiting()
		{
		}


		/// <summary>
		/// Answers a request on the connection it came in on: one packet with the given opcode.
		/// </summary>
		protected void SendAnswer(System.UInt32 puiOpcode, byte[] pbyteData)
		{
			TransmitPacket oPacket = new TransmitPacket();
			oPacket.Address = IPAddress.Parse("127.0.0.1");
			oPacket.RequestAddress = IPAddress.Parse("127.0.0.1");
			oPacket.Opcode = puiOpcode;
			oPacket.DataSize = (System.UInt32)pbyteData.Length;
			oPacket.Data = pbyteData;
			oConnect.Send(oPacket.ToBytes());
		}

		/// <summary>
		/// From the BaseThread (the thread is about to execute)
		/// </summary>
		/// <returns>True if continue to execute, false if an error occurred</returns>
		protected override bool InitializeWorkThread ()
		{
			Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.InitializeWorkThread() called.");
			
			this.AbortThisThread = false;
				
			// Open Tcp listen
			try
			{
				m_oListen = new TcpListener(m_ipConnectAddress, (int)m_uiConnectPort);
				m_oListen.Start();
				Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.InitializeWorkThread() - TcpListener started.");
			}
			catch(System.Net.Sockets.SocketException sockEx)
			{
				Logging.Instance.Log(TraceLevels.Error, this.ToString() + ".BaseTransmitThread.InitializeWorkThread() - Socket exception thrown.");
				Logging.Instance.Log(TraceLevels.Error, sockEx.ToString());
			
				m_oListen = null;
				return false;
			}

			return base.InitializeWorkThread();
		}

		/// <summary>
		/// From the BaseThread (executing thread)
		/// </summary>
		/// <returns>True if continue to execute, false if an error occurred</returns>
		protected override bool ExecuteWorkThread()
		{
			Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() called.");
		
			int i;
			byte[] pbyteData;
			int iRec;
			int iPart;

			try
			{
				i = 0;
				if(!Connected)
				{
					if(m_oListen == null)
					{
						Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() - Bad listen object!");
					}

					while(!m_oListen.Pending())
					{
						// Every so often log the fact that we're listening.
						if (i++ == 0)
						{
							Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() - Listening for connection.");
						}
						i = i == 2500 ? 0 : i;

						if(AbortThisThread)
						{
							return false;
						}

						ConnectionWait();
						
						// Allow other threads to run
						Thread.Sleep(0);
					}
					
					Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() - Accepting Socket.");
					oConnect = m_oListen.AcceptSocket();
					if(oConnect == null)
					{
						return false;
					}
					// Not for exclusive use: that would keep the port from being listened on again while
					// this connection lingers after the controller closed it.
					oConnect.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, 1);

					m_oListen.Stop();

					oEnd = oConnect.RemoteEndPoint as IPEndPoint;
					ConnectionEstablished(oEnd.Address);
				}

				while(!AbortThisThread)
				{
					pbyteData = new byte[TransmitPacket.FixedPacketSize];
				
					i = 0;
					try
					{
						// A peer that closed leaves the socket readable with nothing to read.
						while (oConnect.Available == 0 && !oConnect.Poll(0, SelectMode.SelectRead))
						{
							// Every so often log the fact that we're listening.
							if (i++ == 0)
							{
								Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() - Listening for data.");
							}
							i = i == 2500 ? 0 : i;

							if(AbortThisThread)
							{
								break;
							}

							PerformActionWhileWaiting();

							// Allow other threads to run
							Thread.Sleep(1);
						}
					}
					catch(SocketException sockEx)
					{
						Logging.Instance.Log(TraceLevels.Error, string.Format(this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() - Socket Exception error = " + sockEx.Message));
						Logging.Instance.Log(TraceLevels.Error, sockEx.ToString());
					}

					if(AbortThisThread == false && oConnect.Available == 0)
					{
						AbortThisThread = true;
					}

					if(AbortThisThread == false)
					{
						// Block for data
						Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() - Connection available.");
						// The header may come in more than one segment.
						for(iRec = 0; iRec < pbyteData.Length; iRec += iPart)
						{
							iPart = oConnect.Receive(pbyteData, iRec, pbyteData.Length - iRec, SocketFlags.None);
							if(iPart == 0)
							{
								throw new SocketException((int)SocketError.ConnectionReset);
							}
						}
						
						// We got our initial receipt, let's go get that header!
						TransmitPacket oRec = new TransmitPacket (pbyteData);
						if (oRec.Opcode > 0)
						{
							Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() - Opcode match found.");

							int iRecTotal = 0;

							// Resize data packet
							int iMaxBufferSize = this.MaxBufferSize;
							if((iMaxBufferSize == 0) || (iMaxBufferSize > oRec.DataSize))
							{
								iMaxBufferSize = (int)Math.Min((long)oRec.DataSize, (long)int.MaxValue);
							}

							// The buffer grows as the data arrives, up to iMaxBufferSize.
							int iGrowSize = pbyteData.Length;
							pbyteData = ArrayEx.Create(Math.Min(iMaxBufferSize, iGrowSize));

							while(oRec.DataSize > 0)
							{
								if(AbortThisThread)
								{
									break;
								}

								// This was resized when buffers would fill, and then knocked back to beginning.
								// Now that the data is moved, we are ready to write 2 buffers ahead of processed data.
								if(oRec.DataSize < iMaxBufferSize)
								{
									iMaxBufferSize = (int)oRec.DataSize+iRecTotal;
									pbyteData = ArrayEx.Resize(pbyteData, Math.Min(iMaxBufferSize, pbyteData.Length), iRecTotal);
								}

								while (iRecTotal != iMaxBufferSize)
								{
									if(iRecTotal == pbyteData.Length)
									{
										int iNewLength = (int)Math.Min((long)iMaxBufferSize, (long)pbyteData.Length + Math.Max(pbyteData.Length, iGrowSize));
										pbyteData = ArrayEx.Resize(pbyteData, iNewLength, iRecTotal);
									}

									iRec = oConnect.Receive(pbyteData, iRecTotal, pbyteData.Length - iRecTotal, SocketFlags.None);
									if(iRec == 0)
									{
										// The peer closed the connection before the whole packet came.
										throw new SocketException((int)SocketError.ConnectionReset);
									}
									Logging.Instance.LogBytes(TraceLevels.Detailed, pbyteData, iRecTotal, iRec);

									oRec.DataSize -= (System.UInt32)iRec;
									iRecTotal += iRec;

									Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() - received " + iRec.ToString() + " bytes.");
								}

								// Perform an action
								Action(oRec.Opcode, pbyteData, out iRec);

								// Adjust buffers
								iRecTotal = 0;
								if(pbyteData.Length != iRec)
								{
									Array.Copy(pbyteData, iRec, pbyteData, 0, pbyteData.Length-iRec);
									iRecTotal = (pbyteData.Length - iRec);
								}
							} // end while

							if(SendResponseAck)
							{
								Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() - Attempting to send ACK...");

								// Send an ACK back; pass back nothing.
								byte[] oDataOut = new byte[4];
								oConnect.Send(oDataOut);

								Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() - ACK sent.");
							}
							else
							{
								Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() - ACK disabled.");
							}
						} // Opcode > 0
						else
						{
							// The first packet received from this connection did not contain a required opcode; abort!
							AbortThisThread = true;
						}
					} // AbortThisThread
				} // While not aborted, or until an unrecoverable error.
			}
			catch(System.Exception exRead)
			{
				Logging.Instance.Log(TraceLevels.Error, string.Format(this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() - Exception error = " + exRead.Message));
				Logging.Instance.Log(TraceLevels.Error, exRead.ToString());
			}

			if(AbortThisThread)
			{
				Logging.Instance.Log(this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() - Abort detected.");
			}

			bool bClose = true;
			if(oEnd != null)
			{
				bClose = ConnectionLost(oEnd.Address);
			}

			if(oConnect != null)
			{
				if(bClose)
				{
					oConnect.Shutdown(SocketShutdown.Both);
					oConnect.Close();
					oConnect = null;
					oEnd = null;
					Logging.Instance.Log(this.ToString() + ".BaseTransmitThread.ExecuteWorkThread() - Connection shutdown.");
				}
			}

			return false;
		}

		/// <summary>
		/// From the BaseThread (the thread is about to terminate)
		/// </summary>
		/// <returns>True if continue to terminate, false if an internal error occurred</returns>
		protected override bool TerminateWorkThread ()
		{
			Logging.Instance.Log(TraceLevels.Function, this.ToString() + ".BaseTransmitThread.TerminateWorkThread() called.");

			try
			{
				if(oConnect != null)
				{
					oConnect.Shutdown(SocketShutdown.Both);
					oConnect.Close();
					oConnect = null;
					oEnd = null;
					Logging.Instance.Log(this.ToString() + ".BaseTransmitThread.TerminateWorkThread() - Connection shutdown.");
				}

				if(m_oListen != null)
				{
					m_oListen.Stop();
				}
			}
			catch(System.Exception e)
			{
				Logging.Instance.Log(TraceLevels.Error, this.ToString() + ".BaseTransmitThread.TerminateWorkThread() - Exception thrown.");
				Logging.Instance.Log(TraceLevels.Error, e.ToString());
			}
			
			m_oListen = null;

			return base.TerminateWorkThread();
		}


		/// <summary>
		/// Abort this thread. Used to cause a TransmitTerminate.
		/// </summary>
		protected bool AbortThisThread
		{
			get {return m_bAbort;}
			set {m_bAbort = value;}
		}
		
		
		/// <summary>
		/// Accessor to determine if a connection has been established between a client/server.
		/// </summary>
		public bool Connected
		{
			get 
			{
				if(oConnect == null)
				{
					return false;
				}
				return true;
			}
		}
		
		
		/// <summary>
		/// Maximum buffer size allowed (binary value).  This is essential for data transmissions that must occur partially before
		/// it can be completely read and processed.
		/// </summary>
		protected int MaxBufferSize
		{
			get {return m_iMaxBufferSize;}
			set {m_iMaxBufferSize = value;}
		}


		/// <summary>
		/// The IP address to connect on.
		/// </summary>
		public IPAddress ConnectAddress
		{
			get {return m_ipConnectAddress;}
			set {m_ipConnectAddress = value;}
		}


		/// <summary>
		/// Port to connect on.
		/// </summary>
		public uint ConnectPort
		{
			get {return m_uiConnectPort;}
			set {m_uiConnectPort = value;}
		}


		/// <summary>
		/// Send a response each time after a packet is successfully processed.
		/// </summary>
		protected bool SendResponseAck
		{
			get {return m_bSendResponseAck;}
			set {m_bSendResponseAck = value;}
		}
	}
}
