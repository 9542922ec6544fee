// Stand-in for the named events of the Windows CE kernel (CreateEvent with a name, PulseEvent) as
// CommonInteropLib wrapped them, which this machine lacks: events of one name are shared within
// the process. Compiled into the HAL's assembly.
using System.Collections.Generic;
using System.Threading;

namespace CalriNo.CommonInteropLib.PInvoke
{
    public class NamedEvent
    {
        private static readonly Dictionary<string, EventWaitHandle> s_oEvents = new Dictionary<string, EventWaitHandle>();
        private readonly EventWaitHandle m_oEvent;
        private readonly bool m_bManualReset;

        public NamedEvent(string pstrName, bool pbManualReset)
        {
            lock (s_oEvents)
            {
                if (!s_oEvents.TryGetValue(pstrName, out m_oEvent))
                {
                    m_oEvent = new EventWaitHandle(false, pbManualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset);
                    s_oEvents[pstrName] = m_oEvent;
                }
            }
            m_bManualReset = pbManualReset;
        }

        /// <summary>
        /// Releases the threads waiting on the event and leaves it reset.
        /// </summary>
        public void Pulse()
        {
            m_oEvent.Set();
            if (m_bManualReset)
            {
                m_oEvent.Reset();
            }
        }
    }
}
