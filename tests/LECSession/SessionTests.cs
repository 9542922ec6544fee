using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CalriNo.LECSession;
using Xunit;

namespace CalriNo.Tests.LECSession
{
    public class SessionTests
    {
        const string Wobble = "<Data type='JobData' rev='1.0'><Set id='Wobble'>1000,100</Set><WobbleEnable>1</WobbleEnable><MarkAbs>15000,-15000</MarkAbs></Data>";

        // Documents are checked before any channel is used: one that is not a job (or not a known
        // service message) is refused as of unknown type, one that builds fails only for the
        // missing login.
        [Theory]
        [InlineData(false, "<Data type='CorrTableData' rev='1.0'></Data>", Session.Error_BroadCastType)]
        [InlineData(false, Wobble, Session.Error_BroadCastType)]
        [InlineData(false, "<Data type='JobData' rev='1.0'><LongDelay>3000000</LongDelay></Data>", Session.Error_NetworkConnection)]
        [InlineData(true, "<Data type='ServiceData'><Msg id='Dance'/></Data>", Session.Error_BroadCastType)]
        [InlineData(true, "<Data type='ServiceData'><Msg id='Abort' reason='Later'/></Data>", Session.Error_BroadCastType)]
        [InlineData(true, "<Data type='ServiceData'><Msg id='Suspend'/></Data>", Session.Error_NetworkConnection)]
        public void DocumentIsCheckedBeforeItIsSent(bool priority, string xml, uint expected)
        {
            Session session = new Session();
            Assert.Equal(expected, priority ? session.sendPriorityData(xml, 1) : session.sendStreamData(xml, 1));
        }

        [Fact]
        public void LoginRetriesUntilTheTimeoutThenFails()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(Session.Error_CommunicationLink, new Session().loginSession("", "127.0.0.1", port, "", "", 1));
            Assert.InRange(watch.ElapsedMilliseconds, 900, 5000);
        }
    }
}
