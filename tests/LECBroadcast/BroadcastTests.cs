/*
 * Tests how a PC-side client finds the controller running in this process through its broadcast
 * advertisements. Clients attach to the shared Broadcast instance and poll the XML server list
 * until the controller appears, then read its data by name. Its advertising is switched off and on
 * over the LAN command channel to see it marked lost and recovered. A separate LECReceiveThread on
 * its own port is fed hand-built UDP advertisements, and their entries are removed from the
 * process-wide device list afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;
using CalriNo.LECBroadcast;
using CalriNo.Tests.LocalMgr;
using Xunit;

namespace CalriNo.Tests.LECBroadcast
{
    /// <summary>
    /// A PC program finding the controller program running in this process by its advertisements.
    /// </summary>
    [Collection("Board")]
    public class BroadcastTests : IClassFixture<LocalMgrFixture>, IDisposable
    {
        private readonly ILecBroadcast m_oBroadcast = Broadcast.Instance;
        private readonly string m_strGroup = AdminSettings.BroadcastSettings.Address.ToString();
        private readonly int m_iPort = AdminSettings.BroadcastSettings.Port;
        /// <summary>
        /// Id from the last attach; a second attach returns the same id, so detaching this one id
        /// m_iAttached times undoes every attach made.
        /// </summary>
        private int m_iClient = 0;
        /// <summary>
        /// Attaches not yet undone; tests that detach themselves decrement it so Dispose does not
        /// detach twice.
        /// </summary>
        private int m_iAttached = 0;

        public void Dispose()
        {
            for (; m_iAttached > 0; m_iAttached--)
                m_oBroadcast.clientDetachBroadcast(m_iClient);
        }

        private int Attach()
        {
            Assert.Equal(Broadcast.Success, m_oBroadcast.clientAttachBroadcast(m_strGroup, "0.0.0.0", m_iPort, ref m_iClient));
            m_iAttached++;
            return m_iClient;
        }

        // The listed name of the controller: its friendly name, with its MAC when it has one.
        private string Listed(int client)
        {
            int count;
            string list;
            // The reported count must equal the number of child elements; null is returned while
            // the controller has not been heard, so Poll.Until can try again.
            Assert.Equal(Broadcast.Success, m_oBroadcast.getLECServerList(client, out count, out list));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(list);
            Assert.Equal(count, doc.DocumentElement.ChildNodes.Count);
            foreach (XmlElement lec in doc.DocumentElement.ChildNodes)
                if (lec.GetAttribute("name").StartsWith(AdminSettings.OtherSettings.FriendlyName) && lec.GetAttribute("ip") == "127.0.0.1")
                    return lec.GetAttribute("name");
            return null;
        }

        private static string Element(string xml, string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // XmlNodeList gives null for a missing index, so a missing element ends in a
            // NullReferenceException rather than an empty string.
            return doc.GetElementsByTagName(name)[0].InnerText;
        }

        [Fact]
        public void ControllerIsListedAndItsSysInfoAndStatInfoAreRead()
        {
            int client = Attach();
            string name = null;
            // The name is captured from the successful poll so later calls use the exact listed
            // name, MAC suffix included.
            Assert.True(Poll.Until(() => (name = Listed(client)) != null, 3000));

            string sysInfo, statInfo, none;
            // Opcode 1 gives the system info checked here; opcode 7 is polled rather than read
            // once, as its data may not be held yet when the controller is first listed.
            Assert.Equal(Broadcast.Success, m_oBroadcast.getBroadcastData(client, name, 1, out sysInfo));
            Assert.Equal("127.0.0.1", Element(sysInfo, "IP"));
            Assert.Equal("12200", Element(sysInfo, "Port"));
            Assert.Equal(AdminSettings.OtherSettings.FriendlyName, Element(sysInfo, "FriendlyName"));
            Assert.True(Poll.Until(() => m_oBroadcast.getBroadcastData(client, name, 7, out statInfo) == Broadcast.Success));
            // An unknown name fails with Error_ServerNameNotFound and sets the output to an empty
            // string, not null.
            Assert.Equal(Broadcast.Error_ServerNameNotFound, m_oBroadcast.getBroadcastData(client, "Nobody", 1, out none));
            Assert.Equal("", none);
        }

        [Fact]
        public void SecondClientSharesTheReceiverAndOutlivesTheFirstDetach()
        {
            int first = Attach();
            int second = Attach();
            Assert.Equal(first, second);
            Assert.True(Poll.Until(() => Listed(second) != null, 3000));

            Assert.Equal(Broadcast.Success, m_oBroadcast.clientDetachBroadcast(first));
            m_iAttached--;
            int count;
            Assert.Equal(Broadcast.Success, m_oBroadcast.getLECServerCount(second, out count));
            string sysInfo;
            // After the first detach the shared receiver still answers, and the controller is also
            // found when named by its IP address.
            Assert.Equal(Broadcast.Success, m_oBroadcast.getBroadcastData(second, "127.0.0.1", 1, out sysInfo));

            Assert.Equal(Broadcast.Success, m_oBroadcast.clientDetachBroadcast(second));
            m_iAttached--;
            // Only after the last detach does the id become illegal.
            Assert.Equal(Broadcast.Error_IllegalClientId, m_oBroadcast.getLECServerCount(second, out count));
        }

        // An entry not refreshed for ExpirationTime is marked lost (state 128) by its next check,
        // every ExpirationTime + 2 s; it stays listed.
        [Fact]
        public void ControllerThatStopsAdvertisingIsMarkedLost()
        {
            int client = Attach();
            string name = null;
            Assert.True(Poll.Until(() => (name = Listed(client)) != null, 3000));
            string sysInfo;
            using (LanClient lan = new LanClient())
            {
                Assert.Equal("ACK", lan.Send("TakeHostControl"));
                Assert.Equal("ACK", lan.Send("EnableBroadcasting,false"));
                try
                {
                    // Worked bound: the last advertisement may leave up to ExpirationTime before
                    // the entry is stale, plus one check period of ExpirationTime + 2000 before it
                    // is marked, giving 2 × ExpirationTime + 2000; the extra 2000 is margin.
                    int timeout = 2 * LECReceiveThread.ExpirationTime + 4000;
                    Assert.True(Poll.Until(() => m_oBroadcast.getBroadcastData(client, name, 1, out sysInfo) == Broadcast.Success
                        && Element(sysInfo, "StateCode") == "128", timeout));
                    Assert.Equal(name, Listed(client));
                }
                finally
                {
                    // Advertising is switched back on in finally so later tests find the
                    // controller advertising even if the wait above failed.
                    Assert.Equal("ACK", lan.Send("EnableBroadcasting,true"));
                    Assert.Equal("ACK", lan.Send("ReleaseHostControl"));
                }
            }
            Assert.True(Poll.Until(() => m_oBroadcast.getBroadcastData(client, name, 1, out sysInfo) == Broadcast.Success
                && Element(sysInfo, "StateCode") != "128", 4000));
        }

        const string ProbeMac = "02-00-00-00-00-77";

        private void Advertise(int port, uint state)
        {
            SysInfoData data = new SysInfoData();
            data.NodeMACAddress = ProbeMac;
            data.FriendlyName = "Probe";
            data.StateCode = state;
            ServerAdPacket packet = new ServerAdPacket();
            packet.Address = packet.RequestAddress = IPAddress.Parse("127.0.0.77");
            packet.Opcode = ServerAdData.System;
            packet.Data = data.ToBytes();
            packet.DataSize = (uint)packet.Data.Length;
            byte[] bytes = packet.ToBytes();
            using (UdpClient udp = new UdpClient())
                udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Parse(m_strGroup), port));
        }

        // A receiver takes advertisements while no handler is attached; one attached later gets
        // the updates and the expiry of a device added before it.
        [Fact]
        public void HandlerAttachedLaterGetsTheUpdatesAndTheExpiryOfAnEarlierDevice()
        {
            // Binding to port 0 and closing yields a port number chosen by the OS rather than the
            // one in AdminSettings, for the test receiver alone.
            UdpClient probe = new UdpClient(0);
            int port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            probe.Close();
            LECReceiveThread receiver = new LECReceiveThread(IPAddress.Parse(m_strGroup), IPAddress.Any, port);
            Assert.True(receiver.StartThread());
            List<uint> events = new List<uint>();
            string sysInfo = null;
            try
            {
                Advertise(port, 0);
                Advertise(port, 16);
                // Entries are kept by address; seeing state 16 shows both advertisements were
                // taken while no handler was attached.
                Assert.True(Poll.Until(() => receiver.GetData("127.0.0.77", 1, out sysInfo) && Element(sysInfo, "StateCode") == "16"));
                receiver.OnAdvertiseEvent += (sender, e) => { lock (events) events.Add(e.Status); };
                Advertise(port, 0);
                // The first event comes from the advertisement sent after attaching; the second
                // comes from the expiry once the probe stops, within the same bound as the
                // lost-state test, after which the stored state is 128.
                Assert.True(Poll.Until(() => { lock (events) return events.Count > 0; }));
                Assert.True(Poll.Until(() => { lock (events) return events.Count == 2; }, 2 * LECReceiveThread.ExpirationTime + 4000));
                Assert.True(receiver.GetData("127.0.0.77", 1, out sysInfo));
                Assert.Equal("128", Element(sysInfo, "StateCode"));
            }
            finally
            {
                if (receiver.IsThreadRunning)
                    receiver.StopThread();
                // The devices heard are one list per process; the probe leaves it as it was.
                object heard = typeof(Broadcast).Assembly.GetType("CalriNo.LECBroadcast.BroadcastPacketList").GetProperty("Instance").GetValue(null);
                ArrayList list = (ArrayList)heard.GetType().GetField("packetList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(heard);
                foreach (object device in list.ToArray())
                    if (((BaseConfig)device.GetType().GetProperty("ServerData").GetValue(device)).MACAddressString == ProbeMac)
                        list.Remove(device);
            }
        }
    }
}
