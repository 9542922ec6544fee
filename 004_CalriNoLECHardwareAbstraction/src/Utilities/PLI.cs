/*
 * Talks to the PLI stream driver and the kernel HAL through DeviceDriver calls. It reads the
 * controller temperature, reads and writes the network settings, resets the board and switches a
 * port B GPIO bit for USB power. Connect must open the driver handle before getTemperature,
 * getIPConfig or setIPConfig, because these return false while the handle is -1; Disconnect closes
 * the handle and sets it back to -1. ResetBoard and setUSBPower go through KernelIoControl and
 * need no handle. Failures, Connect and Disconnect write a text into MessageLog, and IPConfig
 * values cross to the driver as a 16-byte buffer built by ToBytes and read by FromBytes.
 */
using System;
using System.Runtime.InteropServices;


using CalriNo.LECHardwareAbstraction;
using CalriNo.LECHardwareAbstraction.PInvoke;
using CalriNo.CommonLib.War;

using CalriNo.CommonLib.General;

namespace CalriNo.LECHardwareAbstraction.Utilities
{
    internal class PLI
    {
        private const ulong VIRTUAL_SYSTEM_ASIC_REGS_BASE = 0xB0000000;

        // for USB power
        private const ulong GPIO_BASE = 0xB0840000;
        private const ulong GPIO_PADR = GPIO_BASE + 0x0;
        /// <summary>
        /// The port B data and direction registers are the only GPIO addresses written here, both
        /// by setUSBPower.
        /// </summary>
        private const ulong GPIO_PBDR = GPIO_BASE + 0x4;
        private const ulong GPIO_PADDR = GPIO_BASE + 0x10;
        private const ulong GPIO_PBDDR = GPIO_BASE + 0x14;

        // CSC Register for USB power
        private const ulong CSC_BASE = 0xB0930000;
        /// <summary>
        /// HalWriteCommonReg treats any address whose upper 16 bits equal CSC_BASE as a CSC
        /// register and sends CSC_SYSLOCK along with it as the lock register.
        /// </summary>
        private const ulong CSC_SYSLOCK = CSC_BASE + 0xC0;
        private const ulong CSC_PWRCNT = CSC_BASE + 0x4;

        // Control bits for CSC for USB
        private const ulong PWRCNT_USB_EN = (1 << 28);
        /// <summary>
        /// Text of the last outcome; each method that sets it replaces the old text rather than
        /// appending to it.
        /// </summary>
        private String m_strMessageLog = "PLI - No message available.";
        /// <summary>
        /// -1 means no driver handle is open, which is also the value CreateFile returns on
        /// failure; each driver-bound method checks for it first.
        /// </summary>
        private Int32 m_iPLIConnection = -1;

        public PLI()
        {
        }

        public String MessageLog
        {
            get
            {
                return m_strMessageLog;
            }
        }

        /// <summary>
        /// DeviceDriver.CTL_CODE rebuilds each code on every read. The PLI codes go to
        /// DeviceIoControl on the driver handle, and the HAL codes go to KernelIoControl.
        /// </summary>
        public Int32 IOCTL_PLI_GET_TEMP
        {
            get { return DeviceDriver.CTL_CODE(21, 2080, 0, 0); }
        }

        public Int32 IOCTL_PLI_GET_IPCONFIG
        {
            get { return DeviceDriver.CTL_CODE(21, 2081, 0, 0); }
        }

        public Int32 IOCTL_PLI_SET_IPCONFIG
        {
            get { return DeviceDriver.CTL_CODE(21, 2082, 0, 0); }
        }

        public Int32 IOCTL_HAL_BOARD_RESET
        {
            get { return DeviceDriver.CTL_CODE(0x101, 76, 0, 0); }
        }

        public Int32 IOCTL_HAL_WRITE_COMMON_REG
        {
            get { return DeviceDriver.CTL_CODE(0x101, 67, 0, 0); }
        }

        /// <summary>
        /// Reads 4 bytes from the driver and reinterprets them as a Single in the machine's byte
        /// order. temperature is written only on success, so on a false return it keeps the
        /// caller's value.
        /// </summary>
        public Boolean getTemperature(ref Single temperature)
        {
            if (PLIConnection == -1)
            {
                m_strMessageLog = "PLI.Temperature() - Connect was not called.";
                return false;
            }

            Byte[] byteTempDegC = new Byte[4];
            Int32 iBytesReturned = 0;

            Boolean retVal = DeviceDriver.DeviceIoControl(PLIConnection,
                                                    IOCTL_PLI_GET_TEMP,
                                                    null,
                                                    0,
                                                    byteTempDegC,
                                                    byteTempDegC.Length,
                                                    ref iBytesReturned,
                                                    0);

            if (!retVal)
            {
                // Read right after the failed call, before any other call can replace the last
                // Win32 error code.
                int err = Marshal.GetLastWin32Error();
                m_strMessageLog = String.Format("PLI.Temperature - IOCTL_PLI_GET_TEMPERATURE error = {0}.", err);
                return false;
            }
            temperature = BitConverter.ToSingle(byteTempDegC, 0);

            return true;
        }

        /// <summary>
        /// Fills poConfig in place from the driver's reply, using poConfig.Length (16) as the
        /// buffer size. On failure FromBytes is not reached, so poConfig is left unchanged.
        /// </summary>
        public Boolean getIPConfig(IPConfig poConfig)
        {
            if (PLIConnection == -1)
            {
                m_strMessageLog = "PLI.getIPConfig() - Connect was not called.";
                return false;
            }

            Byte[] byteIPConfig = new Byte[poConfig.Length];
            Int32 iBytesReturned = 0;

            Boolean retVal = DeviceDriver.DeviceIoControl(PLIConnection,
                                                        IOCTL_PLI_GET_IPCONFIG,
                                                        null,
                                                        0,
                                                        byteIPConfig,
                                                        byteIPConfig.Length,
                                                        ref iBytesReturned,
                                                        0);
            if (!retVal)
            {
                int err = Marshal.GetLastWin32Error();
                m_strMessageLog = String.Format("PLI.IPConfig - IOCTL_PLI_GET_IPCONFIG error = {0}.", err);
                return false;
            }

            FromBytes(byteIPConfig, poConfig);

            return true;
        }

        /// <summary>
        /// Packs poConfig with ToBytes and sends it as input only; no output buffer is given, so
        /// the driver returns no data.
        /// </summary>
        public Boolean setIPConfig(IPConfig poConfig)
        {
            if (PLIConnection == -1)
            {
                m_strMessageLog = "PLI.setIPConfig() - Connect was not called.";
                return false;
            }


            Byte[] byteIPConfig = new Byte[poConfig.Length];

            ToBytes(poConfig, byteIPConfig);

            Int32 iBytesReturned = 0;

            Boolean retVal = DeviceDriver.DeviceIoControl(PLIConnection,
                                                    IOCTL_PLI_SET_IPCONFIG,
                                                    byteIPConfig,
                                                    byteIPConfig.Length,
                                                    null,
                                                    0,
                                                    ref iBytesReturned,
                                                    0);
            if (!retVal)
            {
                int err = Marshal.GetLastWin32Error();
                m_strMessageLog = String.Format("PLI.IPConfig - IOCTL_PLI_SET_IPCONFIG error = {0}.", err);
                return false;
            }


            return true;
        }

        /// <summary>
        /// Sends the board reset request straight to the kernel; it needs no Connect and updates
        /// neither the handle nor MessageLog.
        /// </summary>
        public void ResetBoard()
        {
            Int32 iBytesReturned = 0;

            DeviceDriver.KernelIoControl(IOCTL_HAL_BOARD_RESET, null, 0, null, 0, ref iBytesReturned);
        }

        /// <summary>
        /// For on, writes bit 1 (mask 2) of the port B data register as 0; for off, writes it as 1.
        /// In both cases it then sets bit 1 in the port B direction register, always after the data
        /// write.
        /// </summary>
        public void setUSBPower(bool state)
        {
            // if on;
            if (state == true)
            {
                // Turn on the USB
                HalWriteCommonReg(GPIO_PBDR, (1 << 1), 0);   // on
                HalWriteCommonReg(GPIO_PBDDR, (1 << 1), (1 << 1));
            }
            else // off
            {
                HalWriteCommonReg(GPIO_PBDR, (1 << 1), (1 << 1));    // off
                HalWriteCommonReg(GPIO_PBDDR, (1 << 1), (1 << 1));
            }
        }

        //****************************************************************************************************
        private Boolean HalWriteCommonReg(ulong pulRegister, ulong ulMask, ulong ulValue)
        {
            // Builds the request for IOCTL_HAL_WRITE_COMMON_REG from the register address, mask,
            // value, an optional lock register, and a checksum that is the plain sum of the other
            // four fields.
            CommonRegStruct c = new CommonRegStruct();
            int iReturned = 0;

            c.ulRegisterAddress = pulRegister;
            c.ulMask = ulMask;
            c.ulValue = ulValue;
            //check if the change is to be applied to CSC register to control USB power
            if ((pulRegister & 0xFFFF0000) == CSC_BASE)
                c.ulLockRegisterAddress = CSC_SYSLOCK;      // yes, lock it up after changes
            else c.ulLockRegisterAddress = 0;  // no, no locking
            // Example: GPIO_PBDR 0xB0840004 with mask 2 and value 0 masks to 0xB0840000, which is
            // not CSC_BASE, so the lock is 0 and the checksum is 0xB0840006. CSC_PWRCNT 0xB0930004
            // would match CSC_BASE and get lock 0xB09300C0.
            c.ulCheckSum = pulRegister + ulMask + ulValue + c.ulLockRegisterAddress;

            // The int cast cuts each field to its low 32 bits, and the fields are laid out as five
            // 4-byte slots in machine byte order. That makes 20 bytes, the size passed to
            // KernelIoControl.
            byte[] bytes = new byte[20];
            Array.Copy(BitConverter.GetBytes((int)c.ulRegisterAddress), 0, bytes, 00, 4);
            Array.Copy(BitConverter.GetBytes((int)c.ulMask), 0, bytes, 04, 4);
            Array.Copy(BitConverter.GetBytes((int)c.ulValue), 0, bytes, 08, 4);
            Array.Copy(BitConverter.GetBytes((int)c.ulLockRegisterAddress), 0, bytes, 12, 4);
            Array.Copy(BitConverter.GetBytes((int)c.ulCheckSum), 0, bytes, 16, 4);


            return DeviceDriver.KernelIoControl(IOCTL_HAL_WRITE_COMMON_REG, bytes, 20, null, 0, ref iReturned);
           
        }

        #region IOC
        /// <summary>
        /// Every driver method reads the handle through this virtual property, so an override
        /// changes which handle they use.
        /// </summary>
        public virtual Int32 PLIConnection
        {
            set
            {
                m_iPLIConnection = value;
            }
            get
            {
                return m_iPLIConnection;
            }
        }

        /// <summary>
        /// Check whether a connection to the PLI system driver is open
        /// </summary>
        /// <returns>True if connected</returns>
        public Boolean Connected()
        {
            return (PLIConnection == -1 ? false : true);
        }

        /// <summary>
        /// Create the connection to the PLI system drive
        /// </summary>
        /// <returns>True if successful</returns>
        public Boolean Connect()
        {
            // Calling Connect while already connected is not an error: it keeps the open handle,
            // logs and returns true.
            Boolean retVal = true;

            //Make sure no connection exist.

            if (PLIConnection != -1)
            {
                this.m_strMessageLog = "PLI.Connect() - Already connected. Return true.";
                return retVal;
            }


            // Opens the existing device PLI1: for shared read and write, and stores the returned
            // handle, or -1 on failure, directly in PLIConnection.
            PLIConnection = DeviceDriver.CreateFile("PLI1:",
                                                    -1073741824,   // GENERIC_READ | GENERIC_WRITE
                                                    3,             // FILE_SHARE_READ | FILE_SHARE_WRITE
                                                    IntPtr.Zero,
                                                    3,             // OPEN_EXISTING
                                                    128,           // FILE_ATTRIBUTE_NORMAL
                                                    0);

            if (PLIConnection == -1)
            {
                int err = Marshal.GetLastWin32Error();
                this.m_strMessageLog = "PLI.Connect() - Connection failed = " + err.ToString();
                return false;
            }

            this.m_strMessageLog = "PLI.Connect() - Success.";
            return retVal;
        }

        /// <summary>
        /// Close the connection to the PLI system driver
        /// </summary>
        /// <returns>True if successful</returns>
        public Boolean Disconnect()
        {
            // Like Connect, a repeated call is harmless: with no handle open it only logs and
            // returns true.
            Boolean retVal = true;

            if (PLIConnection == -1)
            {
                this.m_strMessageLog = "PLI.Disconnect() - Already disconnected. Return true.";
                return retVal;
            }

            DeviceDriver.CloseHandle(PLIConnection);
            // Resetting to -1 makes the getters refuse the closed handle and lets Connect open a
            // new one.
            PLIConnection = -1;
            this.m_strMessageLog = "PLI.Disconnect() - Success.";

            return retVal;
        }
        #endregion IOC


        private void ToBytes(IPConfig Config, Byte[] byteIPConfig)
        {
            Byte[] byteLocal = new Byte[8];
            Byte[] byteMode = new Byte[4];


            byteLocal = System.BitConverter.GetBytes(Config.IPAddr.Address);
            Array.Copy(byteLocal, 0, byteIPConfig, 0, 4);

            byteLocal = System.BitConverter.GetBytes(Config.IPSubnetMask.Address);
            Array.Copy(byteLocal, 0, byteIPConfig, 4, 4);

            PLI_IPMode modeLocal;
            // Any mode other than Autodetect or Static is sent as AUTO.
            if (DHCPModeType.Autodetect == Config.IPMode)
            {
                modeLocal = PLI_IPMode.AUTO;
            }
            else if (DHCPModeType.Static == Config.IPMode)
            {
                modeLocal = PLI_IPMode.STATIC;
            }
            else
            {
                modeLocal = PLI_IPMode.AUTO;
            }


            // The mode goes out as the 32-bit unsigned value of the PLI_IPMode member.
            byteMode = System.BitConverter.GetBytes((UInt32)modeLocal);
            Array.Copy(byteMode, 0, byteIPConfig, 8, 4);

            byteLocal = System.BitConverter.GetBytes(Config.IPGateway.Address);
            Array.Copy(byteLocal, 0, byteIPConfig, 12, 4);
        }

        /// <summary>
        /// Reverses ToBytes. It writes each value into the IPAddress objects that config already
        /// holds rather than creating new ones, so any reference to those objects sees the new
        /// values.
        /// </summary>
        private void FromBytes(Byte[] byteIPConfig, IPConfig config)
        {
            Byte[] byteLocal = new Byte[8];
            PLI_IPMode mode = PLI_IPMode.ILLEGAL;

            // byteLocal is cleared only once. Later copies overwrite just its low 4 bytes, so the
            // high 4 stay zero and ToInt64 yields the 32-bit address without sign extension; for
            // example, C0 A8 01 0A gives 192.168.1.10.
            Array.Clear(byteLocal, 0, 8);
            Array.Copy(byteIPConfig, 0, byteLocal, 0, 4);
            config.IPAddr.Address = System.BitConverter.ToInt64(byteLocal, 0);

            Array.Copy(byteIPConfig, 4, byteLocal, 0, 4);
            config.IPSubnetMask.Address = System.BitConverter.ToInt64(byteLocal, 0);

            // Any value other than AUTO or STATIC, including ILLEGAL or an unknown number, is read
            // as Autodetect.
            mode = (PLI_IPMode)System.BitConverter.ToUInt32(byteIPConfig, 8);

            if (PLI_IPMode.AUTO == mode)
            {
                config.IPMode = DHCPModeType.Autodetect;
            }
            else if (PLI_IPMode.STATIC == mode)
            {
                config.IPMode = DHCPModeType.Static;
            }
            else
            {
                config.IPMode = DHCPModeType.Autodetect;
            }

            Array.Copy(byteIPConfig, 12, byteLocal, 0, 4);
            config.IPGateway.Address = System.BitConverter.ToInt64(byteLocal, 0);
        }
    }
}
