/*
 * Drives the singleton LECJobEngine against the board through LECHAL. Jobs are loaded from the
 * test flash folder, run once or continuously, aborted, removed, and the engine is shut down and
 * started again. Results are read from the engine's three asynchronous events. The constructor
 * prepares the flash folder, resets the board and subscribes before Initialize; Dispose aborts a
 * running job, waits for Idle, shuts down and unsubscribes. Events arrive on engine threads, so
 * the handlers and every read of the lists lock them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CalriNo.CommonLib.Protocol;
using CalriNo.LECEngine;
using CalriNo.LECHardwareAbstraction;
using CalriNo.Tests.HAL;
using Xunit;

namespace CalriNo.Tests.Engine
{
    /// <summary>
    /// The Board collection keeps these tests from running alongside the HAL tests, since both
    /// drive the same board and singletons.
    /// </summary>
    [Collection("Board")]
    public class LECJobEngineTests : IDisposable
    {
        /// <summary>
        /// The opcodes the engine reports for the start and end of a job and for a job marker.
        /// </summary>
        private const int BeginJob = 65, EndJob = 66, JobMarker = 0x1043;
        private readonly List<int[]> m_lstEvents = new List<int[]>();
        private readonly List<int[]> m_lstExceptions = new List<int[]>();
        private readonly List<string> m_lstErrors = new List<string>();
        private readonly string m_strSampleJob;

        public LECJobEngineTests()
        {
            // The flash folder must be prepared before anything reads its location, so this comes
            // first.
            FlashFolder.Prepare();
            m_strSampleJob = Path.Combine(FlashFolder.JobsPath, "Sample.job");
            LECHAL.Instance.InitializeFPGA();
            LECHAL.Instance.ResetFPGA();
            // Handlers are added before Initialize so that events raised while starting also reach
            // the lists.
            LECJobEngine.Instance.OnAsyncFPGAEvent += OnEvent;
            LECJobEngine.Instance.OnAsyncFPGAExceptionEvent += OnException;
            LECJobEngine.Instance.OnAsyncJobErrorMessage += OnError;
            Assert.True(LECJobEngine.Instance.Initialize());
        }

        public void Dispose()
        {
            // A continuous job left running would keep raising events, so it is aborted and the
            // engine allowed to reach Idle before Shutdown.
            if (LECJobEngine.Instance.EngineStatus == JobOpStatus.Busy)
            {
                LECJobEngine.Instance.AbortJob();
                Poll.Until(() => LECJobEngine.Instance.EngineStatus == JobOpStatus.Idle);
            }
            LECJobEngine.Instance.Shutdown();
            // The engine outlives each test instance, so the handlers are removed; otherwise a
            // finished test's lists would keep collecting events.
            LECJobEngine.Instance.OnAsyncFPGAEvent -= OnEvent;
            LECJobEngine.Instance.OnAsyncFPGAExceptionEvent -= OnException;
            LECJobEngine.Instance.OnAsyncJobErrorMessage -= OnError;
        }

        private void OnEvent(int opcode, int payload)
        {
            lock (m_lstEvents) m_lstEvents.Add(new[] { opcode, payload });
        }

        private void OnException(int opcode, int payload)
        {
            lock (m_lstExceptions) m_lstExceptions.Add(new[] { opcode, payload });
        }

        private void OnError(string message, string objectName)
        {
            lock (m_lstErrors) m_lstErrors.Add(message);
        }

        private int Count(int opcode)
        {
            lock (m_lstEvents) return m_lstEvents.Count(e => e[0] == opcode);
        }

        private bool RanOnceToIdle()
        {
            // Exactly one EndJob shows the job did not repeat, and waiting for Idle as well means
            // the next call finds the engine free.
            return Poll.Until(() => Count(EndJob) == 1 && LECJobEngine.Instance.EngineStatus == JobOpStatus.Idle);
        }

        [Fact]
        public void InitializedEngineRunsTheSampleJobByPathOnceAndReturnsToIdle()
        {
            Assert.Equal(JobOpStatus.Idle, LECJobEngine.Instance.EngineStatus);
            // Here the job is loaded and run by full path; other tests load by path and run by
            // bare file name, so both must find the same job.
            Assert.Equal(JobOpStatus.Success, LECJobEngine.Instance.LoadJobFromFile(m_strSampleJob));

            Assert.Equal(JobOpStatus.Busy, LECJobEngine.Instance.ExecuteAllObjects(m_strSampleJob, LECJobEngine.ExecuteMode.ExecuteOnce));

            Assert.True(RanOnceToIdle());
            // Markers and job messages come through separate threads.
            Assert.True(Poll.Until(() => Count(JobMarker) == 4));
            lock (m_lstEvents)
            {
                // Each kind keeps its own order.
                Assert.Equal(new[] { BeginJob, 0x5040 | 7 << 16, EndJob }, m_lstEvents.Where(e => e[0] != JobMarker).Select(e => e[0]));
                // 0x5040 | 7 << 16 is 0x75040, since the shift binds before the OR; that event
                // carries payload 1234.
                Assert.Equal(1234, m_lstEvents.Single(e => e[0] == (0x5040 | 7 << 16))[1]);
                Assert.Equal(new[] { 1, 1, 2, 2 }, m_lstEvents.Where(e => e[0] == JobMarker).Select(e => e[1]));
            }
        }

        [Fact]
        public void LoadRefusesDatFilesAndReportsAMissingFile()
        {
            string dat = Path.Combine(FlashFolder.JobsPath, "Sample.dat");
            File.Copy(m_strSampleJob, dat, true);

            // Both .dat and .DAT are refused with NotSupported, so the extension check ignores
            // case; a missing .job gives FileException, and neither call moves the engine out of
            // Idle.
            Assert.Equal(JobOpStatus.NotSupported, LECJobEngine.Instance.LoadJobFromFile(dat));
            string capitals = Path.Combine(FlashFolder.JobsPath, "Capitals.DAT");
            File.Copy(m_strSampleJob, capitals, true);
            Assert.Equal(JobOpStatus.NotSupported, LECJobEngine.Instance.LoadJobFromFile(capitals));
            Assert.Equal(JobOpStatus.FileException, LECJobEngine.Instance.LoadJobFromFile(Path.Combine(FlashFolder.JobsPath, "Missing.job")));
            Assert.Equal(JobOpStatus.Idle, LECJobEngine.Instance.EngineStatus);
        }

        [Fact]
        public void ContinuousJobRepeatsUntilAbortAndThenTheNextJobRuns()
        {
            Assert.Equal(JobOpStatus.Success, LECJobEngine.Instance.LoadJobFromFile(m_strSampleJob));
            // At least two EndJob events prove continuous mode started the job again after it
            // ended.
            Assert.Equal(JobOpStatus.Busy, LECJobEngine.Instance.ExecuteAllObjects("Sample.job", LECJobEngine.ExecuteMode.ExecuteContinuous));
            Assert.True(Poll.Until(() => Count(EndJob) >= 2));

            LECJobEngine.Instance.AbortJob();

            Assert.True(Poll.Until(() => LECJobEngine.Instance.EngineStatus == JobOpStatus.Idle));
            // Aborting a running job reports exactly one error message, Abort.
            lock (m_lstErrors) Assert.Equal(new[] { "Abort" }, m_lstErrors);
            // Events are cleared so RanOnceToIdle counts only the EndJob of the next run.
            lock (m_lstEvents) m_lstEvents.Clear();
            Assert.Equal(JobOpStatus.Busy, LECJobEngine.Instance.ExecuteAllObjects("Sample.job", LECJobEngine.ExecuteMode.ExecuteOnce));
            Assert.True(RanOnceToIdle());
        }

        [Fact]
        public void ExecuteCallOfAnotherJobLeavesTheRunningJobRunning()
        {
            Assert.Equal(JobOpStatus.Success, LECJobEngine.Instance.LoadJobFromFile(m_strSampleJob));
            Assert.Equal(JobOpStatus.Busy, LECJobEngine.Instance.ExecuteAllObjects("Sample.job", LECJobEngine.ExecuteMode.ExecuteContinuous));
            Assert.True(Poll.Until(() => Count(EndJob) >= 1));

            // A job that was never loaded gives NoJob at once while the continuous job keeps
            // running.
            Assert.Equal(JobOpStatus.NoJob, LECJobEngine.Instance.ExecuteAllObjects("Missing.job", LECJobEngine.ExecuteMode.ExecuteOnce));

            int ended = Count(EndJob);
            // Two more EndJob events after the refused call show the continuous job kept
            // repeating; Dispose aborts it afterwards.
            Assert.True(Poll.Until(() => Count(EndJob) >= ended + 2));
        }

        [Fact]
        public void AbortWhileIdleLeavesTheNextJobToRun()
        {
            Assert.Equal(JobOpStatus.Success, LECJobEngine.Instance.LoadJobFromFile(m_strSampleJob));
            // An abort with nothing running must not carry over to cancel the next job, which must
            // run once and raise no error message.
            LECJobEngine.Instance.AbortJob();

            Assert.Equal(JobOpStatus.Busy, LECJobEngine.Instance.ExecuteAllObjects("Sample.job", LECJobEngine.ExecuteMode.ExecuteOnce));

            Assert.True(RanOnceToIdle());
            lock (m_lstErrors) Assert.Empty(m_lstErrors);
        }

        [Fact]
        public void UnknownOpcodeInTheJobReachesTheExceptionEvent()
        {
            string bad = Path.Combine(FlashFolder.JobsPath, "Bad.job");
            File.WriteAllBytes(bad, LECHALTests.Stream(new AtCommand(LECOpcodes.BeginJob), new AtCommand((LECOpcodes)0x7777), new AtCommand(LECOpcodes.EndJob)));
            Assert.Equal(JobOpStatus.Success, LECJobEngine.Instance.LoadJobFromFile(bad));

            LECJobEngine.Instance.ExecuteAllObjects("Bad.job", LECJobEngine.ExecuteMode.ExecuteOnce);

            // Only the first exception is checked: its opcode is 0x5040 | 9004 << 16, and its
            // payload is the refused 0x7777.
            Assert.True(Poll.Until(() => { lock (m_lstExceptions) return m_lstExceptions.Count > 0; }));
            lock (m_lstExceptions)
                Assert.Equal(new[] { 0x5040 | 9004 << 16, 0x7777 }, m_lstExceptions[0]);
        }

        [Fact]
        public void RemovedOrClearedJobIsNoLongerExecuted()
        {
            Assert.Equal(JobOpStatus.Success, LECJobEngine.Instance.LoadJobFromFile(m_strSampleJob));
            // RemoveJob takes the same full path as the load; removing it a second time gives
            // NoJob.
            Assert.Equal(JobOpStatus.Success, LECJobEngine.Instance.RemoveJob(m_strSampleJob));
            Assert.Equal(JobOpStatus.NoJob, LECJobEngine.Instance.ExecuteAllObjects("Sample.job", LECJobEngine.ExecuteMode.ExecuteOnce));
            Assert.Equal(JobOpStatus.NoJob, LECJobEngine.Instance.RemoveJob(m_strSampleJob));

            Assert.Equal(JobOpStatus.Success, LECJobEngine.Instance.LoadJobFromFile(m_strSampleJob));
            // ClearJobList drops every loaded job, so the bare name is no longer found.
            LECJobEngine.Instance.ClearJobList();
            Assert.Equal(JobOpStatus.NoJob, LECJobEngine.Instance.ExecuteAllObjects("Sample.job", LECJobEngine.ExecuteMode.ExecuteOnce));
        }

        [Fact]
        public void ShutdownStopsTheEventsAndInitializeStartsThemAgain()
        {
            LECJobEngine.Instance.Shutdown();
            // A job sent straight to the board after Shutdown must raise no EndJob. A fixed 300 ms
            // wait is used because an absent event cannot be polled for.
            Assert.True(LECHAL.Instance.SendFPGAStreamData(LECHALTests.Stream(new AtCommand(LECOpcodes.BeginJob), new AtCommand(LECOpcodes.EndJob))));
            Thread.Sleep(300);
            Assert.Equal(0, Count(EndJob));

            // Initialize after Shutdown must restore event delivery, so a full run reaches Idle
            // again.
            Assert.True(LECJobEngine.Instance.Initialize());
            Assert.Equal(JobOpStatus.Success, LECJobEngine.Instance.LoadJobFromFile(m_strSampleJob));
            Assert.Equal(JobOpStatus.Busy, LECJobEngine.Instance.ExecuteAllObjects("Sample.job", LECJobEngine.ExecuteMode.ExecuteOnce));
            Assert.True(RanOnceToIdle());
        }
    }
}
