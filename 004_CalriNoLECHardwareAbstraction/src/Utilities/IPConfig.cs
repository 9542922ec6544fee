using System;
using System.Net;

namespace CalriNo.LECHardwareAbstraction.Utilities
{
    /// <summary>
    /// Holds the network settings exchanged with the PLI driver. Length is the fixed wire size used
    /// by PLI.
    /// </summary>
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
                return m_iIPAddr;
            }
            set
            {
                m_iIPAddr = value;
            }
        }

        public IPAddress IPSubnetMask
        {
            get
            {
                return m_iIPSubnetMask;
            }
            set
            {
                m_iIPSubnetMask = value;
            }
        }

        public DHCPModeType IPMode
        {
            get
            {
                return m_iIPMode;
            }
            set
            {
                m_iIPMode = value;
            }
        }

        public IPAddress IPGateway
        {
            get
            {
                return m_iIPGateway;
            }
            set
            {
                m_iIPGateway = value;
            }
        }

        const Int32 m_length = 16;
        /// <summary>
        /// The defaults apply until getIPConfig fills the object: no address, a /24 mask, DHCP
        /// autodetect and no gateway.
        /// </summary>
        IPAddress m_iIPAddr = IPAddress.Parse("0.0.0.0");
        IPAddress m_iIPSubnetMask = IPAddress.Parse("255.255.255.0");
        DHCPModeType m_iIPMode = DHCPModeType.Autodetect;
        IPAddress m_iIPGateway = IPAddress.Parse("0.0.0.0");
    }
}
