// Stand-in for the Windows CE kernel and the board's drivers that the HAL reached through P/Invoke
// (KernelIoControl, the PLI1: stream driver with CreateFile/DeviceIoControl/CloseHandle, memory
// status, free disk space), which this machine lacks: the called members, answered from this
// machine. Compiled into the HAL's assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace CalriNo.LECHardwareAbstraction.PInvoke
{
    public static class DeviceDriver
    {
        private static readonly object s_oLock = new object();
        // LED id -> state, kept as the LEDs are set.
        private static readonly Dictionary<int, int> s_oLEDs = new Dictionary<int, int>();
        // Common registers written through IOCTL_HAL_WRITE_COMMON_REG, by address.
        private static readonly Dictionary<int, int> s_oCommonRegisters = new Dictionary<int, int>();
        private static readonly List<int> s_lstHandles = new List<int>();
        private static int s_iNextHandle = 1;
        // The PLI driver's IP configuration: address, mask, mode, gateway.
        private static byte[] s_abyteIPConfig = null;
        private static int s_iResetRequests = 0;

        public static int CTL_CODE(int DeviceType, int Function, int Method, int Access)
        {
            return (DeviceType << 16) | (Access << 14) | (Function << 2) | Method;
        }

        /// <summary>
        /// LEDs (257/77), board reset (257/76: recorded, the process keeps running), common
        /// registers (257/67), MAC address (257/68) and serial number (257/70) of this machine.
        /// </summary>
        public static bool KernelIoControl(int dwIoControlCode, byte[] lpInBuf, int nInBufSize, byte[] lpOutBuf, int nOutBufSize, ref int lpBytesReturned)
        {
            lock (s_oLock)
            {
                lpBytesReturned = 0;
                if (dwIoControlCode == CTL_CODE(257, 77, 0, 0) && nInBufSize >= 8)
                {
                    s_oLEDs[BitConverter.ToInt32(lpInBuf, 0)] = BitConverter.ToInt32(lpInBuf, 4);
                    return true;
                }
                if (dwIoControlCode == CTL_CODE(257, 76, 0, 0))
                {
                    s_iResetRequests++;
                    return true;
                }
                if (dwIoControlCode == CTL_CODE(257, 67, 0, 0) && nInBufSize >= 20)
                {
                    int iAddress = BitConverter.ToInt32(lpInBuf, 0);
                    int iMask = BitConverter.ToInt32(lpInBuf, 4);
                    int iOld;
                    s_oCommonRegisters.TryGetValue(iAddress, out iOld);
                    s_oCommonRegisters[iAddress] = (iOld & ~iMask) | (BitConverter.ToInt32(lpInBuf, 8) & iMask);
                    return true;
                }
                if (dwIoControlCode == CTL_CODE(257, 68, 0, 0))
                {
                    return Answer(MACAddress(), lpOutBuf, nOutBufSize, ref lpBytesReturned);
                }
                if (dwIoControlCode == CTL_CODE(257, 70, 0, 0))
                {
                    string strSerial = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
                    return Answer(strSerial.Length > 0 ? Encoding.ASCII.GetBytes(strSerial) : null, lpOutBuf, nOutBufSize, ref lpBytesReturned);
                }
                return false;
            }
        }

        /// <summary>
        /// Opens the PLI driver ("PLI1:"); any other device fails with -1.
        /// </summary>
        public static int CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile)
        {
            lock (s_oLock)
            {
                if (lpFileName != "PLI1:")
                {
                    return -1;
                }
                if (s_abyteIPConfig == null)
                {
                    s_abyteIPConfig = CurrentIPConfig();
                }
                s_lstHandles.Add(s_iNextHandle);
                return s_iNextHandle++;
            }
        }

        /// <summary>
        /// PLI driver: temperature (21/2080), get (21/2081) and set (21/2082) of the IP
        /// configuration.
        /// </summary>
        public static bool DeviceIoControl(int hDevice, int dwIoControlCode, byte[] lpInBuffer, int nInBufferSize, byte[] lpOutBuffer, int nOutBufferSize, ref int lpBytesReturned, int lpOverlapped)
        {
            lock (s_oLock)
            {
                lpBytesReturned = 0;
                if (!s_lstHandles.Contains(hDevice))
                {
                    return false;
                }
                if (dwIoControlCode == CTL_CODE(21, 2080, 0, 0))
                {
                    string strZone = "/sys/class/thermal/thermal_zone0/temp";
                    byte[] abyteTemp = File.Exists(strZone) ? BitConverter.GetBytes(Convert.ToSingle(File.ReadAllText(strZone).Trim()) / 1000f) : null;
                    return Answer(abyteTemp, lpOutBuffer, nOutBufferSize, ref lpBytesReturned);
                }
                if (dwIoControlCode == CTL_CODE(21, 2081, 0, 0))
                {
                    return Answer(s_abyteIPConfig, lpOutBuffer, nOutBufferSize, ref lpBytesReturned);
                }
                if (dwIoControlCode == CTL_CODE(21, 2082, 0, 0) && nInBufferSize >= 16)
                {
                    Array.Copy(lpInBuffer, s_abyteIPConfig, 16);
                    return true;
                }
                return false;
            }
        }

        public static bool CloseHandle(int hObject)
        {
            lock (s_oLock) { return s_lstHandles.Remove(hObject); }
        }

        private static bool Answer(byte[] pabyteData, byte[] lpOutBuf, int nOutBufSize, ref int lpBytesReturned)
        {
            if (pabyteData == null || lpOutBuf == null)
            {
                return false;
            }
            lpBytesReturned = Math.Min(pabyteData.Length, Math.Min(nOutBufSize, lpOutBuf.Length));
            Array.Copy(pabyteData, lpOutBuf, lpBytesReturned);
            return true;
        }

        // The 6-byte address of the first network interface that is up and has one.
        private static byte[] MACAddress()
        {
            foreach (NetworkInterface oNic in NetworkInterface.GetAllNetworkInterfaces())
            {
                byte[] abyteMAC = oNic.GetPhysicalAddress().GetAddressBytes();
                if (oNic.OperationalStatus != OperationalStatus.Down && abyteMAC.Length == 6)
                {
                    return abyteMAC;
                }
            }
            return null;
        }

        // This machine's address and mask (the adapter SystemInfo reports), mode AUTO and the
        // default gateway.
        private static byte[] CurrentIPConfig()
        {
            byte[] abyteConfig = new byte[16];
            OpenNETCF.Net.AdapterCollection oAdapters = OpenNETCF.Net.Networking.GetAdapters();
            if (oAdapters.Count > 0)
            {
                IPAddress.Parse(oAdapters.Item(0).CurrentIpAddress).GetAddressBytes().CopyTo(abyteConfig, 0);
                IPAddress.Parse(oAdapters.Item(0).CurrentSubnetMask).GetAddressBytes().CopyTo(abyteConfig, 4);
            }
            BitConverter.GetBytes((int)Utilities.PLI_IPMode.AUTO).CopyTo(abyteConfig, 8);
            foreach (NetworkInterface oNic in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (GatewayIPAddressInformation oGateway in oNic.GetIPProperties().GatewayAddresses)
                {
                    if (oGateway.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        oGateway.Address.GetAddressBytes().CopyTo(abyteConfig, 12);
                        return abyteConfig;
                    }
                }
            }
            return abyteConfig;
        }
    }

    public static class MemoryStatus
    {
        /// <summary>
        /// This machine's memory from /proc/meminfo. Values past 4 GB are clamped, as the 32-bit
        /// MEMORYSTATUS clamps them.
        /// </summary>
        public static RAMMemoryProperties FreeRAMSpace()
        {
            Dictionary<string, ulong> oInfo = new Dictionary<string, ulong>();
            foreach (string strLine in File.ReadAllLines("/proc/meminfo"))
            {
                string[] astrParts = strLine.Split(new char[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                oInfo[astrParts[0]] = Convert.ToUInt64(astrParts[1]) * 1024;
            }
            RAMMemoryProperties oProps = new RAMMemoryProperties();
            oProps.Length = 32;
            oProps.TotalPhys = Clamp(oInfo["MemTotal"]);
            oProps.AvailPhys = Clamp(oInfo.ContainsKey("MemAvailable") ? oInfo["MemAvailable"] : oInfo["MemFree"]);
            oProps.TotalPageFile = Clamp(oInfo["SwapTotal"]);
            oProps.AvailPageFile = Clamp(oInfo["SwapFree"]);
            oProps.MemoryLoad = (uint)(100 - (oInfo.ContainsKey("MemAvailable") ? oInfo["MemAvailable"] : oInfo["MemFree"]) * 100 / oInfo["MemTotal"]);
            return oProps;
        }

        public static string StatusMessage
        {
            get
            {
                RAMMemoryProperties oProps = FreeRAMSpace();
                return String.Format("Memory load {0}%, {1} KB of {2} KB physical memory free.",
                    oProps.MemoryLoad, oProps.AvailPhys / 1024, oProps.TotalPhys / 1024);
            }
        }

        /// <summary>
        /// Windows CE could move memory from storage to programs; this OS has no such division,
        /// so there is never any to expand.
        /// </summary>
        public static bool CalcDivision(int piPercent)
        {
            return false;
        }

        private static UInt32 Clamp(ulong pulValue)
        {
            return (UInt32)Math.Min(pulValue, UInt32.MaxValue);
        }
    }

    public static class DiskSpace
    {
        /// <summary>
        /// Space of the drive holding the folder. A Windows CE folder name is taken from the root
        /// ("FlashDisk" is "\FlashDisk"); a missing folder gives readResult false.
        /// </summary>
        public static DiskMemoryProperties FreeDiskSpace(string pstrPath)
        {
            DiskMemoryProperties oProps = new DiskMemoryProperties();
            string strPath = Path.GetFullPath("/" + pstrPath.Replace('\\', '/').TrimStart('/')).TrimEnd('/');
            if (!Directory.Exists(strPath))
            {
                return oProps;
            }
            DriveInfo oDrive = null;
            foreach (DriveInfo oCandidate in DriveInfo.GetDrives())
            {
                string strRoot = oCandidate.RootDirectory.FullName.TrimEnd('/');
                if ((strPath == strRoot || strPath.StartsWith(strRoot + "/")) &&
                    (oDrive == null || strRoot.Length > oDrive.RootDirectory.FullName.TrimEnd('/').Length))
                {
                    oDrive = oCandidate;
                }
            }
            if (oDrive != null)
            {
                oProps.FreeBytesAvailable = oDrive.AvailableFreeSpace;
                oProps.TotalBytes = oDrive.TotalSize;
                oProps.TotalFreeBytes = oDrive.TotalFreeSpace;
                oProps.readResult = true;
            }
            return oProps;
        }
    }
}
