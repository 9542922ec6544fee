/*
 * Drives the board through the LECHAL singleton. Tests stream opcodes to it, wait on the status
 * for a job marker to learn that earlier data was executed, and take results from the queues of
 * message threads. The constructor prepares the flash folder, resets the board, then empties and
 * enables the event queues. Threads started through Started are stopped in Dispose before the
 * queue is disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using CalriNo.CommonLib.Protocol;
using CalriNo.CommonLib.Threading;
using CalriNo.LECHardwareAbstraction;
using CalriNo.LECHardwareAbstraction.FPGAInterface;
using CalriNo.LECHardwareAbstraction.Utilities;
using Xunit;

namespace CalriNo.Tests.HAL
{
    [Collection("Board")]
    public class LECHALTests : IDisposable
    {
        /// <summary>
        /// It is static so markers keep rising across test instances. Each Settle then uses an
        /// unseen value, and a marker left on the board earlier cannot end its wait. Starting at
        /// 1000 keeps it apart from the fixed markers 3, 42 and 77 below.
        /// </summary>
        private static short s_sMarker = 1000;
        private readonly List<BaseThread> m_lstThreads = new List<BaseThread>();

        public LECHALTests()
        {
            FlashFolder.Prepare();
            LECHAL.Instance.InitializeFPGA();
            LECHAL.Instance.ResetFPGA();
            // Both queues are emptied so a message left from an earlier test cannot be taken as
            // this test's result.
            LECHAL.Instance.ClearFPGAEventQueue();
            LECHAL.Instance.ClearFPGAExceptionEventQueue();
            LECHAL.Instance.EnableFPGAEventQueue(true);
        }

        public void Dispose()
        {
            // Only threads started through Started are stopped here.
            foreach (BaseThread thread in m_lstThreads)
                thread.StopThread();
            LECHAL.Instance.EnableFPGAEventQueue(false);
        }

        private T Started<T>(T thread) where T : BaseThread
        {
            // The thread is recorded right after it starts, so Dispose stops it even when the test
            // fails later.
            Assert.True(thread.StartThread());
            m_lstThreads.Add(thread);
            return thread;
        }

        private static object Take(BaseQueueThread thread, int timeoutMs = 5000)
        {
            // Gives up after timeoutMs with a message naming the thread; an item is dequeued only
            // once the poll has seen it.
            Assert.True(Poll.Until(() => thread.Content.Count > 0, timeoutMs), "nothing queued by " + thread);
            return thread.Content.Dequeue();
        }

        internal static byte[] Stream(params AtCommand[] commands)
        {
            // Each command's bytes are joined in order into one stream, so several opcodes reach
            // the board in a single send.
            return commands.SelectMany(command => command.ToBytes()).ToArray();
        }

        private static bool Send(params AtCommand[] commands)
        {
            return LECHAL.Instance.SendFPGAStreamData(Stream(commands));
        }

        // Sends a job marker and waits until the board has executed it, so everything sent before
        // is done; returns the count of executed opcodes.
        private static int Settle()
        {
            // Pre-incrementing gives the first call 1001 and a new value on each later one.
            short marker = ++s_sMarker;
            Assert.True(Send(new AtCommand(LECOpcodes.JobMarker, marker)));
            // A fresh StatusInfo is read on each poll, so the wait ends only when the board
            // reports this very marker.
            Assert.True(Poll.Until(() => new StatusInfo().JobMarker == marker));
            // The counter is read after the marker, so the difference between two Settle results
            // counts the opcodes executed in between, the second marker included.
            return new StatusInfo().JobDataCounter;
        }

        private static IPAddress[] MachineAddresses()
        {
            // Collects the IPv4 unicast addresses of all network interfaces, to compare with the
            // addresses the board reports for this machine.
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(info => info.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork).ToArray();
        }

        [Fact]
        public void StartUpConnectsLoadsFirmwareAndSendsTheDefaultSettings()
        {
            // Settling first makes the later count start after anything earlier tests sent.
            int before = Settle();

            Assert.True(LECHAL.Instance.InitializeFPGA());
            Assert.Equal(LECHAL.Success, LECHAL.Instance.LoadFPGAFirmware());
            Assert.True(LECHAL.Instance.LoadDefaultSettings());

            // At least the control file's six opcodes and the marker.
            Assert.True(Settle() - before >= 7);
            // These values come from the default config files copied into the test flash folder.
            Assert.Equal("Default Laser", LECHAL.Instance.CurrentLaser.LaserName);
            Assert.Equal(163, LECHAL.Instance.CurrentLens.FocalLength);
            Assert.NotNull(LECHAL.Instance.CurrentPerformance);
        }

        [Theory]
        [InlineData("LECControlConfig.xml", null)]
        [InlineData("laser00", null)]
        [InlineData("LECLens", "Tbl2XOff")]
        [InlineData("LecUser", "XOff")]
        [InlineData("NoCorrection", null)]
        [InlineData("LECGlobalConfig", null)]
        public void ProcessDataFileSendsTheFileToTheBoardAndReportsFixDataDone(string file, string changedElement)
        {
            // Default settings are loaded first, so the lens and user values in use are the file's
            // current ones before the edit.
            Assert.True(LECHAL.Instance.LoadDefaultSettings());
            if (changedElement != null)
            {
                // Lens and user values are sent only when they differ from the ones in use.
                string path = Path.Combine(FlashFolder.ConfigPath, file + ".xml");
                // Each matched integer is raised by 1, so <XOff>5< becomes <XOff>6<. The test
                // flash copy keeps the change for the rest of the process, so each run raises it
                // again and it still differs.
                File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "<" + changedElement + ">(-?\\d+)<",
                    match => "<" + changedElement + ">" + (int.Parse(match.Groups[1].Value) + 1) + "<"));
            }
            LECHAL.Instance.bFixDataProcessed = false;
            // The fix-data thread starts before the call so the message it queues is there to be
            // taken.
            FixDataMsgThread fixData = Started(new FixDataMsgThread(new AutoResetEvent(false)));
            int before = Settle();

            Assert.True(LECHAL.Instance.ProcessDataFile(file));

            // 0x000F5040 is 0x5040 | 15 << 16. A difference above 1 below means at least one
            // opcode besides the marker reached the board.
            Assert.Equal(0x000F5040, ((MecMessage)Take(fixData)).MessageID);
            Assert.True(Settle() - before > 1);
        }

        [Fact]
        public void CorrectionTable1WithoutAPerformanceFileStillSendsItsQuadrantAndOffsets()
        {
            Assert.True(LECHAL.Instance.LoadDefaultSettings());
            int before = Settle();
            Assert.True(LECHAL.Instance.ProcessDataFile("NoCorrection"));
            // withFile counts the opcodes sent for the correction file while the performance file
            // exists, marker included.
            int withFile = Settle() - before;
            string performance = Path.Combine(FlashFolder.ConfigPath, "LECGlobalConfig.xml");
            File.Move(performance, performance + ".off");
            try
            {
                // A null CurrentPerformance makes the next read go back to the files, as the saved
                // matrix test shows, so the renamed file is really absent.
                LECHAL.Instance.CurrentPerformance = null;
                before = Settle();

                Assert.True(LECHAL.Instance.ProcessDataFile("NoCorrection"));

                // An equal count shows the quadrant and offsets are still sent when no performance
                // matrix can be loaded.
                Assert.Equal(withFile, Settle() - before);
            }
            finally
            {
                File.Move(performance + ".off", performance);
                // It is nulled again once the file is back, so later reads load the restored file.
                LECHAL.Instance.CurrentPerformance = null;
            }
        }

        [Fact]
        public void StreamedJobInNetworkChunksReportsBeginMarkerEventAndEnd()
        {
            JobMsgThread jobs = Started(new JobMsgThread(new AutoResetEvent(false)));
            JobMarkerMsgThread markers = Started(new JobMarkerMsgThread(new AutoResetEvent(false)));
            // The application event carries number 5 and operand 70000, a value beyond a short's
            // range.
            byte[] job = Stream(new AtCommand(LECOpcodes.BeginJob), new AtCommand(LECOpcodes.JobMarker, (short)3),
                new AtCommand(LECOpcodes.ApplicationEvent, (short)5, 70000), new AtCommand(LECOpcodes.EndJob));

            // Chunks of 3 bytes cut the opcodes, as the data channel's packets may.
            for (int offset = 0; offset < job.Length; offset += 3)
            {
                // Each chunk holds at most 3 bytes; the last is shorter when the length is not a
                // multiple of 3.
                byte[] chunk = job.Skip(offset).Take(3).ToArray();
                Assert.True(LECHAL.Instance.SendFPGAStreamData(chunk, chunk.Length));
            }

            // Job messages arrive in order: 65 for BeginJob, then the application event, then 66
            // for EndJob. The marker goes to its own thread's queue.
            Assert.Equal(65, ((MecMessage)Take(jobs)).MessageID);
            MecMessage applicationEvent = (MecMessage)Take(jobs);
            // The event number lands in the upper half: 0x5040 | 5 << 16 is 0x55040, and the
            // operand keeps all of 70000.
            Assert.Equal(0x5040 | 5 << 16, applicationEvent.MessageID);
            Assert.Equal(70000, applicationEvent.MessageOperand);
            Assert.Equal(66, ((MecMessage)Take(jobs)).MessageID);
            MecMessage marker = (MecMessage)Take(markers);
            Assert.Equal(new[] { 0x1043, 3 }, new[] { marker.MessageID, marker.MessageOperand });
        }

        [Fact]
        public void UnknownOpcodeRaisesBadOpcodeWithThatOpcode()
        {
            JobExceptMsgThread exceptions = Started(new JobExceptMsgThread(new AutoResetEvent(false)));

            Assert.True(Send(new AtCommand(LECOpcodes.BeginJob), new AtCommand((LECOpcodes)0x7777), new AtCommand(LECOpcodes.EndJob)));

            MecExceptionMessage exception = (MecExceptionMessage)Take(exceptions);
            Assert.Equal((int)LECHAL.FPGAExceptMessage.BadOpcode, exception.ExceptionCode);
            // LastOpcode holds the refused value.
            Assert.Equal(0x7777u, exception.LastOpcode);
        }

        [Fact]
        public void AbortStopsTheJobAndAfterResetTheNextJobRuns()
        {
            JobMsgThread jobs = Started(new JobMsgThread(new AutoResetEvent(false)));
            // LongDelay with 5000000 keeps the job busy, so the abort has a running job to stop.
            Assert.True(Send(new AtCommand(LECOpcodes.BeginJob), new AtCommand(LECOpcodes.LongDelay, (short)0, 5000000), new AtCommand(LECOpcodes.EndJob)));
            Assert.Equal(65, ((MecMessage)Take(jobs)).MessageID);

            LECHAL.Instance.FPGAAbortState = true;
            // While the abort state is set, sending is refused and returns false.
            Assert.False(Send(new AtCommand(LECOpcodes.BeginJob)));
            // The reset must report Complete. The abort state is cleared only afterwards, and the
            // new job's BeginJob and EndJob must each arrive within 2 seconds.
            Assert.Equal(LECHAL.ResetType.Complete, LECHAL.Instance.ResetFPGA());
            LECHAL.Instance.FPGAAbortState = false;

            Assert.True(Send(new AtCommand(LECOpcodes.BeginJob), new AtCommand(LECOpcodes.EndJob)));
            Assert.Equal(65, ((MecMessage)Take(jobs, 2000)).MessageID);
            Assert.Equal(66, ((MecMessage)Take(jobs, 2000)).MessageID);
        }

        [Fact]
        public void StatusAndSystemInfoReadTheBoardAndThisMachine()
        {
            // The marker follows the jump, so once it is seen the positions read below belong to
            // the jump.
            Assert.True(Send(new AtCommand(LECOpcodes.JumpAbs, (short)100, (short)-200, (short)0), new AtCommand(LECOpcodes.JobMarker, (short)42)));
            Assert.True(Poll.Until(() => new StatusInfo().JobMarker == 42));

            StatusInfo status = new StatusInfo();
            // Commanded and actual positions must both equal the jump target, 100 and -200.
            Assert.Equal(new short[] { 100, -200, 100, -200 },
                new[] { status.XPosition, status.YPosition, status.ActXPosition, status.ActYPosition });
            Assert.NotNull(status.Data);

            SystemInfo system = new SystemInfo();
            Assert.NotEqual("", system.FPGAFirmwareVersion);
            Assert.Contains(system.DeviceIP, MachineAddresses());
            // The serial number is the first 16 characters of the trimmed machine id file.
            Assert.Equal(File.ReadAllText("/etc/machine-id").Trim().Substring(0, 16), system.SerialNumber);
            Assert.NotNull(system.Data);
        }

        [Fact]
        public void RegistersThreadAnswersAGetRegistersRequest()
        {
            RegistersThread registers = Started(new RegistersThread(new AutoResetEvent(false)));
            // Settle leaves s_sMarker as the last executed marker, which the block must show in
            // the upper 16 bits of IRQSTAT.
            Settle();

            LECHAL.Instance.DoGetRegisters = true;

            MecRegisters block = (MecRegisters)Take(registers);
            Assert.Equal(s_sMarker, block.FIFOContents[(int)CalriNo.LECHardwareAbstraction.MecFPGARegister.IRQSTAT] >> 16);
            // The request flag is cleared once it has been answered.
            Assert.False(LECHAL.Instance.DoGetRegisters);
        }

        [Theory]
        [InlineData(true, false, true)]
        [InlineData(true, true, false)]
        public void StartMarkFollowsTheIdleDinRegister(bool leadingEdge, bool startWhen, bool expected)
        {
            // For input 1 with a leading edge, the result is true when startWhen is false and
            // false when it is true.
            Assert.Equal(expected, LECHAL.Instance.GetStartMark(1, leadingEdge, startWhen));
        }

        [Fact]
        public void WinCEIPSettingsStartAtThisMachineAndRoundTripThroughThePLIDriver()
        {
            IPConfig original = LECHAL.Instance.WinCEIPSettings;
            // Before any change, the settings hold one of this machine's own addresses.
            Assert.Contains(original.IPAddr, MachineAddresses());
            IPConfig changed = new IPConfig();
            changed.IPAddr = IPAddress.Parse("10.1.2.3");
            changed.IPSubnetMask = IPAddress.Parse("255.255.0.0");
            changed.IPMode = DHCPModeType.Static;
            changed.IPGateway = IPAddress.Parse("10.1.0.1");
            try
            {
                LECHAL.Instance.WinCEIPSettings = changed;

                IPConfig read = LECHAL.Instance.WinCEIPSettings;
                Assert.Equal(new object[] { changed.IPAddr, changed.IPSubnetMask, DHCPModeType.Static, changed.IPGateway },
                    new object[] { read.IPAddr, read.IPSubnetMask, read.IPMode, read.IPGateway });
            }
            finally
            {
                // The original settings are written back even when an assertion fails.
                LECHAL.Instance.WinCEIPSettings = original;
            }
        }

        [Fact]
        public void SuspendedBoardWaitsForResume()
        {
            Assert.True(LECHAL.Instance.SuspendJob());
            try
            {
                // Marker 77 is sent while the board is suspended and must still not show after 200
                // ms.
                Assert.True(Send(new AtCommand(LECOpcodes.JobMarker, (short)77)));
                Thread.Sleep(200);
                Assert.NotEqual(77, new StatusInfo().JobMarker);
            }
            finally
            {
                // Resume sits in the finally block so a failed assertion does not leave the board
                // suspended for later tests.
                Assert.True(LECHAL.Instance.ResumeJob());
            }
            Assert.True(Poll.Until(() => new StatusInfo().JobMarker == 77));
        }

        [Fact]
        public void ControlFileInterlockConfigAndEnableQualifyTheInterlocks()
        {
            Assert.True(LECHAL.Instance.LoadDefaultSettings());
            string control = Path.Combine(FlashFolder.ConfigPath, "LECControlConfig.xml");
            string original = File.ReadAllText(control);
            try
            {
                // All four interlocks active low; the board's unwired inputs read low.
                File.WriteAllText(control, original.Replace("<IntlockConfig>0<", "<IntlockConfig>F<"));
                Assert.True(LECHAL.Instance.ProcessDataFile("LECControlConfig.xml"));

                // Enabling 0x5 must show 5 in the status, and qualifying with 0x1 must give 4,
                // which is 0x5 with bit 0x1 cleared.
                Assert.True(LECHAL.Instance.SetInterlockEnable(0x5));

                Assert.Equal(5, new StatusInfo().Interlock);
                Assert.Equal(4u, LECHAL.Instance.CalcQualifiedInterlocks(0x1));
            }
            finally
            {
                // Interlocks are disabled, then the original control file is written back and
                // processed so later tests use it.
                LECHAL.Instance.SetInterlockEnable(0);
                File.WriteAllText(control, original);
                LECHAL.Instance.ProcessDataFile("LECControlConfig.xml");
            }
        }

        [Fact]
        public void SavedPerformanceMatrixIsReadBackUnderTheControlFilesDefaultName()
        {
            Assert.True(LECHAL.Instance.LoadDefaultSettings());
            string control = Path.Combine(FlashFolder.ConfigPath, "LECControlConfig.xml");
            string original = File.ReadAllText(control);
            try
            {
                // Removing the PerformanceFile element and the whitespace before it leaves the
                // control file with no performance file name, so the default name is used.
                File.WriteAllText(control, Regex.Replace(original, "\\s*<PerformanceFile>.*</PerformanceFile>", ""));
                Assert.True(LECHAL.Instance.ProcessDataFile("LECControlConfig.xml"));

                LECHAL.Instance.CurrentPerformance.XOffset = 12;
                LECHAL.Instance.SavePerformanceMatrixToFile();
                // Nulling CurrentPerformance makes the next read load the saved file, which must
                // hold XOffset 12.
                LECHAL.Instance.CurrentPerformance = null;

                Assert.Equal(12, LECHAL.Instance.CurrentPerformance.XOffset);
            }
            finally
            {
                File.WriteAllText(control, original);
                LECHAL.Instance.ProcessDataFile("LECControlConfig.xml");
                // XOffset is set back to 0 and saved again, so the matrix under the default name
                // holds 0 for later tests.
                LECHAL.Instance.CurrentPerformance.XOffset = 0;
                LECHAL.Instance.SavePerformanceMatrixToFile();
            }
        }
    }
}
