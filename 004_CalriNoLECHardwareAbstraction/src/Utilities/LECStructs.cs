/*
 * A register descriptor of five 64-bit fields, and an address mode enum whose later members count
 * up from Static=0, so Autodetect is 1 and DNS 2.
 */
using System;

namespace CalriNo.LECHardwareAbstraction.Utilities
{
    //---------------------------------------------------------------
    //---------------------------------------------------------------
    public struct CommonRegStruct {
        public UInt64 ulRegisterAddress;
        public UInt64 ulMask;
        public UInt64 ulValue;
        public UInt64 ulLockRegisterAddress;
        public UInt64 ulCheckSum;
    };

    //---------------------------------------------------------------
    public enum DHCPModeType
    {
        Static=0,
        Autodetect,
        DNS
    }
}
