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
    }
}
