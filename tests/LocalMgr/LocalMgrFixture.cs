/*
 * Starts the local-mode manager after preparing the flash folder, and waits until TCP 12500
 * accepts connections before any test uses it; Dispose disconnects it. Hosts reads the manager's
 * private host array, so tests can check which host each one believes is in control. Listening
 * looks for a socket on a port in the Listen state. LanClient connects to 12500 on loopback and
 * reads one greeting line, then each Send writes one command line and reads one reply line.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using CalriNo.LocalManager;
using CalriNo.LocalManager.Hosts;

namespace CalriNo.Tests.LocalMgr
{
    /// <summary>
    /// The controller program as Main creates it, on the shipped flash folder; one per test class.
    /// </summary>
    public class LocalMgrFixture : IDisposable
    {
        public readonly LocalModeManager Manager;

        public LocalMgrFixture()
        {
            FlashFolder.Prepare();
            Manager = new LocalModeManager(new string[0]);
            Manager.Initialize();
            // Construction blocks on this, so a test can open a LanClient right away.
            Poll.Until(() => Listening(12500));
        }

        public void Dispose()
        {
            Manager.Disconnect();
        }

        public IHostControl[] Hosts
        {
            // If m_aoHosts is renamed, GetField returns null and this getter throws a
            // NullReferenceException.
            get { return (IHostControl[])typeof(LocalModeManager).GetField("m_aoHosts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Manager); }
        }

        public static bool Listening(int port)
        {
            // Mono's GetActiveTcpListeners also lists connections on the port.
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Any(c => c.LocalEndPoint.Port == port && c.State == TcpState.Listen);
        }
    }

    /// <summary>
    /// A client of LANHost's text command API on TCP 12500.
    /// </summary>
    public class LanClient : IDisposable
    {
        private readonly TcpClient m_oClient = new TcpClient();
        private readonly StreamReader m_oReader;
        private readonly StreamWriter m_oWriter;
        public readonly string Hello;

        public LanClient()
        {
            m_oClient.Connect(IPAddress.Loopback, 12500);
            // With this set, a missing reply makes ReadLine throw after 10 s instead of hanging
            // the test.
            m_oClient.ReceiveTimeout = 10000;
            m_oReader = new StreamReader(m_oClient.GetStream());
            m_oWriter = new StreamWriter(m_oClient.GetStream());
            // The greeting is read here so that the first Send gets the reply to its command
            // rather than the greeting.
            Hello = m_oReader.ReadLine();
        }

        public string Send(string command)
        {
            m_oWriter.WriteLine(command);
            // StreamWriter buffers, so without the flush the command would stay in the buffer
            // until ReadLine timed out.
            m_oWriter.Flush();
            return m_oReader.ReadLine();
        }

        public void Dispose()
        {
            m_oClient.Close();
        }
    }
}
