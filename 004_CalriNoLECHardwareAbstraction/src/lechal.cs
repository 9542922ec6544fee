/*
 * Wraps one FPGA board, its serial ports and a set of XML configuration files behind a single
 * shared LECHAL instance. Configuration files are found in the config folder, identified by type,
 * and turned into opcode byte streams that go to the FPGA in buffer-sized chunks. Loading the
 * control file cascades into its laser and correction-table files, while lens, user and
 * performance changes re-send the tables they affect. The current control, user, laser, lens,
 * correction-table and performance objects are cached in fields and reloaded lazily when the
 * control file names a different file. Callers connect with InitializeFPGA before
 * LoadFPGAFirmware, and LoadDefaultSettings sets the chunk size that every later fixed-data send
 * uses.
 */
using System;

using CalriNo.CommonLib.Protocol;
using CalriNo.CommonLib.General;
using CalriNo.LECHardwareAbstraction.FPGAInterface;
using CalriNo.LECHardwareAbstraction.SerialPortInterface;

namespace CalriNo.LECHardwareAbstraction
{
    /// <summary>
    /// Sealed singleton: the private constructor and the static constructor mean the only instance
    /// is the one exposed by Instance, so every caller shares the same FPGA link, cached
    /// configuration and matrices. Only the matrix properties take a lock; every other cached field
    /// is shared state open to whoever calls in.
    /// </summary>
    public sealed class LECHAL
    {
        #region Public Variables

        /// <summary>
        /// Return codes of LoadFPGAFirmware. Success means both the firmware load and the reset
        /// passed; otherwise the code names the first step that stopped it.
        /// </summary>
        public const int Success = 0;
        public const int Error_FPGAFirmwareLoad = 1;
        public const int Error_FPGAReset = 2;
        public const int Error_FPGAConnect = 3;

        /// <summary>
        /// Laser-mode bit flags, one bit each, to be ORed into a 16-bit mode word; for example
        /// On1Polarity | Mod1Polarity gives 0x0009. The low eight bits hold polarity settings for
        /// the named signals.
        /// </summary>
        public const short LsrMode_On1Polarity = 0x0001;
        public const short LsrMode_On2Polarity = 0x0002;
        public const short LsrMode_ReservedPolarity = 0x0004;
        public const short LsrMode_Mod1Polarity = 0x0008;
        public const short LsrMode_Mod2Polarity = 0x0010;
        public const short LsrMode_FPKPolarity = 0x0020;
        public const short LsrMode_EnablePolarity = 0x0040;
        public const short LsrMode_PowerDOutPolarity = 0x0080;

        /// <summary>
        /// Bits 8 and 9 sit above the polarity byte, so ORing Activate into a mode word of 0x0041
        /// gives 0x0141 and leaves every polarity bit as it was.
        /// </summary>
        public const short LsrMode_Activate = 0x0100;
        public const short LsrMode_PowerMode = 0x0200;

        /// <summary>
        /// Bits 10 and 11 form a two-bit field; setting both gives 0x0C00. With every flag above
        /// set, the highest possible mode word is 0x0FFF.
        /// </summary>
        public const short LsrMode_On2Cfg0 = 0x0400;
        public const short LsrMode_On2Cfg1 = 0x0800;

        #region Enums

        /// <summary>
        /// State returned by the FPGA reset. LoadFPGAFirmware treats InProgress the same as
        /// Complete and stops only on Failed.
        /// </summary>
        public enum ResetType
        {
            InProgress = 0,
            Complete = 1,
            Failed = 2
        }

        /// <summary>
        /// Exception message codes, with the decimal form beside each hex value. Most fall between
        /// 9001 and 9104; QueueFull and Error lie outside that range.
        /// </summary>
        public enum FPGAExceptMessage
        {
            QueueFull               = 0x1F41, // 8001
            Error                   = 0xA678, // 42616
            ProcessAbort            = 0x2329, // 9001
            FifoEmptyTimeout        = 0x232A, // 9002
            EventTimeout            = 0x232B, // 9003
            BadOpcode               = 0x232C, // 9004
            FirmwareBug             = 0x232D, // 9005
            WriteDigitalBad         = 0x232E, // 9006
            SetLaserPowerBad        = 0x232F, // 9007
            SetCorrectionTableBad   = 0x2330, // 9008
            SetLaserPulseBad        = 0x2331, // 9009
            WaitForIOBad            = 0x2332, // 9010
            WaitForIOTimeout        = 0x2333, // 9011
            SetLaserStandbyBad      = 0x2334, // 9012
            CPLDTimeout             = 0x2335, // 9013
            LaserActiveTimeout      = 0x2336, // 9014
            ServoFault              = 0x233C, // 9020
            Interlock               = 0x233D, // 9021
            SetMblazeRegBad         = 0x238D, // 9101
            GetMblazeRegBad         = 0x238E, // 9102
            SetDACValueBad          = 0x238F, // 9103
            GetCorrectionTableBad   = 0x2390  // 9104
        }


        #endregion

        /// <summary>
        /// Transform flags that combine by OR. Rotation | Offset | Gain is 0x7, the value
        /// ProcessInformation checks before dropping the stored correction info, after which both
        /// correction tables are transformed with null info.
        /// </summary>
        internal enum TransformType
        {
            Rotation = 0x1,
            Offset   = 0x2,
            Gain     = 0x4
        }

        /// <summary>
        /// Opcodes written into FPGA command buffers. ProcessCorrectData converts a value to UInt16
        /// and writes it with BitConverter, so each opcode takes two bytes in the machine's byte
        /// order ahead of its operands.
        /// </summary>
        public enum FPGAOpcodes
        {
            /// <summary>
            /// Marker with no command value; converted to UInt16 it would become 0xFFFF.
            /// </summary>
            Unknown                 = -1,

            JumpAbs             = 0xB000,   // 45056
            LaserOn             = 0x3001,   // 12289
            LongDelay           = 0x3002,   // 12290
            MarkAbs             = 0xB003,   // 45059
            WriteAnalog         = 0x400B,   // 16395
            WriteDigital        = 0x400C,   // 16396
            
            LaserSignalOn       = 0x14,     // 20
            LaserSignalOff      = 0x15,     // 21

            ApplicationEvent    = 0x5040,   // 20544
            
            BeginJob            = 0x41,     // 65
            EndJob              = 0x42,     // 66

            JobMarker           = 0x1043,   // 4163

            SetMarkSpeed        = 0x4100,   // 16640
            SetJumpSpeed        = 0x4101,   // 16641
            SetPMMarkSpeedPct   = 0x3123,   // 12579

            SetLaserPower       = 0x1102,   // 4354
            SetLaserOffDelay    = 0x1103,   // 4355
            SetPMLaserPowerPct  = 0x3124,   // 12580
            SetLaserOnDelay     = 0x2104,   // 8452
            
            SetWobble           = 0x1105,   // 4357
            WobbleEnable        = 0x1106,   // 4358

            SetRaster           = 0x6106,   // 24838
            SetRasterLine       = 0x8107,   // 33031

            SetResetJump        = 0x108,    // 264
            SetPMFieldOffset    = 0x6127,   // 24871
            SetPMFieldOrientation   = 0x1128,   // 4392

            SetMotfMode         = 0x1109,   // 4361
            SetMotfDirection    = 0x110B,   // 4363
            
            EnableMotf          = 0x110C,   // 4364

            SetLaserPowerChangeDelay= 0x3109,   // 12553
            SetMotfCalFactor        = 0x310A,   // 12554
            WaitForMotfCount        = 0x310D,   // 12557

            MotfResetJump           = 0x710E,   // 28942

            SetCorrectionTable  = 0x5111,   // 20753
            SetActiveCorrectionTable    = 0x1112,   // 4370

            SetFIFOCounter      = 0x1113,   // 4371

            SetLaserModeConfig  = 0x1114,   // 4372
            SetLaserTiming      = 0x1115,   // 4373

            SetLaserPulse       = 0x9116, // 37142
            SetLaserStandby     = 0x9117, // 37143

            SetPMPulseWidthPct  = 0x3125,   // 12581
            SetPMPulsePeriodPct = 0x3126,   // 12582

            SetLaserFPK         = 0x4118,   // 16664
            SetLaserModDelay    = 0x1119,   // 4377

            SetEnableLaser      = 0x111A,   // 4378
            SetLaserEnableDelay = 0x111B,   // 4379
            SetLaserEnableTimeout = 0x111C, // 4380

            SetGalvoDACConfig   = 0x111D,   // 4381

            WaitForIO           = 0x911F,   // 37151

            SetLaserPipelineDelay = 0x1120, // 4384

            SetMicrovectorDelay = 0x1121,   // 4385

            SetServoConfig      = 0x1122,   // 4386

            OutputTDData        = 0x5400,   // 21504

            OutputDrawList      = 0x1401    // 5121
        }

        #endregion

        #region Private Variables

        /// <summary>
        /// Created once by the static constructor. The runtime runs a static constructor a single
        /// time, so Instance returns this same object on every call.
        /// </summary>
        static readonly LECHAL instanceLECHAL;

        /// <summary>
        /// Four 2D transform matrices, each set to identity in the constructor, so HardwareMatrix
        /// starts as the product of three identities.
        /// </summary>
        private Matrix alignMatrix  = null;
        private Matrix hardwareMatrix   = null;
        private Matrix objectMatrix = null;
        private Matrix stepRepeatMatrix = null;

        /// <summary>
        /// Flag that is only stored and returned through DoGetRegisters; nothing in this class
        /// reads it.
        /// </summary>
        private bool   m_bGetRegisters = false;


        /// <summary>
        /// Set true by ProcessDataFile once a file is identified, whether or not the send
        /// succeeded. Only the public property resets it.
        /// </summary>
        private bool m_bFixDataProcessed = false;


        /// <summary>
        /// The FPGA link that every send, reset, interlock, queue and abort call goes through. It
        /// is created in the constructor and never replaced here.
        /// </summary>
        internal FPGA fpgaInterface = null;

        // Used to stream data levels into a file before we send them to the FPGA.
        private System.IO.BinaryWriter m_oWriter = null;

        // This holds the correction information from AtTransformation!UpdateSettings.
        private AtUpdateCorrInfo m_oCurrentCorrectionInfo = null;

        // This holds the size we will send each time we write to the FPGA data area.
        private int maxBufferSize = 0;

        /// <summary>
        /// Remembers that the start input went active while GetStartMark was waiting for the
        /// trailing edge, so that the next inactive poll can report the mark once.
        /// </summary>
        private bool leadingEdgeDetected = false;

        /// <summary>
        /// Open flags for COM1: and COM2: only. GetCOMPort refuses a second open of either port
        /// while its flag is set, and CloseCOMPort clears the flag.
        /// </summary>
        private bool com1Connected = false;
        private bool com2Connected = false;

        #endregion Private Variables

        #region Constructor

        /// <summary>
        /// Runs only from the static constructor. It builds the FPGA object without connecting it;
        /// InitializeFPGA makes the connection later.
        /// </summary>
        private LECHAL()
        {
            fpgaInterface = new FPGA();
            alignMatrix = new Matrix();
            alignMatrix.SetToIdentity();

            hardwareMatrix = new Matrix();
            hardwareMatrix.SetToIdentity();

            objectMatrix = new Matrix();
            objectMatrix.SetToIdentity();

            stepRepeatMatrix = new Matrix();
            stepRepeatMatrix.SetToIdentity();
        }

        static LECHAL()
        {
            instanceLECHAL = new LECHAL();
        }

        #endregion Constructor

        #region Data Points for File Processing

        // Variables used to handle data file management
        private string m_oCurrentUserFileName = "";
        /// <summary>
        /// Cached configuration readers, one per kind. Each file-name field records which file its
        /// reader came from and is compared with the name the current control file gives, so a
        /// mismatch makes the next property read reload from disk.
        /// </summary>
        private UserConfigReader m_oCurrentUser = null;

        private ControlConfigReader m_oCurrentControl = null;

        private string m_oCurrentLaserFileName = "";
        private LaserConfigReader m_oCurrentLaser = null;

        private string m_oCurrentLensFileName = "";
        private LensConfigReader m_oCurrentLens = null;

        private string m_oCurrentCorr1FileName = "";
        private UserConfigReader m_oCurrentCorr1Settings = null;
        /// <summary>
        /// Correction table 1 keeps both the table and the combined lens and user settings last
        /// applied to it. ProcessFixedDataFile skips re-sending the table when freshly parsed
        /// settings equal these.
        /// </summary>
        private CorrTableReader m_oCurrentCorr1 = null;


        private string m_oCurrentCorr2FileName = "";
        private UserConfigReader m_oCurrentCorr2Settings = null;
        private CorrTableReader m_oCurrentCorr2 = null;

        /// <summary>
        /// Loaded lazily by CurrentPerformance and never invalidated there. Only the setter, or a
        /// performance file processed by ProcessFixedDataFile, replaces it.
        /// </summary>
        private PerformanceMatrixData m_oPerformanceData = null;

        #endregion Data Points for File Processing

        #region Instance Method

        public static LECHAL Instance
        {
            get { return instanceLECHAL; }
        }

        #endregion Instance Method

        #region Matrix properties

        /// <summary>
        /// Each accessor locks on the matrix object the field holds at that moment. The setter
        /// swaps in a new object, so later callers lock on the new one. SetAlignMatrix and the
        /// other setters change the held matrix in place through the getter.
        /// </summary>
        private Matrix AlignMatrix
        {
            get
            {
                lock (alignMatrix) { return alignMatrix; }
            }
            set
            {
                lock (alignMatrix) {  alignMatrix = value; }
            }
        }

        private Matrix HardwareMatrix
        {
            get
            {
                lock (hardwareMatrix) { return hardwareMatrix; }
            }
            set
            {
                lock (hardwareMatrix) {  hardwareMatrix = value; }
            }
        }

        private Matrix ObjectMatrix
        {
            get
            {
                lock (objectMatrix) { return objectMatrix; }
            }
            set
            {
                lock (objectMatrix) { objectMatrix = value; }
            }
        }

        private Matrix StepRepeatMatrix
        {
            get
            {
                lock (stepRepeatMatrix) { return stepRepeatMatrix; }
            }
            set
            {
                lock (stepRepeatMatrix) { stepRepeatMatrix = value; }
            }
        }

        #endregion Matrix properties

        #region Additional Properties

        /// <summary>
        /// Passes straight through to the FPGA link's own sending flag; no state is kept here.
        /// </summary>
        public bool FPGASendingData
        {
            get
            {
                return fpgaInterface.SendingData;
            }
            set
            {
                fpgaInterface.SendingData = value;
            }
        }

        public bool DoGetRegisters
        {
            get
            {
                return m_bGetRegisters;
            }
            set
            {
                m_bGetRegisters = value;
            }
        }

        public bool bFixDataProcessed
        {
            get
            {
                return m_bFixDataProcessed;
            }
            set
            {
                m_bFixDataProcessed = value;
            }
        }

        private string CurrentUserFileName
        {
            get { return m_oCurrentUserFileName; }
            set { m_oCurrentUserFileName = value; }
        }


        /// <summary>
        /// Each get or set opens its own PLI connection, reads or writes the IP settings, and
        /// disconnects, so no connection outlives the call. The getter fills a fresh IPConfig on
        /// every read and never returns a cached one.
        /// </summary>
        public Utilities.IPConfig WinCEIPSettings
        {
            get
            {
                Utilities.PLI pli = new Utilities.PLI();

                pli.Connect();

                Utilities.IPConfig ipConfig = new Utilities.IPConfig();

                // Grab the data.
                pli.getIPConfig(ipConfig);

                pli.Disconnect();

                return ipConfig;
            }
            set
            {
                Utilities.PLI pli = new Utilities.PLI();

                pli.Connect();
                pli.setIPConfig(value);
                pli.Disconnect();
            }
        }

        /// <summary>
        /// Lazy accessor for the user config named by the control file. A cached reader is dropped
        /// first if its recorded file name no longer matches CurrentControl.UserFile. Then, if a
        /// control file is present, the reader is loaded from the config folder. Only a file
        /// identified as a UserConfigReader is taken; any other type leaves the field null. Reading
        /// CurrentControl here may itself load the control file from disk.
        /// </summary>
        private UserConfigReader CurrentUser
        {
            get
            {
                try
                {
                    // The match check runs before the reload. When the control file switches to a
                    // different user file, the cached reader is therefore replaced and does not
                    // linger.
                    if (m_oCurrentUser != null)
                    {
                        // If the CurrentUser doesn't match our CurrentControl blank the CurrentUser.
                        if (!UserMatch())
                        {
                            m_oCurrentUser = null;
                            m_oCurrentUserFileName = "";
                        }
                    }

                    // Without a control file there is no name to load from, so the property
                    // returns null.
                    if (m_oCurrentUser == null && CurrentControl != null )
                    {
                        m_oCurrentUserFileName = "";

                        if (System.IO.Directory.Exists(CommonSvrUtil.FullConfigPath))
                        {
                            string strPath = System.IO.Path.Combine(CommonSvrUtil.FullConfigPath, CurrentControl.UserFile);
                            // A name without an extension gets .xml added. A control entry of
                            // "Default" resolves to Default.xml in the config folder, while
                            // "Default.cfg" is used unchanged.
                            if (System.IO.Path.GetExtension(strPath).Length == 0)
                            {
                                strPath += ".xml";
                            }

                            if (System.IO.File.Exists(strPath))
                            {
                                BaseConfig oConfig = IdentifyReader.IdentifyConfigurationFile(strPath);
                                if (oConfig != null)
                                {
                                    if (oConfig is UserConfigReader)
                                    {
                                        m_oCurrentUser = oConfig as UserConfigReader;
                                        // The recorded name is the control file's entry exactly as
                                        // written, extension included if it had one. This is the
                                        // value UserMatch compares against.
                                        m_oCurrentUserFileName = CurrentControl.UserFile;
                                    }
                                }
                            }
                        }

                    }

                    return m_oCurrentUser;
                }
                catch(Exception oEx)
                {
                    // Any failure while finding or identifying the file is logged, and the
                    // property returns null instead of throwing.
                    Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.CurrentUser Property - Exception error = " + oEx.Message));
                    Logging.Instance.Log(LogLevel.Error, oEx.ToString());
                }

                return null;
            }
            set
            {
                // Assigning a different reader clears the recorded file name. Callers that assign
                // must set CurrentUserFileName right afterwards; otherwise the next read sees a
                // mismatch with the control's UserFile and reloads from disk. Assigning null
                // therefore makes the next read reload the control's file.
                if (m_oCurrentUser != value)
                {
                    m_oCurrentUser = value;
                    m_oCurrentUserFileName = "";
                }
            }
        }



        /// <summary>
        /// Loaded once from the file named by AdminSettings.DataSettings.ControlFile and then kept.
        /// Unlike the other readers it has no match check, so it changes only when
        /// ProcessFixedDataFile assigns a newly processed control file.
        /// </summary>
        private ControlConfigReader CurrentControl
        {
            get
            {
                try
                {
                    if (m_oCurrentControl == null && System.IO.Directory.Exists(CommonSvrUtil.FullConfigPath))
                    {
                        // Only the file-name part of the configured path is used, so the control
                        // file is looked for in the config folder. No .xml extension is added
                        // here.
                        string strDataFile = System.IO.Path.GetFileName(AdminSettings.DataSettings.ControlFile);

                        string strPath = System.IO.Path.Combine(CommonSvrUtil.FullConfigPath, strDataFile);
                        if (System.IO.File.Exists(strPath))
                        {
                            BaseConfig oConfig = IdentifyReader.IdentifyConfigurationFile(strPath);
                            if (oConfig != null)
                            {
                                if (oConfig is ControlConfigReader)
                                {
                                    m_oCurrentControl = oConfig as ControlConfigReader;
                                }
                            }
                        }
                    }

                    return m_oCurrentControl;
                }
                catch (Exception oEx)
                {
                    Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.CurrentControl Property - Exception error = " + oEx.Message));
                    Logging.Instance.Log(LogLevel.Error, oEx.ToString());
                }

                return null;
            }
            set
            {
                m_oCurrentControl = value;
            }
        }

        private string CurrentLaserFileName
        {
            get { return m_oCurrentLaserFileName; }
            set { m_oCurrentLaserFileName = value; }
        }


        /// <summary>
        /// Same lazy pattern as CurrentUser, keyed on CurrentControl.LaserFile. A stale cached
        /// laser is dropped when its recorded name differs, then reloaded from the config folder if
        /// a LaserConfigReader file is found.
        /// </summary>
        public LaserConfigReader CurrentLaser
        {
            get
            {
                try
                {
                    if (m_oCurrentLaser != null)
                    {
                        // If the CurrentLaser doesn't match our CurrentControl blank the CurrentLaser.
                        if (!LaserMatch())
                        {
                            m_oCurrentLaser = null;
                            m_oCurrentLaserFileName = "";
                        }
                    }

                    if (m_oCurrentLaser == null && CurrentControl != null)
                    {
                        m_oCurrentLaserFileName = "";

                        if (System.IO.Directory.Exists(CommonSvrUtil.FullConfigPath))
                        {
                            string strPath = System.IO.Path.Combine(CommonSvrUtil.FullConfigPath, CurrentControl.LaserFile);
                            if (System.IO.Path.GetExtension(strPath).Length == 0)
                            {
                                strPath += ".xml";
                            }

                            if (System.IO.File.Exists(strPath))
                            {
                                BaseConfig oConfig = IdentifyReader.IdentifyConfigurationFile(strPath);
                                if (oConfig != null)
                                {
                                    if (oConfig is LaserConfigReader)
                                    {
                                        m_oCurrentLaser = oConfig as LaserConfigReader;
                                        m_oCurrentLaserFileName = CurrentControl.LaserFile;
                                    }
                                }
                            }
                        }
                    }

                    return m_oCurrentLaser;
                }
                catch (Exception oEx)
                {
                    Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.CurrentLaser Property - Exception error = " + oEx.Message));
                    Logging.Instance.Log(LogLevel.Error, oEx.ToString());
                }

                return null;
            }
            set
            {
                if (m_oCurrentLaser != value)
                {
                    m_oCurrentLaser = value;
                    m_oCurrentLaserFileName = "";
                }
            }
        }


        private string CurrentLensFileName
        {
            get { return m_oCurrentLensFileName; }
            set { m_oCurrentLensFileName = value; }
        }

        /// <summary>
        /// Same lazy pattern, keyed on CurrentControl.LensFile. ParseTransformLensValues reads it
        /// for every correction-table update, so a lens file that cannot be found leaves the lens
        /// terms out of those settings.
        /// </summary>
        public LensConfigReader CurrentLens
        {
            get
            {
                try
                {
                    if (m_oCurrentLens != null)
                    {
                        // If the CurrentLens doesn't match our CurrentControl blank the CurrentLens.
                        if (!LensMatch())
                        {
                            m_oCurrentLens = null;
                            m_oCurrentLensFileName = "";
                        }
                    }

                    if (m_oCurrentLens == null && CurrentControl != null)
                    {
                        m_oCurrentLensFileName = "";

                        if (System.IO.Directory.Exists(CommonSvrUtil.FullConfigPath))
                        {
                            string strPath = System.IO.Path.Combine(CommonSvrUtil.FullConfigPath, CurrentControl.LensFile);
                            if (System.IO.Path.GetExtension(strPath).Length == 0)
                            {
                                strPath += ".xml";
                            }

                            if (System.IO.File.Exists(strPath))
                            {
                                BaseConfig oConfig = IdentifyReader.IdentifyConfigurationFile(strPath);
                                if (oConfig != null)
                                {
                                    if (oConfig is LensConfigReader)
                                    {
                                        m_oCurrentLens = oConfig as LensConfigReader;
                                        m_oCurrentLensFileName = CurrentControl.LensFile;
                                    }
                                }
                            }
                        }
                    }

                    return m_oCurrentLens;
                }
                catch (Exception oEx)
                {
                    Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.CurrentLens Property - Exception error = " + oEx.Message));
                    Logging.Instance.Log(LogLevel.Error, oEx.ToString());
                }

                return null;
            }
            set
            {
                if (m_oCurrentLens != value)
                {
                    m_oCurrentLens = value;
                    m_oCurrentLensFileName = "";
                }
            }
        }


        private string CurrentCorr1FileName
        {
            get { return m_oCurrentCorr1FileName; }
            set { m_oCurrentCorr1FileName = value; }
        }

        private UserConfigReader CurrentCorr1Settings
        {
            get { return m_oCurrentCorr1Settings; }
            set { m_oCurrentCorr1Settings = value; }
        }

        /// <summary>
        /// Lazy accessor for correction table 1, keyed on CurrentControl.CorrFile1. Whenever the
        /// table is dropped or reloaded, the settings last applied to it are cleared too. The next
        /// ProcessFixedDataFile pass then re-sends the table instead of treating it as up to date.
        /// </summary>
        private CorrTableReader CurrentCorr1
        {
            get
            {
                try
                {
                    if (m_oCurrentCorr1 != null)
                    {
                        // If the CurrentCorr1 doesn't match our CurrentControl blank the CurrentCorr1.
                        if (!Corr1Match())
                        {
                            m_oCurrentCorr1 = null;
                            m_oCurrentCorr1FileName = "";
                            CurrentCorr1Settings = null;
                        }
                    }

                    if (m_oCurrentCorr1 == null && CurrentControl != null)
                    {
                        m_oCurrentCorr1FileName = "";
                        CurrentCorr1Settings = null;

                        if (System.IO.Directory.Exists(CommonSvrUtil.FullConfigPath))
                        {
                            string strPath = System.IO.Path.Combine(CommonSvrUtil.FullConfigPath, CurrentControl.CorrFile1);
                            if (System.IO.Path.GetExtension(strPath).Length == 0)
                            {
                                strPath += ".xml";
                            }

                            if (System.IO.File.Exists(strPath))
                            {
                                BaseConfig oConfig = IdentifyReader.IdentifyConfigurationFile(strPath);
                                if (oConfig != null)
                                {
                                    if (oConfig is CorrTableReader)
                                    {
                                        m_oCurrentCorr1 = oConfig as CorrTableReader;
                                        m_oCurrentCorr1FileName = CurrentControl.CorrFile1;
                                    }
                                }
                            }
                        }
                    }

                    return m_oCurrentCorr1;
                }
                catch (Exception oEx)
                {
                    Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.CurrentCorr1 Property - Exception error = " + oEx.Message));
                    Logging.Instance.Log(LogLevel.Error, oEx.ToString());
                }

                return null;
            }
            set
            {
                if (m_oCurrentCorr1 != value)
                {
                    m_oCurrentCorr1 = value;
                    m_oCurrentCorr1FileName = "";
                    CurrentCorr1Settings = null;
                }
            }
        }

        private string CurrentCorr2FileName
        {
            get { return m_oCurrentCorr2FileName; }
            set { m_oCurrentCorr2FileName = value; }
        }

        private UserConfigReader CurrentCorr2Settings
        {
            get { return m_oCurrentCorr2Settings; }
            set { m_oCurrentCorr2Settings = value; }
        }

        /// <summary>
        /// Mirror of CurrentCorr1 for CorrFile2, with its own settings field; the two tables are
        /// cached independently.
        /// </summary>
        private CorrTableReader CurrentCorr2
        {
            get
            {
                try
                {
                    if (m_oCurrentCorr2 != null)
                    {
                        // If the CurrentCorr2 doesn't match our CurrentControl blank the CurrentCorr2.
                        if (!Corr2Match())
                        {
                            m_oCurrentCorr2 = null;
                            m_oCurrentCorr2FileName = "";
                            CurrentCorr2Settings = null;
                        }
                    }

                    if (m_oCurrentCorr2 == null && CurrentControl != null)
                    {
                        m_oCurrentCorr2FileName = "";
                        CurrentCorr2Settings = null;

                        if (System.IO.Directory.Exists(CommonSvrUtil.FullConfigPath))
                        {
                            string strPath = System.IO.Path.Combine(CommonSvrUtil.FullConfigPath, CurrentControl.CorrFile2);
                            if (System.IO.Path.GetExtension(strPath).Length == 0)
                            {
                                strPath += ".xml";
                            }

                            if (System.IO.File.Exists(strPath))
                            {
                                BaseConfig oConfig = IdentifyReader.IdentifyConfigurationFile(strPath);
                                if (oConfig != null)
                                {
                                    if (oConfig is CorrTableReader)
                                    {
                                        m_oCurrentCorr2 = oConfig as CorrTableReader;
                                        m_oCurrentCorr2FileName = CurrentControl.CorrFile2;
                                    }
                                }
                            }
                        }
                    }

                    return m_oCurrentCorr2;
                }
                catch (Exception oEx)
                {
                    Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.CurrentCorr2 Property - Exception error = " + oEx.Message));
                    Logging.Instance.Log(LogLevel.Error, oEx.ToString());
                }

                return null;
            }
            set
            {
                if (m_oCurrentCorr2 != value)
                {
                    m_oCurrentCorr2 = value;
                    m_oCurrentCorr2FileName = "";
                    CurrentCorr2Settings = null;
                }
            }
        }

        /// <summary>
        /// Lazy loader with no match check: once a PerformanceMatrixData is loaded, it stays until
        /// replaced through the setter. The file name comes from CurrentControl.PerformanceFile,
        /// reduced to its name part. If CurrentControl is null, that dereference throws, and the
        /// catch logs it before returning null.
        /// </summary>
        public PerformanceMatrixData CurrentPerformance
        {
            get
            {
                try
                {
                    if (m_oPerformanceData == null)
                    {
                        if (System.IO.Directory.Exists(CommonSvrUtil.FullConfigPath))
                        {
                            string strPath = System.IO.Path.Combine(CommonSvrUtil.FullConfigPath, System.IO.Path.GetFileName(CurrentControl.PerformanceFile));
                            if (System.IO.Path.GetExtension(strPath).Length == 0)
                            {
                                strPath += ".xml";
                            }

                            if (System.IO.File.Exists(strPath))
                            {
                                BaseConfig oConfig = IdentifyReader.IdentifyConfigurationFile(strPath);
                                if (oConfig != null)
                                {
                                    if (oConfig is PerformanceMatrixData)
                                    {
                                        m_oPerformanceData = oConfig as PerformanceMatrixData;
                                    }
                                }
                            }
                        }
                    }

                    return m_oPerformanceData;
                }
                catch (Exception oEx)
                {
                    Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.CurrentPerformance Property - Exception error = " + oEx.Message));
                    Logging.Instance.Log(LogLevel.Error, oEx.ToString());
                }

                return null;
            }
            set
            {
                if (m_oPerformanceData != value)
                {
                    m_oPerformanceData = value;
                }
            }
        }

        public string FPGAMessageLog
        {
            get { return fpgaInterface.MessageLog; }
        }

        /// <summary>
        /// Pass-through to the FPGA abort flag. ProcessFixedDataFile polls it between steps, so
        /// setting it true makes configuration processing stop at its next check and return false.
        /// </summary>
        public bool FPGAAbortState
        {
            get
            {
                return fpgaInterface.Abort;
            }
            set
            {
                fpgaInterface.Abort = value;
            }
        }

        #endregion Additional Properties

        #region Public Hardware Control Methods

        /// <summary>
        /// This method will attempt to connect to the FPGA board.
        /// </summary>
        /// <returns>true if successful</returns>
        public bool InitializeFPGA()
        {
            // Only connects. Firmware load, reset and default settings are separate calls that
            // expect this one to have succeeded.
            return fpgaInterface.Connect();
        }

        /// <summary>
        /// This method will load the FPGA firmware and then reset the FPGA.
        /// Must be called after InitializeFPGA().
        /// </summary>
        /// <returns></returns>
        public int LoadFPGAFirmware()
        {
            // Checks run in the order connect, load, reset, and the method returns the code of the
            // first that fails. A load failure therefore returns Error_FPGAFirmwareLoad without
            // attempting the reset.
            if (fpgaInterface == null)
            {
                return LECHAL.Error_FPGAFirmwareLoad;
            }

            // A null FPGA object returns the firmware-load code, while one that exists but is not
            // connected returns Error_FPGAConnect.
            if (!fpgaInterface.Connected())
            {
                return LECHAL.Error_FPGAConnect;
            }

            Logging.Instance.Log("Connection to FPGA successful.  Attempting to load firmware.");
            Boolean fpgaLoadSuccess = fpgaInterface.LoadFirmware();
            if (fpgaLoadSuccess == true)
            {
                Logging.Instance.Log("Loading firmware successful.  Attempting to reset.");
            }
            else
            {
                Logging.Instance.Log("Loading firmware failed.  Attempting to reset.");
                return LECHAL.Error_FPGAFirmwareLoad;
            }

            // InProgress counts as success here; only Failed yields Error_FPGAReset.
            LECHAL.ResetType fpgaResetSuccess = fpgaInterface.Reset();
            if (fpgaResetSuccess != ResetType.Failed)
            {
                Logging.Instance.Log("Reset successful.");
            }
            else
            {
                Logging.Instance.Log("Reset failed.");
                return LECHAL.Error_FPGAReset;
            }

            return LECHAL.Success;
        }

        /// <summary>
        /// Resets without reloading firmware and returns the reset state unchanged, InProgress
        /// included.
        /// </summary>
        public ResetType ResetFPGA()
        {
            return fpgaInterface.Reset();
        }


        /// <summary>
        /// This method causes each of the Factory Defaults listed in the setting to be sent into the Laser to be used for
        /// correction.  The default common, laser, and correct files set the laser into a usable state.
        /// </summary>
        public bool LoadDefaultSettings()
        {
            // Sets the chunk size from the FPGA's segment size before any processing.
            // ProcessFixedData sizes its send buffer from this value, so this call has to come
            // before other configuration processing.
            maxBufferSize = (int)fpgaInterface.SegmentSize;
            Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.SendDefaultSettings() called.");

            try
            {
                bool bRetVal = true;

                // A missing config folder or control file is not an error: bRetVal stays true and
                // nothing is sent. Otherwise the control file is processed, which in turn loads
                // and sends its laser and correction-table files.
                if (System.IO.Directory.Exists(CommonSvrUtil.FullConfigPath))
                {
                    string strDataFile = System.IO.Path.GetFileName(AdminSettings.DataSettings.ControlFile);

                    if (System.IO.File.Exists(System.IO.Path.Combine(CommonSvrUtil.FullConfigPath, strDataFile)))
                    {
                        bRetVal = ProcessDataFile(strDataFile);
                    }
                }

                return bRetVal;
            }
            catch (Exception oEx)
            {
                Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.LoadDefaultSettings() - Exception error = " + oEx.Message));
                Logging.Instance.Log(LogLevel.Error, oEx.ToString());
            }

            return false;
        }

        // Returns whether the start mark signal has been sent.
        public bool GetStartMark(int portNum, bool leadingEdge, bool startWhen)
        {
            // Reads the whole digital input register on each poll; portNum counts from 1.
            int intInputRegister = fpgaInterface.GetRegister(MecFPGARegister.DinRegister);

            // Builds the mask for the port's bit: portNum 1 gives 2^0 = 1 and portNum 3 gives 2^2
            // = 4. With a register value of 0x6, port 3 yields inputBit 4 and port 1 yields 0.
            int inputBit = intInputRegister & (int)Math.Pow(2, portNum - 1);

            bool bitSet = false;

            // startWhen chooses the active level. True means the input counts as active when its
            // bit is set; false means active when it is clear. The four branches reduce to bitSet
            // = (inputBit > 0) == startWhen.
            if (startWhen == true && inputBit > 0)
            {
                bitSet = true;
            }
            else if (startWhen == true && inputBit == 0)
            {
                bitSet = false;
            }
            else if (startWhen == false && inputBit > 0)
            {
                bitSet = false;
            }
            else if (startWhen == false && inputBit == 0)
            {
                bitSet = true;
            }

            // With leadingEdge true the check is level-triggered and returns true on every poll
            // while the input is active. With leadingEdge false it waits for release: an active
            // poll only records the state and returns false, and the first inactive poll
            // afterwards returns true once. For polls active, active, inactive, inactive it
            // returns false, false, true, false.
            if (bitSet)
            {
                if (leadingEdge == true)
                {
                    return true;
                }
                else
                {
                    leadingEdgeDetected = true;
                    return false;
                }
            }
            else
            {
                if (leadingEdgeDetected == true)
                {
                    leadingEdgeDetected = false;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns true if the CurrentUserFile property in the CurrentControlFile Structure
        /// is the same as the value stored at the file level.
        /// </summary>
        private bool UserMatch()
        {
            // A null or empty name means compare against the control file's current entry. The
            // lazy getters use this form to decide whether a cached reader is stale.
            return UserMatch(null);
        }

        /// <summary>
        /// Returns true if the CurrentUserFile property in the CurrentControlFile Structure
        /// is the same as the passed in value.
        /// </summary>
        /// <param name="pstrUserName">The name of the User File you wish to match.</param>
        private bool UserMatch(string pstrUserName)
        {
            try
            {
                if (CurrentControl == null)
                {
                    return false;
                }

                // The comparison uses string.CompareTo, which is culture-sensitive. The recorded
                // name holds whatever the last loader or ProcessFixedDataFile stored, with or
                // without an extension. No control file means no match.
                if (pstrUserName == null || pstrUserName.Length == 0)
                {
                    return m_oCurrentUserFileName.CompareTo(CurrentControl.UserFile) == 0;
                }
                else
                {
                    return m_oCurrentUserFileName.CompareTo(pstrUserName) == 0;
                }
            }
            catch (Exception oEx)
            {
                Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.UserMatch() - Exception error = " + oEx.Message));
                Logging.Instance.Log(LogLevel.Error, oEx.ToString());
            }

            return false;
        }

        /// <summary>
        /// Returns true if the CurrentLaserFile property in the CurrentControlFile Structure
        /// is the same as the value stored at the file level.
        /// </summary>
        private bool LaserMatch()
        {
            return LaserMatch(null);
        }

        /// <summary>
        /// Lens, laser and both correction tables follow the same pattern. A null or empty name is
        /// compared with the control file's entry and any other name with the given one; a missing
        /// control file or an exception returns false.
        /// </summary>
        private bool LensMatch()
        {
            return LensMatch(null);
        }
        /// <summary>
        /// Returns true if the CurrentLensFile property in the CurrentControlFile Structure
        /// is the same as the passed in value.
        /// </summary>
        /// <param name="pstrLensName">The name of the Lens File you wish to match.</param>
        private bool LensMatch(string pstrLensName)
        {
            try
            {
                if (CurrentControl == null)
                {
                    return false;
                }

                if (pstrLensName == null || pstrLensName.Length == 0)
                {
                    return m_oCurrentLensFileName.CompareTo(CurrentControl.LensFile) == 0;
                }
                else
                {
                    return m_oCurrentLensFileName.CompareTo(pstrLensName) == 0;
                }
            }
            catch (Exception oEx)
            {
                Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.LensMatch() - Exception error = " + oEx.Message));
                Logging.Instance.Log(LogLevel.Error, oEx.ToString());
            }

            return false;
        }
        /// <summary>
        /// Returns true if the CurrentLaserFile property in the CurrentControlFile Structure
        /// is the same as the passed in value.
        /// </summary>
        /// <param name="pstrLaserName">The name of the Laser File you wish to match.</param>
        private bool LaserMatch(string pstrLaserName)
        {
            try
            {
                if (CurrentControl == null)
                {
                    return false;
                }

                if (pstrLaserName == null || pstrLaserName.Length == 0)
                {
                    return m_oCurrentLaserFileName.CompareTo(CurrentControl.LaserFile) == 0;
                }
                else
                {
                    return m_oCurrentLaserFileName.CompareTo(pstrLaserName) == 0;
                }
            }
            catch (Exception oEx)
            {
                Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.LaserMatch() - Exception error = " + oEx.Message));
                Logging.Instance.Log(LogLevel.Error, oEx.ToString());
            }

            return false;
        }

        private bool Corr1Match()
        {
            return Corr1Match(null);
        }

        /// <summary>
        /// Returns true if the CurrentCorrFile1 property in the CurrentControlFile Structure
        /// is the same as the passed in value.
        /// </summary>
        /// <param name="pstrCorr1Name">The name of the CorrTable File you wish to match.</param>
        private bool Corr1Match(string pstrCorr1Name)
        {
            try
            {
                if (CurrentControl == null)
                {
                    return false;
                }

                if (pstrCorr1Name == null || pstrCorr1Name.Length == 0)
                {
                    return m_oCurrentCorr1FileName.CompareTo(CurrentControl.CorrFile1) == 0;
                }
                else
                {
                    return m_oCurrentCorr1FileName.CompareTo(pstrCorr1Name) == 0;
                }
            }
            catch (Exception oEx)
            {
                Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.Corr1Match() - Exception error = " + oEx.Message));
                Logging.Instance.Log(LogLevel.Error, oEx.ToString());
            }

            return false;

        }


        private bool Corr2Match()
        {
            return Corr2Match(null);
        }

        /// <summary>
        /// Returns true if the CurrentCorrFile2 property in the CurrentControlFile Structure
        /// is the same as the passed in value.
        /// </summary>
        /// <param name="pstrCorr2Name">The name of the CorrTable File you wish to match.</param>
        private bool Corr2Match(string pstrCorr2Name)
        {
            try
            {
                if (CurrentControl == null)
                {
                    return false;
                }

                if (pstrCorr2Name == null || pstrCorr2Name.Length == 0)
                {
                    return m_oCurrentCorr2FileName.CompareTo(CurrentControl.CorrFile2) == 0;
                }
                else
                {
                    return m_oCurrentCorr2FileName.CompareTo(pstrCorr2Name) == 0;
                }
            }
            catch (Exception oEx)
            {
                Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.Corr2Match() - Exception error = " + oEx.Message));
                Logging.Instance.Log(LogLevel.Error, oEx.ToString());
            }

            return false;
        }
        #endregion Public Hardware Control Methods

        #region Methods

        /// <summary>
        /// This method will send the buffer supplied to the connected FPGA device.  
        /// Must be called after InitializeFPGA()
        /// </summary>
        /// <param name="dataBuffer">The command to be sent.</param>
        /// <returns>true if successful.</returns>
        public bool SendFPGAStreamData(byte[] dataBuffer)
        {
            // Hands the buffer to the FPGA link unchanged. No chunking happens here, unlike
            // ProcessFixedData.
            return fpgaInterface.SendData(dataBuffer);
        }

        /// <summary>
        /// This method will send the buffer supplied to the connected FPGA device.  
        /// Must be called after InitializeFPGA()
        /// </summary>
        /// <param name="pbyteData">The command to be sent.</param>
        /// <param name="piDataSize">The size of the Buffer.</param>
        /// <returns>true if successful.</returns>
        public bool SendFPGAStreamData(byte[] pbyteData, int piDataSize)
        {
            return fpgaInterface.SendData(pbyteData, piDataSize);
        }

        /// <summary>
        /// This method will take a data file and process it into commands that
        /// will be send down to the laser.
        /// </summary>
        public bool ProcessDataFile(String pstrFile)
        {
            Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile(string) called.");
            try
            {
                // The name is resolved in the config folder, with .xml added when it has no
                // extension, the same way the lazy getters resolve names.
                string strPath = System.IO.Path.Combine(CommonSvrUtil.FullConfigPath, pstrFile);
                if (System.IO.Path.GetExtension(strPath).Length == 0)
                {
                    strPath += ".xml";
                }
                BaseConfig oConfig = IdentifyReader.IdentifyConfigurationFile(strPath);
                if (oConfig != null)
                {
                    bool bProcessed = false;
                    // Only a correction table is filtered. When correction info is present, its
                    // ApplyTable flags choose which tables may update; 0 means no filter and is
                    // used in every other case.
                    if (oConfig is CorrTableReader && m_oCurrentCorrectionInfo != null)
                    {
                        bProcessed = ProcessFixedDataFile(oConfig, strPath, (int)(m_oCurrentCorrectionInfo.ApplyTable));
                    }
                    else
                    {
                        bProcessed = ProcessFixedDataFile(oConfig, strPath, 0);
                    }
                    // Set whenever a file was identified, even if processing returned false.
                    Instance.bFixDataProcessed = true;
                    return bProcessed;
                }
            }
            catch (Exception oEx)
            {
                Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.ProcessDataFile() - Exception error = " + oEx.Message));
                Logging.Instance.Log(LogLevel.Error, oEx.ToString());
            }

            return false;
        }



        /// <summary>
        /// This is called by the Process Data File for the fixed (non segment) files.
        /// </summary>
        /// <param name="pstrPathFile"></param>
        /// <returns>false when aborted otherwise true</returns>
        private bool ProcessFixedDataFile(BaseConfig poConfig, string pstrPathFile, int piSelection)
        {
            Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile(BaseConfig) called.");
            try
            {
                // The base name without extension is what the match checks compare, so a table
                // path ending in Table1.xml is matched against a recorded name of "Table1".
                string strFileNoExt = System.IO.Path.GetFileNameWithoutExtension(pstrPathFile);

                // A control file is sent first and then becomes CurrentControl, which changes the
                // names the laser and table matches compare against. The steps run laser, then
                // table 2, then table 1, with an abort check before each; an abort makes the whole
                // call return false.
                if (poConfig is ControlConfigReader)
                {
                    Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile() - detected Controller.  Update.");
                    if (fpgaInterface.Abort)
                    {
                        return false;
                    }
                    // The control data goes to the FPGA before the object becomes CurrentControl.
                    // If the send fails, the old control file stays current.
                    if (!ProcessFixedData(poConfig, 0))
                    {
                        return false;
                    }
                    CurrentControl = poConfig as ControlConfigReader;


                    if (fpgaInterface.Abort)
                    {
                        return false;
                    }
                    // Setting CurrentLaser to null clears the recorded name, so reading it on the
                    // next line reloads the laser file the new control file names. That reader is
                    // then passed to the laser branch, which sends it when its base name matches
                    // the recorded name.
                    if (!LaserMatch(CurrentControl.LaserFile))
                    {
                        CurrentLaser = null;
                        ProcessFixedDataFile(CurrentLaser, CurrentControl.LaserFile, 0);
                    }

                    if (fpgaInterface.Abort)
                    {
                        return false;
                    }
                    // Table 2 goes before table 1. Assigning null and reading the property again
                    // loads CorrFile2 from disk. When no such table file is found, the property
                    // stays null and nothing is sent for it.
                    if (!Corr2Match(CurrentControl.CorrFile2))
                    {
                        CurrentCorr2 = null;
                        if (CurrentCorr2 != null)
                        {
                            ProcessFixedDataFile(CurrentCorr2, CurrentControl.CorrFile2, 2);
                        }
                    }

                    if (fpgaInterface.Abort)
                    {
                        return false;
                    }
                    // Table 1 follows the same reload-and-send step as table 2, tagged with
                    // selection 1.
                    if (!Corr1Match(CurrentControl.CorrFile1))
                    {
                        CurrentCorr1 = null;
                        if (CurrentCorr1 != null)
                        {
                            ProcessFixedDataFile(CurrentCorr1, CurrentControl.CorrFile1, 1);
                        }
                    }

                }
                else if (poConfig is CorrTableReader)
                {
                    // A table file can match table 2, table 1 or both. Both checks run, so a file
                    // named by both control entries is sent twice, once into each FPGA table.
                    if (Corr2Match(strFileNoExt))
                    {
                        // Selection 0 means no filter; otherwise the caller's flags must include
                        // Correction2 for this table to update.
                        if (piSelection == 0 || (piSelection & (int)AtUpdateCorrInfo.TableType.Correction2) > 0)
                        {
                            Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile() - detected CorrTable2 needs updating.");
                            // The setter clears the recorded name and applied settings when a new
                            // object arrives. The name is restored at once here, and the settings
                            // check below then re-sends the new table.
                            CurrentCorr2 = poConfig as CorrTableReader;
                            CurrentCorr2FileName = strFileNoExt;

                            // For table 2, the combined lens and user settings come back with
                            // rotation forced to 0.
                            UserConfigReader oParse = ParseTransformLensValues(2);

                            if (fpgaInterface.Abort)
                            {
                                return false;
                            }

                            // Equal settings for the same table mean the FPGA already holds this
                            // data, so nothing is sent. A null stored value, as after any new
                            // table object, leads to a send.
                            if (CurrentCorr2Settings == null || !CurrentCorr2Settings.Equals(oParse))
                            {
                                CorrTableReader oTemp = null;
                                // With no correction info the parsed transforms are applied. With
                                // info present, they are applied only when its ApplyTable includes
                                // Correction2; otherwise the raw table is sent.
                                if (m_oCurrentCorrectionInfo == null || ((m_oCurrentCorrectionInfo.ApplyTable & AtUpdateCorrInfo.TableType.Correction2) > 0))
                                {

                                    oTemp = Utilities.EngineUtil.TransformCorrTable(poConfig as CorrTableReader, oParse, m_oCurrentCorrectionInfo);
                                }
                                else
                                {
 
                                    Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile() - Transforms not applied to CorrTable2.");
                                    oTemp = poConfig as CorrTableReader;
                                }

                                if (fpgaInterface.Abort)
                                {
                                    return false;
                                }

                                // Correction table 2 is loaded into FPGA table id 1, while table 1
                                // uses id 0.
                                if (!ProcessFixedData(oTemp, 1))
                                {
                                    return false;
                                }

                                // Recorded only after a complete successful send. A failed or
                                // aborted send leaves the old settings, so the comparison above
                                // still differs on the next pass.
                                CurrentCorr2Settings = oParse;
                            }
                            Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile() - Successfully updated CorrTable2.");
                        }
                    }

                    // Table 1 needs both the name match and, unless selection is 0, the
                    // Correction1 flag.
                    if (Corr1Match(strFileNoExt) && (piSelection == 0 || (piSelection & (int)AtUpdateCorrInfo.TableType.Correction1) > 0))
                    {
                        Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile() - detected CorrTable1 needs updating.");
                        CurrentCorr1 = poConfig as CorrTableReader;
                        CurrentCorr1FileName = strFileNoExt;

                        // For table 1, this parse also strips whole rotation quadrants and offsets
                        // into performance data and sends that to the FPGA before the table
                        // itself.
                        UserConfigReader oParse = ParseTransformLensValues(1);

                        if (fpgaInterface.Abort)
                        {
                            return false;
                        }

                        if (CurrentCorr1Settings == null || !CurrentCorr1Settings.Equals(oParse))
                        {
                            CorrTableReader oTemp = null;
                            if (m_oCurrentCorrectionInfo == null || ((m_oCurrentCorrectionInfo.ApplyTable & AtUpdateCorrInfo.TableType.Correction1) > 0))
                            {
                                oTemp = Utilities.EngineUtil.TransformCorrTable(poConfig as CorrTableReader, oParse, m_oCurrentCorrectionInfo);
                            }
                            else
                            {
                                Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile() - Transforms not applied to CorrTable1.");
                                oTemp = poConfig as CorrTableReader;
                            }

                            if (fpgaInterface.Abort)
                            {
                                return false;
                            }

                            if (!ProcessFixedData(oTemp, 0))
                            {
                                return false;
                            }

                            CurrentCorr1Settings = oParse;

                        }
                        Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile() - Successfully updated CorrTable1.");
                    }
                }
                else if (poConfig is LensConfigReader)
                {
                    // A lens change counts only when the file matches the control's lens entry and
                    // differs from the cached lens. Its table 1 and table 2 parts are then
                    // compared separately before the cache is replaced.
                    if (LensMatch(strFileNoExt))
                    {
                        if (!poConfig.Equals(CurrentLens))
                        {
                            Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile() - detected Lens needs updating.");

                            // Both comparisons run against the old lens, so they have to come
                            // before CurrentLens is reassigned.
                            bool bTable1 = !(poConfig as LensConfigReader).EqualsTable1(CurrentLens);
                            bool bTable2 = !(poConfig as LensConfigReader).EqualsTable2(CurrentLens);

                            CurrentLens = poConfig as LensConfigReader;
                            CurrentLensFileName = strFileNoExt;


                            // Only tables whose lens part changed are reprocessed, table 2 first.
                            // Each goes through the table branch again, where the settings check
                            // decides whether the new lens values require a re-send.
                            if (bTable2)
                            {
                                ProcessFixedDataFile(CurrentCorr2, CurrentControl.CorrFile2, 2);
                            }

                            if (bTable1)
                            {
                                ProcessFixedDataFile(CurrentCorr1, CurrentControl.CorrFile1, 1);
                            }

                            Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile() - Successfully updated Lens");
                        }
                    }
                }
                else if (poConfig is UserConfigReader)
                {
                    // Any change to the matching user file reprocesses both correction tables,
                    // table 2 then table 1, because user values feed into the settings of both
                    // tables.
                    if (UserMatch(strFileNoExt))
                    {
                        if (!poConfig.Equals(CurrentUser))
                        {
                            Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile() - detected User needs updating.");
                            CurrentUser = poConfig as UserConfigReader;
                            CurrentUserFileName = strFileNoExt;

                            ProcessFixedDataFile(CurrentCorr2, CurrentControl.CorrFile2, 2);
                            ProcessFixedDataFile(CurrentCorr1, CurrentControl.CorrFile1, 1);

                            Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile() - Successfully updated User");
                        }
                    }
                }
                else if (poConfig is LaserConfigReader)
                {
                    // A matching laser file is sent every time it is processed; there is no
                    // equality check like the one for lens and user files.
                    if (LaserMatch(strFileNoExt))
                    {
                        Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile() - detected Laser needs updating.");
                        CurrentLaser = poConfig as LaserConfigReader;
                        CurrentLaserFileName = strFileNoExt;

                        if (!ProcessFixedData(poConfig, 0))
                        {
                            return false;
                        }

                        Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile() - Successfully updated Laser");
                    }
                }
                else if (poConfig is PerformanceMatrixData)
                {
                    // Performance data is taken without any name match. It is stored as current,
                    // merged with lens table 1's rotation quadrant and offsets, and sent. The send
                    // result does not change this method's return value.
                    Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessDataFile() - detected PerformanceMatrix needs updating.");
                    CurrentPerformance = poConfig as PerformanceMatrixData;

                    PerformanceMatrixData oTemp = CombineLensTable1Values();

                    ProcessFixedData(oTemp, 0);
                    Logging.Instance.Log(Logging.LogFlags.Debug, "LECHAL.ProcessDataFile() - Successfully updated PerformanceMatrix");
                }

                // A config of none of these types, or null, sends nothing and reaches this point.
                // A final abort check turns an otherwise successful pass into false.
                if (fpgaInterface.Abort)
                {
                    return false;
                }
                return true;
            }
            catch (Exception oEx)
            {
                Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.ProcessDataFile() - Exception error = " + oEx.Message));
                Logging.Instance.Log(LogLevel.Error, oEx.ToString());
                return false;
            }
        }


        /// <summary>
        /// This is called by the ProcessFixedData for the correction tables.
        /// </summary>
        /// <param name="poCorrect"></param>
        /// <param name="pbyteBuf"></param>
        /// <param name="piBufSize"></param>
        /// <param name="piIndexOpcode"></param>
        /// <param name="piTotalOpcodes"></param>
        private void ProcessCorrectData(CorrTableReader poCorrect, int piTableId,
                        ref byte[] pbyteBuf, out int piBufSize,
                        ref int piIndexOpcode, out int piTotalOpcodes)
        {
            Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessCorrectData() called.");

            // Each point will required 3 ops 
            //
            // 1) Add Point
            // 2) Build Point
            // 3) Write Point

            // Where as we only need 1 for the table id.
            piTotalOpcodes = 1 + (poCorrect.TotalPoints * 3);  // X, Y, Z values.

            // Counts opcodes from 0 in emit order: 0 is the active-table command, followed by each
            // axis's points. Only opcodes at or past piIndexOpcode are written, which lets the
            // caller resume a table across several buffers. For 100 points the total is 1 + 3 ×
            // 100 = 301.
            Int32 iIndex = 0;


            piBufSize = 0;
            try
            {
                // Set the correction table to table 1.
                Byte[] bCmdBuffer = null;

                // The active-table command takes 4 bytes, the opcode plus the table id. If it does
                // not fit, piIndexOpcode is set one below it, so the caller's increment restarts
                // here.
                if (iIndex >= piIndexOpcode)
                {
                    // We can determine if there is space by looking at the total size of buffer left vs. 2 byte values(both the opcode and the points).
                    if (piBufSize + 4 > pbyteBuf.Length)
                    {
                        // Set this opcode back from the index, so we know this didn't actually occur.
                        piIndexOpcode = iIndex - 1;

                        // Force a stop of the outer loop to buffer data.
                        return;
                    }

                    bCmdBuffer = BitConverter.GetBytes((UInt16)FPGAOpcodes.SetActiveCorrectionTable);
                    Array.Copy(bCmdBuffer, 0, pbyteBuf, piBufSize, bCmdBuffer.Length);
                    piBufSize += bCmdBuffer.Length;

                    bCmdBuffer = BitConverter.GetBytes((Int16)(piTableId));
                    Array.Copy(bCmdBuffer, 0, pbyteBuf, piBufSize, bCmdBuffer.Length);
                    piBufSize += bCmdBuffer.Length;
                }
                iIndex++;

                // Points are emitted axis by axis: all X values, then all Y, then all Z. Each is
                // an 8-byte command made of opcode, table slot and coordinate.
                for (int iTableAxis = 0; iTableAxis < 3; iTableAxis++)
                {
                    for (int iPoint = 0; iPoint < poCorrect.TotalPoints; iPoint++)
                    {
                        if (iIndex >= piIndexOpcode)
                        {
                            // The whole 8-byte command must fit before anything is written; on
                            // overflow the method stops with piIndexOpcode one below the unsent
                            // opcode. With a 1024-byte buffer, the first call writes 4 + 127 × 8 =
                            // 1020 bytes and stops at opcode 128, leaving piIndexOpcode at 127 so
                            // the next pass starts at 128.
                            if (piBufSize + 8 > pbyteBuf.Length)
                            {
                                // Set this opcode back from the index, so we know this didn't actually occur.
                                piIndexOpcode = iIndex - 1;

                                // Force a stop of the outer loop to buffer data.
                                return;
                            }

                            bCmdBuffer = BitConverter.GetBytes((UInt16)FPGAOpcodes.SetCorrectionTable);
                            Array.Copy(bCmdBuffer, 0, pbyteBuf, piBufSize, bCmdBuffer.Length);
                            piBufSize += bCmdBuffer.Length;

                            // The slot number is point plus axis times point count. With 100
                            // points, the Y value of point 5 goes to slot 105 and its Z value to
                            // slot 205. The slot is cast to Int16, so 3 × TotalPoints must stay
                            // below 32768 for slots to keep their values.
                            bCmdBuffer = BitConverter.GetBytes((Int16)(iPoint + (poCorrect.TotalPoints * iTableAxis)));
                            Array.Copy(bCmdBuffer, 0, pbyteBuf, piBufSize, bCmdBuffer.Length);
                            piBufSize += bCmdBuffer.Length;


                            Int32 iCoordinate = 0;
                            switch (iTableAxis)
                            {
                                case 0:
                                    {
                                        // The coordinate is clamped to the Int32 range before
                                        // Convert.ToInt32, which rounds halves to even, so 2.5
                                        // becomes 2 and 3.5 becomes 4.
                                        iCoordinate = Convert.ToInt32(Math.Max(Math.Min(((Point3D)poCorrect[iPoint]).X,Int32.MaxValue), Int32.MinValue));
                                    }
                                    break;
                                case 1:
                                    {
                                        iCoordinate = Convert.ToInt32(Math.Max(Math.Min(((Point3D)poCorrect[iPoint]).Y, Int32.MaxValue), Int32.MinValue));
                                    }
                                    break;
                                case 2:
                                    {
                                        iCoordinate = Convert.ToInt32(Math.Max(Math.Min(((Point3D)poCorrect[iPoint]).Z, Int32.MaxValue), Int32.MinValue));
                                    }
                                    break;
                            }
                            // The 4-byte coordinate follows the 2-byte opcode and 2-byte slot,
                            // completing the 8 bytes checked above.
                            bCmdBuffer = BitConverter.GetBytes(iCoordinate);
                            Array.Copy(bCmdBuffer, 0, pbyteBuf, piBufSize, bCmdBuffer.Length);
                            piBufSize += bCmdBuffer.Length;
                        }
                        iIndex++;
                    }
                }
                // Reaching the end sets the index to the total count, which ends the caller's
                // loop. For 100 points the index becomes 301, and the test 301 < 301 is false.
                piIndexOpcode = iIndex;
            }
            catch (Exception oEx)
            {
                // An exception is logged and not rethrown, so the caller sends whatever bytes were
                // placed before it.
                Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.ProcessCorrectData() - Exception error = " + oEx.Message));
                Logging.Instance.Log(LogLevel.Error, oEx.ToString());
            }
        }


        /// <summary>
        /// This method takes in any configuration, validates the settings in it and
        /// then converts it to opcodes that can be sent to the laser.
        /// 
        /// This will break out the opcodes if there is not enough buffer to put byte
        /// commands. Will only export one tables worth of commands at a time.
        /// </summary>
        /// <param name="poConfig"></param>
        /// <param name="piTableId"></param>
        private bool ProcessFixedData(BaseConfig poConfig, int piTableId)
        {
            Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessData() called.");
            try
            {
                bool bRetVal = true;

                // Variables to pass between our calls.
                Byte[] pBuffer = new Byte[maxBufferSize];
                int iBufferSize = 0;

                // Starts at -1 because each pass increments it first, so the first pass asks the
                // exporter for opcode 0. Exporters set it one below the first opcode that did not
                // fit, or to the total when they finish.
                int iIndexOpcode = -1;          // This represents which command to start at on next export.
                int iNumExportedOpcodes = 0;    // This represents the total opcodes to process.

                // Each pass builds one buffer-sized chunk and sends it, until the exporter reports
                // every opcode written or a send fails. A table of 301 opcodes with 1024-byte
                // buffers takes three passes of 1020, 1024 and 360 bytes.
                do
                {
                    iIndexOpcode++;
                    if (poConfig is ControlConfigReader)
                    {
                        ControlConfigReader oValues = (ControlConfigReader)poConfig;
                        // Interlock settings go to the FPGA link on every pass, before the control
                        // opcodes are built.
                        fpgaInterface.SetInterlockProperties(oValues.InterlockConfig);
                        Utilities.EngineUtil.ProcessControlData((ControlConfigReader)poConfig, ref pBuffer,
                                                    out iBufferSize, ref iIndexOpcode, out iNumExportedOpcodes);
                    }
                    else if (poConfig is LaserConfigReader)
                    {
                        Utilities.EngineUtil.ProcessLaserData((LaserConfigReader)poConfig, ref pBuffer,
                                                    out iBufferSize, ref iIndexOpcode, out iNumExportedOpcodes);
                    }
                    else if (poConfig is CorrTableReader)
                    {
                        ProcessCorrectData((CorrTableReader)poConfig, piTableId,
                                            ref pBuffer, out iBufferSize, ref iIndexOpcode, out iNumExportedOpcodes);
                    }
                    else if (poConfig is PerformanceMatrixData)
                    {
                        Utilities.EngineUtil.ProcessPerformanceData((PerformanceMatrixData)poConfig, ref pBuffer,
                                                    out iBufferSize, ref iIndexOpcode, out iNumExportedOpcodes);
                    }
                    else
                    {
                        // A config of any other type, including null, sends nothing and returns
                        // false.
                        return false;
                    }

                    // If this flag is set, write the data to a write file. 
                    if (AdminSettings.DataSettings.EnableStreamToFile)
                    {
                        // The stream file is opened once, truncating any earlier file of that
                        // name, and the writer is then kept for later calls. Every chunk sent
                        // afterwards is written to it, so one file collects all fixed-data chunks
                        // in send order.
                        if (m_oWriter == null)
                        {
                            m_oWriter = new System.IO.BinaryWriter(System.IO.File.Open(System.IO.Path.Combine(CommonSvrUtil.FullConfigPath, "Fixed_" + AdminSettings.DataSettings.StreamFile),
                                                                                        System.IO.FileMode.Create));
                        }

                        if (m_oWriter != null)
                        {
                            m_oWriter.Write(pBuffer, 0, iBufferSize);
                        }
                    }
                    // Send to the FPGA
                    bRetVal = fpgaInterface.SendData(pBuffer, iBufferSize);
                    // A failed send ends the loop after logging the FPGA message log, and the
                    // method returns false. Chunks already sent stay sent.
                    if (!bRetVal)
                    {
                        Logging.Instance.Log("DataThread.ProcessData() - " + fpgaInterface.MessageLog);
                    }
                    else
                    {
                        Logging.Instance.Log("DataThread.ProcessData() - Wrote {0} bytes.", iBufferSize);
                    }
                }
                while (iIndexOpcode < iNumExportedOpcodes && bRetVal!=false);

                return bRetVal;
            }
            catch (Exception oEx)
            {
                Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.ProcessData() - Exception error = " + oEx.Message));
                Logging.Instance.Log(LogLevel.Error, oEx.ToString());
            }

            return false;
        }

        /// <summary>
        /// Replaces the stored correction info with one parsed from XML. The stored info steers
        /// ProcessDataFile's table selection and which tables get transforms. When all three
        /// transform flags are set it is discarded, so later processing behaves as if no info had
        /// been given.
        /// </summary>
        public bool ProcessInformation(string pstrInfo)
        {
            Logging.Instance.Log(Logging.LogFlags.Debug, "DataThread.ProcessInformation() called.");
            try
            {
                m_oCurrentCorrectionInfo = new AtUpdateCorrInfo();
                m_oCurrentCorrectionInfo.FromXML(pstrInfo);

                if ((int)m_oCurrentCorrectionInfo.ApplyTransforms == 0x7)
                {   // 7 = Rot | Gain | Offset
                    m_oCurrentCorrectionInfo = null;
                }

                return true;
            }
            catch (Exception oEx)
            {
                Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.ProcessInformation() - Exception error = " + oEx.Message));
                Logging.Instance.Log(LogLevel.Error, oEx.ToString());
            }

            return false;
        }

        /// <summary>
        /// Builds the settings applied to one correction table. It starts from a fresh
        /// UserConfigReader, adds the lens offsets and rotation for that table, replaces the gains
        /// with the lens gains, then adds the user config through the reader's + operator. The
        /// result is split by ExtractOrientationandOffset, which for table 1 sends performance data
        /// as a side effect. A table number other than 1 or 2 gets no lens values.
        /// </summary>
        private UserConfigReader ParseTransformLensValues(int piTableNumber)
        {
            UserConfigReader oRetVal = new UserConfigReader();
            try
            {

                if (CurrentLens != null)
                {
                    if (piTableNumber == 1)
                    {
                        oRetVal.XOffset += CurrentLens.Table1XOffset;
                        oRetVal.YOffset += CurrentLens.Table1YOffset;
                        oRetVal.XGain = CurrentLens.Table1XGain;
                        oRetVal.YGain = CurrentLens.Table1YGain;
                        oRetVal.Rotation += CurrentLens.Table1Rotation;
                    }
                    else if (piTableNumber == 2)
                    {
                        oRetVal.XOffset += CurrentLens.Table2XOffset;
                        oRetVal.YOffset += CurrentLens.Table2YOffset;
                        oRetVal.XGain = CurrentLens.Table2XGain;
                        oRetVal.YGain = CurrentLens.Table2YGain;
                        oRetVal.Rotation += CurrentLens.Table2Rotation;
                    }
                }

                if (CurrentUser != null)
                {
                    oRetVal += CurrentUser;
                }
            }
            catch (Exception oEx)
            {
                Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.CorrTransformValues() - Exception error = " + oEx.Message));
                Logging.Instance.Log(LogLevel.Error, oEx.ToString());
            }

            // Runs even after an exception above, on whatever values were gathered by then.
            ExtractOrientationandOffset(oRetVal, piTableNumber);
            return oRetVal;

        }
        /// <summary>
        /// For table 1, moves whole 90-degree rotation steps and the X, Y and Z offsets out of the
        /// reader into a PerformanceMatrixData and sends it. Only the remaining rotation and zero
        /// offsets are left for the table transform. For any other table, rotation is set to 0 and
        /// the offsets stay in place.
        /// </summary>
        private void ExtractOrientationandOffset(UserConfigReader poReader, int tableNumber)
        {
            try
            {
                if (tableNumber == 1)
                {
                    PerformanceMatrixData PerformanceOffsets = new PerformanceMatrixData();
                    // With no performance file loaded, the values of a new one (no offsets, every
                    // factor 1) are combined, so the quadrant and offsets still go out.
                    PerformanceMatrixData oPerformance = CurrentPerformance ?? new PerformanceMatrixData();

                    // Negative angles are wrapped once into the positive range. For example, -100
                    // becomes 260, which the branches below turn into orientation 180 with 80
                    // degrees left on the reader.
                    if (poReader.Rotation < 0)
                    {
                        poReader.Rotation = (360 + poReader.Rotation);
                    }

                    // 3rd
                    if (poReader.Rotation >= 270)
                    {
                        // The largest step is checked first: 300 gives orientation 270 and leaves
                        // 30, while 45 gives orientation 0 and leaves 45.
                        PerformanceOffsets.FieldOrientation = 270;
                        poReader.Rotation -= 270;
                    }
                    // 2nd
                    else if (poReader.Rotation >= 180)
                    {
                        PerformanceOffsets.FieldOrientation = 180;
                        poReader.Rotation -= 180;
                    }
                    // 1st
                    else if (poReader.Rotation >= 90)
                    {
                        PerformanceOffsets.FieldOrientation = 90;
                        poReader.Rotation -= 90;
                    }
                    else
                    {
                        PerformanceOffsets.FieldOrientation = 0;
                    }

                    // Each offset adds the loaded performance offset to the combined lens and user
                    // offset, narrowed to Int16; for example, 100 plus -30 sends 70. The reader's
                    // offset is then zeroed so the table transform does not apply it a second
                    // time.
                    PerformanceOffsets.XOffset = (Int16)(oPerformance.XOffset + poReader.XOffset);
                    poReader.XOffset = 0;

                    PerformanceOffsets.YOffset = (Int16)(oPerformance.YOffset + poReader.YOffset);
                    poReader.YOffset = 0;


                    PerformanceOffsets.ZOffset = (Int16)(oPerformance.ZOffset + poReader.ZOffset);
                    poReader.ZOffset = 0;

                    // Percent values pass through unchanged from the loaded performance data.
                    PerformanceOffsets.LaserPowerPercent = oPerformance.LaserPowerPercent;
                    PerformanceOffsets.MarkSpeedPercent = oPerformance.MarkSpeedPercent;
                    PerformanceOffsets.PeriodPercent = oPerformance.PeriodPercent;
                    PerformanceOffsets.PulseWidthPercent = oPerformance.PulseWidthPercent;

                    // Sent immediately, before the correction table these settings belong to.
                    ProcessFixedData(PerformanceOffsets, 0);
                }
                else
                {
                    // Table 2 keeps no rotation at all; only table 1's quadrant reaches the FPGA,
                    // through the performance data.
                    poReader.Rotation = 0;
                }
            }
            catch (Exception oEx)
            {
                Logging.Instance.Log(LogLevel.Error, String.Format("DataThread.ExtractOrientationandOffset() - Exception error = " + oEx.Message));
                Logging.Instance.Log(LogLevel.Error, oEx.ToString());
            }

        }


        /// <summary>
        /// Builds performance data from the loaded performance file plus lens table 1's rotation
        /// quadrant and X and Y offsets, without user values. Unlike ExtractOrientationandOffset,
        /// it only picks the quadrant and does not subtract it from anything. If the lens or
        /// performance file is not loaded, the code throws inside; the catch returns null, and
        /// ProcessFixedData then returns false without sending.
        /// </summary>
        private PerformanceMatrixData CombineLensTable1Values()
        {
            try
            {

                float fRotation = CurrentLens.Table1Rotation;

                PerformanceMatrixData PerformanceOffsets = new PerformanceMatrixData();

                if (fRotation < 0)
                {
                    fRotation = 360 + fRotation;
                }

                // 3rd
                if (fRotation >= 270)
                {
                    PerformanceOffsets.FieldOrientation = 270;
                }
                // 2nd
                else if (fRotation >= 180)
                {
                    PerformanceOffsets.FieldOrientation = 180;
                }
                // 1st
                else if (fRotation >= 90)
                {
                    PerformanceOffsets.FieldOrientation =  90;
                }
                else
                {
                    PerformanceOffsets.FieldOrientation = 0;
                }

                // The Z offset and the percentages come from the performance file alone; only X
                // and Y include the lens values.
                PerformanceOffsets.XOffset = (Int16)(CurrentPerformance.XOffset + CurrentLens.Table1XOffset);
                PerformanceOffsets.YOffset = (Int16)(CurrentPerformance.YOffset + CurrentLens.Table1YOffset);
                PerformanceOffsets.ZOffset = CurrentPerformance.ZOffset;

                PerformanceOffsets.LaserPowerPercent = CurrentPerformance.LaserPowerPercent;
                PerformanceOffsets.MarkSpeedPercent = CurrentPerformance.MarkSpeedPercent;
                PerformanceOffsets.PeriodPercent = CurrentPerformance.PeriodPercent;
                PerformanceOffsets.PulseWidthPercent = CurrentPerformance.PulseWidthPercent;

                return PerformanceOffsets;
                
            }
            catch (Exception oEx)
            {
                Logging.Instance.Log(LogLevel.Error, String.Format("LECHAL.CombineLensTable1Values() - Exception error = " + oEx.Message));
                Logging.Instance.Log(LogLevel.Error, oEx.ToString());
                return null;
            }
 
        }


        /// <summary>
        /// Opens a PLI connection and asks it to reset the board.
        /// </summary>
        public void ResetBoard()
        {
            // reset the PLI
            Utilities.PLI pli = new Utilities.PLI();
            pli.Connect();
            pli.ResetBoard();
        }

        /// <summary>
        /// Opens a PLI connection, switches USB port power and disconnects, all within this one
        /// call.
        /// </summary>
        public void setUSBPower(bool state)
        {
            // switch power of the USB ports
            Utilities.PLI pli = new Utilities.PLI();

            pli.Connect();
            pli.setUSBPower(state);
            pli.Disconnect();
            
        }   

        /// <summary>
        /// Each of these setters changes its matrix in place and recomputes HardwareMatrix right
        /// away, so HardwareMatrix follows every change made through them.
        /// </summary>
        public void SetAlignMatrix(double A, double B, double C, double D, double Xo, double Yo)
        {
            AlignMatrix.SetMatrix(A, B, C, D, Xo, Yo);
            UpdateHardwareMatrix();
        }

        public void SetObjectMatrix(double A, double B, double C, double D, double Xo, double Yo)
        {
            ObjectMatrix.SetMatrix(A, B, C, D, Xo, Yo);
            UpdateHardwareMatrix();
        }

        public void SetStepRepeatMatrix(double A, double B, double C, double D, double Xo, double Yo)
        {
            StepRepeatMatrix.SetMatrix(A, B, C, D, Xo, Yo);
            UpdateHardwareMatrix();
        }

        /// <summary>
        /// Combines the object, align and step-repeat matrices in that order with the Matrix *
        /// operator. The result is assigned through the property, which swaps the held object.
        /// </summary>
        public void UpdateHardwareMatrix()
        {
            HardwareMatrix = ObjectMatrix * AlignMatrix * StepRepeatMatrix;
        }

        /// <summary>
        /// Re-sends the loaded performance data as it is, without the lens merge done when a
        /// performance file is processed. A null CurrentPerformance makes ProcessFixedData return
        /// false and send nothing.
        /// </summary>
        public void UpdatePerformanceMatrix()
        {
            ProcessFixedData(CurrentPerformance, 0);
        }

        public void SavePerformanceMatrixToFile()
        {
            // The saved file uses the performance data's default name prefixed with LEC, in the
            // config folder. Any existing file of that name is deleted first and then recreated
            // from the XML form. CurrentPerformance has to be loaded, since nothing here catches
            // exceptions.
            string dataFile = System.IO.Path.Combine(CommonSvrUtil.FullConfigPath, "LEC" + CurrentPerformance.DefaultFileName);
            if (System.IO.File.Exists(dataFile))
            {
                System.IO.File.Delete(dataFile);
            }
            XmlUtil.CreateXML(dataFile, CurrentPerformance.ToXML(0));

        }
 
        /// <summary>
        /// The queue and command-processing calls here pass straight to the FPGA link.
        /// </summary>
        public void EnableFPGAEventQueue(bool enableEvents)
        {
            fpgaInterface.EnableMsgQueue(enableEvents);
        }

        public void ClearFPGAEventQueue()
        {
            fpgaInterface.ClearMessageQueue();
        }
        
	public void ClearFPGAExceptionEventQueue()
        {
            fpgaInterface.ClearExceptMessageQueue();
        }
        
	public void StartCommandProcessing(bool startFlag)
	{
	    fpgaInterface.StartCommandProcessing(startFlag);
	}

        /// <summary>
        /// Returns the same value LoadDefaultSettings uses as the chunk size for fixed-data sends.
        /// </summary>
        public UInt32 GetOptimumSegmentSize()
        {
            return fpgaInterface.SegmentSize;
        }

        /// <summary>
        /// Only COM1: and COM2: are tracked. A request for either while it is marked open returns
        /// null, and any other name is opened each time without tracking. Names must match exactly,
        /// colon included.
        /// </summary>
        public Port GetCOMPort(string comPort, DetailedPortSettings portSettings)
        {
            if (comPort == "COM1:" && com1Connected == true)
            {
                return null;
            }

            if (comPort == "COM2:" && com2Connected == true)
            {
                return null;
            }

            // Finally create and return the Port object.
            Port newPort = new Port(comPort, portSettings);

            // If we were not successful, then return null and allow calling function to handle the error.
            if (newPort == null)
            {
                return null;
            }

            // The open flag is set from the port's reported name, after construction has finished.
            if (newPort.PortName == "COM1:")
            {
                com1Connected = true;
            }

            if (newPort.PortName == "COM2:")
            {
                com2Connected = true;
            }

            return newPort;
        }

        /// <summary>
        /// Clears the open flag before closing, so the port name is free even if Close returns
        /// false. The port object is disposed either way, and Close's result is returned.
        /// </summary>
        public bool CloseCOMPort(Port portObject)
        {
            if (portObject.PortName == "COM1:")
            {
                com1Connected = false;
            }

            if (portObject.PortName == "COM2:")
            {
                com2Connected = false;
            }

            bool retVal = portObject.Close();
            portObject.Dispose();

            return retVal;
        }

        // The following methods are used to communicate the state of hardware and interlocks.
        public UInt32 CalcQualifiedInterlocks(UInt32 uiInterlockBits)
        {
            return fpgaInterface.CalcQualifiedInterlocks(uiInterlockBits);
        }

        /// <summary>
        /// Returns true whatever the FPGA call does; its outcome is not reported to the caller.
        /// </summary>
        public bool SetCachedInterlockSetting()
        {
            fpgaInterface.SetCachedInterlockSetting();

            return true;
        }

        public bool SetInterlockEnable(Byte bConfig)
        {
            fpgaInterface.SetInterlockEnable(bConfig);

            return true;
        }
        /// <summary>
        /// Method used to suspend the A/C job
        /// </summary>
        /// <returns>true if the suspend was successful, otherwise false</returns>
        public bool SuspendJob()
        {
            // Returns the FPGA link's suspend result unchanged; ResumeJob does the same for
            // resume.
            return fpgaInterface.SuspendJob();
        }
        /// <summary>
        /// Method used to resume the A/C job
        /// </summary>
        /// <returns>true if the resume was successful, otherwise false</returns>
        public bool ResumeJob()
        {
            return fpgaInterface.ResumeJob();
        }

        #endregion Methods

        // This ENUM defines the possible job execution states that are reported to
        //  App through the FPGA InterruptDispatch method.
        internal enum FPGAAppEvents
        {
            /// <summary>
            /// Consecutive event codes from 0 to 16. The last two have names matching the
            /// bFixDataProcessed and DoGetRegisters properties.
            /// </summary>
            BeginJob            = 0,
            EndJob              = 1,
            BeginObject         = 2,
            EndObject           = 3,
            BeginTask           = 4,
            EndTask             = 5,
            MarkProgress        = 6,
            CycleProgress       = 7,
            UpdateDetect        = 8,
            UpdateCycleTime     = 9,
            UpdateObjectTime    = 10,
            JobAbort            = 11,
            ConnectionLost      = 12,
            Error               = 13,
            DriverError         = 14,
            FixDataProcessed    = 15,
            GetRegisters        = 16
        }

        /// <summary>
        /// ILLEGAL and LAST bound the event range, with the four real kinds numbered 0 to 3 between
        /// them.
        /// </summary>
        internal enum MecFPGAEvent
        {
            MecFPGAEvent_ILLEGAL    = -1,
            MecFPGAEvent_MSG        = 0,
            MecFPGAEvent_EXCPTMSG   = 1,
            MecFPGAEvent_WDOG       = 2,
            MecFPGAEvent_DATA       = 3,
            MecFPGAEvent_LAST       = 4
        }

    }
}
