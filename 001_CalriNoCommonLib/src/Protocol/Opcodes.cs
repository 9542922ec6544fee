#pragma warning disable 1591
using System;
using System.Runtime.InteropServices;

namespace CalriNo.CommonLib.Protocol
{
    #region AbortReason
    /// <summary>
    /// Stub for AbortReason.
    /// 
    /// Integrate with the CLaserData library to remove.
    /// </summary>
    public enum AbortReason : int
    {
        Job = 0,
        Terminate = 1,
        Cancel = 2
    }
    #endregion

    #region MarkerType
    /// <summary>
    /// Stub for Marker.
    /// 
    /// Integrate with the CLaserData library to remove.
    /// </summary>
    public enum MarkerType : int
    {
        CyclePercent,
        ObjectPercent
    }
    #endregion

    /// <summary>
    /// Stub for AdjustType.
    /// 
    /// Integrate with the CLaserData library to remove.
    /// </summary>
    public enum AdjustType : int
    {
        Normal,
        ClearOnAbort
    }

    #region PriorityIDs
    /// <summary>
    /// PriorityIDs Enum.
    /// </summary>
    public enum PriorityIDs : int
    {
        /// <summary>
        /// -1 marks an unresolved priority. Values after Abort count up from 1111, so Alive is 1112
        /// and Restart is 1120.
        /// </summary>
        Unknown = -1,
        Abort = 1111,
        Alive,
        Adjust,
        Run,
        Update,
        Suspend,
        Resume,
        Registers,
        Interlocks,
        Restart,
    } 
    #endregion

    #region ServerEvents

    /// <summary>
    /// Definition of Server Events.
    /// </summary>
    [ComVisible(false)]
    public enum ServerEvents : int
    {
        /// <summary>
        /// Values are sent as numbers. Device faults use the 9000–9105 range, bracketed by Start
        /// and End.
        /// </summary>
        BufferFull = 8001,

        Start = 9000,
        ProcessAbort = 9001,
        FifoEmptyTimeout = 9002,
        EventTimeout = 9003,
        BadOpcode = 9004,
        FirmwareBug = 9005,
        WriteDigitalBad = 9006,
        SetLaserPowerBad = 9007,
        SetCorrectionTableBad = 9008,
        SetLaserPulseBad = 9009,
        WaitForIOBad = 9010,
        WaitForIOTimeout = 9011,
        SetLaserStandbyBad = 9012,
        CPLDTimeout = 9013,
        LaserActiveTimeout = 9014,
        
        ServoFault = 9020,
        Interlock = 9021,

        SetMblazeRegBad = 9101,
        GetMblazeRegBad = 9102,
        SetDACValueBad = 9103,
        GetCorrectionTableBad = 9104,

        End = 9105,
        

        /// <summary>
        /// Generic error value outside the 9000 range.
        /// </summary>
        Error = 42616
    }
    #endregion

    #region Opcode Collections
    #region WinLase Opcodes
    /// <summary>
    /// Definition of all WinLase Opcodes.
    /// </summary>
    [ComVisible(false)]
    public enum WinLaseOpcodes:int
    {
        /// <summary>
        /// Numbering is contiguous from 0 to 30. Inserting a member would shift every value after
        /// it.
        /// </summary>
        JumpAbs = 0,
        LaserOn = 1,
        LongDelay = 2,
        MarkAbs = 3,
        PolaAbs = 4,
        PolbAbs = 5,
        PolcAbs = 6,
        SetPen = 7,
        EndList = 8,
        PlaceholdLaserOn = 9,
        SetSpeed = 10,
        WriteAnalog = 11,
        WriteDigital = 12,
        BeginCharacter = 13,
        EndCharacter = 14,
        TextRadius = 15,
        TextAscent = 16,
        TextDescent = 17,
        BeginPixels = 18,
        EndPixels = 19,
        LaserSignalOn = 20,
        LaserSignalOff = 21,
        JumpFire =	22,
        BeginCircle  =  23,
        EndCircle	 = 24,
        BeginText	 =  25,
        EndText = 26,
        JumpCircleStart	 =27,
	    JumpCircleEnd	 =28,
	    StepMotor =	29,
	    WaitForIO =	30
    }
    #endregion

    #region LEC Opcodes
    [ComVisible(false)]
    public enum LECOpcodes : int
    {
        /// <summary>
        /// Negative values mark opcodes that have no device equivalent (Unknown) or that are
        /// dropped (Skip).
        /// </summary>
        Unknown = -2,
        Skip = -1,

        /// <summary>
        /// These values are the device's opcode numbers and must match it exactly. They are not
        /// derived from the WinLase numbering, although some, such as LaserSignalOn, share the same
        /// number.
        /// </summary>
        JumpAbs = 45056,
        LaserOn = 12289,
        LongDelay = 12290,
        MarkAbs = 45059,
        WriteAnalog = 16395,
        WriteDigital = 16396,
        LaserSignalOn = 20,
        LaserSignalOff = 21,
        ApplicationEvent = 20544,
        
        BeginJob = 65,
        EndJob = 66,
        JobMarker = 4163,

        SetMarkSpeed = 16640,
        SetJumpSpeed = 16641,
        SetPMMarkSpeedPct = 12579,
        
        SetLaserPower = 4354,
        SetLaserOffDelay = 4355,
        SetPMLaserPowerPct = 12580,
        SetLaserOnDelay = 8452,

        SetWobble = 4357,
        WobbleEnable = 4358,

        SetRaster = 24838,
        SetRasterLine = 33031,

        SetResetJump = 264,
        SetPMFieldOffset= 24871,
        SetPMFieldOrientation = 4392,

        SetMotfMode = 4361,
        SetMotfDirection = 4363,
        EnableMotf = 4364,
        SetLaserPowerChangeDelay = 12553,
        SetMotfCalFactor = 12554,

        WaitForMotfCount = 12557,
        MotfResetJump = 28942,

        SetCorrectionTable = 20753,
        SetActiveCorrectionTable = 4370,

        SetFIFOCounter = 4371, 
        SetLaserModeConfig = 4372,
        SetLaserTiming = 4373,

        SetLaserPulse = 37142,
        SetLaserStandby = 37143,
        SetPMPulseWidthPct = 12581,
        SetPMPulsePeriodPct = 12582,

        SetLaserFPK = 16664,
        SetLaserModDelay = 4377,
        SetEnableLaser = 4378,
        SetLaserEnableDelay = 4379,
        SetLaserEnableTimeout = 4380,
        SetGalvoDACConfig = 4381,

        WaitForIO = 37151,
        SetLaserPipelineDelay = 4384,
        SetMicrovectorDelay = 4385,
        SetServoConfig = 4386,

        OutputTDData = 21504,   // new td protocol
        OutputDrawList = 5121,

        /// <summary>Set the default polygon corner delay in microseconds.</summary>
        SetPolyDelay = 300,

        /// <summary>If enabled, this specifies that the polygon delay for the current
        /// line segment is a function of the turn angle between the current
        /// line segment and the previous one.</summary>
        SetVariPolyDelayFlag = 301,

        /// <summary>Set the default jump delay in microseconds.</summary>
        SetJumpDelay = 302,

        /// <summary>If enabled, this specifies that the jump delay for the current
        /// line segment is a function of the travelling distance between the current
        /// line segment and the previous one.</summary>
        SetVariJumpDelay = 303,

        /// <summary>Set the delay in microseconds at mark end.</summary>
        SetMarkDelay = 304,

        /// <summary>Select a pen from the pen table. The parameter is the pen index.
        /// All the pen settings are changed by this. It is considered a laser
        /// control opcode because of the way it affects mark speed, power, etc.</summary>
        SetPen = 305,

        /// <summary>Indicate the start of a bitmap scanning line. Parameters are
        /// length in pixels (x component of position), number of bits expressed
        /// as a power of two (y component of position), and the repeat index for
        /// multiple passes (z component of position). </summary>
        BeginPixels = 306,

        /// <summary>Indicate the end of a bitmap scanning line.</summary>
        EndPixels = 307,

        /// <summary>Indicate drawing from center counter-clockwise a circle on
        /// jump only at this time.</summary>
        JumpCircleStart = 308,

        /// <summary>Indicate the finish of drawing a full circle on jump.</summary>
        JumpCircleEnd = 309,

        /// <summary>Move a stepper motor the specified number of steps and wait
        /// before starting the next mark.</summary>
        StepMotor = 310,

        /// <summary>Job set-up commands of the PC session (AtJob): external start mode and its
        /// configuration, motor-on-the-fly velocity calibrate and restore, list processing
        /// period.</summary>
        ExternalStart = 311,
        ExternalStartConfig = 312,
        CalibrateXPIYVelocity = 313,
        RestoreXPIYVelocity = 314,
        SetListProcPeriod = 315
    }

    /// <summary>First parameter of ExternalStart.</summary>
    public enum LECExternalStartType : short
    {
        LEC_ES_MODE = 0
    }

    /// <summary>Parameter of CalibrateXPIYVelocity.</summary>
    public enum LECXPIMotorVelocitySet : short
    {
        LEC_XPI_VELOCITY_CALIBRATE = 0
    }

    /// <summary>Hardware that WaitForIO waits on.</summary>
    public enum LECHardware : short
    {
        LEC_XML_SERVO = 0
    }
    #endregion

    #region MECFPGARegisters
    /// <summary>
    /// FPGA register opcodes.
    /// </summary>
    public enum MecFPGARegister
    {
        /// <summary>
        /// Sentinel for no register.
        /// </summary>
        MecReg_ILLEGAL = -1,

        /// <summary>
        /// Register numbers must match the FPGA address map.
        /// </summary>
        MecReg_CMDFIFOPEEK = 0x00,
        MecReg_CONFIG = 0x01,
        MecReg_CONTROL = 0x02,
        MecReg_STATUS = 0x03,
        MecReg_INTR2FPGACS = 0x04,
        MecReg_INTR2FPGACOM = 0x05,
        MecReg_INTR2FPGADATA = 0x06,
        MecReg_INTR2FPGAREPLY = 0x07,
        MecReg_INTR2ARMCS = 0x08,
        MecReg_INTR2ARMCOM1 = 0x09,
        MecReg_INTR2ARMDATA1 = 0x0A,
        MecReg_INTR2ARMREPLY1 = 0x0B,
        MecReg_INTR2ARMCOM2 = 0x0C,
        MecReg_INTR2ARMDATA2 = 0x0D,
        MecReg_INTR2ARMREPLY2 = 0x0E,
        MecReg_CURRENTCMD = 0x0F,
        MecReg_CURRENTCMDCOUNT = 0x10,
        MecReg_CURRENTSERVO = 0x11,
        MecReg_CURRENTDACX = 0x12,
        MecReg_CURRENTDACY = 0x13,
        MecReg_CURRENTDACZ = 0x14,
        MecReg_CURRENTT1DAC = 0x15,
        MecReg_CURRENTT2DAC = 0x16,
        MecReg_CURRENTXY2CTRL = 0x17,
        MecReg_CURRENTXY2CHAN1 = 0x18,
        MecReg_CURRENTXY2CHAN2 = 0x19,
        MecReg_CURRENTXY2CHAN3 = 0x1A,
        MecReg_CURRENTXY2STAT = 0x1B,
        MecReg_CURRENTLSRCTRL = 0x1C,
        MecReg_CURRENTLSRPOWER = 0x1D,
        MecReg_CURRENTLSRFREQ = 0x1E,
        MecReg_CURRENTMOTF = 0x1F,
        MecReg_CURRENTDIO = 0x20,
        MecReg_CURRENTARMGPIO = 0x21,
        MecReg_CURRENTTIMESTAMP = 0x22,
        MecReg_FPGASYNC = 0x23,
        MecReg_FPGAECHO = 0x24,
        MecReg_CURRENTVECTX = 0x25,
        MecReg_CURRENTVECTY = 0x26,
        MecReg_CURRENTVECTZ = 0x27,
        MecReg_MICROSTEPMISSCOUNT = 0x28,
        MecReg_CMDFIFODATA = 0x29,
        /// <summary>
        /// Equals the number of real registers, 0x00 through 0x29, which is 42. ALL comes after it
        /// as a request for every register.
        /// </summary>
        MecReg_LAST = 0x2A,
        MecReg_ALL = 0x2B
    } 
    #endregion
    #endregion

}
#pragma warning restore 1591
