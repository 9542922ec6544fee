using System;
using System.Collections;
using System.IO;
using System.Threading;
using CalriNo.LECHardwareAbstraction;
using CalriNo.LECHardwareAbstraction.FPGAInterface;
using CalriNo.CommonLib.General;
using CalriNo.CTIJobManager;

namespace CalriNo.LECEngine
{
    /// <summary>
    /// Provides the basic command job execution engine for the LaserCommander logic control hardware using
    /// Jobs defined for LaserCommander. The engine is controlled through calls to its public methods and
    /// returns command responses in messages to the host class.
    /// </summary>
    public sealed class LECJobEngine
    {
        #region members
        ///<summary>
        /// Singleton implementation
        ///</summary>
        private static readonly LECJobEngine instanceLECJobEngine;
        // delegates for events
        private AsyncJobErrorMessageHandler jobErrorMessageHandler;
        private AsyncFPGAEventHandler fpgaEventHandler;
        private AsyncFPGAExceptionEventHandler fpgaExceptionEventHandler;

        private AutoResetEvent fpgaMessageAvailable = new AutoResetEvent(false);
        
        /// <summary>
        /// Defines Job processing execution
        /// </summary>
        public enum ExecuteMode
        {
            /// <summary> Execute the selected Job once </summary>
            ExecuteOnce,
            /// <summary> Execute the selected Job in continuous mode </summary>
            ExecuteContinuous
        }

        private int jobIndex = -1;
        private ExecuteMode loopMode;
        private string objectExtensionVersion = "";
        private bool jobLoading;
        private bool jobRunning;
        private bool localJobAbort = false;
        private bool stopDispatcher = false;
        JobMsgThread applicationEventThread = null;
        JobExceptMsgThread exceptionEventThread = null;
        JobMarkerMsgThread markerEventThread = null;

        private Thread jobLoop = null;
        private Thread messageDispatchThread = null;
        private bool engineInitialized = false;
        #endregion

        #region singleton
        static LECJobEngine ()
        {
            // explicit construction of singleton
            instanceLECJobEngine = new LECJobEngine();
        }

        private LECJobEngine()
        {
            applicationEventThread = new JobMsgThread(fpgaMessageAvailable);
            exceptionEventThread   = new JobExceptMsgThread(fpgaMessageAvailable);
            markerEventThread      = new JobMarkerMsgThread(fpgaMessageAvailable);
        }
        #endregion

        #region properties

        /// <summary>
        /// Get the Instance of the LECJobEngine singleton
        /// </summary>
        public static LECJobEngine Instance
        {
            get { return instanceLECJobEngine; }
        }

        /// <summary>
        /// Event to allow sending job processing error messages to application
        /// </summary>
        public event AsyncJobErrorMessageHandler OnAsyncJobErrorMessage
        {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                jobErrorMessageHandler += value;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                jobErrorMessageHandler -= value;
            }
        }
        /// <summary>
        /// Event to allow sending processing events to application
        /// </summary>
        public event AsyncFPGAEventHandler OnAsyncFPGAEvent
        {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                fpgaEventHandler += value;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                fpgaEventHandler -= value;
            }
        }

        /// <summary>
        /// Event to allow sending FPGA processing events to application
        /// </summary>
        public event AsyncFPGAExceptionEventHandler OnAsyncFPGAExceptionEvent
        {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                fpgaExceptionEventHandler += value;
            }
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                fpgaExceptionEventHandler -= value;
            }
        }
        /// <summary>
        /// Allows the controlling application to override the default (Job file format) Object Extension provider in 
        /// the Job Engine for another Object Extension provider, usually for a different Object File format
        /// </summary>
        public string ObjectExtensionVersion
        {
            get
            {
                // An empty string means not set; the job manager's version is taken on first read
                // and kept, and setting "" makes the next read take it again.
                if (objectExtensionVersion == "")
                    objectExtensionVersion = LECJobManager.Instance.Version;
                return objectExtensionVersion;
            }
            set
            {
                objectExtensionVersion = value;
            }
        }

        /// <summary>
        /// Returns the current status of the job processing engine
        /// </summary>
        public JobOpStatus EngineStatus
        {
            get
            {
                // jobLoading stays true from thread start until the loop ends or fails, so the
                // engine reports Busy for the whole run, including between passes.
                if (jobLoading || jobRunning)
                    return JobOpStatus.Busy;
                return JobOpStatus.Idle;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Start the job execution engine processing
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
			// cache fonts
			LECJobManager.Instance.CacheFonts();
            // start the message processing threads
            stopDispatcher = false;
            // Clears any signal left from a previous Shutdown so the new dispatcher does not wake
            // at once on a stale Set.
            fpgaMessageAvailable.Reset();
            if (applicationEventThread != null)
                if (!applicationEventThread.StartThread())
                    return false;
            if (exceptionEventThread != null)
                if (!exceptionEventThread.StartThread())
                    return false;
            if (markerEventThread != null)
                if (!markerEventThread.StartThread())
                    return false;
            messageDispatchThread = new Thread(new ThreadStart(MessageEventLoop));
            messageDispatchThread.Start();
            // The hardware event queue is enabled only after the dispatcher is running, so events
            // are not queued with nothing to consume them.
            LECHAL.Instance.EnableFPGAEventQueue(true);
            engineInitialized = true;
            return true;
        }
        /// <summary>
        /// Shutdown the job execution engine processing
        /// </summary>
        public void Shutdown()
        {
            // stop the message processing threads
            // tell the message processing thread to exit
            if (!engineInitialized)
                return;
            LECJobManager.Instance.ClearJobList();
			LECJobManager.Instance.ReleaseFontCache();
            // The queue is disabled before the dispatcher is told to stop so that no new events
            // arrive while it exits.
            LECHAL.Instance.EnableFPGAEventQueue(false);
            stopDispatcher = true;
            // Wakes the dispatcher if it is blocked in WaitOne so it can see stopDispatcher and
            // return.
            fpgaMessageAvailable.Set();

            if ((markerEventThread != null) && markerEventThread.IsThreadRunning)
                markerEventThread.StopThread();
            if ((applicationEventThread != null) && applicationEventThread.IsThreadRunning)
                applicationEventThread.StopThread();
            if ((exceptionEventThread != null) && exceptionEventThread.IsThreadRunning)
                exceptionEventThread.StopThread();
            engineInitialized = false;
            // Forces collection and finalizers to run so resources released above are reclaimed
            // before Shutdown returns.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
        }
        
        // This procedure merges all messages into a sorted order and dispatches messages to the
        // host application GUI via a polymorphic event procedure.
        //
        private void MessageEventLoop()
        {
            ArrayList events = new ArrayList();
            try
            {
                while(!stopDispatcher)
                {
                    events.Clear();
                    // Queues are drained in the order exceptions, marker, application, so within
                    // one pass exception messages always reach the host before other events
                    // collected in the same pass.
                    if (exceptionEventThread != null)
                        while (exceptionEventThread.Content.Count > 0)
                            events.Add(exceptionEventThread.Content.Dequeue());
                    if (markerEventThread != null)
                        while (markerEventThread.Content.Count > 0)
                            events.Add(markerEventThread.Content.Dequeue());
                    if (applicationEventThread != null)
                        while (applicationEventThread.Content.Count > 0)
                            events.Add(applicationEventThread.Content.Dequeue());
                    if (events.Count == 0)
                    {
                        // Every producer thread signals the same AutoResetEvent, so one Set wakes
                        // the dispatcher, which then drains all three queues; a signal that
                        // arrived during the previous pass makes this wait return at once.
                        fpgaMessageAvailable.WaitOne();
                        if (stopDispatcher)
                            return;
                        if (exceptionEventThread != null)
                            while (exceptionEventThread.Content.Count > 0)
                                events.Add(exceptionEventThread.Content.Dequeue());
                        if (markerEventThread != null)
                            while (markerEventThread.Content.Count > 0)
                                events.Add(markerEventThread.Content.Dequeue());
                        if (applicationEventThread != null)
                            while (applicationEventThread.Content.Count > 0)
                                events.Add(applicationEventThread.Content.Dequeue());
                    }
                    // process all the messages, then leave if a shutdown was requested meanwhile
                    if (events.Count > 0)
                        ProcessEventMessages(events);
                    if (stopDispatcher)
                        return;
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Log(LogSection.Background, "EventThread.Action() - Exception thrown. Abort.");
                Logging.Instance.Log(LogSection.Background, ex.ToString());
            }
        }

        private void ProcessEventMessages(ArrayList plstEvents)
        {
            if (plstEvents.Count == 0)
                return;
            bool stopCommandProcessing = false;
            foreach (object evt in plstEvents)
            {
                if (evt != null)
                {
                    if (evt is MecExceptionMessage)
                    {
                        MecExceptionMessage emsg = evt as MecExceptionMessage;
                        if (emsg.ExceptionCode == (int)LECHAL.FPGAExceptMessage.QueueFull)
                            stopCommandProcessing = true;
                        if (emsg.ExceptionCode == (int)LECHAL.FPGAExceptMessage.ProcessAbort)
                            stopCommandProcessing = true;
                        // the exception code goes in the upper word of the opcode
                        int opCode = (int)LECHAL.FPGAOpcodes.ApplicationEvent | (int)((emsg.ExceptionCode<<16) & 0xFFFF0000L);
                        int intPayload = (int)emsg.LastOpcode;
                        if (fpgaExceptionEventHandler != null)
                            fpgaExceptionEventHandler(opCode, intPayload);
                    }
                    else
                    {
                        MecMessage mmsg = evt as MecMessage;
                        // Message 65 marks the hardware as running the job and 66 as finished;
                        // ExecuteJobLoop and EngineStatus depend on these two IDs to know when a
                        // pass ends. A 65 counts only while the engine runs a job of its own, so a
                        // stream host's job, which has no 66 once aborted, leaves the engine Idle.
                        if (mmsg.MessageID == (int)LECHAL.FPGAOpcodes.BeginJob && jobLoading)
                            jobRunning = true;
                        if (mmsg.MessageID == (int)LECHAL.FPGAOpcodes.EndJob)
                            jobRunning = false;
                        if (fpgaEventHandler != null)
                            fpgaEventHandler(mmsg.MessageID, mmsg.MessageOperand);
                    }
                }
            }
            // Command processing is stopped only once, after every collected message has been
            // passed on, so the host still receives the events that followed an 8001 or 9001
            // exception.
            if (stopCommandProcessing)
                LECHAL.Instance.StartCommandProcessing(false);
        }
        /// <summary>
        /// Load the named job file from the folder selected in Preferences
        /// </summary>
        /// <param name="fileName">Job file name to be loaded</param>
        /// <returns>LECJobStatus enumeration result of the operation</returns>
        public JobOpStatus LoadJobFromFile(string fileName)
        {
            // Lookup is by file name without folder, so a second file with the same name from
            // another folder is treated as already loaded and not read.
            int idx = LECJobManager.Instance.IndexOf(Path.GetFileName(fileName));
            if (idx >= 0)
                return JobOpStatus.Success;

            int status;
            try
            {
                status = LECJobManager.Instance.LoadFromFile(fileName);
            }
            catch (IOException)
            {
                // The job manager throws for a missing or unreadable file.
                status = (int)JobOpStatus.FileException;
            }
            // A nonzero load result is cast straight to JobOpStatus, so the job manager's codes
            // must match this enum's values.
            if (status != (int)JobOpStatus.Success)
                return (JobOpStatus)status;
            return JobOpStatus.Success;
        }
        /// <summary>
        /// Remove the job with the specified name from the job list
        /// </summary>
        /// <param name="fileName">Job file name to be removed</param>
        /// <returns>LECJobStatus enumeration result of the operation</returns>
        public JobOpStatus RemoveJob(string fileName)
        {
            int jobidx = LECJobManager.Instance.IndexOf(Path.GetFileName(fileName));
            if (jobidx >= 0)
            {
                LECJobManager.Instance.RemoveJobAt(jobidx);
                return JobOpStatus.Success;
            }
            return JobOpStatus.NoJob;
        }
        /// <summary>
        /// Clear the list of jobs
        /// </summary>
        public void ClearJobList()
        {
            LECJobManager.Instance.ClearJobList();
        }

        /// <summary>
        /// Execute all the objects in the specified Job file
        /// </summary>
        /// <param name="fileName">Job file name (Job manager ID)</param>
        /// <param name="executeMode">Execution mode to be applied</param>
        /// <returns>LECJobStatus enumeration result of the operation</returns>
        public JobOpStatus ExecuteAllObjects(string fileName, ExecuteMode executeMode)
        {
            // The job is looked up in a local and stored in jobIndex only after the Busy check, so
            // a call made while a job runs leaves the index the running job thread reads alone.
            int idx = LECJobManager.Instance.IndexOf(Path.GetFileName(fileName));
            if (idx < 0)
                return JobOpStatus.NoJob;
            if (LECJobManager.Instance.GetObjectCount(idx) == 0)
                return JobOpStatus.NoJob;
            // Checked after the lookups, so an unknown or empty job returns NoJob even while the
            // engine is busy.
            if (EngineStatus == JobOpStatus.Busy)
                return JobOpStatus.Busy;
            loopMode = executeMode;
            jobIndex = idx;
            // Busy from here on, not only once the job thread runs.
            jobLoading = true;
            jobLoop = new Thread(new ThreadStart(ExecuteJobLoop));
            jobLoop.Start();

            // Busy means the job thread was started; the outcome comes later through the error
            // event or the FPGA events.
            return JobOpStatus.Busy;
        }

        private void ExecuteJobLoop()
        {
            jobLoading = true;
            do
            {
                // Set before any object runs so that EngineStatus reports Busy and the end wait
                // below blocks until message 66 clears it again for this pass.
                jobRunning = true;
                ObjectRunStatus runStatus;
                int objCount = LECJobManager.Instance.GetObjectCount(jobIndex);
                for (int ctr = 0; ctr < objCount; ctr++)
                {
                    Thread.Sleep(0);

                    // check for repeated objects set
                    int groupID = LECJobManager.Instance.GetAlignGroupMembership(jobIndex, ctr);
                    if (groupID > 0)
                    {
                        int rpt = LECJobManager.Instance.GetAlignRepeatCount(jobIndex, ctr);
                        for (; rpt > 0; rpt--)
                        {
                            for (int obj = 0; obj < objCount; obj++)
                            {
                                if (LECJobManager.Instance.GetAlignGroupMembership(jobIndex, obj) == groupID)
                                {
                                    LECJobManager.Instance.DoStepRepeat(rpt, jobIndex, obj);
                                    runStatus = (ObjectRunStatus)LECJobManager.Instance.ExecuteObject(jobIndex, obj);
                                    if (runStatus != ObjectRunStatus.Success)
                                    {
                                        ProcessRunError(runStatus, LECJobManager.Instance.GetObjectName(jobIndex, obj));
                                        return;
                                    }
                                }
                            }
                        }
                        // ctr moves past the group's members that follow it, so they do not start
                        // the whole repeat again when the outer loop reaches them.
                        while (ctr + 1 < objCount && LECJobManager.Instance.GetAlignGroupMembership(jobIndex, ctr + 1) == groupID)
                            ctr++;
                    }
                    else
                    {
                        runStatus = (ObjectRunStatus)LECJobManager.Instance.ExecuteObject(jobIndex, ctr);
                        if (runStatus != ObjectRunStatus.Success)
                        {
                            ProcessRunError(runStatus, LECJobManager.Instance.GetObjectName(jobIndex, ctr));
                            return;
                        }
                    } // single object
                } // all objects

                // Waits for the dispatcher to clear jobRunning on message 66 from the hardware;
                // this is a busy spin with Sleep(0), so it holds a core until that message arrives
                // or AbortJob sets localJobAbort.
                while (jobRunning)
                {
                    if (localJobAbort)
                    {
                        ProcessRunError(ObjectRunStatus.Abort, "Job Engine");
                        return;
                    }
                    Thread.Sleep(0);
                }
            } while (loopMode == ExecuteMode.ExecuteContinuous);
            // Reached only in ExecuteOnce mode; continuous mode leaves the loop only through
            // ProcessRunError. jobIndex is cleared while the engine is still Busy, so it is not
            // the index of a job started right after. An abort that came after the pass ended is
            // completed with the job, so its flags do not stay for the next job.
            jobIndex = -1;
            lock (this)
            {
                if (localJobAbort)
                    CompleteAbortProcess();
                jobLoading = false;
            }
        }

        private void ProcessRunError(ObjectRunStatus runStatus, string objectName)
        {
            // The FPGA is reset and both event queues cleared before the host is told, so no stale
            // events from the failed run are delivered after the error message.
            CompleteAbortProcess();
            if (jobErrorMessageHandler != null)
                jobErrorMessageHandler(runStatus.ToString(), objectName);
            // force it
            messageDispatchThread.Abort();
            messageDispatchThread.Join();
            // What the threads queued for the failed run goes with it; a new dispatcher serves
            // the next run, before the engine reports Idle.
            applicationEventThread.Content.Clear();
            exceptionEventThread.Content.Clear();
            markerEventThread.Content.Clear();
            messageDispatchThread = new Thread(new ThreadStart(MessageEventLoop));
            messageDispatchThread.Start();
            // An abort raised while the failed run was handled is completed with it, so its flags
            // do not stay for the next job.
            lock (this)
            {
                if (localJobAbort)
                    CompleteAbortProcess();
                jobLoading = false;
            }
            jobRunning = false;
        }

        /// <summary>
        /// Abort the job execution if processing is active
        /// </summary>
        /// <returns>LECJobStatus enumeration result of the operation</returns>
        public JobOpStatus AbortJob()
        {
            // Only raises flags, and only while a job of the engine runs; the job thread sees
            // localJobAbort while waiting at the end of a pass (a send refused in the abort state
            // ends the run as well), and CompleteAbortProcess clears both flags again, at the
            // latest when the job thread ends.
            // Locked with CompleteAbortProcess and the job thread's end, so a job thread that
            // reacts at once cannot clear one flag before the other is set, and no flag is raised
            // once the job thread has ended.
            lock (this)
            {
                if (jobLoading)
                {
                    localJobAbort = true;
                    LECHAL.Instance.FPGAAbortState = true;
                }
            }
            return JobOpStatus.Idle;
        }

        private void CompleteAbortProcess()
        {
            lock (this)
            {
                LECHAL.Instance.ResetFPGA();
                LECHAL.Instance.ClearFPGAEventQueue();
                LECHAL.Instance.ClearFPGAExceptionEventQueue();
                LECHAL.Instance.FPGAAbortState = false;
                localJobAbort = false;
            }
        }

		#endregion
    }
    /// <summary>
    /// Delegate for job message event
    /// </summary>
    /// <param name="objMessage">Object command message text</param>
    /// <param name="objName">Object processing name</param>
    public delegate void AsyncJobErrorMessageHandler(string objMessage, string objName);
    /// <summary>
    /// Delegate for FPGA event (internal or external)
    /// </summary>
    /// <param name="valOpcode">Opcode for event trigger</param>
    /// <param name="valPayload">Additional data if present</param>
    public delegate void AsyncFPGAEventHandler(int valOpcode, int valPayload);
    /// <summary>
    /// Delegate for FPGA error event (internal or external)
    /// </summary>
    /// <param name="valOpcode">Opcode for event trigger</param>
    /// <param name="valPayload">Additional data if present</param>
    public delegate void AsyncFPGAExceptionEventHandler(int valOpcode, int valPayload);

    /// <summary>
    /// Defines Job execution status values
    /// </summary>
    public enum JobOpStatus
    {
        /// <summary> Job operation executed successfully </summary>
        Success = 0,
        /// <summary> Job engine is idle, ready for activity </summary>
        Idle,
        /// <summary> Job engine is currently processing tasks </summary>
        Busy,
        /// <summary> Specified Job File does not exist </summary>
        NoJob,
        /// <summary> Job engine failed to execute a Job </summary>
        JobException,
        /// <summary> Failed to load Job file (i.e. file not found, corrupted) </summary>
        LoadFail = 100,
        /// <summary> Job file does not contain any Objects </summary>
        NoObjects,
        /// <summary> Object in Job file does not contain any Properties </summary>
        NoProperties,
        /// <summary> Job engine could not process Object Properties </summary>
        WriteFail,
        /// <summary> Job file format error (i.e. file is corrupted) </summary>
        FileFormat,
        /// <summary> Job file read/write exception (i.e. file not found, device unavailable) </summary>
        FileException,
        /// <summary> Job file Object unknown (file is corrupted) </summary>
        UnknownObject,
        /// <summary> Job file Object Property unknown (file is corrupted) </summary>
        UnknownType,
        /// <summary> Job engine does not support Properties in Object </summary>
        NotSupported,
        /// <summary> Job engine ran out of memory </summary>
        OutOfMemory
    }

    /// <summary>
    /// Defines Object processing status values 
    /// </summary>
    public enum ObjectRunStatus
    {
        /// <summary> Job operation executed successfully </summary>
        Success = 0,
        /// <summary> Specified Job File does not exist </summary>
        NoJob,
        /// <summary> Job file does not contain any Objects </summary>
        NoObject,
        /// <summary> Job engine exception while processing Object </summary>
        ObjectException,
        /// <summary> Job Object cancelled by user </summary>
        Abort,
        /// <summary> Job file format error (File was corrupted) </summary>
        FileFormat,
        /// <summary> Object processing failed to locate a needed font resource </summary>
        NoFontResource,
        /// <summary> Object processing failed to find the required Properity override </summary>
        NoOverride,
        /// <summary> Job engine ran out of memory </summary>
        OutOfMemory
    }
}
