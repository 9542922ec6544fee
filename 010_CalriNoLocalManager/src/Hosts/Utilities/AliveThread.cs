using System;
using System.Threading;

using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;

namespace CalriNo.LocalManager.Hosts.Utilities
{
	/// <summary>
	/// Keep alive packets from lead head now move from base to aux or local managers.  The protocol remains the
	/// same for the Data port.  We are just changing so that a KeepAlive from a base can directly
	/// disconnect sockets on an aux or local manager for possible client reconnect.
	/// <seealso cref="CalriNo.CommonLib.Protocol.AtAliveReader"/>
	/// </summary>
	public class AliveThread : BaseTransmitThread
	{
		private Timer m_oTimeout = null;
		private System.Threading.TimerCallback timerDelegate = null;

		/// <summary>
		/// Converted from the original KeepAlive instance of the Head API.  Here we will manage when
		/// the local manager should disconnect from the base.  Normally the timeout conditions for
		/// the local manager will not cause a disconnect if a KeepAlive is not received.  However,
		/// on Aux nodes that are remotely disconnected (and have no valid power source), we want to
		/// forces a disconnect on the Tcp socket.
		/// </summary>
		public AliveThread()
		{
			// Required to enable an ACK thru the protocol.
			SendResponseAck = true;

			timerDelegate = new TimerCallback(this.AbortNotification);
			m_oTimeout = new Timer(timerDelegate, this, Timeout.Infinite, Timeout.Infinite);
		}


		/// <summary>
		/// From the BaseThread route this call (and force the Abort bool to be set before processing
		/// continues away from this function call).
		/// </summary>
		protected override void InterruptWorkThread(bool pbAbort)
		{
			Logging.Instance.Log(TraceLevels.Function, "AliveThread.InterruptWorkThread() called.");
			AbortThisThread = pbAbort;

			base.InterruptWorkThread(pbAbort);
		}


		/// <summary>
		/// Action to perform after the packet is completely read.
		/// </summary>
		/// <param name="puiOpcode">Incoming opcode</param>
		/// <param name="pbyteData">Incoming data</param>
		/// <param name="piDataSent">How many bytes were read.</param>
		/// <returns>True if success, false otherwise</returns>
		protected override bool Action(uint puiOpcode, byte[] pbyteData, out int piDataSent)
		{
			Logging.Instance.Log(TraceLevels.Function, "AliveThread.Action() called.");

			piDataSent = 0;
			
			if(puiOpcode == (uint)RemoteCommands.AtAction)
			{
				int iSerialNumber = System.BitConverter.ToInt32(pbyteData, 0);
				piDataSent = 4;

				if(iSerialNumber == AtAliveReader.ID)
				{
					AtAliveReader oPacket = new AtAliveReader(pbyteData);
					piDataSent = pbyteData.Length;

					Logging.Instance.Log(TraceLevels.Function, "AliveThread.Action() - received KeepAlive. Enable = " + oPacket.Enable);
					if(oPacket.Enable == true)
					{
						// May be an infinite timeout
						m_oTimeout.Change((long)(oPacket.RetryTime * 1000u), Timeout.Infinite);
					}
				}

				// Yes - we processed Action
				return true;
			}

			// No - we did not process Action
			return false;
		}

		/// <summary>
		/// If the thread is terminating, we want to remember to clear the timer!
		/// </summary>
		protected override bool TerminateWorkThread()
		{
			// This prevents the timer from aborting before Transmit gets cleaned up.
			m_oTimeout.Change(Timeout.Infinite, Timeout.Infinite);

			return base.TerminateWorkThread();
		}


		/// <summary>
		/// This is a call back from the timer object that was opened for the keep alive information.  Note,
		/// you are not allow to "borrow" the running thread to do anything too! fancy.
		/// </summary>
		public void AbortNotification(System.Object stateInfo)
		{
			m_oTimeout.Change(Timeout.Infinite, Timeout.Infinite);
			
			Logging.Instance.Log(TraceLevels.Function, "AliveThread.AbortNotification() - Starting the abort process.");
			InterruptWorkThread(true);
		}
	}
}
