/*
 * Gathers a controller status snapshot. The Data getter fills a CommonLib StatInfoData from the
 * other properties and returns its byte form, and Opcode reports ServerAdData.StatList. Each
 * property reads the hardware at the moment it is read: temperature through a short-lived PLI
 * connection, the rest from FPGA registers through LECHAL.Instance. Nothing is cached, so two
 * reads can differ. Each getter catches exceptions, logs them and returns 0, or null for Data,
 * instead of throwing.
 */
using System;
using CalriNo.LECHardwareAbstraction;
using CalriNo.LECHardwareAbstraction.Utilities;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;

namespace CalriNo.LECHardwareAbstraction.Utilities
{
	/// <summary>
	/// Snapshot of the controller status.
	/// </summary>
	public class StatusInfo
	{
		public StatusInfo()
		{}

        /// <summary>
        /// Reads each property once, in the order below, so the fields come from separate register
        /// reads rather than one capture. JobMarker and Interlock each read IRQSTAT on their own.
        /// </summary>
        public byte[] Data
        {
            get
            {
                try
                {
                    CalriNo.CommonLib.Protocol.StatInfoData StatusInfoData = new CalriNo.CommonLib.Protocol.StatInfoData();
                    // Convert.ToInt16 rounds the temperature to the nearest whole number with ties
                    // to even (40.5 gives 40, 41.5 gives 42). It throws for values outside the
                    // short range, and the catch turns that into a null result.
                    StatusInfoData.ControllerTemperatureStatus = Convert.ToInt16(this.ControllerTemperature);
                    StatusInfoData.XActualPosition = this.ActXPosition;
                    StatusInfoData.YActualPosition = this.ActYPosition;
                    StatusInfoData.XPosition = this.XPosition;
                    StatusInfoData.YPosition = this.YPosition;
                    StatusInfoData.JobMarker = this.JobMarker;
                    StatusInfoData.JobDataCounter = this.JobDataCounter;
                    StatusInfoData.Interlock = this.Interlock;
                    StatusInfoData.CurrentDIO = this.CurrentDIO;
                    return StatusInfoData.ToBytes();        // convert to bytes
                }
                catch (System.Exception ex)
                {
                    Logging.Instance.Log(Logging.LogLevel.Detailed, string.Format("StatusInfo.Data Property - Exception error = " + ex.Message));
                    Logging.Instance.Log(Logging.LogLevel.Detailed, ex.ToString());
                }
                // Reached only after an exception, so callers get null instead of a byte array.
                return null;
            }
        }

        public uint Opcode
        {
            get
            {
                // The same constant for every instance; it does not depend on any register read.
                return ServerAdData.StatList;
            }
        }

        /// <summary>
        /// Opens, reads and closes the PLI driver on every read. If Connect or getTemperature
        /// fails, it logs and returns 0.
        /// </summary>
        public float ControllerTemperature
        {
            get
            {
                try
                {
                    float temp = 0;
                    PLI oPLI = new PLI();
                    if (oPLI.Connect() == false)
                    {
                        Logging.Instance.Log(string.Format("StatusInfo.ControllerTemperature Property - Error connecting to PLI driver"));
                    }
                    else
                    {
                        if (oPLI.getTemperature(ref temp) == false)
                        {
                            Logging.Instance.Log(string.Format("StatusInfo.ControllerTemperature Property - Error reading temperature"));
                        }
                    }
                    // Runs on every path, including a failed Connect, where Disconnect only notes
                    // that no handle is open.
                    oPLI.Disconnect();
                    return temp;
                }
                catch (System.Exception ex)
                {
                    Logging.Instance.Log(Logging.LogLevel.Detailed, string.Format("StatusInfo.ControllerTemperature Property - Exception error = " + ex.Message));
                    Logging.Instance.Log(Logging.LogLevel.Detailed, ex.ToString());
                }
                return 0;
            }
        }

        public short ActXPosition
        {
            get
            {
                try
                {
                    int mkdata = LECHAL.Instance.fpgaInterface.GetRegister(MecFPGARegister.MKCOMPSTATUS);
                    // Keeps the low 16 bits of MKCOMPSTATUS and reads them as signed; for example,
                    // 0x0001FFFF gives -1.
                    return (short)(mkdata & 0xFFFF);

                }
                catch (System.Exception ex)
                {
                    Logging.Instance.Log(Logging.LogLevel.Detailed, string.Format("StatusInfo.ActXPosition Property - Exception error = " + ex.Message));
                    Logging.Instance.Log(Logging.LogLevel.Detailed, ex.ToString());
                }
                return 0;
            }
        }

        public short ActYPosition
        {
            get
            {
                try
                {
                    int mkdata = LECHAL.Instance.fpgaInterface.GetRegister(MecFPGARegister.MCDATA);
                    // The Y value comes from MCDATA, again taking the low 16 bits read as signed.
                    return (short)(mkdata & 0xFFFF);
                }
                catch (System.Exception ex)
                {
                    Logging.Instance.Log(Logging.LogLevel.Detailed, string.Format("StatusInfo.ActYPosition Property - Exception error = " + ex.Message));
                    Logging.Instance.Log(Logging.LogLevel.Detailed, ex.ToString());
                }
                return 0;
            }
        }

        public ushort JobMarker
        {
            get
            {
                try
                {
                    // bits 31:16 Location Program Done Marker
                    int mkdata = LECHAL.Instance.fpgaInterface.GetRegister(MecFPGARegister.IRQSTAT);
                    // The shift moves bits 31:16 down and the ushort cast keeps only those; for
                    // example, 0xABCD1234 gives 0xABCD.
                    return (ushort)(mkdata >> 16);
                }
                catch (System.Exception ex)
                {
                    Logging.Instance.Log(Logging.LogLevel.Detailed, string.Format("StatusInfo.JobMarker Property - Exception error = " + ex.Message));
                    Logging.Instance.Log(Logging.LogLevel.Detailed, ex.ToString());
                }
                return 0;
            }
        }

        public int JobDataCounter
        {
            get
            {
                try
                {
                    // The MLPC register value is returned whole, with no masking.
                    return LECHAL.Instance.fpgaInterface.GetRegister(MecFPGARegister.MLPC);
                }
                catch (System.Exception ex)
                {
                    Logging.Instance.Log(Logging.LogLevel.Detailed, string.Format("StatusInfo.JobDataCounter Property - Exception error = " + ex.Message));
                    Logging.Instance.Log(Logging.LogLevel.Detailed, ex.ToString());
                }
                return 0;
            }
        }

        public short XPosition
        {
            get
            {
                try
                {
                    int mkdata = LECHAL.Instance.fpgaInterface.GetRegister(MecFPGARegister.PCXPOS);
                    // The cast keeps the low 16 bits of PCXPOS as a signed value; PCYPOS is
                    // handled the same way below.
                    return (short)mkdata;
                }
                catch (System.Exception ex)
                {
                    Logging.Instance.Log(Logging.LogLevel.Detailed, string.Format("StatusInfo.XPosition Property - Exception error = " + ex.Message));
                    Logging.Instance.Log(Logging.LogLevel.Detailed, ex.ToString());
                }
                return 0;
            }
        }

        public short YPosition
        {
            get
            {
                try
                {
                    int mkdata = LECHAL.Instance.fpgaInterface.GetRegister(MecFPGARegister.PCYPOS);
                    return (short)mkdata;
                }
                catch (System.Exception ex)
                {
                    Logging.Instance.Log(Logging.LogLevel.Detailed, string.Format("StatusInfo.YPosition Property - Exception error = " + ex.Message));
                    Logging.Instance.Log(Logging.LogLevel.Detailed, ex.ToString());
                }
                return 0;
            }
        }
        public ushort Interlock	    // 4 interlock bits
        {
            get
            {
                try
                {
                    // bits 12:9 Location Program Interlock Data
                    int mkdata = LECHAL.Instance.fpgaInterface.GetRegister(MecFPGARegister.IRQSTAT);
                    // Example: IRQSTAT 0x00001600 masks to 0x1600 and shifts to 0xB (11). Results
                    // range from 0 to 15.
                    return (ushort)((mkdata & 0x00001E00) >> 9);        // bits: 4 bits 12:9 
                }
                catch (System.Exception ex)
                {
                    Logging.Instance.Log(Logging.LogLevel.Detailed, string.Format("StatusInfo.Interlock Property - Exception error = " + ex.Message));
                    Logging.Instance.Log(Logging.LogLevel.Detailed, ex.ToString());
                }
                return 0;
            }
        }

        public uint CurrentDIO
        {
            get
            {
                try
                {
                    int mkdata = LECHAL.Instance.fpgaInterface.GetRegister(MecFPGARegister.INPORTI);
                    // The 32 input bits are reinterpreted as unsigned, so with bit 31 set the
                    // result is above int.MaxValue rather than negative.
                    return (uint)mkdata;
                }
                catch (System.Exception ex)
                {
                    Logging.Instance.Log(Logging.LogLevel.Detailed, string.Format("StatusInfo.UserIn Property - Exception error = " + ex.Message));
                    Logging.Instance.Log(Logging.LogLevel.Detailed, ex.ToString());
                }
                return 0;
            }
        }


    }
}
