/*
 * Moves FPGA event traffic to one TCP client. EventThread starts five reader threads that share a
 * single AutoResetEvent, listens for one connection, and on each Action drains their queues into a
 * byte buffer sent under opcode 8. Exception messages can also stop command processing, clear the
 * FPGA queues and raise AbortCompleteNotify. PriorityThread handles the out-of-band AtAction
 * commands that arrive alongside: abort, suspend, resume, update, registers, interlocks and
 * restart, and decides for each whether an ACK is sent.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using CalriNo.CommonLib.Protocol;
using CalriNo.CommonLib.Threading;
using CalriNo.CommonLib.General;
using CalriNo.CommonInteropLib.PInvoke;

using CalriNo.LECHardwareAbstraction;
using eFPGAModule = CalriNo.LECHardwareAbstraction.FPGAInterface;

namespace CalriNo.LocalManager.Hosts.Utilities
{
	/// <summary>
	/// Class used to transmit tablet events while the host is locally controlled
	/// </summary>
	public class EventThread : BaseResponseThread
	{
		#region Event Definitions
		public event AbortCompleteEventHandler	AbortCompleteNotify;
		public event ExceptionMessageEventHandler ExceptionMessageNotify;
		#endregion

		#region Local Variables
		/// <summary>
		/// Shared wake-up signal: Action blocks on it when every queue is empty, ListenCallback
		/// sets it when a client connects, and InterruptWorkThread sets it so a blocked Action sees
		/// Abort.
		/// </summary>
		private	AutoResetEvent						m_oContentAvailable	= new AutoResetEvent( false );

		/// <summary>
		/// Listening socket created in InitializeWorkThread; it is closed and set to null as soon
		/// as one client is accepted or an abort occurs.
		/// </summary>
		private Socket								m_oListen			= null;
		/// <summary>
		/// Socket returned by EndAccept; PerformActionWhileWaiting loops until it is non-null.
		/// </summary>
		private Socket								m_oListenResult		= null;
		/// <summary>
		/// Non-null while a BeginAccept is outstanding, so repeated waits never start a second
		/// accept on the same socket.
		/// </summary>
		private	IAsyncResult						m_oPendingAccept		= null;

		private eFPGAModule.JobMsgThread			m_oJobMsg			= null;
		private eFPGAModule.JobExceptMsgThread		m_oJobExceptMsg		= null;
		private eFPGAModule.JobMarkerMsgThread		m_oJobMarkerMsg		= null;
		private eFPGAModule.RegistersThread			m_oRegisters		= null;
		private eFPGAModule.FixDataMsgThread		m_oFixDataMsg		= null;

		private bool m_bMessagesEnabled = false;
		
		private string m_strEventName			= "";
		private string m_strEventExceptionName	= "";
		#endregion
	
		public EventThread()
		{
			Logging.Instance.LogFile = "EventThread.txt";

			// All five readers get the same event, so content from any of them can end the single
			// WaitOne in Action.
			m_oJobMsg			= new eFPGAModule.JobMsgThread( m_oContentAvailable );
			m_oJobExceptMsg		= new eFPGAModule.JobExceptMsgThread( m_oContentAvailable );
			m_oJobMarkerMsg		= new eFPGAModule.JobMarkerMsgThread( m_oContentAvailable );
			m_oRegisters		= new eFPGAModule.RegistersThread( m_oContentAvailable );
			m_oFixDataMsg		= new eFPGAModule.FixDataMsgThread( m_oContentAvailable );
		}

		public bool MessagesEnabled
		{
			get
			{
				return m_bMessagesEnabled;
			}
			set
			{
				// The stored flag can only be true while the base connection is up: setting true
				// while Connected is false stores false.
				const bool Connected = true;
				m_bMessagesEnabled = value && ( Connected == this.Connected );
			}
		}

		#region BaseThread Overrides
		/// <summary>
		/// Override BaseThread.InitializeWorkThread() method.
		/// </summary>
		/// <returns>true/false - Success/Fail</returns>
		protected override bool InitializeWorkThread()
		{
			Logging.Instance.Log( LoggingLevels.Trace, "EventThread.InitializeWorkThread() called." );

			try
			{
				// Each reader inherits this thread's logging settings before it starts; the first
				// reader that fails to start returns false, so the listen socket is never created.
				if ( m_oJobMsg != null )
				{
					m_oJobMsg.LogFile		= LogFile;
					m_oJobMsg.LoggingLevel	= LoggingLevel;
					m_oJobMsg.LogConsole	= LogConsole;

					if ( !m_oJobMsg.StartThread() )
					{
						return false;
					}
				}

				if ( m_oJobExceptMsg != null )
				{
					m_oJobExceptMsg.LogFile			= LogFile;
					m_oJobExceptMsg.LoggingLevel	= LoggingLevel;
					m_oJobExceptMsg.LogConsole		= LogConsole;

					if ( !m_oJobExceptMsg.StartThread() )
					{
						return false;
					}
				}

				if ( m_oJobMarkerMsg != null )
				{
					m_oJobMarkerMsg.LogFile			= LogFile;
					m_oJobMarkerMsg.LoggingLevel	= LoggingLevel;
					m_oJobMarkerMsg.LogConsole		= LogConsole;

					if ( !m_oJobMarkerMsg.StartThread() )
					{
						return false;
					}
				}

				if ( m_oRegisters != null )
				{
					m_oRegisters.LogFile		= LogFile;
					m_oRegisters.LoggingLevel	= LoggingLevel;
					m_oRegisters.LogConsole		= LogConsole;

					if ( !m_oRegisters.StartThread() )
					{
						return false;
					}
				}

				if ( m_oFixDataMsg != null )
				{
					m_oFixDataMsg.LogFile		= LogFile;
					m_oFixDataMsg.LoggingLevel	= LoggingLevel;
					m_oFixDataMsg.LogConsole	= LogConsole;

					if ( !m_oFixDataMsg.StartThread() )
					{
						return false;
					}
				}

				// Initialize turns FPGA messages off, so no events are queued before a client is
				// connected.
				if ( !Initialize() )
				{
					return false;
				}

				Abort = false;

				// Binds to the configured address and port; a backlog of 1 matches the single
				// client this thread serves.
				IPEndPoint	epLocal = new IPEndPoint( ConnectAddress, (int)ConnectPort );
				m_oListen			= new Socket( epLocal.AddressFamily, SocketType.Stream, ProtocolType.Tcp );

				m_oListen.Bind( epLocal );
				m_oListen.Listen( 1 );
			}
			catch( System.Exception e )
			{
				Logging.Instance.Log( LoggingLevels.Error, "Exception thrown in EventThread::InitializeWorkThread" );
				Logging.Instance.Log( LoggingLevels.Error, e.ToString() );

				// _CRITICAL ERROR, ABORT_
				m_oListen = null;

				// Error Receiving Data, Abort Thread
				return false;
			}
			return true;
		}
        
        protected bool Initialize()
		{
			MessagesNotification( false );

			return true;
		}

		protected override bool ConnectionEstablished()
		{
			// Once a client is connected, messages are enabled and the FPGA event queue is
			// switched on through MessagesNotification.
			MessagesNotification( true );
			
			return true;
		}

		/// <summary>
		/// Override Basethread.TerminateWorkThread() method.
		/// </summary>
		/// <returns></returns>
		protected override bool TerminateWorkThread()
		{
			// Readers are stopped first, then the listen socket is closed, then the FPGA event
			// queue is disabled, and only after that does the base thread terminate.
			if ( m_oJobMarkerMsg != null )
			{
				m_oJobMarkerMsg.StopThread();
			}
			if ( m_oJobMsg != null )
			{
				m_oJobMsg.StopThread();
			}
			if ( m_oJobExceptMsg != null )
			{
				m_oJobExceptMsg.StopThread();
			}
			if ( m_oRegisters != null )
			{
				m_oRegisters.StopThread();
			}
			if ( m_oFixDataMsg != null )
			{
				m_oFixDataMsg.StopThread();
			}

			if ( m_oListen != null )
			{
				m_oListen.Close();

				m_oListen			= null;
				m_oPendingAccept	    = null;
			}

			LECHAL.Instance.EnableFPGAEventQueue( false );
			
			// ...Then terminate the base's thread
			return base.TerminateWorkThread();
		}

		/// <summary>
		/// Override BaseThread.PerformActionWhileWaiting() method.
		/// </summary>
		/// <returns>Socket - The socket connection for transmitting and receiving data.</returns>
		protected override Socket PerformActionWhileWaiting()
		{
			try
			{
				//If no listen socket, return null...
				if ( m_oListen == null )
				{
					return null;
				}
                // A new accept starts only when none is pending; m_oListenResult is cleared first
                // so an earlier connection cannot end the loop below.
                if (m_oPendingAccept==null) {
                    m_oListenResult = null;
				    m_oPendingAccept = m_oListen.BeginAccept( new AsyncCallback( ListenCallback ), m_oListen );
                }
				//otherwise, continue listening, until something comes in...
				while( m_oListenResult == null )
				{
					uint uiOpcode;
					byte[] pbData;
					// Action is called here to block on the shared event until content or a
					// connection arrives; the opcode and data it returns are not used in this
					// loop, though its queue draining and ProcessEvents side effects still take
					// place.
					bool bSuccess = Action( out uiOpcode, out pbData );

				    // A failed Action turns into an abort, so the listen socket is closed and null
				    // is returned.
				    if (!bSuccess && !Abort) {
                        Abort=true;
				    }

					if ( Abort )
					{
						Logging.Instance.Log( "EventThread.ActionWait() - An abort occurred while listening for a connection." );

						m_oListen.Close();

						m_oListen			= null;
						m_oPendingAccept	    = null;
						return null;
					}
				}

				// After one client is accepted, the listening socket is closed, so later
				// connection attempts are refused until InitializeWorkThread runs again.
				m_oListen.Close();
				m_oListen			= null;
				m_oPendingAccept	    = null;
			}
			catch(System.Exception e)
			{
				Logging.Instance.Log( LoggingLevels.Error, "EventThread.ActionWait() - Exception thrown. Abort." );
				Logging.Instance.Log( LoggingLevels.Error, e.ToString() );
			}

			// Returns the accepted socket; after an exception this is whatever ListenCallback
			// stored, which may be null.
			return m_oListenResult;
		}

		/// <summary>
		/// Override BaseResponseThread.Action() method.
		/// </summary>
		/// <param name="puiOpcode">out - the event opcode to be transmitted.</param>
		/// <param name="pbyteData">out - the data to be transmitted.</param>
		/// <returns>true/false - during execution</returns>
		protected override bool Action( out uint puiOpcode, out byte[] pbyteData )
		{
			Logging.Instance.Log( LoggingLevels.Trace, "EventThread.Action() called." );
			
			//If successful, _tell the WorkThread not to wait for a response_
			puiOpcode = 0;

			// Defaults: opcode 0 and an empty array when nothing is gathered or ProcessEvents
			// returns null.
			pbyteData = new byte[0];
			
			try
			{
				ArrayList	altEvents = new ArrayList();
				
				// Queues are drained in a fixed order: exceptions, markers, job messages,
				// registers, fix data. For example, one exception and two job messages give the
				// list [exception, job1, job2].
				if ( m_oJobExceptMsg != null )
				{
					while ( m_oJobExceptMsg.Content.Count > 0 )
					{
						altEvents.Add(m_oJobExceptMsg.Content.Dequeue());
					}
				}
				if ( m_oJobMarkerMsg != null )
				{
					while ( m_oJobMarkerMsg.Content.Count > 0 )
					{
						altEvents.Add(m_oJobMarkerMsg.Content.Dequeue());
					}
				}
				if ( m_oJobMsg != null )
				{
					while ( m_oJobMsg.Content.Count > 0 )
					{
						altEvents.Add(m_oJobMsg.Content.Dequeue());
					}
				}
				if ( m_oRegisters != null )
				{
					while ( m_oRegisters.Content.Count > 0 )
					{
						altEvents.Add(m_oRegisters.Content.Dequeue());
					}
				}
				if ( m_oFixDataMsg != null )
				{
					while ( m_oFixDataMsg.Content.Count > 0 )
					{
						altEvents.Add(m_oFixDataMsg.Content.Dequeue());
					}
				}
				
				if ( altEvents.Count == 0 )
				{
					// Blocks only when every queue was empty; the readers, ListenCallback or
					// InterruptWorkThread release it.
					m_oContentAvailable.WaitOne();

					// Abort is checked right after waking, because InterruptWorkThread sets the
					// event only to release this wait.
					if ( Abort )
					{
						return false;
					}
					// Second drain after waking, in the same order as the first.
					if ( m_oJobExceptMsg != null )
					{
						while ( m_oJobExceptMsg.Content.Count > 0 )
						{
							altEvents.Add(m_oJobExceptMsg.Content.Dequeue());
						}
					}
					if ( m_oJobMarkerMsg != null )
					{
						while ( m_oJobMarkerMsg.Content.Count > 0 )
						{
							altEvents.Add(m_oJobMarkerMsg.Content.Dequeue());
						}
					}
					if ( m_oJobMsg != null )
					{
						while ( m_oJobMsg.Content.Count > 0 )
						{
							altEvents.Add(m_oJobMsg.Content.Dequeue());
						}
					}
					if ( m_oRegisters != null )
					{
						while ( m_oRegisters.Content.Count > 0 )
						{
							altEvents.Add(m_oRegisters.Content.Dequeue());
						}
					}
					if ( m_oFixDataMsg != null )
					{
						while ( m_oFixDataMsg.Content.Count > 0 )
						{
							altEvents.Add(m_oFixDataMsg.Content.Dequeue());
						}
					}

				}

				if ( altEvents.Count > 0 )
				{
					pbyteData = ProcessEvents( altEvents );

					if ( pbyteData != null )
					{
						// Opcode 8 is set only when ProcessEvents produced bytes; a batch of only
						// null entries keeps opcode 0.
						puiOpcode = 8;
					}
				}

				// An abort raised while events were processed still ends the thread, even after
				// data was gathered.
				if ( Abort )
				{
					return false;
				}
				
				return true;
			}
			catch( System.Exception e )
			{
				Logging.Instance.Log( LoggingLevels.Error, "EventThread.Action() - Exception thrown. Abort." );
				Logging.Instance.Log( LoggingLevels.Error, e.ToString() );
			}

			//...ELSE Abort.
			return false;
		}

		/// <summary>
		/// Override Basethread.InterruptWorkThread() method.
		/// </summary>
		/// <param name="pbAbort">true/false - Aborts thread.</param>
		protected override void InterruptWorkThread( bool pbAbort )
		{
            Abort = pbAbort;

			// A named event is pulsed only when its name is non-empty; both names start as "".
			if ( m_strEventName.Length > 0 )
			{
				NamedEvent	oEvtCommand = new NamedEvent( m_strEventName, true );
				oEvtCommand.Pulse();
			}
			if ( m_strEventExceptionName.Length > 0 )
			{
				NamedEvent	oEvtCommand = new NamedEvent( m_strEventExceptionName, true );
				oEvtCommand.Pulse();
			}
			// Abort is set before the base interrupt and before m_oContentAvailable is set, so a
			// woken Action sees the new value.
			base.InterruptWorkThread( pbAbort );

			// Releases an Action blocked in WaitOne so it can return false.
			m_oContentAvailable.Set();
		}
		#endregion
		
		#region Thread Notification Methods
		/// <summary>
		/// Abort Notification for the Streaming Interface
		/// </summary>
		/// <param name="sender">The object sending the abort event.</param>
		/// <param name="e">The abort event arguments.</param>
		public void AbortNotification(object sender, AbortEventArgs e)
		{
			Logging.Instance.Log( LoggingLevels.Trace, "EventThread.AbortNotification() called." );

			// Clears only the managed flag; unlike MessagesNotification, it leaves the FPGA event
			// queue setting as it is.
			if ( MessagesEnabled == true )
			{
				MessagesEnabled = false;
			}
		}

		public void MessagesNotification( bool pbEnable )
		{
			Logging.Instance.Log( LoggingLevels.Trace, "EventThread.MessagesNotification() called - " + pbEnable.ToString() );
			
			// The setter gates this value on Connected, so a request to enable while disconnected
			// disables the FPGA queue below.
			MessagesEnabled = pbEnable;

			LECHAL.Instance.EnableFPGAEventQueue( MessagesEnabled );
		}
		#endregion
		
		#region Event Process helper methods
		protected byte[] ProcessEvents( ArrayList plstEvents )
		{
			Logging.Instance.Log( LoggingLevels.Trace, "EventThread.ProcessEvents() called." );

			// An empty list returns null, which Action treats as nothing to send.
			if ( plstEvents.Count == 0 )
			{
				Logging.Instance.Log( LoggingLevels.Trace, "EventThread.ProcessEvents() - No events.  Return null." );
				return null;
			}

			byte[]	abyteRet		= null;
			bool	bAbort			= false;
			bool	bClearEventQueue= false;
			
			// Output is a concatenation in list order: one EventData record per message, with
			// register blocks appended raw. Null entries are skipped.
			foreach( object curEvent in plstEvents )
			{
				if ( curEvent != null )
				{

					EventData evtData = new EventData();
					if ( curEvent is MecExceptionMessage )
					{
						MecExceptionMessage exception = curEvent as MecExceptionMessage;

                        // Abort handling is only flagged here and carried out after the loop, so
                        // later events in the same batch are still encoded.
                        switch (exception.ExceptionCode) {
                            case (int)ServerEvents.BufferFull:
                                bAbort = true;
                                break;
                            case (int)ServerEvents.ProcessAbort:
                                bAbort = true;
                                bClearEventQueue = true;
                                break;
                            case (int)ServerEvents.Interlock:
                                // For interlocks, the cached setting is refreshed before
                                // LastOpcode is rewritten, so the computed value uses the current
                                // state.
                                LECHAL.Instance.SetCachedInterlockSetting();

                                //Need to pass the last interlock status to the UI so it will
                                //display something other than the opcode number in the error log.
                                exception.LastOpcode = LECHAL.Instance.CalcQualifiedInterlocks(exception.LastOpcode);
                                Logging.Instance.Log("EventThread.ProcessEvents() - " + LECHAL.Instance.FPGAMessageLog);
                                break;
                        }

						// The exception code fills the upper 16 bits and the ApplicationEvent
						// opcode the lower bits; for code 0x0003 the upper half is 0x00030000, and
						// any code bits above 16 are dropped by the mask.
						evtData.PayloadHigh	= (uint)LECHAL.FPGAOpcodes.ApplicationEvent | ( (uint)( exception.ExceptionCode <<16 ) & 0xffff0000 );
						evtData.PayloadLow	= exception.LastOpcode;

						// Subscribers are told about every exception code, not only the three
						// handled above.
						if ( ExceptionMessageNotify != null )
						{
							ExceptionMessageNotify( exception.ExceptionCode );
						}

						Logging.Instance.Log("EventThread.ProcessEvents() - Send FPGA Exception Message: {0:x}, {1:x}, {2:x}, {3:x}",
							( evtData.PayloadHigh & 0x0000ffff ),
							( ( evtData.PayloadHigh & 0xffff0000 ) >> 16 ),
							( evtData.PayloadLow & 0x0000ffff ),
							( ( evtData.PayloadLow & 0xffff0000 ) >> 16 ) );
					}
                    
					else if ( curEvent is MecRegisters )
					{
						MecRegisters	regsGET	= curEvent as MecRegisters;

						// Appended after whatever was gathered so far; continue skips the EventData
						// append below.
						byte[]		abyteRegs	= regsGET.ToBytes();
						// With 24 bytes already gathered and a 100-byte register block, the buffer
						// is resized to 124 and the registers are copied in at offset 24.
						int			iGathered	= ( abyteRet == null ) ? 0 : abyteRet.Length;

						abyteRet = CalriNo.CommonLib.Extension.ArrayEx.Resize( abyteRet, iGathered + abyteRegs.Length, iGathered );
						System.Array.Copy( abyteRegs, 0, abyteRet, iGathered, abyteRegs.Length );

						// This is not an event, so sent it on it's way...
						continue;
					}
					else
					{
						// Any other type makes mecMessage null; the member access then throws, and
						// Action's catch turns that into a false return.
						MecMessage mecMessage = curEvent as MecMessage;

						evtData.PayloadHigh	= Convert.ToUInt32( mecMessage.MessageID );
						evtData.PayloadLow	= Convert.ToUInt32( mecMessage.MessageOperand );

						Logging.Instance.Log("EventThread.ProcessEvents() - Send FPGA Message: {0:x}, {1:x}, {2:x}, {3:x}",
							( evtData.PayloadHigh & 0x0000ffff ),
							( ( evtData.PayloadHigh & 0xffff0000 ) >> 16 ),
							( evtData.PayloadLow & 0x0000ffff ),
							( ( evtData.PayloadLow & 0xffff0000 ) >> 16 ) );
					}

					// Each EventData record is appended by copying both arrays into a new one of
					// their combined length.
					if ( abyteRet == null )
					{
						// Only event to send...
						abyteRet = evtData.ToBytes();
					}
					else
					{
						// We've got more events to send... append to array...
						byte[]		abyteNext	= evtData.ToBytes();
						byte[]		abyteNew    = new byte[ abyteRet.Length + abyteNext.Length ];

						System.Array.Copy( abyteRet, 0, abyteNew, 0, abyteRet.Length );
						System.Array.Copy( abyteNext, 0, abyteNew, abyteRet.Length, abyteNext.Length );

						abyteRet = abyteNew;
					}
				}// end of if ( evt != null )...
			}// end of foreach event...

			//Don't wait for a response...
			WaitForResponse = false;

			// BufferFull and ProcessAbort both stop FPGA command processing once per batch,
			// however many of them arrived.
			if ( bAbort )
			{
				LECHAL.Instance.StartCommandProcessing( false );
				Logging.Instance.Log("EventThread.ProcessEvents() - " + LECHAL.Instance.FPGAMessageLog);
			}

			if ( bClearEventQueue )
			{
				// This goes through the setter, so it stays false when not connected, and it does
				// not call EnableFPGAEventQueue.
				MessagesEnabled = true;
                
				// Both FPGA queues are cleared under one lock on this instance, so the clears run
				// as a pair.
				lock ( this )
				{
					//Clear the event queue BEFORE sending the diagnostics registers packet
					//because there's only room for one diagnostics registers stored in the
					//buffer.  We don't need more than one, so just clear the Q.
					LECHAL.Instance.ClearFPGAEventQueue();
					Logging.Instance.Log("EventThread.ProcessEvents() - " + LECHAL.Instance.FPGAMessageLog);

					//clear the managed queues from the motion controller module.  It's possible to 
					//have another exception message or diag regs msg generated due to a race condition
					//between the time the exceptions was detected and when the job was stopped.
					LECHAL.Instance.ClearFPGAExceptionEventQueue();
					Logging.Instance.Log("EventThread.ProcessEvents() - " + LECHAL.Instance.FPGAMessageLog);

				}
				// Raised only for ProcessAbort, after both queues are cleared.
				if ( AbortCompleteNotify != null )
				{
					AbortCompleteNotify();
				}
				Logging.Instance.Log("EventThread.ProcessEvents() - AbortCompleteNotify() sent.");
			}
			
			return abyteRet;
		}
		#endregion
		/// <summary>
		/// Runs on a thread-pool thread when the accept completes; if the listen socket was closed
		/// first, EndAccept throws and m_oListenResult stays null.
		/// </summary>
		private void ListenCallback(IAsyncResult ar)
		{
			try
			{
				Socket								oListen;

				oListen				= (Socket)ar.AsyncState;
				m_oListenResult		= oListen.EndAccept( ar );
				
				m_oPendingAccept		= null;

				// Wakes the Action blocked in PerformActionWhileWaiting so its loop sees the new
				// socket.
				m_oContentAvailable.Set();
			}
			catch(System.Exception e)
			{
				//Log the exception.  Abort on exception.
				Logging.Instance.Log( LoggingLevels.Error, "EventThread.ListenCallback() - Exception thrown. Abort." );
				Logging.Instance.Log( LoggingLevels.Error, e.ToString() );
			}
		}
	}

	/// <summary>
	/// Handles priority AtAction commands on the transmit side; it raises AbortNotify and
	/// UpdateNotify and calls LECHAL, the job engine or the stream host directly, depending on the
	/// command.
	/// </summary>
	public class PriorityThread : BaseTransmitThread
	{
		#region Event Definitions
		public event AbortEventHandler	AbortNotify;
		public event UpdateEventHandler UpdateNotify;
		#endregion
		
		#region Local variables
		private		LANStreamHost	streamHost = null;
		private     bool            m_bRestart=false;
		#endregion
		
		public PriorityThread(LANStreamHost lanStreamHost)
		{
			streamHost = lanStreamHost;
		}

		#region Local Accessors
		private	LANStreamHost	StreamHost
		{
			get
			{
				return this.streamHost;
			}
		}

		public	bool	Restart
		{
			get
			{
				return m_bRestart;
			}
			set
			{
				m_bRestart = value;
			}
		}
		#endregion

		#region BaseThread Overrides
		/// <summary>
		/// Override BaseThread's InterruptWorkThread()
		/// </summary>
		/// <param name="pbAbort"></param>
		protected override void InterruptWorkThread( bool pbAbort )
		{
			Logging.Instance.Log( LoggingLevels.Trace, "PriorityThread.InterruptWorkThread() called." );
			// The abort flag is set before the base interrupt, so the work loop sees it when
			// woken.
			AbortThisThread = pbAbort;

			base.InterruptWorkThread( pbAbort );
		}

		protected override void PerformActionWhileWaiting()
		{
			try
			{
				// Exceptions from the base wait are logged and swallowed here, so they do not
				// leave this method.
				base.PerformActionWhileWaiting();
			}
			catch( System.Exception e )
			{
				Logging.Instance.Log( LoggingLevels.Error, string.Format( "PriorityThread.ActionWait() - Exception error = " + e.Message ) );
				Logging.Instance.Log( LoggingLevels.Error, e.ToString() );
			}
		}

		/// <summary>
		/// Override BaseTransmitThread's Action method
		/// </summary>
		/// <param name="puiOpcode">The message opcode, determines how to process this message</param>
		/// <param name="pbyteData">Buffer of bytes from DataReceive</param>
		/// <param name="piDataSent">Out parameter</param>
		/// <returns>bool</returns>
		protected override bool Action( uint puiOpcode, byte[] pbyteData, out int piDataSent)
		{
			Logging.Instance.Log( LoggingLevels.Trace, "PriorityThread.Action() called." );
			
			// Defaults: nothing consumed and no ACK; only an abort for Reason.Job turns the ACK
			// on.
			piDataSent		= 0;
			SendResponseAck	= false;

			// Any other opcode, or an unrecognised flag, returns false with piDataSent left at 0.
			if ( puiOpcode == (uint)RemoteCommands.AtAction )
			{
				// The first four bytes, in the machine's byte order, select the command;
				// BitConverter throws if fewer than four bytes are present.
				int	iAtFlag = BitConverter.ToInt32( pbyteData, 0 );

				if ( iAtFlag == AtAbortReader.ID )
				{
					AtAbortReader	atReader = new AtAbortReader( pbyteData );
					// Each recognised command counts the whole buffer as consumed.
					piDataSent				 = pbyteData.Length;

					if ( atReader.Reason == AbortReason.Job )
					{
						Logging.Instance.Log( LoggingLevels.Trace, "PriorityThread.Action() - received Abort - Reason.Job.  ACK enabled." );
						// Only job aborts are ACKed and passed to AbortNotify subscribers; other
						// reasons besides Terminate return true with neither.
						SendResponseAck = true;

						if ( AbortNotify != null )
						{
							AbortEventArgs	abortArgs = new AbortEventArgs( atReader.Reason );
							AbortNotify( this, abortArgs );
						}

					}
					else if ( atReader.Reason == AbortReason.Terminate )
					{
						Logging.Instance.Log( LoggingLevels.Trace, "PriorityThread.Action() - received Abort - Reason.Terminate.  ACK disabled." );
                        // Terminate restarts the stream engine and returns false, which ends the
                        // action with no ACK.
                        StreamHost.RestartEngine();

						return false;
					}

					return true;
				}
				else if ( iAtFlag == AtSuspendReader.ID )
				{
					Logging.Instance.Log( LoggingLevels.Trace, "PriorityThread.Action() - received Suspend req.  ACK disabled." );

					piDataSent				 = pbyteData.Length;

					// Suspend and Resume pass LECHAL's result straight through as this method's
					// result.
					return LECHAL.Instance.SuspendJob();
				}
				else if ( iAtFlag == AtResumeReader.ID )
				{
					Logging.Instance.Log( LoggingLevels.Trace, "PriorityThread.Action() - received Resume req.  ACK disabled." );

					piDataSent				 = pbyteData.Length;
                    
					return LECHAL.Instance.ResumeJob();
				}
				else if ( iAtFlag == AtUpdateReader.ID )
				{
					Logging.Instance.Log( LoggingLevels.Trace, "PriorityThread.Action() - received Update.  ACK disabled." );

					AtUpdateReader	atReader = new AtUpdateReader( pbyteData );
					piDataSent				 = pbyteData.Length;

					if ( UpdateNotify != null )
					{
						UpdateEventArgs	updateArgs = new UpdateEventArgs( atReader.FileNames, atReader.AdditionalInfo );
						UpdateNotify( this, updateArgs );
					}

					return true;
				}
				else if ( iAtFlag == AtRegistersReader.ID )
				{
					Logging.Instance.Log( LoggingLevels.Trace, "PriorityThread.Action() - received Registers req.  ACK disabled." );

					// Sets only a request flag in LECHAL and returns at once.
					LECHAL.Instance.DoGetRegisters = true;
					piDataSent				 = pbyteData.Length;

					return true;
				}
				else if ( iAtFlag == AtInterlocksReader.ID )
				{
					Logging.Instance.Log( LoggingLevels.Trace, "PriorityThread.Action() - received Registers req.  ACK disabled." );

					AtInterlocksReader atInterlocks = new AtInterlocksReader( pbyteData );
					piDataSent				 = pbyteData.Length;

                    // Applies the configuration parsed from the interlock command.
                    LECHAL.Instance.SetInterlockEnable( atInterlocks.Config );

					return true;
				}
				else if ( iAtFlag == AtRestartReader.ID )
				{
					Logging.Instance.Log( LoggingLevels.Trace, "PriorityThread.Action() - received Restart req.  ACK disabled." );

					// Jobs are aborted before the board reset, so no job is still running when the
					// board restarts.
					piDataSent				 = pbyteData.Length;

					//Abort all jobs,
                    CalriNo.LECEngine.LECJobEngine.Instance.AbortJob();
                    //then restart the motherboard.
                    CalriNo.LECHardwareAbstraction.LECHAL.Instance.ResetBoard();

					return true;
				}
			}

			//...ELSE Abort.
			return false;
		}
		#endregion
	}
}
