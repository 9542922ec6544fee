/*
 * Runs an engine of four worker threads (data, priority, event and alive) that is started when
 * this host assumes control and stopped when it releases control. A background monitor thread,
 * started in the constructor, waits on a ManualResetEvent that StartEngine sets only after all
 * four threads have started. While the event is set, the monitor checks the threads once a second
 * and restarts the whole set if any has stopped or if RestartEngine was requested. engineLock
 * makes start, stop and the monitor's restart run one at a time, and the StoppingEngine flag keeps
 * a restart from reviving a stopped engine. The worker objects are created once, wired to one
 * another through events, and reused with refreshed settings on every start. Memory is probed with
 * MemoryStatus.CalcDivision(25) between steps until a probe reports false.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

using CalriNo.CommonLib.Protocol;
using CalriNo.CommonLib.Threading;
using CalriNo.CommonLib.General;
using CalriNo.LocalManager.Hosts.Utilities;
using CalriNo.LECHardwareAbstraction.PInvoke;

namespace CalriNo.LocalManager.Hosts
{
    public class LANStreamHost : IHostControl
    {
        #region Event Handlers

        public event UpdateClientInfoHandler OnUpdateClientInfo;
        public event InputCommandHandler OnInputCommand;

        #endregion

        #region Private Fields

        private HostTypes hostType = HostTypes.LANStream;
        private HostTypes hostInControl;

        /// <summary>
        /// The four worker fields are filled lazily by the Create methods and never reset to null
        /// here, so each restart reuses the same objects.
        /// </summary>
        private BaseThread m_oDataThread = null;
        private BaseThread m_oPriorityThread = null;
        private BaseThread m_oEventThread = null;
        private BaseThread m_oAliveThread = null;

        // This host has a unique problem that other 
        // hosts don't have and that's keeping track
        // of it's child threads and making sure they
        // stay alive
        private Thread monitorEngineThread = null;
        /// <summary>
        /// Set by RestartEngine, cleared by StartEngine, and read by the monitor.
        /// </summary>
        private bool restartAllThreads = false;
        /// <summary>
        /// Non-signaled means the monitor stays blocked. It is set only after a full successful
        /// start, and reset by StopEngine, by the start of StartEngine and before a monitor
        /// restart.
        /// </summary>
        private ManualResetEvent threadsResetEvent = null;
        /// <summary>
        /// Once a probe reports false this becomes true and later probes are skipped, except the
        /// unconditional first probe in each StartEngine.
        /// </summary>
        private bool maxMemReached = false;
        /// <summary>
        /// Set by StopEngine and cleared by StartEngine. The monitor reads it under engineLock
        /// before restarting anything.
        /// </summary>
        private bool stoppingEngine = false;
        // Start, stop and the monitor's restart one at a time, so a restart cannot undo a stop.
        private object engineLock = new object();

        #endregion

        #region Constructors

        public LANStreamHost()
        {
            // Created non-signaled, so the monitor started below blocks until the first successful
            // StartEngine.
            threadsResetEvent = new System.Threading.ManualResetEvent(false);

            // Create-start the engine monitor thread
            MonitorEngineThread = new Thread(new ThreadStart(MonitorEngine));
            MonitorEngineThread.Priority = ThreadPriority.Normal;
            MonitorEngineThread.IsBackground = true;
            // The monitor lives for as long as this object and is not stopped by StopEngine. It is
            // a background thread, so it does not keep the process alive.
            MonitorEngineThread.Start();
        }

        #endregion

        #region IHostControl Members

        public bool Initialize()
        {
            // Initialize reports false and StartHostAPI does nothing. The engine is started only
            // through AssumeControl.
            return false;
        }

        public void StartHostAPI()
        {
        }

        public void AssumeControl()
        {
            // Taking the lock keeps this start from overlapping with StopEngine or with a restart
            // by the monitor.
            lock (engineLock)
            {
                StartEngine();
            }
        }

        public void ReleaseControl()
        {
            // StopEngine takes engineLock itself.
            StopEngine();
        }

        public void Disconnect()
        {
        }

        #endregion

        #region Public Properties

        public HostTypes ThisHostType
        {
            get { return this.hostType; }
        }

        public HostTypes HostInControl
        {
            get { return this.hostInControl; }
            set { this.hostInControl = value; }
        }

        #endregion

        #region Protected Properties

        protected BaseThread DataInst
        {
            get { return this.m_oDataThread; }
            set { this.m_oDataThread = value; }
        }


        protected BaseThread PriorityInst
        {
            get { return this.m_oPriorityThread; }
            set { this.m_oPriorityThread = value; }
        }


        protected BaseThread EventInst
        {
            get { return this.m_oEventThread; }
            set { this.m_oEventThread = value; }
        }


        protected BaseThread AliveInst
        {
            get { return this.m_oAliveThread; }
            set { this.m_oAliveThread = value; }
        }

        #endregion

        #region Private Properties

        private Thread MonitorEngineThread
        {
            get { return this.monitorEngineThread; }
            set { this.monitorEngineThread = value; }
        }


        private bool RestartAllThreads
        {
            get { return this.restartAllThreads; }
            set { this.restartAllThreads = value; }
        }


        private ManualResetEvent ThreadsResetEvent
        {
            get { return this.threadsResetEvent; }
            set { this.threadsResetEvent = value; }
        }


        private bool MaxMemReached
        {
            get { return this.maxMemReached; }
            set { this.maxMemReached = value; }
        }


        private bool StoppingEngine
        {
            get { return this.stoppingEngine; }
            set { this.stoppingEngine = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Callers in this class hold engineLock. Each call re-reads settings, probes memory,
        /// creates or refreshes the four threads, and then makes up to five rounds of starting
        /// them. When all start, the event is set and monitoring begins. After five failed rounds,
        /// or on any exception (which is logged and swallowed), the event stays reset and the
        /// monitor keeps waiting until the next start.
        /// </summary>
        public void StartEngine()
        {
            int iAttempts = 0;
            bool bOK;
            bool bStarted;

            try
            {
                // Reset the event
                ThreadsResetEvent.Reset();

                RestartAllThreads = false;
                StoppingEngine = false;

                Logging.Instance.LoggingLevel =
                    AdminSettings.OtherSettings.LoggingLevel;

                Logging.Instance.Log("JobEngine started at " +
                    DateTime.Now.ToString());

                // Check initial memory
                Logging.Instance.Log("Jobengine initial memory status: " + MemoryStatus.StatusMessage);

                // First expansion single
                MaxMemReached = !MemoryStatus.CalcDivision(25);
                Logging.Instance.Log("Jobengine after expansion: " + MemoryStatus.StatusMessage);

                if (!MaxMemReached)
                {
                    MaxMemReached = !MemoryStatus.CalcDivision(25);
                    Logging.Instance.Log(Logging.LoggingLevels.DEBUG_MESSAGES, MemoryStatus.StatusMessage);
                }


                // Pre-create all threads now since they all have references
                // to one another.
                CreateDataThread(Logging.Instance.LogConsole);
                CreatePriorityThread(Logging.Instance.LogConsole);
                CreateEventThread(Logging.Instance.LogConsole);
                CreateAliveThread(Logging.Instance.LogConsole);

                if (!MaxMemReached)
                {
                    MaxMemReached = !MemoryStatus.CalcDivision(25);
                    Logging.Instance.Log(Logging.LoggingLevels.DEBUG_MESSAGES, MemoryStatus.StatusMessage);
                }


                // Try to start all of the threads
                bOK = true;
                iAttempts = 0;

                do // Start!
                {
                    // A round starts as successful. After the first failure, the later bOK checks
                    // skip the remaining threads in that round.
                    bOK = true;

                    try
                    {
                        if (bOK == true)
                        {
                            // A thread field that is null is skipped and does not count as a
                            // failure.
                            if (m_oEventThread != null)
                            {
                                bStarted = m_oEventThread.StartThread();

                                if (bStarted == true)
                                {
                                    Logging.Instance.Log("The event thread is started.");
                                }
                                else
                                {
                                    Logging.Instance.Log("The event thread failed to start.");
                                    bOK = false;
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Logging.Instance.Log(Logging.LoggingLevels.ERROR_MESSAGES, "Exception thrown while trying to start Event Thread.  Skipping...");
                        Logging.Instance.Log(Logging.LoggingLevels.ERROR_MESSAGES, exc.ToString());
                        bOK = false;
                    }



                    if (!MaxMemReached)
                    {
                        MaxMemReached = !MemoryStatus.CalcDivision(25);
                        Logging.Instance.Log(Logging.LoggingLevels.DEBUG_MESSAGES, MemoryStatus.StatusMessage);
                    }



                    try
                    {
                        if (bOK == true)
                        {
                            if (m_oPriorityThread != null)
                            {
                                bStarted = m_oPriorityThread.StartThread();

                                if (bStarted == true)
                                {
                                    Logging.Instance.Log("The priority thread is started.");
                                }
                                else
                                {
                                    Logging.Instance.Log("The priority thread failed to start.");
                                    bOK = false;
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Logging.Instance.Log(Logging.LoggingLevels.ERROR_MESSAGES, "Exception thrown while trying to start Priority Thread.  Skipping...");
                        Logging.Instance.Log(Logging.LoggingLevels.ERROR_MESSAGES, exc.ToString());
                        bOK = false;
                    }



                    if (!MaxMemReached)
                    {
                        MaxMemReached = !MemoryStatus.CalcDivision(25);
                        Logging.Instance.Log(Logging.LoggingLevels.DEBUG_MESSAGES, MemoryStatus.StatusMessage);
                    }




                    try
                    {
                        if (bOK == true)
                        {
                            if (m_oAliveThread != null)
                            {
                                bStarted = m_oAliveThread.StartThread();

                                if (bStarted == true)
                                {
                                    Logging.Instance.Log("The alive thread is started.");
                                }
                                else
                                {
                                    Logging.Instance.Log("The alive thread failed to start.");
                                    bOK = false;
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Logging.Instance.Log(Logging.LoggingLevels.ERROR_MESSAGES, "Exception thrown while trying to start Alive Thread.  Skipping...");
                        Logging.Instance.Log(Logging.LoggingLevels.ERROR_MESSAGES, exc.ToString());
                        bOK = false;
                    }



                    if (!MaxMemReached)
                    {
                        MaxMemReached = !MemoryStatus.CalcDivision(25);
                        Logging.Instance.Log(Logging.LoggingLevels.DEBUG_MESSAGES, MemoryStatus.StatusMessage);
                    }




                    try
                    {
                        if (bOK == true)
                        {
                            if (m_oDataThread != null)
                            {
                                bStarted = m_oDataThread.StartThread();

                                if (bStarted == true)
                                {
                                    Logging.Instance.Log("The data thread is started.");
                                }
                                else
                                {
                                    Logging.Instance.Log("The data thread failed to start.");
                                    bOK = false;
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Logging.Instance.Log(Logging.LoggingLevels.ERROR_MESSAGES, "Exception thrown while trying to start Data Thread.  Skipping...");
                        Logging.Instance.Log(Logging.LoggingLevels.ERROR_MESSAGES, exc.ToString());
                        bOK = false;
                    }

                    
                    if (!MaxMemReached)
                   {
                      MaxMemReached = !MemoryStatus.CalcDivision(25);
                      Logging.Instance.Log(Logging.LoggingLevels.DEBUG_MESSAGES, MemoryStatus.StatusMessage);
                    }

                    iAttempts++;

                    // Example: rounds one to four fail and the do-while repeats. On a fifth
                    // failure iAttempts is 5, so all threads are shut down and the method returns
                    // without setting the event. A success in round three leaves the loop with
                    // iAttempts at 3.
                    if ((!bOK) && (iAttempts == 5))
                    {
                        Logging.Instance.Log("Failed to initially start all threads.  Abort.");
                        ShutdownAllThreads();
                        return;
                    }
                }
                while (!bOK);

                // Start the monitor thread now that all is OK
                ThreadsResetEvent.Set();
            }
            catch (Exception exc)
            {
                Logging.Instance.Log(Logging.LoggingLevels.ERROR_MESSAGES, "ATTENTION: An exception was thrown - " + exc.Message);
                Logging.Instance.Log(Logging.LoggingLevels.ERROR_MESSAGES, exc.ToString());
            }
        }

        /// <summary>
        /// Takes effect only while the event is set and the engine is not stopping. The monitor
        /// then shuts down and restarts all threads, and StartEngine clears the flag.
        /// </summary>
        public void RestartEngine()
        {
            // Since this thread handles all the threads, all you need
            // to do is set the restart flag and it will restart on the
            // next loop iteration.
            RestartAllThreads = true;
        }

        public void StopEngine()
        {
            // Stop the engine
            lock (engineLock)
            {
                // Set under the lock so that a monitor waiting for the lock sees it and skips the
                // restart.
                StoppingEngine = true;
                // With the event reset, the monitor blocks at WaitOne on its next pass.
                ThreadsResetEvent.Reset();
                ShutdownAllThreads();
            }
            // The collection runs after the lock is released, so the monitor is not held up behind
            // it.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        #endregion

        #region Private Methods

        // Monitor the engine and restart it if it fails
        private void MonitorEngine()
        {
            // Wait here until our event is triggered
            while (ThreadsResetEvent.WaitOne())
            {
                // Monitor the memory
                Logging.Instance.Log(Logging.LoggingLevels.WARNING_MESSAGES,
                    MemoryStatus.StatusMessage);
                // WaitOne with no timeout blocks while the event is reset and returns true once it
                // is set, so this loop never ends. It runs one pass per second only while the
                // engine is up.
                if (!MaxMemReached)
                {
                    MaxMemReached = !MemoryStatus.CalcDivision(25);
                }

                // Computed before taking the lock. Threads that were never created are ignored.
                bool bRestartEngine = ((m_oDataThread != null && !m_oDataThread.IsThreadRunning)
                        ||
                        (m_oPriorityThread != null && !m_oPriorityThread.IsThreadRunning)
                        ||
                        (m_oEventThread != null && !m_oEventThread.IsThreadRunning)
                        ||
                        (m_oAliveThread != null && !m_oAliveThread.IsThreadRunning));

                lock (engineLock)
                {
                    // Example: StopEngine takes the lock first and sets StoppingEngine. The
                    // monitor then gets the lock, sees the flag and leaves the engine stopped.
                    if (!StoppingEngine)
                    {
                        // Restart the engine if a thread has stopped
                        if (bRestartEngine || RestartAllThreads)
                        {
                            // Reset the reset event for initiating a restart
                            ThreadsResetEvent.Reset();

                            // A full shutdown comes first, so StartEngine starts every thread
                            // again rather than only the stopped one.
                            ShutdownAllThreads();
                            // Runs inside the lock. If it fails five times, the event stays reset
                            // and the monitor waits until AssumeControl starts the engine again.
                            StartEngine();
                        }
                    }
                }

                // Sets the one-second polling interval, and it also delays the next check after a
                // restart.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// On first creation, the delegate currently held by this host's OnUpdateClientInfo is
        /// added to the data thread's event. Handlers subscribed to this host later are not
        /// forwarded, and a null delegate adds nothing.
        /// </summary>
        protected virtual void CreateDataThread(Boolean pbLogConsole)
        {
            DataThread l_oDataThread = null;

            if (DataInst == null)
            {
                l_oDataThread = new DataThread();
                DataInst = l_oDataThread;

                l_oDataThread.OnUpdateClientInfo += OnUpdateClientInfo;
            }
            else
            {
                l_oDataThread = this.DataInst as DataThread;
            }

            // The port and logging settings are re-read on every call, so changed AdminSettings
            // take effect on the next start or restart.
            l_oDataThread.ConnectPort = (uint)AdminSettings.DataSettings.Port;
            l_oDataThread.LoggingLevel =
                AdminSettings.OtherSettings.LoggingLevel;
            l_oDataThread.LogConsole = pbLogConsole;
        }


        /// <summary>
        /// On first creation, the data thread's abort and update handlers are subscribed to the
        /// priority thread's events. This happens only if the data thread already exists.
        /// </summary>
        protected virtual void CreatePriorityThread(Boolean pbLogConsole)
        {
            PriorityThread l_oPriorityThread = null;

            if (PriorityInst == null)
            {
                l_oPriorityThread = new PriorityThread(this);
                PriorityInst = l_oPriorityThread;

                if (DataInst != null)
                {
                    DataThread l_oDataThread = this.DataInst as DataThread;

                    //Priority properties.
                    l_oPriorityThread.AbortNotify +=
                          new AbortEventHandler(l_oDataThread.AbortNotification);
                    l_oPriorityThread.UpdateNotify +=
                        new UpdateEventHandler(l_oDataThread.UpdateNotification);
                }
            }
            else
            {
                l_oPriorityThread = this.PriorityInst as PriorityThread;
            }

            l_oPriorityThread.ConnectPort = (uint)AdminSettings.PrioritySettings.Port;
            l_oPriorityThread.LogFile = AdminSettings.PrioritySettings.LogFile;
            l_oPriorityThread.LoggingLevel =
                AdminSettings.OtherSettings.LoggingLevel;
            l_oPriorityThread.LogConsole = pbLogConsole;
        }


        /// <summary>
        /// On first creation, the event thread is wired both ways with the data thread and
        /// subscribes to the priority thread's AbortNotify, each only if that thread already
        /// exists.
        /// </summary>
        protected virtual void CreateEventThread(Boolean pbLogConsole)
        {
            EventThread l_oEventThread = null;

            if (EventInst == null)
            {
                l_oEventThread = new EventThread();
                EventInst = l_oEventThread;

                if (DataInst != null)
                {
                    DataThread l_oDataThread = this.m_oDataThread as DataThread;

                    l_oEventThread.AbortCompleteNotify +=
                        new AbortCompleteEventHandler(l_oDataThread.AbortCompleteNotification);
                    l_oEventThread.ExceptionMessageNotify +=
                        new ExceptionMessageEventHandler(l_oDataThread.ExceptionMessageNotification);
                    l_oDataThread.MessagesNotify +=
                        new MessagesEventHandler(l_oEventThread.MessagesNotification);
                }

                if (PriorityInst != null)
                {
                    PriorityThread l_oPriorityThread = this.m_oPriorityThread as PriorityThread;

                    l_oPriorityThread.AbortNotify +=
                        new AbortEventHandler(l_oEventThread.AbortNotification);
                }
            }
            else
            {
                l_oEventThread = this.EventInst as EventThread;
            }

            l_oEventThread.ConnectPort = (uint)AdminSettings.EventSettings.Port;
            l_oEventThread.LogFile = AdminSettings.EventSettings.LogFile;
            l_oEventThread.LoggingLevel =
                AdminSettings.OtherSettings.LoggingLevel;
            l_oEventThread.LogConsole = pbLogConsole;
        }


        /// <summary>
        /// The alive thread is not wired to the others. It only receives its port, log file and
        /// logging settings.
        /// </summary>
        protected virtual void CreateAliveThread(Boolean pbLogConsole)
        {
            AliveThread l_oAliveThread = null;

            if (AliveInst == null)
            {
                l_oAliveThread = new AliveThread();
                AliveInst = l_oAliveThread;
            }
            else
            {
                l_oAliveThread = this.AliveInst as AliveThread;
            }

            l_oAliveThread.ConnectPort = (uint)AdminSettings.AliveSettings.Port;
            l_oAliveThread.LogFile = AdminSettings.AliveSettings.LogFile;
            l_oAliveThread.LoggingLevel =
                AdminSettings.OtherSettings.LoggingLevel;
            l_oAliveThread.LogConsole = pbLogConsole;
        }


        //Stop the four threads.
        private void ShutdownAllThreads()
        {
            // Threads are stopped in the order priority, data, event, alive, which differs from
            // the start order, and only threads that report they are running are stopped.
            if (m_oPriorityThread != null &&
                m_oPriorityThread.IsThreadRunning == true)
            {
                Logging.Instance.Log("Priority thread still running.  Abort...");
                m_oPriorityThread.StopThread();
                Logging.Instance.Log("The priority thread stopped.");
            }

            if (m_oDataThread != null &&
                m_oDataThread.IsThreadRunning == true)
            {
                Logging.Instance.Log("Data thread still running.  Abort...");
                m_oDataThread.StopThread();
                Logging.Instance.Log("The data thread stopped.");
            }

            if (m_oEventThread != null &&
                m_oEventThread.IsThreadRunning == true)
            {
                Logging.Instance.Log("Event thread still running.  Abort...");
                m_oEventThread.StopThread();
                Logging.Instance.Log("The event thread stopped.");
            }

            if (m_oAliveThread != null &&
                m_oAliveThread.IsThreadRunning == true)
            {
                Logging.Instance.Log("Alive thread still running.  Abort...");
                m_oAliveThread.StopThread();
                Logging.Instance.Log("The alive thread stopped.");
            }

            // Update the form that the threads have stopped
            if (OnUpdateClientInfo != null)
            {
                OnUpdateClientInfo(ClientConnectionStatus.Startup, "", "0.0.0.0", 0);
            }
        }

        #endregion

        #region Private Methods - inherited

        // Parse command line for logging options
        private void ParseCommandLine(string[] args)
        {
            // Console logging is enabled only by "-j" or "/j", in any case. Other switches and
            // plain arguments are ignored. Example: {"/J","-x"} gives "j", which enables it, and
            // "x", which is ignored.
            bool bLog = false;

            foreach (String arg in args)
            {
                if (arg.StartsWith("-") || arg.StartsWith("/"))
                {
                    string temp = arg.Remove(0, 1).ToLower();

                    switch (temp)
                    {
                        case "j":
                            bLog = true;
                            break;
                    }
                }
            }

            Logging.Instance.LogConsole = bLog;

            Logging.Instance.Log("LECStartup started at " +
                DateTime.Now.ToString()
                );
        }
        #endregion
    }
}
