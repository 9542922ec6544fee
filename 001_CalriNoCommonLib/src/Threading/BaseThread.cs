#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

using CalriNo.CommonLib.General;

namespace CalriNo.CommonLib.Threading
{
    /// <summary>
    /// Runs a worker on a thread-pool thread in three stages: InitializeWorkThread, then
    /// ExecuteWorkThread in a loop until it returns false or Shutdown is set, then
    /// TerminateWorkThread.
    /// </summary>
    public class BaseThread
    {
        #region Member Variables

        private bool m_bIsThreadRunning = false;

        // The result of the last worker's InitializeWorkThread, set before it signals the starter.
        private bool m_bInitialized = false;

        /// <summary>
        /// Time in milliseconds.
        /// </summary>
        private int m_iChildTerminateWait = 2000;

        private ManualResetEvent mainNotifyEvent = new ManualResetEvent(false);
        private AutoResetEvent childNotifyEvent = new AutoResetEvent(false);
        #endregion

        #region Logging Settings

        public int LoggingLevel
        {
            get { return Logging.Instance.LoggingLevel; }
            set { Logging.Instance.LoggingLevel = value; }
        }

        public String LogFile
        {
            get { return Logging.Instance.LogFile; }
            set { Logging.Instance.LogFile = value; }
        }

        public bool LogConsole
        {
            get { return Logging.Instance.LogConsole; }
            set { Logging.Instance.LogConsole = value; }
        }

        #endregion



        #region Thread Functionality
        /// <summary>
        /// Property to determine if the thread is running.
        /// </summary>
        public bool IsThreadRunning { get { return m_bIsThreadRunning; } set { m_bIsThreadRunning = value; } }

        /// <summary>
        /// Amount of time to wait for child thread to terminate after stop has been called.
        /// </summary>
        protected int ChildTerminateWait { get { return m_iChildTerminateWait; } set { m_iChildTerminateWait = value; } }

        /// <summary>
        /// Start the worker thread.
        /// </summary>
        /// <returns></returns>
        public bool StartThread()
        {
            bool bRet = false;

            try
            {
                // A second start while the worker runs is treated as success and no second worker
                // is queued.
                bRet = this.IsThreadRunning;

                if (bRet == true)
                    return (true);

                // Reset before queuing so the wait below only sees the signal from this worker.
                // Under the lock of a worker's final signal, so the late signal of a worker that
                // has just ended comes before the reset and cannot end the wait early.
                lock (this)
                {
                    this.mainNotifyEvent.Reset();
                }

                Logging.Instance.Log(ToString() + ".BaseThread.StartThread() - mainNotifyEvent reset.");

                if (System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(this.WorkThread)) == true)
                {
                    // Blocks until the worker finishes InitializeWorkThread, whether it succeeded
                    // or failed.
                    this.mainNotifyEvent.WaitOne();

                    Logging.Instance.Log(ToString() + ".BaseThread.StartThread() - mainNotifyEvent detected.");
                }
                else
                    return (false);

                // Returns false when InitializeWorkThread failed; a worker that succeeded may
                // already have ended its run, so IsThreadRunning cannot tell.
                bRet = m_bInitialized;
            }
            catch (Exception ex)
            {
                Logging.Instance.Log(LogLevel.Error, ToString() + ".BaseThread.StartThread() - An Exception was detected - " + ex.Message);
                Logging.Instance.Log(LogLevel.Error, ex.ToString());
            }

            return (bRet);
        }

        /// <summary>
        /// Accessor used by the WorkThread to determine if the
        /// current object has been queued for shutdown.
        /// </summary>
        public bool Shutdown { set { m_bShutdown = value; } get { return m_bShutdown; } }

        private bool m_bShutdown = false;

        /// <summary>
        /// Stop the thread from executing.
        /// </summary>
        /// <returns></returns>
        public bool StopThread()
        {           
            try
            {
                this.mainNotifyEvent.Reset();

                Logging.Instance.Log(ToString() + ".BaseThread.StopThread() - mainNotifyEvent reset.");

                // Shutdown is set before the interrupt so that a woken worker sees it at the top
                // of its loop and leaves.
                this.Shutdown = true;
                this.InterruptWorkThread(true);

                // Waits for the worker's final signal after TerminateWorkThread, if a worker runs;
                // one that never started or has ended sends no more signals.
                if (this.IsThreadRunning)
                    mainNotifyEvent.WaitOne();

                Logging.Instance.Log(ToString() + ".BaseThread.StopThread() - mainNotifyEvent detected.");
            }
            catch (Exception ex)
            {
                Logging.Instance.Log(LogLevel.Error, ToString() + ".BaseThread.StopThread() - An Exception was detected - " + ex.Message);
                Logging.Instance.Log(LogLevel.Error, ex.ToString());
            }

            // Disposes the shared Logging instance used by every thread object.
            Logging.Instance.Dispose();

            return (true);
        }

        /// <summary>
        /// Interrupt the worker thread without aborting it.
        /// </summary>
        /// <returns></returns>
        public bool InterruptThread()
        {
            this.InterruptWorkThread(false);

            return (true);
        }
        #endregion

        #region Virtual Methods

        /// <summary>
        /// Put member variables back into a known state 
        /// before the thread work begins.
        /// </summary>
        /// <returns>Success</returns>
        protected virtual bool InitializeWorkThread()
        {
            return (true);
        }

        /// <summary>
        /// Perform thread work in this method.
        /// </summary>
        /// <returns>True to execute thread again, false to have thread terminated.</returns>
        protected virtual bool ExecuteWorkThread()
        {
            return (true);
        }


        /// <summary>
        /// Perform any cleanup.
        /// </summary>
        /// <returns>Success</returns>
        protected virtual bool TerminateWorkThread()
        {
            return (true);
        }

        /// <summary>
        /// Allow the thread to be interrupted.
        /// </summary>
        /// <param name="pbAbort">Determine if the thread should be aborted or if the thread shutdown should wait to be gracefully shutdown.</param>
        protected virtual void InterruptWorkThread(bool pbAbort)
        {

        }


        #endregion

        #region Private Methods

        /// <summary>
        /// Thread worker.
        /// </summary>
        /// <param name="stateInfo"></param>
        private void WorkThread(object stateInfo)
        {
            #region Setup

            this.IsThreadRunning = true;

            // On a failed initialization, the starter is released and ExecuteWorkThread and
            // TerminateWorkThread never run.
            m_bInitialized = InitializeWorkThread();
            if (m_bInitialized == false)
            {
                this.IsThreadRunning = false;
                
                if (mainNotifyEvent.Handle.ToInt32() != -1)
                {
                    mainNotifyEvent.Set();

                    Logging.Instance.Log(ToString() + ".BaseThread.StartThread() - mainNotifyEvent sent.");
                }
                return;
            }

            // Cleared before the starter is released, so a StopThread right after StartThread
            // is not undone.
            this.Shutdown = false;

            if (mainNotifyEvent.Handle.ToInt32() != -1)
            {
                mainNotifyEvent.Set();

                Logging.Instance.Log(ToString() + ".BaseThread.StartThread() - mainNotifyEvent sent.");
            }

            #endregion

            #region Work Loop

            try
            {
                while (this.Shutdown == false)
                {
                    // Yields the processor on each pass so a loop that always returns true does
                    // not starve other threads.
                    Thread.Sleep(0);

                    // Checked again because StopThread may have set Shutdown during the yield;
                    // a Shutdown set while the work ran is kept.
                    if (this.Shutdown == false && this.ExecuteWorkThread() == false)
                       this.Shutdown = true;
                } 

                Logging.Instance.Log(ToString() + ".BaseThread.WorkThread() - Connection shutdown begin.");

                // Exceptions from ExecuteWorkThread skip TerminateWorkThread, but the parent is
                // still signalled below.
                this.TerminateWorkThread();

                Logging.Instance.Log(ToString() + ".BaseThread.WorkThread() - Terminate worker thread called.");
            }
            catch (Exception ex)
            {
                Logging.Instance.Log(LogLevel.Error, ToString() + ".BaseThread.WorkThread() - Exception occurred - " + ex.Message);
                Logging.Instance.Log(LogLevel.Error, ex.ToString());
            }

            #endregion

            lock (this)
            {
                #region Notification

                try
                {
                    Logging.Instance.Log(ToString() + ".BaseThread.WorkThread() - Begin signal to parent.");

                    // Cleared before the signal, so once StopThread returns a StartThread queues a
                    // new worker.
                    this.IsThreadRunning = false;

                    #region Child to Parent notification
                    if (mainNotifyEvent.Handle.ToInt32() != -1)
                    {
                        mainNotifyEvent.Set();

                        Logging.Instance.Log(ToString() + ".BaseThread.WorkThread() - mainNotifyEvent sent.");
                    }         
                    #endregion

                    Logging.Instance.Log(ToString() + ".BaseThread.WorkThread() - IsThreadRunning set to false.");
                    Logging.Instance.Log(ToString() + ".BaseThread.WorkThread() - Connection shutdown end.");
                }
                catch (Exception ex)
                {
                    Logging.Instance.Log(LogLevel.Error, ToString() + ".BaseThread.WorkThread() - Exception thrown.");
                    Logging.Instance.Log(LogLevel.Error, ex.ToString());

                    this.IsThreadRunning = false;
                }
                #endregion
            }
        }
        #endregion
    }

    /// <summary>
    /// Base class for performing work in a thread using the contents of a queue.
    /// </summary>
    public class BaseQueueThread : BaseThread
    {
        #region Member Variables

        /// <summary>
        /// Queue containing work for the thread.
        /// </summary>
        protected Queue m_oContent = new Queue();

        /// <summary>
        /// Event signal used by external entity to notify work 
        /// has been entered into the queue.
        /// </summary>
        protected AutoResetEvent m_oContentAvailableEvent = null;

        #endregion

        /// <summary>
        /// Constructor with an event signal.
        /// </summary>
        /// <param name="poContentAvailableSignal"></param>
        public BaseQueueThread(AutoResetEvent poContentAvailableSignal)
        {
            // The event is required because QueueContent always signals it.
            if (poContentAvailableSignal == null)
                throw new NullReferenceException();

            m_oContentAvailableEvent = poContentAvailableSignal;
        }

        /// <summary>
        /// Accessor to the work queue container.
        /// </summary>
        public Queue Content
        {
            get
            {
                return (m_oContent);
            }
        }

        /// <summary>
        /// Method for enqueuing work.
        /// </summary>
        /// <param name="poContent">Payload of work.</param>
        public void QueueContent(object poContent)
        {
            // Queue is not synchronized. Producers and the worker must coordinate access
            // themselves.
            this.Content.Enqueue(poContent);

            // An AutoResetEvent collapses several Sets into one wakeup, so the consumer should
            // drain every queued item on each wakeup.
            m_oContentAvailableEvent.Set(); 
        }


    }
}
#pragma warning restore 1591
