/*
 * Tests the stream-session client without a real controller. Documents given to sendPriorityData
 * or sendStreamData are checked before any channel exists, and a login against a closed port keeps
 * retrying until its timeout. AtJob.FromXML refuses incomplete jobs. A fake stream host of four
 * loopback listeners, built by Listen, accepts a real login and then feeds the session an event
 * whose header arrives split in two. The session is logged out in finally before the listeners are
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CalriNo.CommonLib.Protocol;
using CalriNo.LECSession;
using Xunit;

namespace CalriNo.Tests.LECSession
{
    public class SessionTests
    {
        /// <summary>
        /// A job holding a Wobble set, WobbleEnable and MarkAbs: on the stream path it is refused
        /// as of unknown broadcast type, while the LongDelay job passes the checks and fails only
        /// for the missing login.
        /// </summary>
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
            // A new session has no login, so a document that passes every check ends in
            // Error_NetworkConnection instead of being sent.
            Session session = new Session();
            // The priority flag picks the path: true goes through sendPriorityData (service
            // messages), false through sendStreamData (jobs).
            Assert.Equal(expected, priority ? session.sendPriorityData(xml, 1) : session.sendStreamData(xml, 1));
        }

        [Fact]
        public void LoginRetriesUntilTheTimeoutThenFails()
        {
            // Binding to port 0 lets the system pick a free port; stopping the listener at once
            // leaves that port with nothing listening, so every connect attempt is refused.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Stopwatch watch = Stopwatch.StartNew();
            // The elapsed-time bounds require the login to keep retrying for close to a second
            // before it returns Error_CommunicationLink, and to give up within five seconds.
            Assert.Equal(Session.Error_CommunicationLink, new Session().loginSession("", "127.0.0.1", port, "", "", 1));
            Assert.InRange(watch.ElapsedMilliseconds, 900, 5000);
        }

        // A job that lacks its type or a value it needs is refused, not thrown on.
        [Theory]
        [InlineData("<Data rev='1.0'><LongDelay>3000000</LongDelay></Data>")]
        [InlineData("<Data type='JobData' rev='1.0'><Draw><Vertex></Vertex><Vertex>1,2</Vertex></Draw></Data>")]
        [InlineData("<Data type='JobData' rev='1.0'><Draw><Vertex>1</Vertex></Draw></Data>")]
        [InlineData("<Data type='JobData' rev='1.0'><Set id='ListProcPeriod'>10</Set><Set id='Wobble'>1000</Set></Data>")]
        public void JobMissingAValueIsRefused(string xml)
        {
            // FromXML must report the gap by returning false; an exception would fail the test
            // instead.
            Assert.False(new AtJob().FromXML(xml));
        }

        // Four listeners on consecutive ports stand in for a controller's stream host.
        private static TcpListener[] Listen()
        {
            // If any of the consecutive ports is already taken, Start throws, every listener
            // started so far is stopped, and the whole attempt repeats from a new system-chosen
            // base port.
            while (true)
            {
                List<TcpListener> listeners = new List<TcpListener>();
                try
                {
                    listeners.Add(new TcpListener(IPAddress.Loopback, 0));
                    listeners[0].Start();
                    // Takes the three ports after the base, e.g. base 40000 gives 40001, 40002 and
                    // 40003, until four listeners run.
                    for (int port = ((IPEndPoint)listeners[0].LocalEndpoint).Port + 1; listeners.Count < 4; port++)
                    {
                        listeners.Add(new TcpListener(IPAddress.Loopback, port));
                        listeners[listeners.Count - 1].Start();
                    }
                    return listeners.ToArray();
                }
                catch (Exception)
                {
                    listeners.ForEach(l => l.Stop());
                }
            }
        }

        [Fact]
        public void EventWhoseHeaderArrivesInTwoPiecesIsDelivered()
        {
            TcpListener[] host = Listen();
            Session session = new Session();
            List<uint> events = new List<uint>();
            // The handler runs on the session's receiving thread, hence the lock; only the first
            // argument is recorded and later searched for.
            session.OnMessageEvent += (high, low) => { lock (events) events.Add(high); };
            try
            {
                Assert.Equal(Session.Success, session.loginSession("", "127.0.0.1", ((IPEndPoint)host[0].LocalEndpoint).Port, "", "", 5));
                // AcceptTcpClient blocks until the session connects to the third listener (base
                // port + 2) after login.
                using (TcpClient channel = host[2].AcceptTcpClient())
                {
                    // NoDelay sends the first ten bytes as their own segment instead of holding
                    // them back to join the rest.
                    channel.NoDelay = true;
                    TransmitPacket packet = new TransmitPacket();
                    packet.Address = packet.RequestAddress = IPAddress.Loopback;
                    packet.Opcode = 8;
                    packet.Data = new EventData { PayloadHigh = 66 }.ToBytes();
                    // DataSize has to match the payload length, or the receiver would take a wrong
                    // amount of data as this packet.
                    packet.DataSize = (uint)packet.Data.Length;
                    byte[] bytes = packet.ToBytes();
                    // Only the first 10 bytes, part of the header, go out; the 300 ms pause lets
                    // the session see a short read before the remainder arrives.
                    channel.GetStream().Write(bytes, 0, 10);
                    Thread.Sleep(300);
                    channel.GetStream().Write(bytes, 10, bytes.Length - 10);
                    // Poll.Until waits for the event to be raised; 66 is the PayloadHigh value set
                    // above.
                    Assert.True(Poll.Until(() => { lock (events) return events.Contains(66); }));
                }
            }
            finally
            {
                // Logout comes before the listeners stop so the session ends its channels while
                // the host is still up.
                session.logoutSession(1);
                Array.ForEach(host, l => l.Stop());
            }
        }
    }
}
