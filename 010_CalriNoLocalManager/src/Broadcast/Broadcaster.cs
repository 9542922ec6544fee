using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using CalriNo.LECHardwareAbstraction.Utilities;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;

namespace CalriNo.LocalManager.Broadcast
{

	/// <summary>
	/// Delegation for the request system info handler
	/// </summary>
	internal delegate void SystemInfoRequestHandler(string psFriendlyName, string psHeadSerialNumber, out SystemInfo pSysInfo);

	/// <summary>
	/// Delegation for the request status info handler
	/// </summary>
	internal delegate void StatusInfoRequestHandler(out StatusInfo pStatInfo);

	/// <summary>
	/// This is not required, but you can implement it if you need feedback from the event.
	/// Notice that you can have multiple delegates added to increase functionality.
	/// </summary>
	internal delegate void WatchDogHandler();

	/// <summary>
	/// Node that determines when to trigger a broadcast.
	/// </summary>
	public class TriggerNode
	{
		private int m_iDuration;
		private int m_iTimeInterval;
		private int m_iPosition;

		public int Duration
		{
			get{ return m_iDuration; }
			set{ m_iDuration = value;  }
		}

		/// <summary>
		/// The interval period at which to trigger a broadcast.
		/// </summary>
		public int Interval
		{
			get{ return m_iTimeInterval; }
			set{ m_iTimeInterval = value;  }
		}

		/// <summary>
		/// The position (index) in lstTransmitTime which has information about what to transmit (i.e. SYSINFOPLG)
		/// </summary>
		public int Position
		{
			get{ return m_iPosition; }
			set{ m_iPosition = value;  }
		}

		public TriggerNode(int piDuration, int piTimeInterval, int piPosition)
		{
			m_iDuration = piDuration;
			m_iTimeInterval = piTimeInterval;
			m_iPosition = piPosition;
		}
	}

	
	/// <summary>
	/// The Broadcaster class is a general class that will broadcast information at specified times.
	/// Notice that the ListBox that will display all broadcasted information is no where to be found
	/// in this class.  The main issue is to broadcast information at intervals that are specified to
	/// this class.  For the most part, the information broadcasted is the System Information and
	/// the Status Information.  <see cref="CalriNo.CommonLib.Protocol.TransmitInfo"/>
	/// </summary>
	internal sealed class Broadcaster
	{
		/// <summary>
		/// List of node information that will determine when to trigger broadcasts.
		/// <see cref="CalriNo.LocalManager.Broadcast.TriggerNode"/>
		/// </summary>
		private System.Collections.ArrayList m_lstTrigger = new System.Collections.ArrayList();
		/// <summary>
		/// List of node information that will determine what should be transmitted (i.e. SYSINFOPLG, BROAD1)
		/// and at what intervals should these broadcasts occur.
		/// <see cref="CalriNo.CommonLib.Protocol.TransmitInfo"/>
		/// </summary>
		private System.Collections.ArrayList m_lstTransmitTime = new System.Collections.ArrayList();
		
		/// <summary>
		/// Multicast address in which to broadcast packets.
		/// </summary>
		private IPAddress m_ipAddress = IPAddress.Parse("224.168.100.2");
		/// <summary>
		/// The broadcast port
		/// </summary>
		private int m_iPort = 11000;

		/// <summary>
		/// Friendly name of this head.
		/// </summary>
		private string m_strFriendlyName = "";

		/// <summary>
		/// Serial number of this head.
		/// </summary>
		private string m_strHeadSerialNumber = "";

		/// <summary>
		/// Triggered when the broadcaster is ready to request the system information.
		/// <seealso cref="SystemInfoRequestHandler"/>
		/// </summary>
		private SystemInfoRequestHandler m_oSystemInfoRequest;
		
		/// <summary>
		/// Triggered when the broadcaster is ready to request the status information.
		/// <seealso cref="StatusInfoRequestHandler"/>
		/// </summary>
		private StatusInfoRequestHandler m_oStatusInfoRequest;

		/// <summary>
		/// Triggered when the software WatchDog (i.e. For the cHead API for CalriNo) needs
		/// to signal.
		/// <seealso cref="WatchDogHandler"/>
		/// </summary>
		private WatchDogHandler m_oKickTheDog;

		/// <summary>
		/// Flag used to determine if broadcasts are allowed to occur.
		/// </summary>
		private bool enableBroadcasts = true;


		/// <summary>
		/// Constructor for the Broadcaster class.  Here it will initialize and load the information that
		/// is found in the admin settings.
		/// </summary>
		public Broadcaster()
		{
			Logging.Instance.LogConsole = false;
			Logging.Instance.LogFile = "";
			Logging.Instance.LoggingLevel = AdminSettings.OtherSettings.LoggingLevel;
			
			m_lstTransmitTime = AdminSettings.BroadcastSettings.TransmitData;
			m_ipAddress = AdminSettings.BroadcastSettings.Address;
			m_iPort = AdminSettings.BroadcastSettings.Port;

			m_strFriendlyName = AdminSettings.OtherSettings.FriendlyName;
			m_strHeadSerialNumber = AdminSettings.OtherSettings.HeadSN;
		}

		/// <summary>
		/// Returns and sets the event handler to request system information from Repository instance.
		/// <see cref="CalriNo.CommonLib.General.Repository"/>
		/// </summary>
		public event SystemInfoRequestHandler OnSystemInfoRequest
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { m_oSystemInfoRequest = (SystemInfoRequestHandler) System.Delegate.Combine (m_oSystemInfoRequest, value); }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { m_oSystemInfoRequest = (SystemInfoRequestHandler) System.Delegate.Remove (m_oSystemInfoRequest, value); }
		}

		/// <summary>
		/// Returns and sets the event handler to request status/broadcast information from Repository instance.
		/// <see cref="CalriNo.CommonLib.General.Repository"/>
		/// </summary>
		public event StatusInfoRequestHandler OnStatusInfoRequest
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { m_oStatusInfoRequest = (StatusInfoRequestHandler) System.Delegate.Combine (m_oStatusInfoRequest, value); }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { m_oStatusInfoRequest = (StatusInfoRequestHandler) System.Delegate.Remove (m_oStatusInfoRequest, value); }
		}


	    /// <summary>
	    /// Returns and sets the event handler to trigger a software WatchDog from LECHead.
	    /// <see cref="CalriNo.LECHardwareAbstraction.Head.LECHeadFactory"/>
	    /// </summary>
	    public event WatchDogHandler OnKickTheDog
	    {
		    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		    add { m_oKickTheDog = (WatchDogHandler) System.Delegate.Combine (m_oKickTheDog, value); }
		    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		    remove { m_oKickTheDog = (WatchDogHandler) System.Delegate.Remove (m_oKickTheDog, value); }
	    }

		/// <summary>
		/// Returns and sets the flag to determine if the broadcaster is enabled or not.  The thread
		/// will actively run regardless, however since the flag is not set, broadcasts will not occur.
		/// </summary>
		public bool Enabled
		{
			get
			{
				return enableBroadcasts;
			}
			set
			{
				enableBroadcasts = value;
			}
		}


		/// <summary>
		/// Start the broadcast thread.  Parse the command line first.
		/// <seealso cref="ParseCommandLine"/>
		/// </summary>
		/// <param name="args">Default parameters sent from the main application thread.</param>
		public void Start(string[] args)
		{
			ParseCommandLine(args);

			Thread oThread = new Thread(new ThreadStart(this.BroadcastLoopThread));
			oThread.Priority = ThreadPriority.Normal;
			oThread.IsBackground = true;
			oThread.Start();
		}

		/// <summary>
		/// Thread function. Broadcast out system information, and status information.
		/// </summary>
		private void BroadcastLoopThread()
		{
			int iCurrentTime = 0;
			int iTempTime = 0;
			
			iTempTime = CalcTriggerList();

			// Initial broadcast.
			TriggerBroadcasts(-1);

			while(true)
			{
				// Let's start waiting until the next broadcast.
				int iSleepInterval = CalcShortestDuration(iCurrentTime);
				Thread.Sleep(iSleepInterval*1000);
				iCurrentTime+=iSleepInterval;

				if(enableBroadcasts)
				{
					if(m_oKickTheDog != null)
					{
						m_oKickTheDog();
					}
					TriggerBroadcasts(iCurrentTime);
				}
				else
				{
					// The trigger times pass all the same, so the next wait stays positive.
					foreach(TriggerNode oTriggerNode in m_lstTrigger)
					{
						if(oTriggerNode.Interval == iCurrentTime)
						{
							oTriggerNode.Interval = oTriggerNode.Interval + oTriggerNode.Duration;
						}
					}
				}

				if(iCurrentTime == iTempTime)
				{
					iCurrentTime = 0;
					ResetTimeIntervals();
				} // if(iCurrentTime == iTempTime)
			} // while(...)
		}

		/// <summary>
		/// Invokes the OnSystemInfoRequest and OnStatusInfoRequest delegates.  If we are initializing
		/// for the first time (i.e. PiCurrentTime == -1) we broadcast that information first.  Notice
		/// that the system information is broadcasted first, then it's status.  Other broadcasts have
		/// a trigger time interval that is calculated from the transmit list.  We need to locate
		/// the trigger interval and trigger it if we find a match; then object node packet gets broadcasted.
		/// <seealso cref="BroadcastNow"/>
		/// </summary>
		/// <param name="piCurrentTime">Current time interval.</param>
		private void TriggerBroadcasts(int piCurrentTime)
		{
			try
			{
				SystemInfo oSysInfo;
				m_oSystemInfoRequest(m_strFriendlyName, m_strHeadSerialNumber, out oSysInfo);
			
				StatusInfo oStatusInfo;
				m_oStatusInfoRequest(out oStatusInfo);
				
			
				if(m_lstTrigger.Count == 0)
				{
					BroadcastNow(oSysInfo.Opcode, oSysInfo.Data, oSysInfo.DeviceIP);
					BroadcastNow(oStatusInfo.Opcode, oStatusInfo.Data, oSysInfo.DeviceIP);
				}
				else
				{
					TriggerNode oTriggerNode;
					TransmitInfo oTransmitInfo;
					int iPosition;
				
					foreach(object oObj in m_lstTrigger)
					{
						oTriggerNode = (TriggerNode)oObj;
						if((oTriggerNode.Interval == piCurrentTime) || (piCurrentTime == -1))
						{
							iPosition = oTriggerNode.Position;
							oTransmitInfo = (TransmitInfo)m_lstTransmitTime[iPosition];

							switch(oTransmitInfo.TransmitType)
							{
								case "SysInfoData":
									BroadcastNow(oSysInfo.Opcode, oSysInfo.Data, oSysInfo.DeviceIP);
									break;

								case "StatInfoData":
									BroadcastNow(oStatusInfo.Opcode, oStatusInfo.Data, oSysInfo.DeviceIP);
									break;
								
								default:
									break;
							}

							// We skip this section during initial initializations.
							if(piCurrentTime != -1)
							{
								oTriggerNode.Interval = oTriggerNode.Interval + oTriggerNode.Duration;
							}
						} // End match found on iCurrentTime
					} // End for block
				} // End m_lstTrigger.Count = 0
			}
			catch(System.Exception oEx)
			{
				Logging.Instance.Log(TraceLevels.Error, string.Format("LECStart.TriggerBroadcasts() - Exception error = " + oEx.Message));
				Logging.Instance.Log(TraceLevels.Error, oEx.ToString());
			}
		}

		/// <summary>
		/// Actually broadcast the information now.
		/// </summary>
		/// <param name="puiOpcode">Integer representing the routine to transmit.</param>
		/// <param name="pbyteData">Data to transmit.</param>
		/// <param name="deviceIP">IP address of the device broadcasting the information.</param>
		private void BroadcastNow(System.UInt32 puiOpcode, byte[] pbyteData, IPAddress deviceIP)
		{
			try
			{
				if (pbyteData == null || pbyteData.Length == 0)
				{
					return;
				}

				UdpClient udpClient = new UdpClient ();
				IPAddress multicastaddress = m_ipAddress;
				int multicastport = m_iPort;

				ServerAdPacket oPacket = new ServerAdPacket ();
				oPacket.Address = deviceIP;
				oPacket.RequestAddress = IPAddress.Parse("127.0.0.1");
				oPacket.Opcode = puiOpcode;
				oPacket.Data = pbyteData;
				oPacket.DataSize = (UInt32)oPacket.Data.Length;

				byte[] bytes = oPacket.ToBytes();

				udpClient.Connect (multicastaddress, multicastport); 
				udpClient.Send (bytes, bytes.Length);
				udpClient.Close ();
			}
			catch(System.Exception oEx)
			{
				Logging.Instance.Log(TraceLevels.Error, string.Format("LECStart.BroadcastNow() - Exception error = " + oEx.Message));
				Logging.Instance.Log(TraceLevels.Error, oEx.ToString());
			}
		}

		/// <summary>
		/// Calculates the trigger list
		/// </summary>
		/// <returns>Time interval</returns>
		private int CalcTriggerList()
		{
			try
			{
				if(m_lstTransmitTime.Count == 0)
				{
					return 5;
				}

				if(m_lstTrigger.Count > 0)
				{
					m_lstTrigger.Clear();
				}

				int iTempTime = 0;
				int x = 0;
				TriggerNode oTrigger;
				foreach(TransmitInfo obj in m_lstTransmitTime)
				{
					// Common multiple
					if(iTempTime == 0)
					{
						iTempTime = obj.Time;
					}
					else
					{
						if((iTempTime % obj.Time) != 0)
						{
							iTempTime = iTempTime * obj.Time;
						} // Do nothing
					}
				
					// Create and add to list
					oTrigger = new TriggerNode(obj.Time, obj.Time, x);
					m_lstTrigger.Add(oTrigger);
				
					x++;
				}

				return iTempTime;
			}
			catch(System.Exception oEx)
			{
				Logging.Instance.Log(TraceLevels.Error, string.Format("LECStart.CalcTriggerList() - Exception error = " + oEx.Message));
				Logging.Instance.Log(TraceLevels.Error, oEx.ToString());
			}

			return 5;
		}

		/// <summary>
		/// Calculate the shortest duration to wait between broadcasts.
		/// </summary>
		/// <param name="piCurrentTime">Current time interval.</param>
		/// <returns>Seconds to wait until the next broadcast.</returns>
		private int CalcShortestDuration(int piCurrentTime)
		{
			try
			{
				if(m_lstTrigger.Count == 0)
				{
					return 30;
				}

				int iShortestDuration = 0;

				foreach(object oObj in m_lstTrigger)
				{
					TriggerNode oTrigger = (TriggerNode)oObj;
					int iTempVal = oTrigger.Interval - piCurrentTime;

					if(iShortestDuration == 0)
					{
						iShortestDuration = iTempVal;
					}
					else
					{
						if(iShortestDuration > iTempVal)
						{
							iShortestDuration = iTempVal;
						} // Do nothing yet
					}
				}
				return iShortestDuration;
			}
			catch(System.Exception oEx)
			{
				Logging.Instance.Log(TraceLevels.Error, string.Format("LECStart.CalcShortestDuration() - Exception error = " + oEx.Message));
				Logging.Instance.Log(TraceLevels.Error, oEx.ToString());
			}

			return 30;
		}

		/// <summary>
		/// Wrapper to reset all time intervals for the broadcaster
		/// </summary>
		private void ResetTimeIntervals()
		{
			try
			{
				if(m_lstTrigger.Count == 0)
				{
					return;
				}

				foreach(object oObj in m_lstTrigger)
				{
					TriggerNode oTrigger = (TriggerNode)oObj;
					oTrigger.Interval = oTrigger.Duration;
				}
			}
			catch(System.Exception oEx)
			{
				Logging.Instance.Log(TraceLevels.Error, string.Format("LECStart.ResetTimeIntervals() - Exception error = " + oEx.Message));
				Logging.Instance.Log(TraceLevels.Error, oEx.ToString());
			}
		}

		/// <summary>
		/// Parse any arguments sent from the command line.
		/// </summary>
		/// <param name="args">Arguments</param>
		private void ParseCommandLine(string[] args)
		{
		}
	}
}
