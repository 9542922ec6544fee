namespace CalriNo.LECHardwareAbstraction
{
    /// <summary>
    /// The HAL's register map of the FPGA board: each value is the register's index in the block
    /// of 42 registers the board reports (see FPGA.GetAllRegisters and MecRegisters). Positions
    /// are kept in the low 16 bits.
    /// </summary>
    public enum MecFPGARegister
    {
        /// <summary>Status: bits 31:16 the last job marker, bits 12:9 the qualified interlocks.</summary>
        IRQSTAT = 0x03,
        /// <summary>Count of the opcodes the board has executed.</summary>
        MLPC = 0x10,
        /// <summary>Actual X and Y position of the scan head.</summary>
        MKCOMPSTATUS = 0x12,
        MCDATA = 0x13,
        /// <summary>Digital inputs: bits 3:0 the inputs, bits 9:6 the qualified interlocks.</summary>
        DinRegister = 0x20,
        INPORTI = 0x20,
        /// <summary>Commanded X and Y position of the last jump or mark.</summary>
        PCXPOS = 0x25,
        PCYPOS = 0x26
    }
}
