using System.Threading;
using CalriNo.CommonLib.Threading;
using Xunit;

namespace CalriNo.Tests.CommonLib
{
    public class BaseThreadTests
    {
        // Work that answers an interrupt by ending its round as a success (the PC session's
        // alive and event threads do so).
        class RoundThread : BaseThread
        {
            protected override bool ExecuteWorkThread()
            {
                Thread.Sleep(20);
                return true;
            }
        }

        // Work that ends its run by itself after one round. Its starter is slow to log once the
        // worker has begun, so the run has ended before the start returns.
        class OneRoundThread : BaseThread
        {
            private Thread m_oWorker;

            protected override bool InitializeWorkThread()
            {
                m_oWorker = Thread.CurrentThread;
                return true;
            }

            protected override bool ExecuteWorkThread()
            {
                return false;
            }

            public override string ToString()
            {
                if (m_oWorker != null && Thread.CurrentThread != m_oWorker)
                    Thread.Sleep(100);
                return base.ToString();
            }
        }

        // Its worker is slow to log under its name, so after each signal it sends it lags behind
        // the caller, as a worker that loses the processor there does.
        class LaggingThread : RoundThread
        {
            public int Starts;
            private Thread m_oWorker;

            protected override bool InitializeWorkThread()
            {
                m_oWorker = Thread.CurrentThread;
                Starts++;
                return true;
            }

            public override string ToString()
            {
                if (Thread.CurrentThread == m_oWorker)
                    Thread.Sleep(100);
                return base.ToString();
            }
        }

        private static bool Stops(BaseThread thread)
        {
            Thread stopper = new Thread(() => thread.StopThread());
            stopper.IsBackground = true;
            stopper.Start();
            return stopper.Join(5000);
        }

        [Fact]
        public void StopEndsWorkThatKeepsReturningTrue()
        {
            RoundThread thread = new RoundThread();
            Assert.True(thread.StartThread());
            Thread stopper = new Thread(() => thread.StopThread());
            stopper.IsBackground = true;
            stopper.Start();
            Assert.True(stopper.Join(5000));
        }

        [Fact]
        public void StopReturnsWhenNoWorkerRuns()
        {
            Assert.True(Stops(new RoundThread()));
            OneRoundThread ended = new OneRoundThread();
            Assert.True(ended.StartThread());
            Assert.True(Poll.Until(() => !ended.IsThreadRunning));
            Assert.True(Stops(ended));
        }

        [Fact]
        public void StopRightAfterStartAndStartRightAfterStop()
        {
            LaggingThread thread = new LaggingThread();
            Assert.True(thread.StartThread());
            Assert.True(Stops(thread));
            Assert.True(thread.StartThread());
            Assert.Equal(2, thread.Starts);
            Assert.True(Stops(thread));
        }
    }
}
