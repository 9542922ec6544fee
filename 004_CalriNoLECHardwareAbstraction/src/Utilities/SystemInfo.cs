/*
 * Collects a snapshot of the device's identity, network settings, free storage and software
 * versions, and packs it into one byte payload. A caller creates an instance, passing in the
 * connection state (name, head serial, job, state code, remote address, extension version, last
 * error), then reads Data. Data reads every other property and copies the results into a
 * SysInfoData before serializing it. The serial number and MAC address come from KernelIoControl
 * calls; the network values come from an adapter list fetched when the instance is created. Most
 * getters catch and log exceptions and return a fallback value instead of throwing.
 */
namespace CalriNo.LECHardwareAbstraction.Utilities
{
    using System;
    using System.Linq;
    using System.Text;
    using CalriNo.CommonLib.General;
    using System.Net;
    using OpenNETCF.Net;
    using CalriNo.LECHardwareAbstraction.PInvoke;
    using CalriNo.CommonLib.Protocol;
    using CalriNo.CommonLib.Extension;
    using OpenNETCF.Diagnostics;
    using System.Reflection;
    using System.IO;
    using System.Runtime.InteropServices;

    public class SystemInfo
    {
        private uint stateCode = 0;
        private IPAddress remoteIP = IPAddress.Parse("0.0.0.0");
        private uint lastError = 0;
        /// <summary>
        /// Sets the size of the output buffer handed to the serial-number IOCTL, so the serial can
        /// never be longer than this many bytes.
        /// </summary>
        public int LEC_SERIAL_NUMBER_LENGTH = 16;
        /// <summary>
        /// Fetched once per instance, during field initialization and before either constructor
        /// body runs; DeviceIP and DeviceMask read only the first entry.
        /// </summary>
        private AdapterCollection m_oDeviceAdapters = Networking.GetAdapters();
        /// <summary>
        /// An empty string here means no name was set, and DeviceName then falls back to the host
        /// name.
        /// </summary>
        private string m_strDeviceName = "";
        private string currentJob = "";
        private string objectExtensionVersion = "";
        private string m_strHeadSerialNumber = "";
        /// <summary>
        /// The two version fields are caches: empty means not yet read, and the getters fill them
        /// on first success.
        /// </summary>
        private string m_strFPGAFirmwareVersion = "";
        private string m_strApplicationVersion = "";

        public SystemInfo()
        { //Empty constructor, do nothing.
        }

        /// <summary>
        /// Empty strings leave the name and head serial unset, so the fallbacks still apply; a null
        /// name or head serial throws on .Length. remoteIP is stored as given.
        /// </summary>
        public SystemInfo(string pstrDeviceName, string headSerialNumber, string currentJob, uint stateCode, IPAddress remoteIP, string objectExtensionVersion, uint lastError)
        { 
            if(pstrDeviceName.Length > 0)
            {
                this.DeviceName = pstrDeviceName;
            }

            if (headSerialNumber.Length > 0)
            {
                this.HeadSerialNumber = headSerialNumber;
            }

            this.stateCode = stateCode;
            this.remoteIP = remoteIP;
            this.lastError = lastError;
            this.currentJob = currentJob;
            this.objectExtensionVersion = objectExtensionVersion;
        }

        /// <summary>
        /// Marks the payload built by Data as the System kind of server ad data.
        /// </summary>
        public UInt32 Opcode
        {
            get 
            { 
                return ServerAdData.System; 
            }
        }

        /// <summary>
        /// Computed again on each read by DeviceDriver.CTL_CODE; DeviceMAC passes this code to
        /// KernelIoControl.
        /// </summary>
        public int IOCTL_HAL_GET_MAC_ADDRESS
        {
            get
            {
                return DeviceDriver.CTL_CODE(257, 68, 0, 0);
            }
        }

        /// <summary>
        /// Same construction as the MAC code with a different function argument; used by
        /// SerialNumber.
        /// </summary>
        public int IOCTL_HAL_GET_SERIAL_NUMBER
        {
            get
            {
                return DeviceDriver.CTL_CODE(257, 70, 0, 0);
            }
        }

        /// <summary>
        /// Every property read here runs its own query and logging, so one call to Data does two
        /// IOCTLs, adapter reads and three free-space queries. Any exception that reaches this
        /// level, for example from ToBytes or from reading PermFlashStoragePath, makes Data log it
        /// and return null.
        /// </summary>
        public byte[] Data
        {
            get
            {
                try
                {
                    SysInfoData oSysInfoData = new SysInfoData();
                    oSysInfoData.FPGAFirmwareVersion = this.FPGAFirmwareVersion;
                    oSysInfoData.ManufactureSerialNumber = this.SerialNumber;
                    oSysInfoData.NodeMACAddress = DeviceMAC;
                    oSysInfoData.FriendlyName = DeviceName;
                    oSysInfoData.Address = this.DeviceIP;
                    oSysInfoData.NetMask = this.DeviceMask;
                    oSysInfoData.ApplicationVersion = ApplicationVersion;
                    oSysInfoData.ObjectExtensionVersion = this.objectExtensionVersion;
                    // The three storage values are in kilobytes, as computed by their getters.
                    oSysInfoData.FreeTempStorage = TempStorageAvailable;
                    oSysInfoData.FreePermStorage = PermStorageAvailable;
                    oSysInfoData.FreeUSBStorage = USBStorageAvailable;
                    oSysInfoData.PermStoragePath = CommonSvrUtil.PermFlashStoragePath;
                    oSysInfoData.MarkHeadSerialNumber = this.HeadSerialNumber;
                    oSysInfoData.TCPPortNumber = DevicePort;
                    oSysInfoData.StateCode = this.stateCode;
                    oSysInfoData.ConnectedAddress = this.remoteIP;
                    oSysInfoData.LastError = this.lastError;
                    oSysInfoData.ConnectedJobName = this.currentJob;
                    
                    return oSysInfoData.ToBytes();
                }
                catch (Exception err)
                {
                    Logging.Instance.Log(LogLevel.Error, string.Format("SystemInfo.Data Property - Exception error = " + err.Message));
                    Logging.Instance.Log(LogLevel.Error, err.ToString());
                }

                return null;
            }
        }

        public string SerialNumber
        {
            get
            {
                // Calling the IOCTL to get the serial number from the device driver
                Logging.Instance.Log(LogLevel.Trace, "SystemInfo.SerialNumber Property called()");
                try
                {
                    // With the default length of 16, at most 16 bytes of serial are read.
                    byte[] bfrOutBuff = new byte[LEC_SERIAL_NUMBER_LENGTH]; //Buffer used for reading
                    int lpBytesReturned = 0;
                    bool nativReturn = DeviceDriver.KernelIoControl(IOCTL_HAL_GET_SERIAL_NUMBER, null, 0, bfrOutBuff, bfrOutBuff.Length, ref lpBytesReturned);
                    // A failed IOCTL returns an empty string; an exception returns an empty string
                    // too, so callers cannot tell the two apart.
                    if (!nativReturn)
                    {
                        Marshal.GetLastWin32Error();
                        return "";
                    }

                    // Only the first reallen bytes, as reported by ArrayEx.ValueLength for the
                    // buffer, are decoded as ASCII, rather than all 16.
                    int reallen = ArrayEx.ValueLength(bfrOutBuff, 0, bfrOutBuff.Length, Encoding.ASCII);
                    return Encoding.ASCII.GetString(bfrOutBuff, 0, reallen);
                }
                catch (Exception err)
                {
                    Logging.Instance.Log(LogLevel.Error, string.Format("SystemInfo.SerialNumber Property - Exception error = " + err.Message));
                    Logging.Instance.Log(LogLevel.Error, err.ToString());
                }

                return "";
            }
        }
	
        /// <summary>
        /// A name set through the constructor or setter wins; otherwise the DNS host name is
        /// returned, and an empty string if that lookup throws.
        /// </summary>
        public string DeviceName
        {
            get
            {
				Logging.Instance.Log(LogLevel.Trace, "SystemInfo.DeviceName Property called()");
         	    try
                {
                    if (m_strDeviceName.Length > 0)
                    {
                        return m_strDeviceName;
                    }
                    
                    return Dns.GetHostName();
                }
                catch (Exception err)
                {
                    Logging.Instance.Log(LogLevel.Error, string.Format("SystemInfo.DeviceName Property - Exception error = " + err.Message));
                    Logging.Instance.Log(LogLevel.Error, err.ToString());
                }

                return "";
            }
            set
            {
                m_strDeviceName = value;
            }
        }

        /// <summary>
        /// No fallback: this stays empty unless a non-empty value was passed to the constructor or
        /// set later.
        /// </summary>
        public string HeadSerialNumber {
            get{
                Logging.Instance.Log(LogLevel.Trace, "SystemInfo.HeadSerialNumber Property called()");
                return m_strHeadSerialNumber;
            }
            set{
                m_strHeadSerialNumber = value; 
            }
        }

        /// <summary>
        /// Uses the first adapter's current address. With no adapters, or if parsing throws, it
        /// returns the loopback address 127.0.0.1.
        /// </summary>
        public IPAddress DeviceIP
        {
            get
            {
				Logging.Instance.Log(LogLevel.Trace, "SystemInfo.DeviceIP Property called()");
                try
                {
                    if (m_oDeviceAdapters.Count > 0)
                    {
                        return IPAddress.Parse(m_oDeviceAdapters.Item(0).CurrentIpAddress);
                    }
                }
                catch (Exception err)
                {
                    Logging.Instance.Log(LogLevel.Error, string.Format("SystemInfo.DeviceIP Property - Exception error = " + err.Message));
                    Logging.Instance.Log(LogLevel.Error, err.ToString());
                }

                return IPAddress.Parse("127.0.0.1");
            }
        }

        /// <summary>
        /// A fixed port, reported in the payload as TCPPortNumber; it is not read from any
        /// configuration.
        /// </summary>
        public UInt64 DevicePort
        {
            get
            {
				Logging.Instance.Log(LogLevel.Trace, "SystemInfo.DevicePort Property called()");
                return 12200;
            }
        }

        public string DeviceMAC
        {
            get
            {
            	Logging.Instance.Log(LogLevel.Trace, "SystemInfo.DeviceMAC Property called()");
                try
                {
                    string strDeviceMAC = "11:22:33:44:55:66";
                    // A MAC address is six bytes, so the IOCTL output buffer is exactly six long.
                    byte[] bfrOutBuff = new byte[6]; //Buffer used for reading
                    int lpBytesReturned = 0;
                    bool nativReturn = DeviceDriver.KernelIoControl(IOCTL_HAL_GET_MAC_ADDRESS, null, 0, bfrOutBuff, bfrOutBuff.Length, ref lpBytesReturned);
                    // A failed IOCTL returns an empty string, while an exception returns the
                    // all-zero form below; the two failures give different results.
                    if (!nativReturn)
                    {
                        Marshal.GetLastWin32Error();
                        return "";
                    }

                    // Each byte becomes two lowercase hex digits joined by colons; for example,
                    // bytes 0, 26, 43, 60, 77, 94 give "00:1a:2b:3c:4d:5e".
                    strDeviceMAC = String.Format("{0:x2}:{1:x2}:{2:x2}:{3:x2}:{4:x2}:{5:x2}", bfrOutBuff[0], bfrOutBuff[1], bfrOutBuff[2], bfrOutBuff[3], bfrOutBuff[4], bfrOutBuff[5]);
                    Logging.Instance.Log(LogLevel.Detailed, "SystemInfo.DeviceMAC: MAC Address = " + strDeviceMAC);
                    return strDeviceMAC;
                }
                catch (Exception err)
                {
                    Logging.Instance.Log(LogLevel.Error, string.Format("SystemInfo.DeviceMAC Property - Exception error = " + err.Message));
                    Logging.Instance.Log(LogLevel.Error, err.ToString());
                }

                return "00:00:00:00:00:00";
            }
        }

        public IPAddress DeviceMask
        {
            get
            {
                Logging.Instance.Log(LogLevel.Trace, "SystemInfo.DeviceMask Property called()");

                try
                {
                    if (m_oDeviceAdapters.Count > 0)
                    {
                        return IPAddress.Parse(m_oDeviceAdapters.Item(0).CurrentSubnetMask);
                    }

                    return IPAddress.Parse("255.255.255.255");
                }
                catch (Exception err)
                {
                    Logging.Instance.Log(LogLevel.Error, string.Format("SystemInfo.DeviceMask Property - Exception error = " + err.Message));
                    Logging.Instance.Log(LogLevel.Error, err.ToString());
                }

                return IPAddress.Parse("255.255.255.255");
            }
        }

        public UInt32 TempStorageAvailable
        {
            get 
            {
				Logging.Instance.Log(LogLevel.Trace, "SystemInfo.TempStorageAvailable Property called()");
                try
                {
                    RAMMemoryProperties memProps = MemoryStatus.FreeRAMSpace();

                    // AvailPhys is divided by 1024 to give kilobytes; for example, 8,388,608 bytes
                    // gives 8192. If the result is above uint.MaxValue, Convert.ToUInt32 throws
                    // and the catch returns 0.
                    long memSize = Math.Abs(memProps.AvailPhys / 1024); // This is in kalobytes
                    return Convert.ToUInt32(memSize);
                }
                catch (Exception err)
                {
                    Logging.Instance.Log(LogLevel.Error, string.Format("SystemInfo.TempStorageAvailable Property - Exception error = " + err.Message));
                    Logging.Instance.Log(LogLevel.Error, err.ToString());
                }

                return 0;
            }
        }

        public UInt32 PermStorageAvailable
        {
            get 
            {
				Logging.Instance.Log(LogLevel.Trace, "SystemInfo.PermStorageAvailable Property called()");
                try
                {
                    // An empty storage path returns 0 without querying the disk.
                    if (CommonSvrUtil.PermFlashStoragePath.Length == 0)
                    {
                        return 0;
                    }

                    DiskMemoryProperties diskStats = DiskSpace.FreeDiskSpace(CommonSvrUtil.PermFlashStoragePath);

                    // If readResult is false, control falls through to the final return of 0, the
                    // same as on an exception.
                    if (diskStats.readResult)
                    {
                        long diskSize = Math.Abs(diskStats.FreeBytesAvailable / 1024); // This is in kalobytes
                        return Convert.ToUInt32(diskSize);
                    }
                }
                catch (Exception err)
                {
                    Logging.Instance.Log(LogLevel.Error, string.Format("SystemInfo.PermStorageAvailable Property - Exception error = " + err.Message));
                    Logging.Instance.Log(LogLevel.Error, err.ToString());
                }

                return 0;
            }
        }

        public UInt32 USBStorageAvailable
        {
            get
            {
                Logging.Instance.Log(LogLevel.Trace, "SystemInfo.USBStorageAvailable Property called()");
                try
                {
                    // Unlike the permanent path, the USB path is not checked for emptiness; a
                    // failed read or an exception both give 0.
                    DiskMemoryProperties diskStats = DiskSpace.FreeDiskSpace(CommonSvrUtil.PermUSBStoragePath);

                    if (diskStats.readResult)
                    {
                        long diskSize = Math.Abs(diskStats.FreeBytesAvailable / 1024); // This is in kalobytes
                        return Convert.ToUInt32(diskSize);
                    }
                }
                catch (Exception err)
                {
                    Logging.Instance.Log(LogLevel.Error, string.Format("SystemInfo.USBStorageAvailable Property - Exception error = " + err.Message));
                    Logging.Instance.Log(LogLevel.Error, err.ToString());
                }

                return 0;
            }
        }

        public string FPGAFirmwareVersion
        {
            get
            {
				Logging.Instance.Log(LogLevel.Trace, "SystemInfo.FPGAFirmwareVersion Property called()");

                try
                {
                    // A cached non-empty version is returned without asking the FPGA interface
                    // again. An empty result is not cached, so the next read queries again.
                    if (m_strFPGAFirmwareVersion.Length > 0)
                    {
                        return m_strFPGAFirmwareVersion;
                    }

					m_strFPGAFirmwareVersion = LECHAL.Instance.fpgaInterface.Version;
					return m_strFPGAFirmwareVersion;
                }
                catch (Exception err)
                {
                    Logging.Instance.Log(LogLevel.Error, string.Format("SystemInfo.FPGAFirmwareVersion Property - Exception error = " + err.Message));
                    Logging.Instance.Log(LogLevel.Error, err.ToString());
                }

                return "";
            }            
        }

        public string ApplicationVersion
        {
            get
            {
				Logging.Instance.Log(LogLevel.Trace, "SystemInfo.ApplicationVersion Property called()");
                try
                {
                    if (m_strApplicationVersion.Length > 0)
                    {
                        return m_strApplicationVersion;
                    }

                    // The version is read from LocalMgr.exe in the same directory as the running
                    // assembly's CodeBase.
                    string strPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Path.Combine(strPath, "LocalMgr.exe"));
                    m_strApplicationVersion = string.Format("{0}.{1}.{2}.{3}",
                        fvi.ProductMajorPart, fvi.ProductMinorPart, fvi.ProductBuildPart, fvi.ProductPrivatePart);

                    return m_strApplicationVersion;
                }
                catch (Exception err)
                {
                    Logging.Instance.Log(LogLevel.Error, string.Format("SystemInfo.ApplicationVersion Property - Exception error = " + err.Message));
                    Logging.Instance.Log(LogLevel.Error, err.ToString());
                }

                return "";
            }            
        }
    }
}
