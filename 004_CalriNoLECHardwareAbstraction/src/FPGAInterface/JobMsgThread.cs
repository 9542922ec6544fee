using System.Threading;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Threading;


namespace CalriNo.LECHardwareAbstraction.FPGAInterface
{
    /// <summary>
    /// Queue thread that reads the board's job messages (65 at BeginJob, 66 at EndJob, the
    /// application events) and queues each as a MecMessage for consumers signalled through the
    /// base queue.
    /// </summary>
    public class JobMsgThread : BaseQueueThread
    {
        // Where this thread is in the board's records.
        private FPGA.Reader m_oReader = null;

        public JobMsgThread(AutoResetEvent poContentAvailableSignal)
            : base(poContentAvailableSignal)
        {
            // This thread enqueues while a consumer drains on its own thread.
            m_oContent = System.Collections.Queue.Synchronized(m_oContent);
        }

        #region Base Queue Thread Overrides
        protected override bool InitializeWorkThread()
        {
            Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
                        "JobMsgThread.InitializeWorkThread() called.");

            m_oReader = LECHAL.Instance.fpgaInterface.OpenReader();
            return base.InitializeWorkThread();
        }

        protected override bool ExecuteWorkThread()
        {
            Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
                        "JobMsgThread.ExecuteWorkThread() called.");

            // Each read waits at most 100 ms, so Shutdown is seen within that time.
            while (false == Shutdown)
            {
                byte[] byteRecord = LECHAL.Instance.fpgaInterface.ReadMessage(m_oReader, 100);
                if (byteRecord != null)
                {
                    Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
                                "JobMsgThread.ExecuteWorkThread() - Data found. Queue.");

                    QueueContent(new MecMessage(byteRecord));
                }
            }

            return false;
        }
        #endregion Base Thread Overrides
    }
}
