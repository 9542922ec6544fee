using System;
using System.IO;
using System.Net;
using System.Threading;

using CalriNo.CommonLib.General;
using CalriNo.LECEngine;
using CalriNo.LECHardwareAbstraction;
using CalriNo.LECHardwareAbstraction.SerialPortInterface;
using CalriNo.LECHardwareAbstraction.Utilities;
using CalriNo.LocalManager.Broadcast;
using CalriNo.LocalManager.Hosts;

namespace CalriNo.LocalManager
{
    /// <summary>
    /// The controller program: brings up the board and the job engine, creates the hosts and the
    /// broadcaster, keeps which host is in control and carries out the commands the hosts send.
    /// </summary>
    public class LocalModeManager
    {
        #region Private Fields

        private string[] m_astrArgs;
        private ManualResetEvent m_oTerminateApplication = new ManualResetEvent(false);
        private object m_oCommandLock = new object();
        private object m_oClientLock = new object();

        private PendantHost m_oPendantHost = null;
        private IHostControl[] m_aoHosts = new IHostControl[0];
        private bool[] m_abHostStarted = new bool[0];
        private Broadcaster m_oBroadcaster = null;
        private HostTypes m_enumHostInControl = HostTypes.LANStream;
        private bool m_bStopped = false;

        // Client info from OnUpdateClientInfo, for GetRemoteIP, GetLastError and the SysInfo.
        private ClientConnectionStatus m_enumClientState = ClientConnectionStatus.Startup;
        private string m_strClientName = "";
        private string m_strClientAddress = "0.0.0.0";
        private int m_iClientError = 0;
        private string m_strLastError = "";
        private string m_strCurrentJob = "";

        // The port a host opened with OpenCOMPort.
        private Port m_oCOMPort = null;

        #endregion

        #region Constructors

        public LocalModeManager(string[] args)
        {
            m_astrArgs = args;
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Set when the program must end (a HardwareReset); Main then calls Disconnect.
        /// </summary>
        public WaitHandle TerminateApplication
        {
            get { return m_oTerminateApplication; }
        }

        public HostTypes HostInControl
        {
            get { return m_enumHostInControl; }
        }

        public void Initialize()
        {
            if (!LECHAL.Instance.InitializeFPGA())
            {
                throw new InvalidOperationException("LocalModeManager.Initialize - the FPGA board does not answer.");
            }
            int iFirmware = LECHAL.Instance.LoadFPGAFirmware();
            if (iFirmware != LECHAL.Success)
            {
                throw new InvalidOperationException("LocalModeManager.Initialize - loading the FPGA firmware failed (" + iFirmware + ").");
            }
            if (!LECHAL.Instance.LoadDefaultSettings())
            {
                Logging.Instance.Log(LogType.ERROR, "LocalModeManager.Initialize - the default settings were not all sent to the board.");
            }
            if (!LECJobEngine.Instance.Initialize())
            {
                throw new InvalidOperationException("LocalModeManager.Initialize - the job engine did not start.");
            }
            LECJobEngine.Instance.OnAsyncJobErrorMessage += new AsyncJobErrorMessageHandler(OnJobErrorMessage);
            LECJobEngine.Instance.OnAsyncFPGAExceptionEvent += new AsyncFPGAExceptionEventHandler(OnFPGAException);

            // The hosts; each gets its handlers before Initialize, LANStreamHost copies the
            // client-info delegate when it first creates its threads.
            m_oPendantHost = new PendantHost(AdminSettings.OtherSettings.HostPendant);
            m_aoHosts = new IHostControl[] { m_oPendantHost, new LANHost(), new LANStreamHost(), new RS232Host() };
            m_abHostStarted = new bool[m_aoHosts.Length];
            for (int i = 0; i < m_aoHosts.Length; i++)
            {
                m_aoHosts[i].OnInputCommand += new InputCommandHandler(OnInputCommand);
                m_aoHosts[i].OnUpdateClientInfo += new UpdateClientInfoHandler(OnUpdateClientInfo);
                m_abHostStarted[i] = m_aoHosts[i].Initialize();
            }

            // The host in control at start: the pendant in local mode when it is there, else the
            // host the settings name.
            if (AdminSettings.OtherSettings.LocalMode && m_abHostStarted[0])
            {
                m_enumHostInControl = HostTypes.Pendant;
            }
            else
            {
                m_enumHostInControl = ClientHost;
            }
            foreach (IHostControl oHost in m_aoHosts)
            {
                oHost.HostInControl = m_enumHostInControl;
            }
            for (int i = 0; i < m_aoHosts.Length; i++)
            {
                if (m_abHostStarted[i])
                {
                    m_aoHosts[i].StartHostAPI();
                }
            }
            IHostControl oInControl = FindHost(m_enumHostInControl);
            if (oInControl != null)
            {
                oInControl.AssumeControl();
            }

            m_oBroadcaster = new Broadcaster();
            m_oBroadcaster.OnSystemInfoRequest += OnSystemInfoRequest;
            m_oBroadcaster.OnStatusInfoRequest += OnStatusInfoRequest;
            m_oBroadcaster.Start(m_astrArgs);
        }

        /// <summary>
        /// Normal end: stops the job, the hosts, the broadcaster and the engine.
        /// </summary>
        public void Disconnect()
        {
            lock (m_oCommandLock)
            {
                if (m_bStopped)
                {
                    return;
                }
                m_bStopped = true;
            }
            if (LECJobEngine.Instance.EngineStatus == JobOpStatus.Busy)
            {
                LECJobEngine.Instance.AbortJob();
            }
            IHostControl oInControl = FindHost(m_enumHostInControl);
            if (oInControl != null)
            {
                oInControl.ReleaseControl();
            }
            foreach (IHostControl oHost in m_aoHosts)
            {
                oHost.Disconnect();
            }
            if (m_oCOMPort != null)
            {
                LECHAL.Instance.CloseCOMPort(m_oCOMPort);
                m_oCOMPort = null;
            }
            if (m_oBroadcaster != null)
            {
                m_oBroadcaster.Enabled = false;
            }
            LECJobEngine.Instance.Shutdown();
        }

        /// <summary>
        /// End after an exception, maybe after a partial Initialize; never throws.
        /// </summary>
        public void ShutdownSequence()
        {
            try
            {
                Disconnect();
            }
            catch (Exception ex)
            {
                Logging.Instance.Log(LogType.ERROR, "LocalModeManager.ShutdownSequence - " + ex.ToString());
            }
        }

        #endregion

        #region Host Control

        /// <summary>
        /// The host the settings name as client (LANStream when none).
        /// </summary>
        private HostTypes ClientHost
        {
            get
            {
                string strClient = AdminSettings.OtherSettings.HostClient;
                if (strClient == null || strClient.Length == 0)
                {
                    return HostTypes.LANStream;
                }
                return (HostTypes)Enum.Parse(typeof(HostTypes), strClient, true);
            }
        }

        private IHostControl FindHost(HostTypes penumHost)
        {
            foreach (IHostControl oHost in m_aoHosts)
            {
                if (oHost.ThisHostType == penumHost)
                {
                    return oHost;
                }
            }
            return null;
        }

        private void ChangeHostInControl(HostTypes penumNewHost)
        {
            if (penumNewHost == m_enumHostInControl)
            {
                return;
            }
            HostTypes enumOldHost = m_enumHostInControl;
            IHostControl oOldHost = FindHost(enumOldHost);
            if (oOldHost != null)
            {
                oOldHost.ReleaseControl();
            }
            // LANStream's event thread turns the board's event queue off; the job engine needs it.
            if (enumOldHost == HostTypes.LANStream)
            {
                LECHAL.Instance.EnableFPGAEventQueue(true);
            }
            m_enumHostInControl = penumNewHost;
            foreach (IHostControl oHost in m_aoHosts)
            {
                oHost.HostInControl = penumNewHost;
            }
            IHostControl oNewHost = FindHost(penumNewHost);
            if (oNewHost != null)
            {
                oNewHost.AssumeControl();
            }
        }

        #endregion

        #region Host Events

        private void OnUpdateClientInfo(ClientConnectionStatus stateCode, string clientName, string clientAddress, int lastError)
        {
            lock (m_oClientLock)
            {
                m_enumClientState = stateCode;
                m_strClientName = clientName;
                m_strClientAddress = (clientAddress == null || clientAddress.Length == 0) ? "0.0.0.0" : clientAddress;
                if (lastError != 0 && lastError != m_iClientError)
                {
                    m_strLastError = lastError.ToString();
                }
                m_iClientError = lastError;
            }
        }

        private void OnJobErrorMessage(string objMessage, string objName)
        {
            lock (m_oClientLock)
            {
                m_strLastError = objMessage;
            }
        }

        /// <summary>
        /// A board exception during a job (0x5040 | code &lt;&lt; 16) is the last error, by its name.
        /// </summary>
        private void OnFPGAException(int valOpcode, int valPayload)
        {
            lock (m_oClientLock)
            {
                m_strLastError = ((CommonLib.Protocol.ServerEvents)((valOpcode >> 16) & 0xFFFF)).ToString();
            }
        }

        private void OnSystemInfoRequest(string friendlyName, string headSerialNum, out SystemInfo sysInfo)
        {
            lock (m_oClientLock)
            {
                IPAddress oRemote;
                if (!IPAddress.TryParse(m_strClientAddress, out oRemote))
                {
                    oRemote = IPAddress.Any;
                }
                sysInfo = new SystemInfo(friendlyName, headSerialNum,
                    m_strCurrentJob, (uint)m_enumClientState, oRemote,
                    LECJobEngine.Instance.ObjectExtensionVersion, (uint)m_iClientError);
            }
        }

        private void OnStatusInfoRequest(out StatusInfo statusInfo)
        {
            statusInfo = new StatusInfo();
        }

        #endregion

        #region Commands

        /// <summary>
        /// Carries out one command of a host: reply[0] is the value of a Get, ACK or an APIResponses
        /// name otherwise.
        /// </summary>
        private string[] OnInputCommand(HostTypes requestingHost, string[] commandString)
        {
            lock (m_oCommandLock)
            {
                try
                {
                    APICommands enumCommand = APICommands.Unknown;
                    if (commandString != null && commandString.Length > 0 &&
                        Enum.IsDefined(typeof(APICommands), commandString[0].Trim()))
                    {
                        enumCommand = (APICommands)Enum.Parse(typeof(APICommands), commandString[0].Trim());
                    }
                    if (enumCommand == APICommands.Unknown)
                    {
                        return Reply(APIResponses.ERROR_COMMAND);
                    }
                    bool bGet = enumCommand.ToString().StartsWith("Get");
                    if (!bGet && enumCommand != APICommands.TakeHostControl && requestingHost != m_enumHostInControl)
                    {
                        return Reply(APIResponses.ERROR_NOT_IN_HOST_CONTROL);
                    }
                    string strArg = (commandString.Length > 1) ? commandString[1].Trim() : null;
                    return Execute(enumCommand, requestingHost, strArg, commandString);
                }
                catch (Exception ex)
                {
                    Logging.Instance.Log(LogType.ERROR, "LocalModeManager.OnInputCommand - " + ex.ToString());
                    return Reply(APIResponses.ERROR_SOFTWARE);
                }
            }
        }

        private static string[] Reply(APIResponses penumResponse)
        {
            return new string[] { penumResponse.ToString() };
        }

        private static string[] Reply(JobOpStatus penumStatus)
        {
            return (penumStatus == JobOpStatus.Success) ? Reply(APIResponses.ACK) : new string[] { penumStatus.ToString() };
        }

        private string[] Execute(APICommands penumCommand, HostTypes requestingHost, string pstrArg, string[] pastrCommand)
        {
            switch (penumCommand)
            {
                case APICommands.TakeHostControl:
                    ChangeHostInControl(requestingHost);
                    return Reply(APIResponses.ACK);
                case APICommands.GetHostInControl:
                    return new string[] { m_enumHostInControl.ToString() };
                case APICommands.GetHostControlStatus:
                    return Reply(requestingHost == m_enumHostInControl ? APIResponses.IN_CONTROL : APIResponses.NOT_IN_CONTROL);

                case APICommands.GetFlashJobFileList:
                    return JobFileList(CommonSvrUtil.FullFlashJobsPath);
                case APICommands.GetUSBJobFileList:
                    return JobFileList(CommonSvrUtil.FullUSBJobsPath);
                case APICommands.GetJobStatus:
                    return new string[] { LECJobEngine.Instance.EngineStatus == JobOpStatus.Busy ? JobOpStatus.Busy.ToString() : JobOpStatus.Idle.ToString() };
                case APICommands.GetLastError:
                    lock (m_oClientLock)
                    {
                        string strError = m_strLastError;
                        m_strLastError = "";
                        return (strError.Length == 0) ? Reply(APIResponses.ACK) : new string[] { strError };
                    }
                case APICommands.GetRemoteIP:
                    lock (m_oClientLock)
                    {
                        return new string[] { m_strClientAddress };
                    }
                case APICommands.GetNodeFriendlyName:
                    return new string[] { AdminSettings.OtherSettings.FriendlyName };
                case APICommands.GetUserPIN:
                    return new string[] { AdminSettings.OtherSettings.UserPassword };
                case APICommands.GetAdminPIN:
                    return new string[] { AdminSettings.OtherSettings.AdminPassword };
                case APICommands.GetLocalIP:
                    return new string[] { LECHAL.Instance.WinCEIPSettings.IPAddr.ToString() };
                case APICommands.GetSubnetMask:
                    return new string[] { LECHAL.Instance.WinCEIPSettings.IPSubnetMask.ToString() };
                case APICommands.GetLocalGateway:
                    return new string[] { LECHAL.Instance.WinCEIPSettings.IPGateway.ToString() };
                case APICommands.GetDHCPMode:
                    return new string[] { LECHAL.Instance.WinCEIPSettings.IPMode.ToString() };
                case APICommands.GetKFactor:
                    return new string[] { LECHAL.Instance.CurrentLens.KFactor.ToString() };

                case APICommands.ReleaseHostControl:
                    ChangeHostInControl(ClientHost);
                    return Reply(APIResponses.ACK);
                case APICommands.ClearJobList:
                    LECJobEngine.Instance.ClearJobList();
                    return Reply(APIResponses.ACK);
                case APICommands.Abort:
                    if (LECJobEngine.Instance.EngineStatus == JobOpStatus.Busy)
                    {
                        LECJobEngine.Instance.AbortJob();
                    }
                    return Reply(APIResponses.ACK);
                case APICommands.ResetAlignmentGlobals:
                    LECHAL.Instance.SetAlignMatrix(1, 0, 0, 1, 0, 0);
                    return Reply(APIResponses.ACK);
                case APICommands.SetAlignmentGlobals:
                    return SetAlignmentGlobals(pastrCommand);
                case APICommands.ResetPerformanceGlobals:
                    LECHAL.Instance.CurrentPerformance = new CommonLib.Protocol.PerformanceMatrixData();
                    LECHAL.Instance.SavePerformanceMatrixToFile();
                    LECHAL.Instance.UpdatePerformanceMatrix();
                    return Reply(APIResponses.ACK);
                case APICommands.SetPerformanceGlobals:
                    return SetPerformanceGlobals(pastrCommand);
                case APICommands.LoadHardwareDefaults:
                    return Reply(LECHAL.Instance.LoadDefaultSettings() ? APIResponses.ACK : APIResponses.ERROR_SOFTWARE);
                case APICommands.HardwareReset:
                    LECHAL.Instance.ResetBoard();
                    // The board restarts the controller, so the program ends.
                    m_oTerminateApplication.Set();
                    return Reply(APIResponses.ACK);
                case APICommands.ForceLog:
                    Logging.Instance.ForceLog();
                    return Reply(APIResponses.ACK);
                case APICommands.CloseCOMPort:
                    if (m_oCOMPort == null)
                    {
                        return Reply(APIResponses.ERROR_PORT_NOT_OPEN);
                    }
                    LECHAL.Instance.CloseCOMPort(m_oCOMPort);
                    m_oCOMPort = null;
                    return Reply(APIResponses.ACK);
            }

            // The commands below need their argument.
            if (pstrArg == null || pstrArg.Length == 0)
            {
                return Reply(APIResponses.ERROR_ARGS);
            }

            switch (penumCommand)
            {
                case APICommands.LoadFlashJob:
                    return LoadJob(CommonSvrUtil.FullFlashJobsPath, pstrArg);
                case APICommands.LoadUSBJob:
                    return LoadJob(CommonSvrUtil.FullUSBJobsPath, pstrArg);
                case APICommands.ExecuteJobOnce:
                    return ExecuteJob(pstrArg, LECJobEngine.ExecuteMode.ExecuteOnce);
                case APICommands.ExecuteJobContinuous:
                    return ExecuteJob(pstrArg, LECJobEngine.ExecuteMode.ExecuteContinuous);
                case APICommands.RemoveJob:
                    return Reply(LECJobEngine.Instance.RemoveJob(pstrArg));
                case APICommands.SetNodeFriendlyName:
                case APICommands.SetUserPIN:
                case APICommands.SetAdminPIN:
                    CommonLib.Protocol.SettingsConfigData oSettings = AdminSettings.OtherSettings;
                    if (penumCommand == APICommands.SetNodeFriendlyName)
                        oSettings.FriendlyName = pstrArg;
                    else if (penumCommand == APICommands.SetUserPIN)
                        oSettings.UserPassword = pstrArg;
                    else
                        oSettings.AdminPassword = pstrArg;
                    AdminSettings.UpdateAdminSettings(oSettings);
                    return Reply(APIResponses.ACK);
                case APICommands.SetLocalIP:
                case APICommands.SetSubnetMask:
                case APICommands.SetLocalGateway:
                    IPAddress oAddress;
                    if (pstrArg.Split('.').Length != 4 || !IPAddress.TryParse(pstrArg, out oAddress))
                    {
                        return Reply(APIResponses.ERROR_ARGS);
                    }
                    IPConfig oIPConfig = LECHAL.Instance.WinCEIPSettings;
                    if (penumCommand == APICommands.SetLocalIP)
                        oIPConfig.IPAddr = oAddress;
                    else if (penumCommand == APICommands.SetSubnetMask)
                        oIPConfig.IPSubnetMask = oAddress;
                    else
                        oIPConfig.IPGateway = oAddress;
                    LECHAL.Instance.WinCEIPSettings = oIPConfig;
                    return Reply(APIResponses.ACK);
                case APICommands.SetDHCPMode:
                    DHCPModeType enumMode;
                    if (string.Compare(pstrArg, DHCPModeType.Static.ToString(), true) == 0)
                        enumMode = DHCPModeType.Static;
                    else if (string.Compare(pstrArg, DHCPModeType.Autodetect.ToString(), true) == 0)
                        enumMode = DHCPModeType.Autodetect;
                    else
                        return Reply(APIResponses.ERROR_ARGS);
                    IPConfig oModeConfig = LECHAL.Instance.WinCEIPSettings;
                    oModeConfig.IPMode = enumMode;
                    LECHAL.Instance.WinCEIPSettings = oModeConfig;
                    return Reply(APIResponses.ACK);
                case APICommands.EnableBroadcasting:
                    bool bEnable;
                    if (!bool.TryParse(pstrArg, out bEnable))
                    {
                        return Reply(APIResponses.ERROR_ARGS);
                    }
                    m_oBroadcaster.Enabled = bEnable;
                    return Reply(APIResponses.ACK);
                case APICommands.OpenCOMPort:
                    return OpenCOMPort(pstrArg);
                case APICommands.COMWriteLine:
                    if (m_oCOMPort == null)
                    {
                        return Reply(APIResponses.ERROR_PORT_NOT_OPEN);
                    }
                    // The text may hold commas, which the LAN host split apart.
                    string strLine = string.Join(",", pastrCommand, 1, pastrCommand.Length - 1) + "\r\n";
                    try
                    {
                        m_oCOMPort.Output = System.Text.Encoding.ASCII.GetBytes(strLine);
                    }
                    catch (TimeoutException)
                    {
                        return Reply(APIResponses.ERROR_PORT_TIMEOUT);
                    }
                    return Reply(APIResponses.ACK);
            }

            return Reply(APIResponses.ERROR_COMMAND);
        }

        private string[] JobFileList(string pstrFolder)
        {
            if (!Directory.Exists(pstrFolder))
            {
                return Reply(APIResponses.ERROR_NO_DRIVE);
            }
            string[] astrFiles = Directory.GetFiles(pstrFolder);
            if (astrFiles.Length == 0)
            {
                return Reply(APIResponses.ERROR_NO_FILES_FOUND);
            }
            for (int i = 0; i < astrFiles.Length; i++)
            {
                astrFiles[i] = Path.GetFileName(astrFiles[i]);
            }
            Array.Sort(astrFiles);
            return astrFiles;
        }

        private string[] LoadJob(string pstrFolder, string pstrFile)
        {
            string strPath = Path.Combine(pstrFolder, Path.GetFileName(pstrFile));
            if (!File.Exists(strPath))
            {
                return Reply(APIResponses.ERROR_NO_FILES_FOUND);
            }
            return Reply(LECJobEngine.Instance.LoadJobFromFile(strPath));
        }

        private string[] ExecuteJob(string pstrName, LECJobEngine.ExecuteMode penumMode)
        {
            if (LECJobEngine.Instance.EngineStatus == JobOpStatus.Busy)
            {
                return Reply(APIResponses.ERROR_JOB_BUSY);
            }
            JobOpStatus enumStatus = LECJobEngine.Instance.ExecuteAllObjects(pstrName, penumMode);
            if (enumStatus == JobOpStatus.Busy)
            {
                m_strCurrentJob = pstrName;
                return Reply(APIResponses.ACK);
            }
            return Reply(enumStatus);
        }

        /// <summary>
        /// A, B, C, D, Xo, Yo; without values (the pendant after an edit) there is nothing to set.
        /// </summary>
        private string[] SetAlignmentGlobals(string[] pastrCommand)
        {
            if (pastrCommand.Length == 1)
            {
                return Reply(APIResponses.ACK);
            }
            double[] adValues = ParseValues(pastrCommand, 6);
            if (adValues == null)
            {
                return Reply(APIResponses.ERROR_ARGS);
            }
            LECHAL.Instance.SetAlignMatrix(adValues[0], adValues[1], adValues[2], adValues[3], adValues[4], adValues[5]);
            return Reply(APIResponses.ACK);
        }

        /// <summary>
        /// MarkSpeedPercent, LaserPowerPercent, XOffset, YOffset: the performance values the
        /// pendant edits, as fractions and field units.
        /// </summary>
        private string[] SetPerformanceGlobals(string[] pastrCommand)
        {
            double[] adValues = ParseValues(pastrCommand, 4);
            if (adValues == null)
            {
                return Reply(APIResponses.ERROR_ARGS);
            }
            CommonLib.Protocol.PerformanceMatrixData oPerformance = LECHAL.Instance.CurrentPerformance;
            oPerformance.MarkSpeedPercent = adValues[0];
            oPerformance.LaserPowerPercent = adValues[1];
            oPerformance.XOffset = (short)adValues[2];
            oPerformance.YOffset = (short)adValues[3];
            LECHAL.Instance.SavePerformanceMatrixToFile();
            LECHAL.Instance.UpdatePerformanceMatrix();
            return Reply(APIResponses.ACK);
        }

        /// <summary>
        /// The command's piCount numbers after its name, or null when they are not all there.
        /// </summary>
        private static double[] ParseValues(string[] pastrCommand, int piCount)
        {
            if (pastrCommand.Length != piCount + 1)
            {
                return null;
            }
            double[] adValues = new double[piCount];
            for (int i = 0; i < piCount; i++)
            {
                if (!double.TryParse(pastrCommand[i + 1].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out adValues[i]))
                {
                    return null;
                }
            }
            return adValues;
        }

        /// <summary>
        /// COM1 belongs to the pendant; one other port may be open at a time.
        /// </summary>
        private string[] OpenCOMPort(string pstrPort)
        {
            string strPort = pstrPort.TrimEnd(':').ToUpper();
            int iNumber;
            if (!strPort.StartsWith("COM") || !int.TryParse(strPort.Substring(3), out iNumber) || iNumber < 2)
            {
                return Reply(APIResponses.ERROR_PORT_NUMBER);
            }
            if (m_oCOMPort != null)
            {
                LECHAL.Instance.CloseCOMPort(m_oCOMPort);
                m_oCOMPort = null;
            }
            DetailedPortSettings oSettings = new HandshakeNone();
            oSettings.BasicSettings.BaudRate = BaudRates.CBR_9600;
            Port oPort = LECHAL.Instance.GetCOMPort(strPort + ":", oSettings);
            if (oPort == null)
            {
                return Reply(APIResponses.ERROR_CANNOT_CREATE_PORT);
            }
            if (!oPort.Open())
            {
                LECHAL.Instance.CloseCOMPort(oPort);
                return Reply(APIResponses.ERROR_CANNOT_OPEN_PORT);
            }
            m_oCOMPort = oPort;
            return Reply(APIResponses.ACK);
        }

        #endregion
    }
}
