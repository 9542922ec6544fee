using System.Threading;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Threading;


namespace CalriNo.LECHardwareAbstraction.FPGAInterface
{
    /// <summary>
    /// Queue thread that reads the board's exception messages and queues each as a
    /// MecExceptionMessage for consumers signalled through the base queue.
    /// </summary>
    public class JobExceptMsgThread : BaseQueueThread
    {
        // Where this thread is in the board's records.
        private FPGA.Reader m_oReader = null;

        public JobExceptMsgThread(AutoResetEvent poContentAvailableSignal)
            : base(poContentAvailableSignal)
        {
            // This thread enqueues while a consumer drains on its own thread.
            m_oContent = System.Collections.Queue.Synchronized(m_oContent);
        }

        #region Base Queue Thread Overrides
        protected override bool InitializeWorkThread()
        {
            Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
                        "JobExceptMsgThread.InitializeWorkThread() called.");

            m_oReader = LECHAL.Instance.fpgaInterface.OpenReader();
            return base.InitializeWorkThread();
        }

        protected override bool ExecuteWorkThread()
        {
            Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
                        "JobExceptMsgThread.ExecuteWorkThread() called.");

            // Each read waits at most 100 ms, so Shutdown is seen within that time.
            while (false == Shutdown)
            {
                byte[] byteRecord = LECHAL.Instance.fpgaInterface.ReadExceptMessage(m_oReader, 100);
                if (byteRecord != null)
                {
                    Logging.Instance.Log(Logging.LogLevelEnum.LOGLEVEL_LOG,
                                "JobExceptMsgThread.ExecuteWorkThread() - Data found. Queue.");

                    QueueContent(new MecExceptionMessage(byteRecord));
                }
            }

            return false;
        }
        #endregion Base Thread Overrides
    }
}
