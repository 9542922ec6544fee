using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CalriNo.CommonLib.Protocol;
using CalriNo.LECHardwareAbstraction;
using CalriNo.LECSession;
using CalriNo.LocalManager.Hosts;
using CalriNo.LocalManager.Hosts.Utilities;
using CalriNo.Tests.LocalMgr;
using Xunit;

namespace CalriNo.Tests.LECSession
{
    /// <summary>
    /// A PC program's session with the controller program running in this process.
    /// </summary>
    [Collection("Board")]
    public class SessionLocalMgrTests : IClassFixture<LocalMgrFixture>, IDisposable
    {
        const uint Timeout = 10;
        /// <summary>
        /// A job of one long delay; 1000 is used where the job should finish, larger values where
        /// it must still be running when Suspend or Abort arrives.
        /// </summary>
        const string Delay = "<Data type='JobData' rev='1.0'><LongDelay>{0}</LongDelay></Data>";

        private readonly LocalMgrFixture m_oFixture;
        private readonly Session m_oSession = new Session();
        /// <summary>
        /// Each entry holds the high and low values of one message event; only the high value is
        /// compared.
        /// </summary>
        private readonly List<uint[]> m_lstMessages = new List<uint[]>();
        private readonly List<string> m_lstData = new List<string>();
        private readonly List<bool> m_lstConnections = new List<bool>();

        public SessionLocalMgrTests(LocalMgrFixture fixture)
        {
            m_oFixture = fixture;
            m_oSession.OnMessageEvent += (high, low) => { lock (m_lstMessages) m_lstMessages.Add(new[] { high, low }); };
            m_oSession.OnDataEvent += (id, error, data) => { lock (m_lstData) m_lstData.Add(data); };
            m_oSession.OnConnectionEvent += (name, connected) => { lock (m_lstConnections) m_lstConnections.Add(connected); };
        }

        public void Dispose()
        {
            // Logout succeeds only while a session is still logged in, so the restart wait happens
            // only when this logout started one.
            if (m_oSession.logoutSession(Timeout) == Session.Success)
                WaitForRestart();
        }

        // A logout makes the controller restart its channels; host control changes wait for that.
        private static void WaitForRestart()
        {
            Assert.True(Poll.Until(() => new[] { 12200, 12201, 12202, 12203 }.All(LocalMgrFixture.Listening)));
        }

        // Events flow once the controller has taken the event connection, a moment after the
        // connects (ECSession waits a second after login).
        private void Login()
        {
            Assert.Equal(Session.Success, m_oSession.loginSession("", "127.0.0.1", 12200, "", "", Timeout));
            // Single also asserts the fixture holds exactly one LANStreamHost; its private event
            // thread is read to wait for MessagesEnabled.
            LANStreamHost host = m_oFixture.Hosts.OfType<LANStreamHost>().Single();
            EventThread events = (EventThread)typeof(LANStreamHost).GetField("m_oEventThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host);
            Assert.True(Poll.Until(() => events.MessagesEnabled));
        }

        private bool Arrived(uint high, int count = 1)
        {
            // Counts are cumulative over the test, so count asks for that many occurrences in all,
            // not new ones.
            return Poll.Until(() => Count(high) >= count);
        }

        private int Count(uint high)
        {
            lock (m_lstMessages) return m_lstMessages.Count(m => m[0] == high);
        }

        [Fact]
        public void LoginAndLogoutAreReportedAndALaterLoginWorks()
        {
            Login();
            Assert.Equal(new[] { true }, m_lstConnections);
            // A second login while logged in is refused with Error_StateError and adds no
            // connection event.
            Assert.Equal(Session.Error_StateError, m_oSession.loginSession("", "127.0.0.1", 12200, "", "", Timeout));
            Assert.Equal(Session.Success, m_oSession.logoutSession(Timeout));
            Assert.Equal(new[] { true, false }, m_lstConnections);

            Login();
            Assert.Equal(Session.Success, m_oSession.sendStreamData(String.Format(Delay, 1000), Timeout));
            Assert.True(Arrived(66));
            Assert.Equal(Session.Success, m_oSession.logoutSession(Timeout));
            Assert.Equal(new[] { true, false, true, false }, m_lstConnections);
            WaitForRestart();
        }

        // The controller closes first here, so its ends of the channels linger while it listens again.
        [Fact]
        public void LoginWorksAgainAfterTheControllerDroppedTheSession()
        {
            Login();
            using (LanClient lan = new LanClient())
            {
                // Taking and releasing host control makes the controller drop the session; logout
                // here still returns Success, and the next login proves the channels reopened.
                Assert.Equal("ACK", lan.Send("TakeHostControl"));
                Assert.Equal("ACK", lan.Send("ReleaseHostControl"));
            }
            Assert.Equal(Session.Success, m_oSession.logoutSession(Timeout));
            Login();
        }

        [Theory]
        [InlineData(0x0A, "AdminConfig", Session.Success, "AdminData")]
        [InlineData(0x05, "LECControlConfig", Session.Success, "ControlConfigData")]
        [InlineData(0x06, "Missing", Session.Error_NotFound, "")]
        public void FixedDataIsReadByStorageName(int type, string name, uint expected, string content)
        {
            Login();
            string xml;
            // The third case shows a missing name gives Error_NotFound with an empty string.
            Assert.Equal(expected, m_oSession.requestFixedData(type, name, out xml, Timeout));
            Assert.Contains(content, xml);
        }

        [Fact]
        public void FixedDataIsWrittenAndProcessed()
        {
            Login();
            string xml;
            Assert.Equal(Session.Success, m_oSession.requestFixedData(0x06, "laser00", out xml, Timeout));
            // The read XML goes back with one text changed; the file under FlashFolder.ConfigPath
            // is checked only after message 0x000F5040 arrives.
            xml = xml.Replace("Default Laser", "Changed Laser");
            Assert.Equal(Session.Success, m_oSession.sendFixedData(xml, "laser00", Timeout));
            Assert.True(Arrived(0x000F5040));
            Assert.Contains("Changed Laser", File.ReadAllText(Path.Combine(FlashFolder.ConfigPath, "laser00.xml")));
        }

        // A wobble takes its timing from the list processing period an earlier stream set.
        [Fact]
        public void StreamedJobsRunWithBusyThenFree()
        {
            Login();
            Assert.Equal(Session.Success, m_oSession.sendStreamData("<Data type='JobData' rev='1.0'><Set id='ListProcPeriod'>10</Set></Data>", Timeout));
            Assert.Equal(Session.Success, m_oSession.sendStreamData("<Data type='JobData' rev='1.0'><Set id='Wobble'>1000,100</Set><WobbleEnable>1</WobbleEnable><MarkAbs>15000,-15000</MarkAbs></Data>", Timeout));
            // Each stream runs as a job reporting 65 then 66, the Set-only one included, so two
            // streams give exactly 65, 66, 65, 66 and no other ids.
            Assert.True(Arrived(66, 2));
            lock (m_lstMessages)
                Assert.Equal(new uint[] { 65, 66, 65, 66 }, m_lstMessages.Select(m => m[0]));
        }

        [Fact]
        public void RunningJobIsSuspendedAndResumed()
        {
            Login();
            Assert.Equal(Session.Success, m_oSession.sendStreamData(String.Format(Delay, 300000), Timeout));
            Assert.True(Arrived(65));
            Assert.Equal(Session.Success, m_oSession.sendPriorityData("<Data type='ServiceData'><Msg id='Suspend'/></Data>", Timeout));
            // No 66 may appear within the 800 wait while suspended; after Resume the job ends and
            // 66 arrives.
            Assert.False(Poll.Until(() => Count(66) > 0, 800));
            Assert.Equal(Session.Success, m_oSession.sendPriorityData("<Data type='ServiceData'><Msg id='Resume'/></Data>", Timeout));
            Assert.True(Arrived(66));
        }

        // The board sends no 66 for an aborted job; the controller is still free for the next one.
        [Fact]
        public void AbortedJobLeavesTheControllerReadyForTheNextJob()
        {
            Login();
            Assert.Equal(Session.Success, m_oSession.sendStreamData(String.Format(Delay, 30000000), Timeout));
            Assert.True(Arrived(65));
            Assert.Equal(Session.Success, m_oSession.sendPriorityData("<Data type='ServiceData' rev='1.0'><Msg id='Abort' reason='Job'/></Data>", Timeout));
            // The negative wait shows the abort gave no end message; logout and the restart wait
            // free the channels for the LAN commands.
            Assert.False(Poll.Until(() => Count(66) > 0, 500));
            Assert.Equal(Session.Success, m_oSession.logoutSession(Timeout));
            WaitForRestart();

            using (LanClient lan = new LanClient())
            {
                // Idle right after the abort shows the controller free; Sample.job then runs to
                // completion over the LAN before the session is used again.
                Assert.Equal("Idle", lan.Send("GetJobStatus"));
                Assert.Equal("ACK", lan.Send("TakeHostControl"));
                Assert.Equal("ACK", lan.Send("LoadFlashJob,Sample.job"));
                Assert.Equal("ACK", lan.Send("ExecuteJobOnce,Sample.job"));
                Assert.True(Poll.Until(() => lan.Send("GetJobStatus") == "Idle"));
                Assert.Equal("ACK", lan.Send("Abort"));
                Assert.Equal("ACK", lan.Send("ReleaseHostControl"));
            }
            WaitForRestart();
            Login();
            Assert.Equal(Session.Success, m_oSession.sendStreamData(String.Format(Delay, 1000), Timeout));
            Assert.True(Arrived(66));
        }

        [Fact]
        public void GetRegistersBringsTheHardwareState()
        {
            Login();
            Assert.Equal(Session.Success, m_oSession.sendPriorityData("<Data type='ServiceData' rev='1.0'><Msg id='GetRegisters'/></Data>", Timeout));
            Assert.True(Poll.Until(() => { lock (m_lstData) return m_lstData.Any(d => d.Contains("HardwareState") && d.Contains("<DIO>")); }));
        }

        // A header may come in pieces; a client that leaves partway through a packet frees the
        // channels for the next session.
        [Fact]
        public void ChannelsServeTheNextSessionAfterAClientLeftPartwayThroughAPacket()
        {
            TransmitPacket alive = new TransmitPacket();
            alive.Opcode = 3;
            // NoDelay sends each part at once and the 200 ms pause keeps them apart, so the header
            // can arrive in pieces; the 4-byte reply shows the packet was read whole.
            alive.Data = new AtAlive().ToBytes();
            alive.DataSize = (uint)alive.Data.Length;
            byte[] bytes = alive.ToBytes();
            using (TcpClient client = new TcpClient("127.0.0.1", 12203))
            {
                client.NoDelay = true;
                client.ReceiveTimeout = 5000;
                client.GetStream().Write(bytes, 0, 10);
                Thread.Sleep(200);
                client.GetStream().Write(bytes, 10, bytes.Length - 10);
                Assert.Equal(4, client.GetStream().Read(new byte[8], 0, 8));

                using (TcpClient data = new TcpClient("127.0.0.1", 12200))
                    data.GetStream().Write(bytes, 0, bytes.Length - 2);
                WaitForRestart();
            }
            Login();
        }

        // A client that connects and leaves without sending frees the channel for the next session.
        [Fact]
        public void ChannelsServeTheNextSessionAfterAClientLeftWithoutSending()
        {
            new TcpClient("127.0.0.1", 12200).Close();
            // The port first stops listening as the channels close, then all four listen again.
            Assert.True(Poll.Until(() => !LocalMgrFixture.Listening(12200)));
            WaitForRestart();
            Login();
        }

        /// <summary>
        /// Exposes the protected ProcessEvents so a batch can be packed without a connection.
        /// </summary>
        private class PackingEventThread : EventThread
        {
            public byte[] Pack(params object[] events)
            {
                return ProcessEvents(new ArrayList(events));
            }
        }

        [Fact]
        public void RegistersAreSentAfterTheEventsOfTheirBatch()
        {
            MecMessage endJob = new MecMessage();
            endJob.MessageID = 66;
            byte[] packed = new PackingEventThread().Pack(endJob, new MecRegisters(new byte[0]));
            // The batch packs to one event record followed by the registers, and the first record
            // carries 66, so the registers come after the event queued with them.
            Assert.Equal(EventData.ToBytesSize + MecRegisters.Size, packed.Length);
            Assert.Equal(66u, new EventData(packed).PayloadHigh);
        }

        [Fact]
        public void SavedJobIsListedAndRunsFromTheCommandApi()
        {
            Login();
            string job = String.Format(Delay, 1000);
            Assert.Equal(Session.Success, m_oSession.saveJobData(1, "Saved.job", job, 0, Timeout));
            // Saving an existing name with 0 as the fourth argument fails with Error_DataExists;
            // with 1 it succeeds.
            Assert.Equal(Session.Error_DataExists, m_oSession.saveJobData(1, "Saved.job", job, 0, Timeout));
            Assert.Equal(Session.Success, m_oSession.saveJobData(1, "Saved.job", job, 1, Timeout));
            int count;
            string list;
            Assert.Equal(Session.Success, m_oSession.requestJobNameList(1, out count, out list, Timeout));
            // The list is newline-separated and the reported count equals its number of entries.
            Assert.Contains("Saved.job", list.Split('\n'));
            Assert.Equal(count, list.Split('\n').Length);
            Assert.Equal(Session.Success, m_oSession.logoutSession(Timeout));
            WaitForRestart();

            // The saved job is loaded and run once by name over the LAN channel, after the
            // session's logout and restart.
            using (LanClient lan = new LanClient())
            {
                Assert.Equal("ACK", lan.Send("TakeHostControl"));
                Assert.Equal("ACK", lan.Send("LoadFlashJob,Saved.job"));
                Assert.Equal("ACK", lan.Send("ExecuteJobOnce,Saved.job"));
                Assert.True(Poll.Until(() => lan.Send("GetJobStatus") == "Idle"));
                Assert.Equal("ACK", lan.Send("ReleaseHostControl"));
            }
        }
    }
}
