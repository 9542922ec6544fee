// Stand-in for OpenNETCF.Net (network adapters of Windows CE): the members the project calls,
// handed on to System.Net.NetworkInformation of Mono.
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace OpenNETCF.Net
{
    public static class Networking
    {
        /// <summary>
        /// The adapters that are up and carry an IPv4 address; loopback comes last, so Item(0) is
        /// the machine's own network when it has one.
        /// </summary>
        public static AdapterCollection GetAdapters()
        {
            var adapters = new List<Adapter>();
            var loopback = new List<Adapter>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Down)
                    continue;
                foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses)
                {
                    if (info.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    var adapter = new Adapter(info.Address.ToString(),
                        info.IPv4Mask == null ? "255.0.0.0" : info.IPv4Mask.ToString());
                    (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ? loopback : adapters).Add(adapter);
                    break;
                }
            }
            adapters.AddRange(loopback);
            return new AdapterCollection(adapters);
        }
    }

    public class AdapterCollection
    {
        private readonly List<Adapter> m_oAdapters;

        internal AdapterCollection(List<Adapter> adapters)
        {
            m_oAdapters = adapters;
        }

        public int Count
        {
            get { return m_oAdapters.Count; }
        }

        public Adapter Item(int index)
        {
            return m_oAdapters[index];
        }
    }

    public class Adapter
    {
        internal Adapter(string ipAddress, string subnetMask)
        {
            CurrentIpAddress = ipAddress;
            CurrentSubnetMask = subnetMask;
        }

        public string CurrentIpAddress { get; private set; }

        public string CurrentSubnetMask { get; private set; }
    }
}

// Imported by the project but none of their members is called; a namespace reaches another assembly
// only through a type.
namespace OpenNETCF.Net.NetworkInformation
{
    internal static class NamespaceAnchor { }
}

namespace OpenNETCF.ComponentModel
{
    internal static class NamespaceAnchor { }
}
