/*
 * Polls a flag on the shared LECHAL instance every 100 ms, and each time it finds the flag set, it
 * clears the flag and queues one fix-data-processed application-event message. The queue is
 * drained by a consumer on another thread. The other lifecycle overrides only log and then defer
 * to the base class.
 */
using System.Collections.Generic;

using System.Threading;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Threading;


namespace CalriNo.LECHardwareAbstraction.FPGAInterface
{
    public class FixDataMsgThread : BaseQueueThread
    {
        /// <summary>
        /// The synchronized wrapper replaces the field, so every later enqueue and dequeue through
        /// m_oContent goes through the wrapper.
        /// </summary>
        public FixDataMsgThread(AutoResetEvent poContentAvailableSignal)
            : base(poContentAvailableSignal)
        {            
            // This thread enqueues while a consumer drains on its own thread.
            m_oContent = System.Collections.Queue.Synchronized(m_oContent);
        }

        #region Base Queue Thread Overrides
        protected override bool InitializeWorkThread()
        {
            Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
				        "FixDataMsgThread.InitializeWorkThread() called.");

            return base.InitializeWorkThread();
        }

        protected override bool ExecuteWorkThread()
        {
            Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
				        "FixDataMsgThread.ExecuteWorkThread() called.");
                    
            // Shutdown is checked once per pass, so a stop request takes effect within about one
            // 100 ms sleep.
            while (false == Shutdown)
            {
                if( LECHAL.Instance.bFixDataProcessed == true )
                {
                    // The flag is cleared before queuing, so several sets between two polls
                    // produce only one message.
                    LECHAL.Instance.bFixDataProcessed = false;

                    MecMessage mecMessage = new MecMessage();

                    if (mecMessage == null)
                    {
                        Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
                                "FixDataMsgThread.ExecuteWorkThread() -  LECHAL.Instance.fpgaInterface.GetAllRegisters( ) ");
                    }
                    else
                    {
                        Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
                                "FixDataMsgThread.ExecuteWorkThread() - Data found. Queue.");                    


                        // The opcode fills the low bits, and the event value is shifted into bit
                        // 16 and above: an event value E adds E × 65536 to the ID.
                        mecMessage.MessageID = (int)LECHAL.FPGAOpcodes.ApplicationEvent;
                        mecMessage.MessageID |= (int)LECHAL.FPGAAppEvents.FixDataProcessed << 16;
                        mecMessage.MessageOperand = 0;

                        QueueContent(mecMessage);
                    }
                }

                Thread.Sleep( 100 );
            }

            // This line is reached only after Shutdown becomes true.
            return false;
        }

        protected override void InterruptWorkThread(bool pbAbort)
        {
            Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
				        "FixDataMsgThread.InterruptWorkThread() called.");

            // pbAbort is passed on to the base class unchanged.
            base.InterruptWorkThread(pbAbort);
        }

        protected override bool TerminateWorkThread()
        {
            Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
				        "FixDataMsgThread.TerminateWorkThread() called.");

            return base.TerminateWorkThread();
        }
        #endregion Base Thread Overrides
    }
}
