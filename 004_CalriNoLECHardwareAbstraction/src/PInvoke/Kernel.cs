/*
 * Value structs holding disk space figures as 64-bit counts with a readResult flag, and a RAM
 * status snapshot of eight unsigned 32-bit fields.
 */
using System;

namespace CalriNo.LECHardwareAbstraction.PInvoke
{
    public struct DiskMemoryProperties
    {
        public long FreeBytesAvailable;
        public long TotalBytes;
        public long TotalFreeBytes;

        public bool readResult;
    }

    public struct RAMMemoryProperties
    {
        public UInt32 Length;
        public UInt32 MemoryLoad;
        public UInt32 TotalPhys;
        public UInt32 AvailPhys;
        public UInt32 TotalPageFile;
        public UInt32 AvailPageFile;
        public UInt32 TotalVirtual;
        public UInt32 AvailVirtual;
    }
}
