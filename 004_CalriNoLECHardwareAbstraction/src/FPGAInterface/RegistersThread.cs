using System.Threading;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Threading;


namespace CalriNo.LECHardwareAbstraction.FPGAInterface
{
    /// <summary>
    /// Queue thread that answers LECHAL.DoGetRegisters with the board's register block as one
    /// MecRegisters for consumers signalled through the base queue.
    /// </summary>
    public class RegistersThread : BaseQueueThread
    {
        public RegistersThread(AutoResetEvent poContentAvailableSignal)
            : base(poContentAvailableSignal)
        {
            // This thread enqueues while a consumer drains on its own thread.
            m_oContent = System.Collections.Queue.Synchronized(m_oContent);
        }

        #region Base Queue Thread Overrides
        protected override bool InitializeWorkThread()
        {
            Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
                        "RegistersThread.InitializeWorkThread() called.");

            return base.InitializeWorkThread();
        }

        protected override bool ExecuteWorkThread()
        {
            Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
                        "RegistersThread.ExecuteWorkThread() called.");

            // Polls every 100 ms, so Shutdown is seen within that time.
            while (false == Shutdown)
            {
                if (LECHAL.Instance.DoGetRegisters == true)
                {
                    // Cleared before the registers are read, so a request made meanwhile is
                    // answered on a later pass.
                    LECHAL.Instance.DoGetRegisters = false;

                    Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
                                "RegistersThread.ExecuteWorkThread() - Registers requested. Queue.");

                    QueueContent(new MecRegisters(LECHAL.Instance.fpgaInterface.GetAllRegisters()));
                }

                Thread.Sleep(100);
            }

            return false;
        }
        #endregion Base Thread Overrides
    }
}
