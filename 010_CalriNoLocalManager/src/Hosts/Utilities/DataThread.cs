/*
 * Connects a remote PC session to the FPGA board through the LECHAL singleton, as a
 * BaseTransmitThread whose overrides receive each opcode and payload. Action streams job data to
 * the board and can copy it to a file. It also answers file and job storage requests that
 * RemoteRequest reassembles from chunks, and ends aborts when an abort marker arrives. Strings
 * queued by UpdateNotification and by accepted configuration writes are drained to the board by
 * SendFixedDataFiles before and after job data and while waiting. Abort handling shares LECHAL's
 * FPGAAbortState with the EndOfAbortFound and m_bAborting flags, and every status change passes
 * through SetConnectionStatus, which raises OnUpdateClientInfo.
 */
using System;
using System.IO;
using System.Collections;

using System.Diagnostics;
using System.Net;

using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;
using CalriNo.LECHardwareAbstraction;

namespace CalriNo.LocalManager.Hosts.Utilities
{
    #region Event Arguments and Delegates

    /// <summary>
    /// Carries an ordered list of names plus an optional text to UpdateNotification, which queues
    /// the text first and then each non-empty name.
    /// </summary>
    public class UpdateEventArgs : EventArgs
	{
		private readonly ArrayList m_lstFiles = new ArrayList();
        private readonly string m_strAdditionalInfo = "";

        public UpdateEventArgs(ArrayList plstFiles, string pstrAdditionalInfo)
		{
			// The caller's ArrayList is kept by reference and replaces the empty list from the
			// field initializer, so later changes to that list show through FileCount and GetFile.
			m_lstFiles = plstFiles;
            m_strAdditionalInfo = pstrAdditionalInfo;
       }

		/// <summary>
		/// Gives an empty string instead of throwing for any index outside 0..FileCount-1, for
		/// example index 3 or -1 of a three-item list; UpdateNotification treats an empty entry as
		/// nothing to queue.
		/// </summary>
		public string GetFile(int iIndex)
		{
			string strRetVal = "";

			if(iIndex >= 0 && iIndex < m_lstFiles.Count)
			{
				strRetVal = (string)m_lstFiles[iIndex];
			}

			return strRetVal;
		}

		public int FileCount
		{
			get
			{
				return m_lstFiles.Count;
			}
		}

        public string AdditionalInfo
        {
            get
            {
                return m_strAdditionalInfo;
            }
        }

	}

	/// <summary>
	/// Holds the reason that AbortNotification tests against Cancel to choose between a full cancel
	/// of the thread and a plain Wait status.
	/// </summary>
	public class AbortEventArgs : EventArgs
	{
		private readonly AbortReason m_enumReason;

		public AbortEventArgs(AbortReason penumReason)
		{
			m_enumReason = penumReason;
		}

		public AbortReason Reason
		{
			get
			{
				return m_enumReason;
			}
		}
	}
	
	public class AdjustEventArgs : EventArgs
	{
		private readonly AtAdjust m_oAdjustments;

		public AdjustEventArgs(AtAdjust poAdjustments)
		{
			m_oAdjustments = poAdjustments;
		}

		public AtAdjust Adjustments
		{
			get
			{
				return m_oAdjustments;
			}
		}
	}

    #endregion

	public class DataThread : BaseTransmitThread, IDisposable
	{
        #region Constructor

        public DataThread()
		{
            // Create runs inside the constructor, before any handler can subscribe to
            // OnUpdateClientInfo, so its Startup status is only logged.
            this.Create();
		}

        #endregion

        #region Event Provides

        /// <summary>
        /// Raised with true by ExecuteWorkThread when MessagesDisabled is set, just before that
        /// flag is cleared.
        /// </summary>
        public event MessagesEventHandler	MessagesNotify;
        /// <summary>
        /// Receives the status, the fixed label "Remote PC", the connect address and the last error
        /// code from SetConnectionStatus and ExceptionMessageNotification.
        /// </summary>
        public event UpdateClientInfoHandler OnUpdateClientInfo;

        #endregion


        #region Public Method Overrides

		/// <summary>
        /// Call base class (BaseTransmitThread.cs) to initialize thread and perform additional specific initializations.
		/// </summary>
		/// <returns>true if initialized, false if error condition detected.</returns>
		protected override bool InitializeWorkThread()
		{
            // Initialize runs only after the base initialization succeeds. If Initialize then
            // reports false, the base work thread is terminated again, so that failure leaves
            // neither part set up. A base failure returns false straight away without that
            // cleanup.
            Logging.Instance.Log(TraceLevels.Function, "DataThread.IntializeWorkThread() called.");

            bool bRetVal = true;

            try
            {
                SetConnectionStatus("", ClientConnectionStatus.Startup);

                //Initialize the base class
                if (!base.InitializeWorkThread())
                {
                    return false;
                }

                //Perform specific initialization tasks for the derived class
                bRetVal = this.Initialize();

                if (!bRetVal)
                {
                    //Must terminate the base class because we are aborting initialization.
                    base.TerminateWorkThread();
                }
            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.InitializeWorkThread() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
                bRetVal = false;
            }

            return bRetVal;

		}

		/// <summary>
        /// Perform any additional initialization tasks for this derived class.
		/// </summary>
		/// <returns>true if initialized, false if error condition detected.</returns>
		public bool Initialize()
		{
            // Resets the FPGA and, unless the reset reports Failed, sets EndOfAbortFound, so the
            // first CheckIfAbortCompleted after FPGAAbortState reads false reports Connected once.
            Logging.Instance.Log(TraceLevels.Function, "DataThread.Intialize() called.");

            bool bRetVal = true;

            try
            {
                //Clear the FPGA abort state, etc.
                LECHAL.ResetType enumResetType = LECHAL.Instance.ResetFPGA();

                Logging.Instance.Log("DataThread.Initialize() - ");

                // Only Failed stops initialization. Any other reset result counts as usable.
                if (enumResetType == LECHAL.ResetType.Failed)
                {
                    return false;
                }

                //Flag abort completion.
                EndOfAbortFound = true;

                Logging.Instance.Log(TraceLevels.Function, "DataThread.Intialize() call completed.");
            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.Initialize() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
                bRetVal = false;
            }

            return bRetVal;  
		}

		/// <summary>
        /// Call the base class (BaseTransmitThread.cs) execute thread method.
		/// </summary>
		/// <returns>true if thread method executed successfully, false if error condition detected.</returns>
		protected override bool ExecuteWorkThread()
		{
			// Executing stays true for the whole base run and is cleared even after an exception,
			// because the catch below does not rethrow.
			Executing = true;

            bool bRetVal = false;

            try
			{
				// After an abort has disabled messages, the first run re-enables them through
				// MessagesNotify(true) before any base work, so this happens once per disable.
				if(MessagesDisabled)
				{
					MessagesNotify(true);
					MessagesDisabled = false;
				}

                bRetVal = base.ExecuteWorkThread();
			}
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.ExecuteWorkThread() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
                bRetVal = false;
            }

            Executing = false;

            return bRetVal;

		}

        #endregion

		#region Protected Methods to create and dispose 

        /// <summary>
        /// Constructor initializations.
		/// </summary>
        protected void Create()
        {
            // Points the shared logger at DataThread.txt for all later log lines.
            Logging.Instance.LogFile = "DataThread.txt";

            SetConnectionStatus("", ClientConnectionStatus.Startup);

            // MaxBufferSize is set from LECHAL's optimum segment size, cast to int.
            MaxBufferSize = (int)LECHAL.Instance.GetOptimumSegmentSize();
        }

        /// <summary>
        /// Release the stream file writer.
		/// </summary>
		public void Dispose()
		{
			// Closing the writer ends the job stream copy; a later streamed job creates the file
			// again with FileMode.Create, overwriting what was written before.
			if(m_oWriter != null)
			{
				m_oWriter.Close();
				m_oWriter = null;
			}
		}

		#endregion

        #region Protected and Private member data

        private BinaryWriter			m_oWriter = null;
        /// <summary>
        /// Set when an FPGA reset completes; CheckIfAbortCompleted and the Job abort marker in
        /// Action each clear it when they report Connected.
        /// </summary>
        private bool					m_bEndOfAbortFound = false;
		/// <summary>
		/// Set on a cancel or an aborting interrupt; while it is true, failed sends count as
		/// failures instead of being excused by FPGAAbortState.
		/// </summary>
		private bool					m_bAborting = false;
		/// <summary>
		/// Pending work for SendFixedDataFiles, in arrival order: inline XML text, recognised by a
		/// leading &lt;?xml, or configuration file names. Enqueue, peek and dequeue are done under
		/// a lock on the queue.
		/// </summary>
		private Queue					m_oQueue = new Queue();
		/// <summary>
		/// Collects the chunks of one remote request until RemoteRequest can parse it whole; it is
		/// cleared after each answer and on each new connection.
		/// </summary>
		private MemoryStream			m_oRequest = new MemoryStream();
		private bool					m_bExecuting = false;
		private bool					m_bMessagesDisabled = false;
		private int						m_iRepeatCount = -1;
		private int						m_iDuplicateCount = 0;
        /// <summary>
        /// Changed only by SetConnectionStatus; SendFixedDataFiles saves it and restores it around
        /// its Wait status.
        /// </summary>
        private ClientConnectionStatus  m_enumCurrentStatus = ClientConnectionStatus.Startup;
        /// <summary>
        /// Kept when SetConnectionStatus gets a null address; an empty address resets it to
        /// 0.0.0.0.
        /// </summary>
        private string                  m_strConnectAddress = "0.0.0.0";
        /// <summary>
        /// Set by ExceptionMessageNotification, cleared on each new connection, and sent with every
        /// status report.
        /// </summary>
        private int                     m_iLastError = 0;
		
		/// <summary>
        /// LECHAL command complete flag.
		/// </summary>
        protected bool EndOfAbortFound
        {
            get
            {
                return m_bEndOfAbortFound;
            }
            set
            {
                m_bEndOfAbortFound = value;
            }
        }

		/// <summary>
        /// Read only property for LECHAL abort in process flag.
		/// </summary>
        protected bool Aborting
        {
            get
            {
                return m_bAborting;
            }
        }

		/// <summary>
		/// Executing flag, true if execute thread is in process.
		/// </summary>
		protected bool Executing
		{
			get
			{
				return m_bExecuting;
			}
			set
			{
				m_bExecuting = value;
			}
		}
		/// <summary>
		/// Messaging disabled true while waiting on first non-abort data after an abort.  
		/// This suppresses error messaging that may be displayed because abort was in process.
		/// </summary>
        public bool MessagesDisabled
        {
            get
            {
                return m_bMessagesDisabled;
            }
            set
            {
                m_bMessagesDisabled = value;
            }
        }

		/// <summary>
		/// Abort repeat count detected.
		/// </summary>
		protected int RepeatCount
		{
			get
			{
				return m_iRepeatCount;
			}
			set
			{
				m_iRepeatCount = value;
			}
		}
		
		/// <summary>
		/// Abort repeat counter.
		/// </summary>
		protected int DuplicateCount
		{
			get
			{
				return m_iDuplicateCount;
			}
			set
			{
				m_iDuplicateCount = value;
			}
		}

        #endregion

		#region Helper Methods

		/// <summary>
		///  Perform all necessary steps to attempt to clear an abort condition.
		/// </summary>
		/// <returns>true = success, false = failure</returns>
        public bool AbortFPGA()
        {
            // Returns true when an abort is already under way or the reset was issued. Returns
            // false when the FPGA is mid-send or an exception occurs. The abort state is set
            // before the sending check, so a send in progress can see it; in that false case no
            // reset is issued here.
            Logging.Instance.Log(TraceLevels.Function, "DataThread.AbortFPGA() called.");

            try
            {
                //Abort process may be already active.
                if (LECHAL.Instance.FPGAAbortState == true)
                {
                    Logging.Instance.Log(TraceLevels.Function, "DataThread.AbortFPGA() - FPGA is already aborting.  Return true.");
                    return true;
                }

                //Flag global aborting state true
                LECHAL.Instance.FPGAAbortState = true;

                //FPGA may be in the middle of sending data.  Must yield for a DataSend() to complete.
                if (LECHAL.Instance.FPGASendingData == true)
                {
                    Logging.Instance.Log(TraceLevels.Function, "DataThread.AbortFPGA() - Yield to FPGA.SendData() to abort.");
                    return false;
                }

                //Attempt to abort data transfer.
                Logging.Instance.Log(TraceLevels.Function, "DataThread.AbortFPGA() - Attempting to abort.");
                LECHAL.ResetType enumResetType = LECHAL.Instance.ResetFPGA();

                Logging.Instance.Log("DataThread.AbortFPGA() - " + LECHAL.Instance.FPGAMessageLog);

                // A reset that is not Complete still returns true; EndOfAbortFound then keeps its
                // value until some reset completes.
                if (enumResetType == LECHAL.ResetType.Complete)
                {
                    AbortCompleteNotification();
                }
            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.AbortFPGA() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
                return false;
            }

            return true;
        }

		#endregion

		#region Notification Handler Methods

		/// <summary>
		/// Handle notification from host dialog of an abort by the user.
		/// </summary>
		/// <param name="sender">Object passing AbortEventArgs</param>
		/// <param name="e">Reason for the abort, either job or cancel.</param>
		public void AbortNotification(Object sender, AbortEventArgs e) 
		{
            // Cancel: the thread is told to abort only if AbortFPGA returned true, but m_bAborting
            // and the Aborting status are set either way. Job: only the status changes, to Wait
            // with the address kept, and the abort ends later through the Job marker seen in
            // Action.
            Logging.Instance.Log(TraceLevels.Function, "DataThread.AbortNotification() called.");
            
            try
            {
                bool bAbort = AbortFPGA();

                if (e.Reason == AbortReason.Cancel)
                {
                    if (bAbort)
                    {
                        AbortThisThread = true;
                    }
                    m_bAborting = true;

                    SetConnectionStatus("", ClientConnectionStatus.Aborting);
                }
                else
                {
                    SetConnectionStatus(null, ClientConnectionStatus.Wait);
                }
            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.AbortNotification() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
            }
            
		}
		
		/// <summary>
        /// Notification that the abort completed in the LECHAL.
		/// </summary>
        public void AbortCompleteNotification()
        {
            // Marks the reset as done and reports Wait. While a PC is connected, FPGAAbortState
            // stays true, so job data keeps being discarded until the Job abort marker arrives in
            // Action. With no connection no marker can arrive, so the state is cleared here.
            Logging.Instance.Log(TraceLevels.Function, "DataThread.AbortCompleteNotification() called.");
            
            try
            {
                EndOfAbortFound = true;
                
                if(!Connected)
                {
                    LECHAL.Instance.FPGAAbortState = false;
                }

                SetConnectionStatus(null, ClientConnectionStatus.Wait);
            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.AbortCompleteNotification() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
            }
        }

		/// <summary>
        /// Notification that the hosts experienced an exceptional error.
		/// </summary>
		/// <param name="piMessage">Error code.</param>
		public void ExceptionMessageNotification(int piMessage)
		{
            // Stores the code and re-reports the current status and address with it; the code
            // stays in every later status report until a new connection clears it.
            Logging.Instance.Log(TraceLevels.Function, "DataThread.ExceptionMessageNotification() called.");

            try
            {
                m_iLastError = piMessage;
            
                if (OnUpdateClientInfo != null)
                {
                    OnUpdateClientInfo(m_enumCurrentStatus, "Remote PC", m_strConnectAddress, m_iLastError);
                }
            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.ExceptionMessageNotification() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
            }
		}
		
		/// <summary>
		/// Receive notification DataThread.cs external processing and sends data.
		/// </summary>
        /// <param name="sender">Object sending to this update.</param>
		/// <param name="e">Class that encapsulates arrays of files and conversion information.</param>
        public void UpdateNotification(Object sender, UpdateEventArgs e)
		{
            // The additional text is queued before the names, so SendFixedDataFiles handles it
            // first. An abort seen partway through stops queuing at that point but keeps entries
            // already queued; for example, with names A, B, C and AbortThisThread set before B is
            // reached, only A is queued.
            Logging.Instance.Log(TraceLevels.Function, "DataThread.UpdateNotification() called.");

            try
            {
                lock (m_oQueue)
                {
                    if (e.AdditionalInfo.Length > 0)
                    {
                        m_oQueue.Enqueue(e.AdditionalInfo);
                        Logging.Instance.Log(TraceLevels.Function, "DataThread.UpdateNotification() - Additional Info = " + e.AdditionalInfo);
                    }
                }

                for (int liIndex = 0; liIndex < e.FileCount; ++liIndex)
                {
                    //Ignore additional updates if abort is in process.
                    if (AbortThisThread)
                    {
                        return;
                    }

                    string lstrFilename = e.GetFile(liIndex);
                    //Process the file information if available.
                    if (lstrFilename.Length > 0)
                    {
                        lock (m_oQueue)
                        {
                            m_oQueue.Enqueue(lstrFilename);
                        }
                    }
                }
            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.UpdateNotification() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
            }
		}

		#endregion

        #region Overrides of BaseTransmitThread.cs

        /// <summary>
        /// Override of base class BaseTransmitThread.cs
        /// </summary>
        protected override void ConnectionWait()
        {
            // Reports Available once the base wait step returns, then drains any queued data to
            // the board.
            try
            {
                //Land the base class method.
                base.ConnectionWait();

                //Update waiting for connection status.
                SetConnectionStatus(null, ClientConnectionStatus.Available);

                CheckSendFixedDataFiles();
            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.ConnectionWait() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
            }
        }

        /// <summary>
        /// Override of base class BaseTransmitThread.cs
        /// </summary>
        protected override void PerformActionWhileWaiting()
        {
            try
            {
                //land the base class method.
                base.PerformActionWhileWaiting();

                // A finished abort (reset complete and marker received) moves the status back to
                // Connected once, because CheckIfAbortCompleted clears its flag when it reports.
                if (CheckIfAbortCompleted())
                {
                    SetConnectionStatus(null, ClientConnectionStatus.Connected);
                }

                CheckSendFixedDataFiles();
            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.ActionWait() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
            }
        }

        /// <summary>
        /// Override of base class BaseTransmitThread.cs
        /// </summary>
        protected override bool Action(uint puiOpcode, byte[] pbyteData, out int piDataSent)
        {
            // Returns true when the payload is taken, with piDataSent counting the bytes consumed.
            // Returns false for failed sends, empty job data, unknown opcodes and exceptions. The
            // opcode tells job data, remote storage requests and action records apart.
            Logging.Instance.Log(TraceLevels.Function, "DataThread.Action() called.");

            piDataSent = 0;

            try
            {
                // An abort may finish between payloads, so each call checks for that before
                // handling the opcode.
                if (CheckIfAbortCompleted())
                {
                    SetConnectionStatus(null, ClientConnectionStatus.Connected);
                }


                //Process data requests
                if (puiOpcode == (uint)RemoteCommands.Job || puiOpcode == (uint)RemoteCommands.JobConfirm)
                {
                    Logging.Instance.Log(TraceLevels.Function, "DataThread.Action() - Detected Job Data.");

                    //Check and discard data if abort is in process, don't call execute external data.
                    if (LECHAL.Instance.FPGAAbortState)
                    {
                        // While aborting, job data is counted as fully sent but dropped, so the
                        // sender keeps going until the Job abort marker clears the state.
                        piDataSent = pbyteData.Length;
                        Logging.Instance.Log("DataThread.Action() - Ignoring {0} bytes.", piDataSent);
                        Logging.Instance.Log(TraceLevels.Function, "DataThread.Action() called complete.");
                        return true;
                    }

                    //Update external dependancies if any.
                    bool bRetVal = this.SendFixedDataFiles();

                    // Queued configuration goes to the board before this job data; if that fails
                    // the data is not sent, and the failure handling below runs.
                    if (bRetVal == true)
                    {
                        piDataSent = pbyteData.Length;

                        Logging.Instance.Log(TraceLevels.Function, "DataThread.Action() - " + LECHAL.Instance.FPGAMessageLog);

                        //Can't write zero bytes...
                        if (piDataSent == 0)
                        {
                            Logging.Instance.Log(TraceLevels.Function, "DataThread.Action() called complete.");
                            return false;
                        }

                        // The optional copy is written before the board send, so it holds the
                        // payload even when SendFPGAStreamData then fails. The writer is opened
                        // once and written sequentially until Dispose.
                        if (((DataConfigReader)AdminSettings.DataSettings).EnableStreamToFile)
                        {
                            if (this.m_oWriter == null)
                            {
                                this.m_oWriter = new BinaryWriter(File.Open(Path.Combine(CommonSvrUtil.FullConfigPath, "Job_" + ((DataConfigReader)AdminSettings.DataSettings).StreamFile), FileMode.Create));
                            }
                            if (this.m_oWriter != null)
                            {
                                this.m_oWriter.Write(pbyteData, 0, piDataSent);
                            }
                        }
                        bRetVal = LECHAL.Instance.SendFPGAStreamData(pbyteData, piDataSent);
                        if (bRetVal == false)
                        {
                            Logging.Instance.Log("DataThread.Action() - " + LECHAL.Instance.FPGAMessageLog);
                        }
                        else
                        {
                            Logging.Instance.Log("DataThread.Action() - Wrote {0} bytes.", piDataSent);
                        }
                    }

                    //Send any queued data files unless this is the confirming job data.
                    if (bRetVal == true && puiOpcode != (uint)RemoteCommands.JobConfirm)
                    {
                        bRetVal = this.SendFixedDataFiles();
                    }


                    //Form should have flagged an abort and then cleared FPGA abort flag, do men detect the current condition.
                    if (bRetVal == false)
                    {
                        LECHAL.ResetType enumRetVal = LECHAL.Instance.ResetFPGA();
                        Logging.Instance.Log("DataThread.Action() - " + LECHAL.Instance.FPGAMessageLog);
                        // A failure counts as success only while an abort is in progress and it is
                        // not a cancel. For example, with FPGAAbortState still true after a Job
                        // abort and m_bAborting false, true && true gives true and the connection
                        // carries on. After a Cancel, m_bAborting is true and the result is false.
                        bRetVal = LECHAL.Instance.FPGAAbortState && !m_bAborting;
                        if (enumRetVal == LECHAL.ResetType.Complete)
                        {
                            AbortCompleteNotification();
                        }
                    }

                    Logging.Instance.Log(TraceLevels.Function, "DataThread.Action() called complete.");

                    return bRetVal;
                }

                // Every opcode from FixedDataRead to JobList inclusive is a storage request. The
                // whole chunk counts as consumed, and true is returned even while RemoteRequest is
                // still waiting for more chunks.
                if (puiOpcode >= (uint)RemoteCommands.FixedDataRead && puiOpcode <= (uint)RemoteCommands.JobList)
                {
                    piDataSent = pbyteData.Length;
                    RemoteRequest(puiOpcode, pbyteData);
                    return true;
                }

                if (puiOpcode == (uint)RemoteCommands.AtAction)
                {
                    Logging.Instance.Log(TraceLevels.Function, "DataThread.Action() - Detected Action Data.");

                    // The first four bytes pick the record type; a payload shorter than four bytes
                    // throws, and the catch below returns false.
                    int liID = BitConverter.ToInt32(pbyteData, 0);

                    if (liID == AtAbortReader.ID)
                    {
                        Logging.Instance.Log(TraceLevels.Function, "DataThread.Action() - Detected Abort Action Data.");

                        AtAbortReader loAbort = new AtAbortReader(pbyteData);

                        piDataSent = pbyteData.Length;

                        // Only a Job reason ends the abort. It clears FPGAAbortState and, if the
                        // reset already completed, reports Connected directly; if the reset
                        // completes later, CheckIfAbortCompleted reports Connected instead. Other
                        // reasons are consumed without changing state.
                        if (loAbort.Reason == AbortReason.Job)
                        {
                            Logging.Instance.Log("DataThread.Action() - Received AbortReason.Job marking EndOfAbortedData.");
                            LECHAL.Instance.FPGAAbortState = false;
                            if (this.EndOfAbortFound)
                            {
                                this.EndOfAbortFound = false;
                                SetConnectionStatus(null, ClientConnectionStatus.Connected);
                            }
                        }
                        Logging.Instance.Log(TraceLevels.Function, "DataThread.Action() called complete.");
                        return true;

                    }
                    else
                    {
                        // Unknown action records, like unknown opcodes, fall through to return
                        // false.
                        Logging.Instance.Log(TraceLevels.Function, "DataThread.Action() - Detected Unknown Action Data.");
                    }
                }
                else
                {
                    Logging.Instance.Log(TraceLevels.Function, "DataThread.Action() - Detected Unknown Data.");
                }
            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.Action() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
            }

            Logging.Instance.Log(TraceLevels.Function, "DataThread.Action() called complete.");

            return false;

        }

        /// <summary>
        /// Collects a request of the PC session (RemoteCommands FixedDataRead .. JobList, which may
        /// come in several chunks) and answers it once it is complete.
        /// </summary>
        private void RemoteRequest(uint puiOpcode, byte[] pbyteData)
        {
            // Each chunk is appended and the whole buffer is parsed again from its start, because
            // a request can arrive split anywhere. For example, a JobSave with a 5-byte name and
            // 1000 job bytes is 4+4+4+5+4+1000 = 1021 bytes. After a 600-byte chunk, ReadBytes
            // gets only 579 bytes, so EndOfStreamException returns with no answer and the buffer
            // kept. The next 421 bytes then complete the request.
            m_oRequest.Write(pbyteData, 0, pbyteData.Length);
            BinaryReader oRead = new BinaryReader(new MemoryStream(m_oRequest.ToArray()));
            MemoryStream oAnswer = new MemoryStream();
            BinaryWriter oWrite = new BinaryWriter(oAnswer);
            // Holds the name as received from a successful FixedDataWrite, not the resolved path,
            // for queuing after the answer is sent.
            string strUpdatedFile = null;
            try
            {
                RemoteCommands enumRequest = (RemoteCommands)puiOpcode;
                if (enumRequest == RemoteCommands.FixedDataRead)
                {
                    // A leading Int32 precedes the name and is skipped.
                    oRead.ReadInt32();
                    string strPath = ConfigFilePath(ReadText(oRead));
                    if (!File.Exists(strPath))
                    {
                        // A read answer is the status code followed by a length-prefixed text,
                        // which is empty when the file is missing.
                        oWrite.Write((uint)RemoteAnswers.NotFound);
                        WriteText(oWrite, "");
                    }
                    else
                    {
                        string strXml = File.ReadAllText(strPath);
                        oWrite.Write((uint)RemoteAnswers.Done);
                        WriteText(oWrite, strXml);
                    }
                }
                else if (enumRequest == RemoteCommands.FixedDataWrite)
                {
                    string strName = ReadText(oRead);
                    string strXml = ReadText(oRead);
                    // An empty name is refused. Otherwise the file is written, replacing any
                    // existing one, and the name is kept for queuing.
                    if (strName.Length == 0)
                    {
                        oWrite.Write((uint)RemoteAnswers.BadRequest);
                    }
                    else
                    {
                        File.WriteAllText(ConfigFilePath(strName), strXml);
                        oWrite.Write((uint)RemoteAnswers.Done);
                        strUpdatedFile = strName;
                    }
                }
                else if (enumRequest == RemoteCommands.JobSave)
                {
                    string strFolder = JobsFolder(oRead.ReadInt32());
                    int iOverwrite = oRead.ReadInt32();
                    // Path.GetFileName keeps only the last path part, so a name like sub/x.job is
                    // saved as x.job directly in the chosen storage folder.
                    string strName = Path.GetFileName(ReadText(oRead));
                    int iSize = oRead.ReadInt32();
                    byte[] abyteJob = oRead.ReadBytes(iSize);
                    // A short read means the job bytes have not all arrived yet, so control passes
                    // to the wait-for-next-chunk path.
                    if (abyteJob.Length < iSize)
                    {
                        throw new EndOfStreamException();
                    }
                    // An unknown storage number or an empty name gives BadRequest; an existing
                    // file is replaced only when the overwrite flag is non-zero.
                    string strPath = (strFolder == null || strName.Length == 0) ? null : Path.Combine(strFolder, strName);
                    if (strPath == null)
                    {
                        oWrite.Write((uint)RemoteAnswers.BadRequest);
                    }
                    else if (File.Exists(strPath) && iOverwrite == 0)
                    {
                        oWrite.Write((uint)RemoteAnswers.Exists);
                    }
                    else
                    {
                        File.WriteAllBytes(strPath, abyteJob);
                        oWrite.Write((uint)RemoteAnswers.Done);
                    }
                }
                else
                {
                    // Every other opcode in the range is answered as a listing of the storage
                    // folder: status, file count, then each bare file name as length-prefixed
                    // text. A NotFound answer carries a count of 0.
                    string strFolder = JobsFolder(oRead.ReadInt32());
                    if (strFolder == null || !Directory.Exists(strFolder))
                    {
                        oWrite.Write((uint)RemoteAnswers.NotFound);
                        oWrite.Write(0);
                    }
                    else
                    {
                        string[] astrFiles = Directory.GetFiles(strFolder);
                        oWrite.Write((uint)RemoteAnswers.Done);
                        oWrite.Write(astrFiles.Length);
                        foreach (string strFile in astrFiles)
                        {
                            WriteText(oWrite, Path.GetFileName(strFile));
                        }
                    }
                }
            }
            catch (EndOfStreamException)
            {
                // The rest of the request comes with the next chunk.
                return;
            }
            catch (IOException)
            {
                // A file system failure discards any partial answer and replies AccessFailed. A
                // read reply also gets its empty text, so its layout matches the other read
                // answers.
                oAnswer.SetLength(0);
                oWrite.Write((uint)RemoteAnswers.AccessFailed);
                if (puiOpcode == (uint)RemoteCommands.FixedDataRead)
                {
                    WriteText(oWrite, "");
                }
            }
            // The buffer is cleared only once an answer is built, so the next chunk starts a new
            // request.
            m_oRequest.SetLength(0);
            oWrite.Flush();
            SendAnswer(puiOpcode, oAnswer.ToArray());

            // The written file goes to the board like any updated configuration file; its
            // processing raises FixDataDone on the event channel.
            if (strUpdatedFile != null)
            {
                UpdateNotification(this, new UpdateEventArgs(new ArrayList(new string[] { strUpdatedFile }), ""));
            }
        }

        /// <summary>
        /// A configuration set's file in the Config folder; a name without extension is name.xml.
        /// </summary>
        private static string ConfigFilePath(string pstrName)
        {
            // For example, "Setup" becomes Setup.xml in the Config folder, "Setup.cfg" keeps its
            // extension, and "a/b" is reduced to b.xml, since only the file name part is kept.
            string strPath = Path.Combine(CommonSvrUtil.FullConfigPath, Path.GetFileName(pstrName));
            if (Path.GetExtension(strPath).Length == 0)
            {
                strPath += ".xml";
            }
            return strPath;
        }

        /// <summary>
        /// Storage 1 is the flash, 2 the USB drive; null for any other.
        /// </summary>
        private static string JobsFolder(int piStorage)
        {
            // A null result makes JobSave answer BadRequest and the listing answer NotFound.
            if (piStorage == 1)
                return CommonSvrUtil.FullFlashJobsPath;
            if (piStorage == 2)
                return CommonSvrUtil.FullUSBJobsPath;
            return null;
        }

        /// <summary>
        /// Reads a text as an Int32 byte count followed by that many UTF-8 bytes; for example, 02
        /// 00 00 00 61 62 gives "ab". Too few bytes throws EndOfStreamException, which
        /// RemoteRequest takes as an incomplete request.
        /// </summary>
        private static string ReadText(BinaryReader poRead)
        {
            int iLength = poRead.ReadInt32();
            byte[] abyteText = poRead.ReadBytes(iLength);
            if (abyteText.Length < iLength)
            {
                throw new EndOfStreamException();
            }
            return System.Text.Encoding.UTF8.GetString(abyteText);
        }

        /// <summary>
        /// Writes the layout ReadText expects: first the UTF-8 byte count, not the character count,
        /// then the bytes.
        /// </summary>
        private static void WriteText(BinaryWriter poWrite, string pstrText)
        {
            byte[] abyteText = System.Text.Encoding.UTF8.GetBytes(pstrText);
            poWrite.Write(abyteText.Length);
            poWrite.Write(abyteText);
        }

        /// <summary>
        /// Override of base class BaseTransmitThread.cs
        /// </summary>
        protected override void ConnectionEstablished(IPAddress pipAddress)
        {
            // Stores the peer address and the Connected status and clears the last error. It also
            // drops any request chunks left from the previous session, so they are not parsed as
            // the start of a new request. The base handling runs afterwards.
            Logging.Instance.Log(TraceLevels.Function, "DataThread.ConnectionEstablished() called.");

            //Override of base class method.
            try
            {
                SetConnectionStatus(pipAddress.ToString(), ClientConnectionStatus.Connected);

                m_iLastError = 0;
                m_oRequest.SetLength(0);

                base.ConnectionEstablished(pipAddress);

            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.ConnectionEstablished() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
            }
        }

        /// <summary>
        /// Override of base class BaseTransmitThread.cs
        /// </summary>
        protected override bool ConnectionLost(IPAddress pipAddress)
        {
            // Marks the FPGA as aborting during the base handling and clears that state
            // afterwards, so the next session does not begin in the abort state. Returns false
            // only when an exception occurs.
            Logging.Instance.Log(TraceLevels.Function, "DataThread.ConnectionLost() called.");
            

            //Override of base class method.
            try
            {
                this.PrepareAbortConnection();

                base.ConnectionLost(pipAddress);

                // If could not complete abort - clear it.
                LECHAL.Instance.FPGAAbortState = false;
            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.ConnectionLost() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
                return false;
            }

            return true;
        }

        public void PrepareAbortConnection()
        {
            Logging.Instance.Log(TraceLevels.Function, "DataThread.PrepareAbortConnection() called.");
            //Override of base class method.
            try
            {
                SetConnectionStatus("", ClientConnectionStatus.Aborting);

                //Data thread shuuld check for connection lost and do an emergency shutdown of the FPGA.
                //This should destroy all of the data in the FPGA so that we can start a new data stream.
                LECHAL.Instance.FPGAAbortState = true;
            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.PrepareAbortConnection() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
            }
        }


        /// <summary>
        /// Override of base class BaseTransmitThread.cs
        /// </summary>
        protected override void InterruptWorkThread(bool pbAbort)
        {
            // pbAbort is copied to AbortThisThread and, when true, also sets m_bAborting. The
            // abort state is raised only if a board send is in progress, and this happens before
            // the base interrupt runs.
            Logging.Instance.Log(TraceLevels.Function, "DataThread.InterruptWorkThread() called.");

            try
            {
                AbortThisThread = pbAbort;

                if (AbortThisThread)
                {
                    m_bAborting = true;
                }

                if (LECHAL.Instance.FPGASendingData)
                {
                    LECHAL.Instance.FPGAAbortState = true;
                }

                base.InterruptWorkThread(pbAbort);

                Logging.Instance.Log(TraceLevels.Function, "DataThread.InterruptWorkThread() - Abort = " + AbortThisThread.ToString());

            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.InterruptWorkThread() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
            }
        }


        /// <summary>
        /// Support routine to detect abort completion.
        /// </summary>
        private bool CheckIfAbortCompleted()
        {
            // Reports a finished abort at most once per completion. It needs both a completed
            // reset (EndOfAbortFound) and a cleared FPGAAbortState, and it clears EndOfAbortFound
            // when it returns true.
            try
            {
                //Abort condition completed.  Switch to idle state.
                if (EndOfAbortFound && LECHAL.Instance.FPGAAbortState == false)
                {
                    Logging.Instance.Log(TraceLevels.Function, "DataThread.CheckIfCompleted() - completion detected.");
                    EndOfAbortFound = false;
                    return true;
                }

            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.CheckIfCompleted() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
            }

            return false;
        }

        /// <summary>
        /// Support routine to detect external data transfer needs.
        /// </summary>
        private bool CheckSendFixedDataFiles()
        {
 			// Skips the send when nothing is queued or an abort is in progress. On failure it
 			// applies the same rule as Action: the result is true only while FPGAAbortState is set
 			// and no cancel is under way.
 			try
            {
                //Check for external data update requests.
                if(m_oQueue.Count == 0 || LECHAL.Instance.FPGAAbortState == true)
				{
					return false;
				}

                bool bRetVal = SendFixedDataFiles();

                if (bRetVal == false)
                {
                    bRetVal = (LECHAL.Instance.FPGAAbortState == true) && (m_bAborting == false);
                }

                return bRetVal;
            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.CheckSendDataFiles() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
            }

            return false;
         }

        /// <summary>
        /// Support routine to detect external data transfer needs.
        /// </summary>
        private bool SendFixedDataFiles()
        {
            // Processes queue entries from the head until the queue is empty or one fails. An
            // entry is peeked and removed only after success, so a failed entry stays first and is
            // retried on the next call. For example, a queue holding an XML text and then the name
            // Setup sends the text with ProcessInformation, then Setup with ProcessDataFile.
            Logging.Instance.Log(TraceLevels.Function, "DataThread.SendFixedDataFiles() called.");

		    bool bRetVal = true;

            try
            {
                bool bUserMessage = false;
                // The status in force before the Wait report is saved and restored once the loop
                // ends, so Wait shows while entries are handled.
                ClientConnectionStatus enumCurStatus = m_enumCurrentStatus;

                if (m_oQueue.Count > 0)
                {
                    SetConnectionStatus(null, ClientConnectionStatus.Wait);
                    bUserMessage = true;
                }

                while (m_oQueue.Count > 0 && bRetVal)
                {
                    string lstrData;

                    lock (m_oQueue)
                    {
                        lstrData = (string)m_oQueue.Peek();
                    }

                    //Process External Data -  files are in XML format.
                    if (lstrData.StartsWith("<?xml"))
                    {
                        Logging.Instance.Log("DataThread.SendDataFiles() - Information found:");
                        Logging.Instance.Log("DataThread.SendDataFiles() - " + lstrData);

                        //Send information, error response aborts all data.
                        bRetVal = LECHAL.Instance.ProcessInformation(lstrData);
                    }
                    //Process Configuration File Data - files are in XML format.
                    else
                    {
                        Logging.Instance.Log("DataThread.SendDataFiles() - Configuration file updated:");
                        Logging.Instance.Log("DataThread.SendDataFiles() - " + lstrData);

                        bRetVal = LECHAL.Instance.ProcessDataFile(lstrData);
                    }

                    if (bRetVal == false)
                    {
                        Logging.Instance.Log("DataThread.SendDataFiles() - Error. Queue data failed to be processed.");
                    }
                    else
                    {
                        //All processed data must be discarded or we will go into an infinite loop.
                        lock (m_oQueue)
                        {
                            m_oQueue.Dequeue();
                        }
                        Logging.Instance.Log("DataThread.SendDataFiles() - Successfully processed queue data.");
                    }
                }

                if (bUserMessage)
                {
                    SetConnectionStatus(null, enumCurStatus);
                }
            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.SendDataFiles() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
                bRetVal = false;
            }

            Logging.Instance.Log(TraceLevels.Function, "DataThread.SendDataFiles() called complete.");
            
            return bRetVal;
        }

        private void SetConnectionStatus(string pstrIPAddress, ClientConnectionStatus penumStatus)
        {
            try
            {
                m_enumCurrentStatus = penumStatus;

                if (pstrIPAddress != null)
                {
                    if (pstrIPAddress.Length > 0)
                    {
                        m_strConnectAddress = pstrIPAddress;
                    }
                    else
                    {
                        m_strConnectAddress = "0.0.0.0";
                    }
                }

                if (pstrIPAddress == null)
                {
                    Logging.Instance.Log("DataThread.SetConnectionStatus() - Address unchanged - status = {0}.", (int)penumStatus);
                }
                else
                {
                    string lstrMessage = "DataThread.SetConnectionStatus() - Address: " + pstrIPAddress + " - status = {0}.";
                    Logging.Instance.Log(lstrMessage, (int)penumStatus);
                }

                if (this.OnUpdateClientInfo != null)
                {
                    OnUpdateClientInfo(m_enumCurrentStatus, "Remote PC", m_strConnectAddress, m_iLastError);
                }

            }
            catch (System.Exception poException)
            {
                Logging.Instance.Log(TraceLevels.Error, string.Format("DataThread.SetConnectionStatus() - Exception error = " + poException.Message));
                Logging.Instance.Log(TraceLevels.Error, poException.ToString());
            }

        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Reads the state kept by SetConnectionStatus and ExceptionMessageNotification; the
        /// out-parameter methods below return the same fields.
        /// </summary>
        public ClientConnectionStatus CurrentStatus
        {
            get
            {
                return m_enumCurrentStatus;
            }
        }

        public void GetStatus(out ClientConnectionStatus penumType)
        {
            penumType = m_enumCurrentStatus;
        }

        public void GetAddress(out string pstrAddress)
        {
            pstrAddress = m_strConnectAddress;
        }

        public void GetLastError(out int piLastError)
        {
            piLastError = m_iLastError;
        }

        #endregion
    }
}
