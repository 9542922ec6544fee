/*
 * Drives the controller's text command API over a LAN connection: each LanClient.Send returns the
 * reply text, either ACK or a name for the result or error. Most commands need host control, so
 * each test takes it first and releases it last. Tests that change persisted settings read the
 * original values and restore them in finally. The LocalMgrFixture class fixture keeps one
 * controller program running for every test in the class, and the Board collection runs these
 * tests one at a time with the editor tests.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CalriNo.CommonLib.Protocol;
using Xunit;

namespace CalriNo.Tests.LocalMgr
{
    /// <summary>
    /// The remote command API as a LAN client drives it.
    /// </summary>
    [Collection("Board")]
    public class CommandApiTests : IClassFixture<LocalMgrFixture>
    {
        [Fact]
        public void JobsAreListedLoadedRunOnceRunContinuousAndAborted()
        {
            using (LanClient lan = new LanClient())
            {
                Assert.Equal("ACK", lan.Send("TakeHostControl"));
                // The job file list comes back as one comma-separated reply.
                Assert.Contains("Sample.job", lan.Send("GetFlashJobFileList").Split(','));
                Assert.Equal("ACK", lan.Send("LoadFlashJob,Sample.job"));

                Assert.Equal("ACK", lan.Send("ExecuteJobOnce,Sample.job"));
                // A job run once returns to Idle by itself; Poll.Until waits for that.
                Assert.True(Poll.Until(() => lan.Send("GetJobStatus") == "Idle"));

                Assert.Equal("ACK", lan.Send("ExecuteJobContinuous,Sample.job"));
                // A continuous run stays Busy, and any other run is refused with ERROR_JOB_BUSY
                // until the abort.
                Assert.Equal("Busy", lan.Send("GetJobStatus"));
                Assert.Equal("ERROR_JOB_BUSY", lan.Send("ExecuteJobOnce,Sample.job"));
                Assert.Equal("ACK", lan.Send("Abort"));
                Assert.True(Poll.Until(() => lan.Send("GetJobStatus") == "Idle"));
                // Reading the last error clears it: the first read gives Abort, the second only
                // ACK.
                Assert.Equal("Abort", lan.Send("GetLastError"));
                Assert.Equal("ACK", lan.Send("GetLastError"));

                Assert.Equal("ACK", lan.Send("ExecuteJobOnce,Sample.job"));
                Assert.True(Poll.Until(() => lan.Send("GetJobStatus") == "Idle"));

                Assert.Equal("ACK", lan.Send("RemoveJob,Sample.job"));
                // After RemoveJob the job can no longer run, and the reply is NoJob.
                Assert.Equal("NoJob", lan.Send("ExecuteJobOnce,Sample.job"));
                Assert.Equal("ACK", lan.Send("ReleaseHostControl"));
            }
        }

        [Fact]
        public void BoardExceptionOfAJobIsTheLastError()
        {
            string path = Path.Combine(FlashFolder.JobsPath, "Bad.job");
            // BeginJob, then an opcode the board does not know.
            File.WriteAllBytes(path, new byte[] { 0x41, 0, 0, 0, 0x77, 0x77, 0, 0 });
            using (LanClient lan = new LanClient())
            {
                try
                {
                    Assert.Equal("ACK", lan.Send("TakeHostControl"));
                    Assert.Equal("ACK", lan.Send("LoadFlashJob,Bad.job"));
                    Assert.Equal("ACK", lan.Send("ExecuteJobOnce,Bad.job"));
                    string error = null;
                    // Polls until the error appears, because the job runs after ExecuteJobOnce has
                    // already been acknowledged.
                    Assert.True(Poll.Until(() => (error = lan.Send("GetLastError")) != "ACK"));
                    Assert.Equal("BadOpcode", error);
                    // The failed job still needs an abort before the status returns to Idle.
                    Assert.Equal("ACK", lan.Send("Abort"));
                    Assert.True(Poll.Until(() => lan.Send("GetJobStatus") == "Idle"));
                }
                finally
                {
                    // Clears the loaded jobs and reads away any leftover error, so the next test
                    // starts from an ACK error state and without host control.
                    lan.Send("ClearJobList");
                    lan.Send("GetLastError");
                    lan.Send("ReleaseHostControl");
                    File.Delete(path);
                }
            }
        }

        [Fact]
        public void ErrorsAreAnsweredByName()
        {
            using (LanClient lan = new LanClient())
            {
                // An unknown command is refused by name before host control is checked.
                Assert.Equal("ERROR_COMMAND", lan.Send("Fly"));
                // Without host control, setters are refused, and so is releasing control that was
                // never taken.
                Assert.Equal("ERROR_NOT_IN_HOST_CONTROL", lan.Send("SetNodeFriendlyName,Other"));
                Assert.Equal("ERROR_NOT_IN_HOST_CONTROL", lan.Send("ReleaseHostControl"));
                Assert.Equal("ACK", lan.Send("TakeHostControl"));
                // ERROR_ARGS covers a missing argument, an address of only two parts, an unknown
                // DHCP mode, too few alignment values (six are accepted in GlobalsAreSetAndSaved)
                // and a flag that is not a boolean.
                Assert.Equal("ERROR_ARGS", lan.Send("LoadFlashJob"));
                Assert.Equal("ERROR_NO_FILES_FOUND", lan.Send("LoadFlashJob,Missing.job"));
                Assert.Equal("ERROR_ARGS", lan.Send("SetSubnetMask,255.255"));
                Assert.Equal("ERROR_ARGS", lan.Send("SetDHCPMode,Sometimes"));
                Assert.Equal("ERROR_ARGS", lan.Send("SetAlignmentGlobals,1,0,0"));
                Assert.Equal("ERROR_ARGS", lan.Send("EnableBroadcasting,maybe"));
                // No USB drive is present for the controller program under test, so listing its
                // job files fails by name.
                Assert.Equal("ERROR_NO_DRIVE", lan.Send("GetUSBJobFileList"));
                Assert.Equal("ACK", lan.Send("ReleaseHostControl"));
            }
        }

        [Fact]
        public void NetworkSettingsAreSetAndReadThroughTheBoard()
        {
            using (LanClient lan = new LanClient())
            {
                Assert.Equal("ACK", lan.Send("TakeHostControl"));
                // The current address is read first so it can be set back at the end.
                string ip = lan.Send("GetLocalIP");
                Assert.Equal("ACK", lan.Send("SetLocalIP,10.9.8.7"));
                Assert.Equal("ACK", lan.Send("SetLocalGateway,10.9.8.1"));
                Assert.Equal("ACK", lan.Send("SetDHCPMode,Static"));
                Assert.Equal("10.9.8.7", lan.Send("GetLocalIP"));
                Assert.Equal("10.9.8.1", lan.Send("GetLocalGateway"));
                Assert.Equal("Static", lan.Send("GetDHCPMode"));
                Assert.Equal("ACK", lan.Send("SetLocalIP," + ip));
                Assert.Equal("ACK", lan.Send("SetDHCPMode,AutoDetect"));
                // The reply is spelled Autodetect, unlike the AutoDetect argument that set the
                // mode.
                Assert.Equal("Autodetect", lan.Send("GetDHCPMode"));
                Assert.Equal("ACK", lan.Send("ReleaseHostControl"));
            }
        }

        [Fact]
        public void FriendlyNameAndPinsArePersistedInAdminConfig()
        {
            using (LanClient lan = new LanClient())
            {
                Assert.Equal("ACK", lan.Send("TakeHostControl"));
                // The original name and PINs are read so the finally block can put them back.
                string name = lan.Send("GetNodeFriendlyName");
                string user = lan.Send("GetUserPIN");
                string admin = lan.Send("GetAdminPIN");
                try
                {
                    Assert.Equal("ACK", lan.Send("SetNodeFriendlyName,Bench 2"));
                    Assert.Equal("ACK", lan.Send("SetUserPIN,1234"));
                    Assert.Equal("ACK", lan.Send("SetAdminPIN,4321"));
                    Assert.Equal("Bench 2", lan.Send("GetNodeFriendlyName"));

                    AdminConfigData saved = new AdminConfigData();
                    saved.FromXML(File.ReadAllText(Path.Combine(FlashFolder.ConfigPath, "AdminConfig.xml")));
                    // The reply to the setters is backed by the file: AdminConfig.xml holds the
                    // new name and both PINs.
                    Assert.Equal(new[] { "Bench 2", "1234", "4321" }, new[] { saved.FriendlyName, saved.User, saved.Admin });
                    // DPort stays 12200, the stream port the editor tests wait on.
                    Assert.Equal(12200, saved.DPort);
                }
                finally
                {
                    lan.Send("SetNodeFriendlyName," + name);
                    lan.Send("SetUserPIN," + user);
                    lan.Send("SetAdminPIN," + admin);
                    lan.Send("ReleaseHostControl");
                }
            }
        }

        [Fact]
        public void GlobalsAreSetAndSaved()
        {
            using (LanClient lan = new LanClient())
            {
                Assert.Equal("ACK", lan.Send("TakeHostControl"));
                // Six alignment values are accepted; with no values the command is also
                // acknowledged.
                Assert.Equal("ACK", lan.Send("SetAlignmentGlobals,1,0,0,1,10,-10"));
                Assert.Equal("ACK", lan.Send("SetAlignmentGlobals"));
                Assert.Equal("ACK", lan.Send("ResetAlignmentGlobals"));
                Assert.Equal("ACK", lan.Send("SetPerformanceGlobals,0.5,0.75,100,-100"));
                PerformanceMatrixData saved = new PerformanceMatrixData();
                saved.FromXML(File.ReadAllText(Path.Combine(FlashFolder.ConfigPath, "LECGlobalConfig.xml")));
                // The second value given, 0.75, is saved as LaserPowerPercent and the fourth,
                // -100, as YOffset.
                Assert.Equal(0.75, saved.LaserPowerPercent);
                Assert.Equal(-100, saved.YOffset);
                Assert.Equal("ACK", lan.Send("ResetPerformanceGlobals"));
                // After the performance reset, the K factor reads 500.
                Assert.Equal("500", lan.Send("GetKFactor"));
                Assert.Equal("ACK", lan.Send("LoadHardwareDefaults"));
                Assert.Equal("ACK", lan.Send("EnableBroadcasting,true"));
                Assert.Equal("ACK", lan.Send("ForceLog"));
                Assert.Equal("ACK", lan.Send("ReleaseHostControl"));
            }
        }

        [Fact]
        public void ComPortWritesLinesToItsDevice()
        {
            // A pseudo-terminal pair stands in for the COM2 device; Theirs is the other end, which
            // the test reads.
            using (PtyPair pty = new PtyPair("com2"))
            {
                using (LanClient lan = new LanClient())
                using (FileStream other = new FileStream(pty.Theirs, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
                {
                    Assert.Equal("ACK", lan.Send("TakeHostControl"));
                    Assert.Equal("ERROR_PORT_NOT_OPEN", lan.Send("COMWriteLine,early"));
                    // COM1 is refused as a port number, COM9 cannot be opened, and only COM2
                    // reaches the pseudo-terminal.
                    Assert.Equal("ERROR_PORT_NUMBER", lan.Send("OpenCOMPort,COM1"));
                    Assert.Equal("ERROR_CANNOT_OPEN_PORT", lan.Send("OpenCOMPort,COM9"));
                    Assert.Equal("ACK", lan.Send("OpenCOMPort,COM2"));
                    Assert.Equal("ACK", lan.Send("COMWriteLine,mark,1"));

                    byte[] read = new byte[8];
                    // ReadAsync may return fewer bytes than asked for, so reads repeat until all 8
                    // bytes of "mark,1" plus CR LF have arrived.
                    for (int count = 0; count < read.Length; )
                    {
                        Task<int> reading = other.ReadAsync(read, count, read.Length - count);
                        // Each read gets five seconds, so a port that never writes fails the test
                        // instead of hanging it.
                        Assert.True(reading.Wait(5000), "nothing came out of the port");
                        count += reading.Result;
                    }
                    Assert.Equal("mark,1\r\n", Encoding.ASCII.GetString(read));
                    Assert.Equal("ACK", lan.Send("CloseCOMPort"));
                    // A second close is refused because the port is no longer open.
                    Assert.Equal("ERROR_PORT_NOT_OPEN", lan.Send("CloseCOMPort"));
                    Assert.Equal("ACK", lan.Send("ReleaseHostControl"));
                }
            }
        }
    }
}
