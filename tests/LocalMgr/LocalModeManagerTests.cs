/*
 * Drives the running manager from outside: the command API on TCP 12500, the streaming ports from
 * 12200 to 12203, the hand-over of control between the LAN and LANStream hosts, and the multicast
 * advertisement. Classes in the "Board" collection run one at a time, because each binds the same
 * fixed ports. LocalModeManagerTests shares one manager for the whole class through the fixture.
 * The Disconnect tests build their own manager, since they stop it. BroadcasterTests creates a
 * broadcaster by reflection and runs its private loop on a thread of its own.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;
using CalriNo.LocalManager;
using CalriNo.LocalManager.Hosts;
using Xunit;

namespace CalriNo.Tests.LocalMgr
{
    [Collection("Board")]
    public class LocalModeManagerTests : IClassFixture<LocalMgrFixture>
    {
        private readonly LocalMgrFixture m_oFixture;

        public LocalModeManagerTests(LocalMgrFixture fixture)
        {
            m_oFixture = fixture;
        }

        [Fact]
        public void StartUpServesTheCommandApiOnLanHost()
        {
            using (LanClient lan = new LanClient())
            {
                Assert.StartsWith("Example Scanning Inc.", lan.Hello);
                Assert.Equal("LANStream", lan.Send("GetHostInControl"));
                // The streaming ports open after the command port, so they are polled rather than
                // checked once.
                Assert.True(Poll.Until(() => LocalMgrFixture.Listening(12200) && LocalMgrFixture.Listening(12203)));
            }
        }

        [Fact]
        public void TakeHostControlFromLanReleasesLanStreamAndTellsEveryHost()
        {
            using (LanClient lan = new LanClient())
            {
                // Waiting for 12200 first means the later check that it closed cannot pass just
                // because it never opened.
                Assert.True(Poll.Until(() => LocalMgrFixture.Listening(12200)));
                Assert.Equal("ACK", lan.Send("TakeHostControl"));
                Assert.Equal("IN_CONTROL", lan.Send("GetHostControlStatus"));
                // LANStream's ReleaseControl stopped its channels; LAN's AssumeControl named its client.
                Assert.True(Poll.Until(() => !LocalMgrFixture.Listening(12200)));
                // GetRemoteIP names the client in control, which is this test's loopback
                // connection.
                Assert.Equal("127.0.0.1", lan.Send("GetRemoteIP"));
                // All hosts must report LAN as in control, not only the LAN host.
                foreach (IHostControl host in m_oFixture.Hosts)
                    Assert.Equal(HostTypes.LAN, host.HostInControl);

                // Releasing hands control back to LANStream, which opens 12200 again, and every
                // host must report that.
                Assert.Equal("ACK", lan.Send("ReleaseHostControl"));
                Assert.Equal("NOT_IN_CONTROL", lan.Send("GetHostControlStatus"));
                Assert.True(Poll.Until(() => LocalMgrFixture.Listening(12200)));
                foreach (IHostControl host in m_oFixture.Hosts)
                    Assert.Equal(HostTypes.LANStream, host.HostInControl);
            }
        }

        [Fact]
        public void BroadcasterAdvertisesTheFriendlyNameAndAddress()
        {
            BroadcastConfigReader broadcast = AdminSettings.BroadcastSettings;
            using (UdpClient receiver = new UdpClient())
            {
                // ReuseAddress lets this socket bind the advertised port alongside others. Joining
                // the group on the loopback interface receives what the broadcaster sends locally.
                // The 10 s timeout makes Receive throw if no System packet comes.
                receiver.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                receiver.Client.Bind(new IPEndPoint(IPAddress.Any, broadcast.Port));
                receiver.JoinMulticastGroup(broadcast.Address, IPAddress.Loopback);
                receiver.Client.ReceiveTimeout = 10000;
                SysInfoData sysInfo = null;
                // Packets with other opcodes are skipped until a System packet arrives.
                while (sysInfo == null)
                {
                    IPEndPoint from = null;
                    ServerAdPacket packet = new ServerAdPacket(receiver.Receive(ref from));
                    if (packet.Opcode == ServerAdData.System)
                        sysInfo = new SysInfoData(packet.Data);
                }
                Assert.Equal(AdminSettings.OtherSettings.FriendlyName, sysInfo.FriendlyName);
                Assert.Equal(IPAddress.Loopback, sysInfo.Address);
                // The advertised TCP port must be 12200, the LANStream port that the other tests
                // watch.
                Assert.Equal(12200ul, sysInfo.TCPPortNumber);
            }
        }
    }

    public class BroadcasterTests
    {
        // Retransmit times of 1, 2 and 3 seconds with broadcasting disabled.
        [Fact]
        public void DisabledBroadcasterKeepsWaitingForItsTriggerTimes()
        {
            FlashFolder.Prepare();
            Type type = typeof(LocalModeManager).Assembly.GetType("CalriNo.LocalManager.Broadcast.Broadcaster");
            object broadcaster = Activator.CreateInstance(type);
            // The list replaces the one the broadcaster loaded, so the loop waits only on these
            // entries.
            ArrayList times = new ArrayList { new TransmitInfo("SysInfoData", 1), new TransmitInfo("StatInfoData", 2), new TransmitInfo("SysInfoData", 3) };
            type.GetField("m_lstTransmitTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(broadcaster, times);
            type.GetProperty("Enabled").SetValue(broadcaster, false);
            Exception failure = null;
            Thread loop = new Thread(() =>
            {
                // Reflection's Invoke wraps anything the loop throws in a
                // TargetInvocationException, so the failure message also carries the inner
                // exception.
                try { type.GetMethod("BroadcastLoopThread", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(broadcaster, null); }
                catch (Exception e) { failure = e; }
            });
            loop.IsBackground = true;
            loop.Start();
            // 3500 ms covers the last trigger at 3 s plus a margin. The test fails only if the
            // loop returned within that time.
            bool ended = loop.Join(3500);
            // The loop is expected to be still running, so it is aborted. IsBackground also keeps
            // it from holding the process open.
            loop.Abort();
            Assert.False(ended, "the broadcast loop ended: " + failure);
        }
    }

    [Collection("Board")]
    public class LocalModeManagerDisconnectTests
    {
        [Fact]
        public void DisconnectLeavesNoListeningPort()
        {
            // This test builds its own fixture rather than a class fixture, because Disconnect
            // leaves the manager stopped.
            LocalMgrFixture fixture = new LocalMgrFixture();
            Assert.True(Poll.Until(() => LocalMgrFixture.Listening(12500) && LocalMgrFixture.Listening(12200)));
            fixture.Manager.Disconnect();
            // The ports are checked right away, without polling, so Disconnect must have closed
            // every listener before it returns.
            foreach (int port in new[] { 12500, 12200, 12201, 12202, 12203 })
                Assert.False(LocalMgrFixture.Listening(port), "still listening on " + port);
        }

        // The LAN client in control leaving after Disconnect hands control back to no host.
        [Fact]
        public void LanClientLeavingAfterDisconnectRestartsNoChannel()
        {
            LocalMgrFixture fixture = new LocalMgrFixture();
            using (LanClient lan = new LanClient())
            {
                Assert.Equal("ACK", lan.Send("TakeHostControl"));
                // The client still holds control when Disconnect runs, and it leaves only when the
                // using block closes it.
                fixture.Manager.Disconnect();
            }
            // The poll must time out with 12200 still closed, so the client leaving must not
            // restart LANStream.
            Assert.False(Poll.Until(() => LocalMgrFixture.Listening(12200), 2000));
        }
    }
}
