/*
 * Checks that a Port opened under a Windows CE style name passes bytes both ways through a
 * pseudo-terminal pair. The test writes "ping" through the port and reads it from the pty's other
 * end. It then writes "pong" on that end and polls until the port's DataReceived handler has
 * gathered all four bytes from Input.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CalriNo.LECHardwareAbstraction.SerialPortInterface;
using Xunit;

namespace CalriNo.Tests.HAL
{
    public class PortTests
    {
        [Fact]
        public void PortMappedInTheConfigPassesBytesBothWaysThroughAPty()
        {
            using (PtyPair pty = new PtyPair("com7"))
            {
                // tests/App.config maps the Windows CE port name onto the pty.
                HandshakeNone settings = new HandshakeNone();
                settings.BasicSettings.BaudRate = BaudRates.CBR_19200;
                Port port = new Port("COM7:", settings);
                List<byte> received = new List<byte>();
                // With a threshold and input length of one, the reply may be delivered over
                // several DataReceived calls, so the handler appends each Input to one locked list
                // and the test waits for the total.
                port.RThreshold = 1;
                port.InputLen = 1;
                port.DataReceived += () => { lock (received) received.AddRange(port.Input); };
                Assert.True(port.Open());
                try
                {
                    // Mono's FileStream mixes its read buffer into writes, hence one stream each way.
                    using (FileStream other = new FileStream(pty.Theirs, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
                    using (FileStream otherOut = new FileStream(pty.Theirs, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                    {
                        port.Output = Encoding.ASCII.GetBytes("ping");
                        byte[] read = new byte[4];
                        // ReadAsync can return fewer bytes than asked, so reads continue from the
                        // offset reached until all four are in; each read gets five seconds before
                        // the test fails.
                        for (int count = 0; count < 4; )
                        {
                            Task<int> reading = other.ReadAsync(read, count, 4 - count);
                            Assert.True(reading.Wait(5000), "nothing came out of the port");
                            count += reading.Result;
                        }
                        Assert.Equal("ping", Encoding.ASCII.GetString(read));

                        otherOut.Write(Encoding.ASCII.GetBytes("pong"), 0, 4);
                        otherOut.Flush();

                        Assert.True(Poll.Until(() => { lock (received) return received.Count == 4; }));
                        Assert.Equal("pong", Encoding.ASCII.GetString(received.ToArray()));
                    }
                }
                finally
                {
                    // Closing in finally releases the port even when an assertion above throws.
                    Assert.True(port.Close());
                }
            }
        }
    }
}
