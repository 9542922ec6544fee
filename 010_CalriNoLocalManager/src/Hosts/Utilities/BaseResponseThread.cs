using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;
using CalriNo.CommonLib.Threading;

namespace CalriNo.LocalManager.Hosts.Utilities
{
	/// <summary>
	/// A Base Response Thread.  This is a generalized thread that listens for a connection, accepts it, and
	/// then is used to respond directly back on that connection.
	/// </summary>
	public class BaseResponseThread : BaseThread
	{
		/// <summary>
		/// Wait for the Tcp client to reply back before closing.
		/// </summary>
		private bool m_bWaitForResponse = false;

		/// <summary>
		/// Used to set the thread to retire.
		/// </summary>
		private bool m_bAbort = false;

		/// <summary>
		/// IP address to connect
		/// </summary>
		private IPAddress m_ipConnectAddress = IPAddress.Any;

		/// <summary>
		/// Port on which to connect
		/// </summary>
		private System.UInt32 m_uiConnectPort = 12200u;

		/// <summary>
		/// The Tcp listen socket
		/// </summary>
		private TcpListener m_oListen = null;

		/// <summary>
		/// The Tcp connection socket
		/// </summary>
		private Socket oConnect = null;


		/// <summary>
		/// Constructor
		/// </summary>
		public BaseResponseThread()
		{
		}


		/// <summary>
		/// Wait for the client to respond back an ACK, or wait until we are told to Abort.
		/// </summary>
		protected bool WaitForResponse
		{
			get {return m_bWaitForResponse;}
			set {m_bWaitForResponse = value;}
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
		/// Perform the action while waiting for a connection, then accept it.
		/// </summary>
		/// <returns>The accepted socket, or null if aborted</returns>
		protected virtual Socket PerformActionWhileWaiting()
		{
			if(m_oListen == null)
			{
				return null;
			}
				
			while(m_oListen.Pending() == false)
			{
				uint uiOpcode;
				byte[] pbyteData;

				// This ends prematurely if we have derived and overweritten the Action method.
				bool bReturnValue = Action(out uiOpcode, out pbyteData);
				if(bReturnValue == false && Abort == false)
				{
					Abort = true;
				}

				if(Abort)
				{
					Logging.Instance.Log(ToString() + ".BaseResponseThread.ActionWait() - An abort occurred while listening for a connection.");
					return null;
				}
			}
						
			Socket oAccepted = m_oListen.AcceptSocket();
			m_oListen.Stop();
			m_oListen = null;
			return oAccepted;
		}
		
		
		/// <summary>
		/// Action to perform while connected
		/// </summary>
		/// <param name="puiOpcode">Performed by caller, pass back data + opcode</param>
		/// <param name="pbyteData">Performed by caller, pass back data</param>
		/// <returns>True if success, false otherwise; pbyteData = null is acceptable and will not fail action</returns>
		protected virtual bool Action(out uint puiOpcode, out byte[] pbyteData)
		{
			puiOpcode = 0;
			pbyteData = new byte[0];

			return true;
		}


		/// <summary>
		/// Open the Tcp listener before the thread executes.
		/// </summary>
		/// <returns>True if continue to execute, false if an error occurred</returns>
		protected override bool InitializeWorkThread ()
		{
			Abort = false; 
			
			// Open Tcp listen
			try
			{
				m_oListen = new TcpListener(m_ipConnectAddress, (int)m_uiConnectPort);
				m_oListen.Start();
			}
			catch(System.Exception ex)
			{
				Logging.Instance.Log(TraceLevels.Error, "Exception thrown while creating new TcpListener in BaseResponseThread.");
                Logging.Instance.Log(TraceLevels.Error, ex.ToString());
				
				m_oListen = null;
				return false;
			}

			return base.InitializeWorkThread();
		}


		/// <summary>
		/// Called from connection established
		/// </summary>
		/// <returns>True if success, false if the connection is deemed unfit for transmit</returns>
		protected virtual bool ConnectionEstablished()
		{
			////////////////////////////////////////////////////////////////////////////////////////////////////////
			// This is a virtual function.  Here we could have derived the member we wanted to use
			// and check if the connection socket does not belong to this IpAddress (if the check is necessary)
			// based on any potential IP address in the packet.

			// Default continues connection with an acceptance
			return true;
		}


		/// <summary>
		/// The thread should now execute based on Action.
		/// </summary>
		/// <returns>Always false once the connection ends</returns>
		protected override bool ExecuteWorkThread()
		{
			try
			{
				Logging.Instance.Log(2, ToString() + ".BaseResponseThread.ExecuteWorkThread() - Listening for a connection.");
				if(Abort)
				{
					Logging.Instance.Log(ToString() + ".BaseResponseThread.ExecuteWorkThread() - An abort occurred while listening for a connection.");
					return false;
				}

				oConnect = PerformActionWhileWaiting();
				if(oConnect == null)
				{
					Logging.Instance.Log(ToString() + ".BaseResponseThread.ExecuteWorkThread() - Failed to accept Tcp client.");
					return false;
				}

				Logging.Instance.Log(ToString() + ".BaseResponseThread.ExecuteWorkThread() - Connection accepted.");

				////////////////////////////////////////////////////////////////////////////////////////////////////////
				// We could check if the connection belongs to the address in the data packet.
				if(ConnectionEstablished() == false)
				{
					Logging.Instance.Log(ToString() + ".BaseResponseThread.ExecuteWorkThread() - ConnectionEstablished failed.");
					return false;
				}

				// Not for exclusive use: that would keep the port from being listened on again while
				// this connection lingers after the controller closed it.
				oConnect.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, 1);

				uint uiOpcode;
				byte[] pbyteData;
				bool bReturnValue;
				
				// We must first see if we have a connection established with the Tcp client.  This is determined during the
				// PerformActionWhileWaiting function.

				while(!Abort)
				{
					// This ends prematurely if we have derived and overweritten the Action method.
					bReturnValue = Action(out uiOpcode, out pbyteData);
					if(bReturnValue == false && Abort == false)
					{
						Abort = true;
					}

					if(Abort == false)
					{
						if(pbyteData != null)
						{
							if(pbyteData.Length > 0)
							{
								Logging.Instance.Log(2, ToString() + ".BaseResponseThread.ExecuteWorkThread() - Action returned.");

								// Only send data if we have at least 1 byte of opcode data.
								try
								{
									// Build struct and send
									TransmitPacket oPacket = BuildPacket(uiOpcode, pbyteData);
									byte[] oPacketBytes = oPacket.ToBytes();

									oConnect.Send(oPacketBytes);

									Logging.Instance.Log(2, ToString() + ".BaseResponseThread.ExecuteWorkThread() - Wrote {0} bytes.", oPacketBytes.Length);							
						
									// Check the return code if we asked for an ACK
									if(WaitForResponse)
									{
										int x = 0;
										while(oConnect.Available == 0 && x < 5 && Abort == false)
										{
											Logging.Instance.Log(ToString() + ".BaseResponseThread.ExecuteWorkThread() - No data available.  Retry.");
											x++;
											// Each retry waits up to a second for the ACK to arrive.
											oConnect.Poll(1000000, SelectMode.SelectRead);
										}

										if(Abort)
										{
											Logging.Instance.Log(ToString() + ".BaseResponseThread.ExecuteWorkThread() - Connection aborted.");
										}
										else if(oConnect.Available > 0)
										{
											pbyteData = new byte[4];
											while(oConnect.Available > 0)
											{
												oConnect.Receive(pbyteData, pbyteData.Length, SocketFlags.None);
												Logging.Instance.Log(ToString() + ".BaseResponseThread.ExecuteWorkThread() - Read {0} bytes.", pbyteData.Length);
											}
										}
										else
										{
											Logging.Instance.Log(ToString() + ".BaseResponseThread.ExecuteWorkThread() - No data available. Abort.");
											Abort = true;
										}
									} // Return code comes from client
								} // Try
								catch(System.Exception oEx)
								{
									Logging.Instance.Log(TraceLevels.Error, ToString() + ".BaseResponseThread.ExecuteWorkThread() - Exception thrown. Abort.");
									Logging.Instance.Log(TraceLevels.Error, oEx.ToString());
								
									Abort = true;
								}
							} // Length > 0
						} // pbyteData != null
					} // Abort == False
				} // End while
			} // Try
			catch(System.Exception oEx)
			{
				Logging.Instance.Log(TraceLevels.Error, ToString() + ".BaseResponseThread.ExecuteWorkThread() - Exception thrown. Abort.");
				Logging.Instance.Log(TraceLevels.Error, oEx.ToString());
			}

			if(oConnect != null)
			{
				oConnect.Shutdown(SocketShutdown.Both);
				oConnect.Close();
				oConnect = null;
			}

			return false;
		}

		/// <summary>
		/// Handle the interrupt call back from the action method (ACK match).
		/// </summary>
		/// <param name="pbAbort"></param>
		protected override void InterruptWorkThread(bool pbAbort)
		{
			if(pbAbort)
			{
				try
				{
					if(m_oListen != null)
					{
						m_oListen.Stop();
						m_oListen = null;
					}
				}
				catch(System.Exception e)
				{
					Logging.Instance.Log(TraceLevels.Error, "Exception thrown in InterruptWorkThread while Listening.");
					Logging.Instance.Log(TraceLevels.Error, e.ToString());
				
					m_oListen = null;
				}
			}
			
			base.InterruptWorkThread (pbAbort);
		}


		/// <summary>
		/// Stop the Tcp listener before the thread terminates.
		/// </summary>
		/// <returns>True if continue to terminate, false if an internal error occurred</returns>
		protected override bool TerminateWorkThread ()
		{
			try
			{
				if(m_oListen != null)
				{
					m_oListen.Stop();
					m_oListen = null;
				}
			}
			catch(System.Exception e)
			{
				Logging.Instance.Log(TraceLevels.Error, "Exception thrown in TerminateWorkThread in BaseResponseThread.");
				Logging.Instance.Log(TraceLevels.Error, e.ToString());
				
				m_oListen = null;
			}
			
			return base.TerminateWorkThread ();
		}


		/// <summary>
		/// Abort this thread. Used to cause a TransmitTerminate.
		/// </summary>
		protected bool Abort
		{
			get {return m_bAbort;}
			set {m_bAbort = value;}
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


		////////////////////////////////////////////////////////////////////////////////////////////////////
		// Private Member Functions
		////////////////////////////////////////////////////////////////////////////////////////////////////
		private TransmitPacket BuildPacket(uint puiOpcode, byte[] pbytePacketData)
		{
			TransmitPacket oPacket = new TransmitPacket();

			oPacket.Address = IPAddress.Parse("127.0.0.1");
			oPacket.RequestAddress = IPAddress.Parse("127.0.0.1");
			oPacket.Opcode = puiOpcode;
			oPacket.DataSize = (System.UInt32)pbytePacketData.Length;
			oPacket.Data = pbytePacketData;

			return oPacket;
		}
	}
}
