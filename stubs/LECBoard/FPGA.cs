// Stand-in for the controller's FPGA board and its Windows CE driver, which this machine lacks: the
// members the HAL (lechal.cs, StatusInfo.cs, SystemInfo.cs) and the FPGAInterface message threads
// call. Compiled into the HAL's assembly. A worker thread does the board's work: it executes the
// opcode stream it is sent (little-endian u16 opcode plus i16 words, each opcode sized as AtCommand
// sizes it) and reports messages, job markers, exceptions and registers from what it executed.
using System;
using System.Collections.Generic;
using System.Threading;
using CalriNo.CommonLib.Protocol;

namespace CalriNo.LECHardwareAbstraction.FPGAInterface
{
    public class FPGA
    {
        private const int RegisterCount = 42;

        private readonly object m_oLock = new object();
        private byte[] m_abyteFIFO = new byte[0x10000];
        private int m_iHead = 0;
        private int m_iCount = 0;
        // Counts resets, so a delay under way sees that its stream was flushed.
        private int m_iGeneration = 0;
        private Thread m_oWorker = null;

        private bool m_bConnected = false;
        private bool m_bAbort = false;
        private bool m_bSendingData = false;
        private bool m_bProcessing = true;
        private bool m_bSuspended = false;
        private bool m_bMsgQueueEnabled = false;
        private string m_strMessageLog = "FPGA - No message available.";

        // The board's message records. Every reader reads all of them (the job engine's message
        // threads and those of the stream host's event thread both run), each from its own place.
        private readonly RecordLog m_oMessages = new RecordLog();
        private readonly RecordLog m_oMarkers = new RecordLog();
        private readonly RecordLog m_oExceptions = new RecordLog();
        private readonly int[] m_aiRegisters = new int[RegisterCount];

        private ushort m_usInterlockProperties = 0;
        private byte m_byteInterlockEnable = 0;
        private byte m_byteCachedInterlockEnable = 0;

        #region Driver state
        public bool SendingData
        {
            get { lock (m_oLock) { return m_bSendingData; } }
            set { lock (m_oLock) { m_bSendingData = value; } }
        }

        public string MessageLog
        {
            get { lock (m_oLock) { return m_strMessageLog; } }
        }

        /// <summary>
        /// While set, SendData refuses data and the board executes nothing; Reset flushes what was
        /// left. Reset does not clear it.
        /// </summary>
        public bool Abort
        {
            get { lock (m_oLock) { return m_bAbort; } }
            set { lock (m_oLock) { m_bAbort = value; Monitor.PulseAll(m_oLock); } }
        }

        /// <summary>
        /// Bytes the driver takes best in one SendData; a fixed-data segment (44 bytes of
        /// performance data) must fit.
        /// </summary>
        public UInt32 SegmentSize
        {
            get { return 4096; }
        }

        public string Version
        {
            get { return Connected() ? typeof(FPGA).Assembly.GetName().Version.ToString() : ""; }
        }

        public bool Connect()
        {
            lock (m_oLock)
            {
                if (m_oWorker == null)
                {
                    m_oWorker = new Thread(new ThreadStart(ExecuteCommands));
                    m_oWorker.IsBackground = true;
                    m_oWorker.Start();
                }
                m_bConnected = true;
                m_strMessageLog = "FPGA.Connect() - Success.";
                return true;
            }
        }

        public bool Connected()
        {
            lock (m_oLock) { return m_bConnected; }
        }

        public bool LoadFirmware()
        {
            lock (m_oLock)
            {
                m_strMessageLog = m_bConnected ? "FPGA.LoadFirmware() - Success." : "FPGA.LoadFirmware() - Not connected.";
                return m_bConnected;
            }
        }

        /// <summary>
        /// Flushes the FIFO, with any partial opcode, and turns command processing back on.
        /// </summary>
        public LECHAL.ResetType Reset()
        {
            lock (m_oLock)
            {
                if (!m_bConnected)
                {
                    m_strMessageLog = "FPGA.Reset() - Not connected.";
                    return LECHAL.ResetType.Failed;
                }
                m_iHead = 0;
                m_iCount = 0;
                m_iGeneration++;
                m_bProcessing = true;
                m_bSuspended = false;
                m_strMessageLog = "FPGA.Reset() - FIFO flushed.";
                Monitor.PulseAll(m_oLock);
                return LECHAL.ResetType.Complete;
            }
        }
        #endregion

        #region Command FIFO
        public bool SendData(byte[] pbyteData)
        {
            return SendData(pbyteData, pbyteData.Length);
        }

        /// <summary>
        /// Appends piCount bytes to the FIFO. A chunk may end inside an opcode: the board executes
        /// an opcode only once all of it has arrived.
        /// </summary>
        public bool SendData(byte[] pbyteData, int piCount)
        {
            lock (m_oLock)
            {
                if (m_bAbort || piCount <= 0 || !m_bConnected)
                {
                    m_strMessageLog = String.Format("FPGA.SendData() - Refused {0} bytes (abort {1}, connected {2}).", piCount, m_bAbort, m_bConnected);
                    return false;
                }
                m_bSendingData = true;
                Buffer.BlockCopy(m_abyteFIFO, m_iHead, m_abyteFIFO, 0, m_iCount);
                m_iHead = 0;
                if (m_iCount + piCount > m_abyteFIFO.Length)
                {
                    Array.Resize(ref m_abyteFIFO, Math.Max(2 * m_abyteFIFO.Length, m_iCount + piCount));
                }
                Buffer.BlockCopy(pbyteData, 0, m_abyteFIFO, m_iCount, piCount);
                m_iCount += piCount;
                m_bSendingData = false;
                m_strMessageLog = String.Format("FPGA.SendData() - Wrote {0} bytes.", piCount);
                Monitor.PulseAll(m_oLock);
                return true;
            }
        }

        public void StartCommandProcessing(bool pbStart)
        {
            lock (m_oLock) { m_bProcessing = pbStart; Monitor.PulseAll(m_oLock); }
        }

        public bool SuspendJob()
        {
            lock (m_oLock) { m_bSuspended = true; return m_bConnected; }
        }

        public bool ResumeJob()
        {
            lock (m_oLock) { m_bSuspended = false; Monitor.PulseAll(m_oLock); return m_bConnected; }
        }
        #endregion

        #region Messages and registers
        /// <summary>
        /// Job messages and markers are queued only while enabled; exceptions always are.
        /// </summary>
        public void EnableMsgQueue(bool pbEnable)
        {
            lock (m_oLock) { m_bMsgQueueEnabled = pbEnable; }
        }

        public void ClearMessageQueue()
        {
            lock (m_oLock) { m_oMessages.Clear(); m_oMarkers.Clear(); }
        }

        public void ClearExceptMessageQueue()
        {
            lock (m_oLock) { m_oExceptions.Clear(); }
        }

        /// <summary>
        /// A reader's place in the message, marker and exception records; a new reader starts with
        /// the records that come after it was opened.
        /// </summary>
        public class Reader
        {
            internal long Message;
            internal long Marker;
            internal long Exception;
        }

        public Reader OpenReader()
        {
            lock (m_oLock)
            {
                Reader oReader = new Reader();
                oReader.Message = m_oMessages.End;
                oReader.Marker = m_oMarkers.End;
                oReader.Exception = m_oExceptions.End;
                return oReader;
            }
        }

        /// <summary>
        /// The reader's next job message as a MecMessage record, or null when none came within
        /// piTimeout ms.
        /// </summary>
        public byte[] ReadMessage(Reader poReader, int piTimeout)
        {
            lock (m_oLock) { return Take(m_oMessages, ref poReader.Message, piTimeout); }
        }

        public byte[] ReadMarkerMessage(Reader poReader, int piTimeout)
        {
            lock (m_oLock) { return Take(m_oMarkers, ref poReader.Marker, piTimeout); }
        }

        /// <summary>
        /// The reader's next exception as a MecExceptionMessage record, or null after piTimeout ms.
        /// </summary>
        public byte[] ReadExceptMessage(Reader poReader, int piTimeout)
        {
            lock (m_oLock) { return Take(m_oExceptions, ref poReader.Exception, piTimeout); }
        }

        public int GetRegister(MecFPGARegister penumRegister)
        {
            lock (m_oLock) { return m_aiRegisters[(int)penumRegister]; }
        }

        /// <summary>
        /// The whole register block as a MecRegisters record: 42 ints.
        /// </summary>
        public byte[] GetAllRegisters()
        {
            byte[] abyteRecord = new byte[RegisterCount * 4];
            lock (m_oLock) { Buffer.BlockCopy(m_aiRegisters, 0, abyteRecord, 0, abyteRecord.Length); }
            return abyteRecord;
        }

        // Called with the lock held.
        private byte[] Take(RecordLog poLog, ref long plCursor, int piTimeout)
        {
            if (plCursor >= poLog.End)
            {
                Monitor.Wait(m_oLock, piTimeout);
            }
            // Records cleared or dropped since the last read are skipped.
            plCursor = Math.Max(plCursor, poLog.First);
            return plCursor < poLog.End ? poLog.Records[(int)(plCursor++ - poLog.First)] : null;
        }

        private class RecordLog
        {
            private const int MaxRecords = 4096;
            public readonly List<byte[]> Records = new List<byte[]>();
            // The number of the first record kept.
            public long First = 0;

            public long End
            {
                get { return First + Records.Count; }
            }

            public void Enqueue(byte[] pbyteRecord)
            {
                Records.Add(pbyteRecord);
                if (Records.Count > MaxRecords)
                {
                    Records.RemoveAt(0);
                    First++;
                }
            }

            public void Clear()
            {
                First = End;
                Records.Clear();
            }
        }

        private void PostMessage(RecordLog poQueue, int piMessageID, int piOperand)
        {
            if (m_bMsgQueueEnabled)
            {
                MecMessage oMessage = new MecMessage();
                oMessage.MessageID = piMessageID;
                oMessage.MessageOperand = piOperand;
                poQueue.Enqueue(oMessage.ToBytes());
                Monitor.PulseAll(m_oLock);
            }
        }

        private void PostException(LECHAL.FPGAExceptMessage penumCode, int piLastOpcode)
        {
            byte[] abyteRecord = new byte[MecExceptionMessage.Size];
            Buffer.BlockCopy(new int[] { (int)penumCode, piLastOpcode, m_iCount }, 0, abyteRecord, 0, 12);
            m_oExceptions.Enqueue(abyteRecord);
            Monitor.PulseAll(m_oLock);
        }
        #endregion

        #region Interlocks
        /// <summary>
        /// The control file's interlock word: bits 3:0 the level at which each of the four
        /// interlocks is active (1 = active low).
        /// </summary>
        public void SetInterlockProperties(ushort pusProperties)
        {
            lock (m_oLock) { m_usInterlockProperties = pusProperties; UpdateInterlockRegisters(); }
        }

        /// <summary>
        /// Bits 3:0 enable the four interlocks; the setting is kept for SetCachedInterlockSetting.
        /// </summary>
        public void SetInterlockEnable(byte pbyteEnable)
        {
            lock (m_oLock)
            {
                m_byteCachedInterlockEnable = pbyteEnable;
                m_byteInterlockEnable = pbyteEnable;
                UpdateInterlockRegisters();
            }
        }

        public void SetCachedInterlockSetting()
        {
            lock (m_oLock) { m_byteInterlockEnable = m_byteCachedInterlockEnable; UpdateInterlockRegisters(); }
        }

        /// <summary>
        /// The interlocks that are active and enabled for the given interlock input bits.
        /// </summary>
        public UInt32 CalcQualifiedInterlocks(UInt32 puiInterlockBits)
        {
            lock (m_oLock)
            {
                return (puiInterlockBits ^ m_usInterlockProperties) & m_byteInterlockEnable & 0xF;
            }
        }

        // The board's interlock inputs are not wired here, so all four read 0.
        private void UpdateInterlockRegisters()
        {
            int iQualified = (int)((0u ^ m_usInterlockProperties) & m_byteInterlockEnable & 0xF);
            m_aiRegisters[(int)MecFPGARegister.IRQSTAT] = (m_aiRegisters[(int)MecFPGARegister.IRQSTAT] & ~0x1E00) | (iQualified << 9);
            m_aiRegisters[(int)MecFPGARegister.DinRegister] = (m_aiRegisters[(int)MecFPGARegister.DinRegister] & ~0x3C0) | (iQualified << 6);
        }
        #endregion

        #region Command processor
        private void ExecuteCommands()
        {
            lock (m_oLock)
            {
                while (true)
                {
                    if (m_bProcessing && !m_bSuspended && !m_bAbort && m_iCount >= 2)
                    {
                        ushort usOpcode = BitConverter.ToUInt16(m_abyteFIFO, m_iHead);
                        // It knows the HAL's opcodes and those of CommonLib's list, which also
                        // holds the job set-up commands the PC session sends (AtJob).
                        if (!Enum.IsDefined(typeof(LECHAL.FPGAOpcodes), (int)usOpcode) && !Enum.IsDefined(typeof(LECOpcodes), (int)usOpcode))
                        {
                            // The board halts on an opcode it does not know, until Reset.
                            m_bProcessing = false;
                            PostException(LECHAL.FPGAExceptMessage.BadOpcode, usOpcode);
                            continue;
                        }
                        int iSize = CommandSize(usOpcode);
                        if (iSize <= m_iCount)
                        {
                            short[] asWords = new short[(iSize - 2) / 2];
                            Buffer.BlockCopy(m_abyteFIFO, m_iHead + 2, asWords, 0, asWords.Length * 2);
                            m_iHead += iSize;
                            m_iCount -= iSize;
                            Execute((LECHAL.FPGAOpcodes)usOpcode, asWords);
                            continue;
                        }
                    }
                    Monitor.Wait(m_oLock);
                }
            }
        }

        private int CommandSize(ushort pusOpcode)
        {
            switch ((LECOpcodes)pusOpcode)
            {
                case LECOpcodes.OutputDrawList:
                    // A point count, then per point x, y and a 32-bit distance.
                    return m_iCount < 4 ? int.MaxValue : 2 + 2 * (1 + 4 * BitConverter.ToUInt16(m_abyteFIFO, m_iHead + 2));
                case LECOpcodes.SetWobble:
                    // The period and 256 amplitudes (AtJob.WobbleFromXML).
                    return 2 + 2 * 257;
                case LECOpcodes.SetPMMarkSpeedPct:
                case LECOpcodes.SetPMLaserPowerPct:
                case LECOpcodes.SetPMPulseWidthPct:
                case LECOpcodes.SetPMPulsePeriodPct:
                case LECOpcodes.SetPMFieldOffset:
                    // Written with a 32-bit value or three offsets by EngineUtil.ProcessPerformanceData.
                    return 8;
                default:
                    return AtCommand.OpcodeSize((LECOpcodes)pusOpcode);
            }
        }

        private void Execute(LECHAL.FPGAOpcodes penumOpcode, short[] pasWords)
        {
            m_aiRegisters[(int)MecFPGARegister.MLPC]++;
            switch (penumOpcode)
            {
                case LECHAL.FPGAOpcodes.BeginJob:
                case LECHAL.FPGAOpcodes.EndJob:
                    PostMessage(m_oMessages, (int)penumOpcode, 0);
                    break;
                case LECHAL.FPGAOpcodes.JobMarker:
                    m_aiRegisters[(int)MecFPGARegister.IRQSTAT] = (m_aiRegisters[(int)MecFPGARegister.IRQSTAT] & 0xFFFF) | ((ushort)pasWords[0] << 16);
                    PostMessage(m_oMarkers, (int)penumOpcode, (ushort)pasWords[0]);
                    break;
                case LECHAL.FPGAOpcodes.ApplicationEvent:
                    PostMessage(m_oMessages, (int)penumOpcode | ((ushort)pasWords[0] << 16), (ushort)pasWords[1] | (pasWords[2] << 16));
                    break;
                case LECHAL.FPGAOpcodes.JumpAbs:
                case LECHAL.FPGAOpcodes.MarkAbs:
                    m_aiRegisters[(int)MecFPGARegister.PCXPOS] = m_aiRegisters[(int)MecFPGARegister.MKCOMPSTATUS] = pasWords[0];
                    m_aiRegisters[(int)MecFPGARegister.PCYPOS] = m_aiRegisters[(int)MecFPGARegister.MCDATA] = pasWords[1];
                    break;
                case LECHAL.FPGAOpcodes.LongDelay:
                    // A zero word, then the microseconds (AtObject inserts the zero).
                    Delay((uint)((ushort)pasWords[1] | ((ushort)pasWords[2] << 16)));
                    break;
            }
        }

        // Waits the given microseconds; an abort or a reset ends the wait.
        private void Delay(uint puiMicroseconds)
        {
            int iGeneration = m_iGeneration;
            DateTime oEnd = DateTime.UtcNow.AddTicks(puiMicroseconds * 10L);
            while (!m_bAbort && iGeneration == m_iGeneration)
            {
                TimeSpan oLeft = oEnd - DateTime.UtcNow;
                if (oLeft <= TimeSpan.Zero)
                {
                    break;
                }
                Monitor.Wait(m_oLock, oLeft);
            }
        }
        #endregion
    }
}
