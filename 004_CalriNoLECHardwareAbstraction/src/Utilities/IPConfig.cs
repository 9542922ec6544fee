using System;
using System.Net;

namespace CalriNo.LECHardwareAbstraction.Utilities
{
    public class IPConfig
    {
        public Int32 Length
        {
            get
            {
                return (m_length);
            }
        }

        public IPAddress IPAddr
        {
            get
            {
                return m_oIPAddr;
            }
            set
            {
                m_oIPAddr = value;
            }
        }

        public IPAddress IPSubnetMask
        {
            get
            {
                return m_oIPSubnetMask;
            }
            set
            {
                m_oIPSubnetMask = value;
            }
        }

        public DHCPModeType IPMode
        {
            get
            {
                return m_eIPMode;
            }
            set
            {
                m_eIPMode = value;
            }
        }

        public IPAddress IPGateway
        {
            get
            {
                return m_oIPGateway;
            }
            set
            {
                m_oIPGateway = value;
            }
        }

        /// <summary>
        /// Size in bytes of the buffer PLI uses: four 4-byte slots holding address, mask, mode and
        /// gateway, in that order.
        /// </summary>
        const Int32 m_length = 16;
        /// <summary>
        /// Each instance gets its own IPAddress objects, and PLI.FromBytes changes them in place.
        /// </summary>
        IPAddress m_oIPAddr = IPAddress.Parse("0.0.0.0");
        IPAddress m_oIPSubnetMask = IPAddress.Parse("255.255.255.0");
        DHCPModeType m_eIPMode = DHCPModeType.Autodetect;
        IPAddress m_oIPGateway = IPAddress.Parse("0.0.0.0");
    }
}
