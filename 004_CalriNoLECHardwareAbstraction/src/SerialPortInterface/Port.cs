using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;

namespace CalriNo.LECHardwareAbstraction.SerialPortInterface
{
    public class BasicPortSettings
    {
        public BaudRates BaudRate = BaudRates.CBR_19200;
    }

    /// <summary>
    /// Settings of a serial port; each subclass names its flow control.
    /// </summary>
    public class DetailedPortSettings
    {
        public BasicPortSettings BasicSettings = new BasicPortSettings();
    }

    /// <summary>
    /// Settings without flow control, the default of System.IO.Ports.
    /// </summary>
    public class HandshakeNone : DetailedPortSettings
    {
    }

    /// <summary>
    /// A serial port, handed on to System.IO.Ports.SerialPort. A Windows CE port name such as
    /// "COM1:" names the device given by the appSettings entry of that name in the program's
    /// .exe.config, else the name without ':'. Mono raises no DataReceived, so the port reads in
    /// its own thread and raises
    /// DataReceived once for every RThreshold bytes read; Input hands out what was read, at most
    /// InputLen bytes (all when 0).
    /// </summary>
    public class Port : IDisposable
    {
        public delegate void CommEvent();
        public event CommEvent DataReceived;

        private string m_strPortName;
        private DetailedPortSettings m_oSettings;
        private System.IO.Ports.SerialPort m_oPort = null;
        private Stream m_oStream = null;
        private Stream m_oOutStream = null;
        private Thread m_oReadThread = null;
        private bool m_bStopRead = false;
        private Queue<byte> m_oInput = new Queue<byte>();
        private int m_iUnreported = 0;
        private int m_iRThreshold = 1;
        private int m_iInputLen = 0;
        private int m_iSThreshold = 1;

        public Port(string PortName, DetailedPortSettings InitialSettings)
        {
            m_strPortName = PortName;
            m_oSettings = InitialSettings;
        }

        public string PortName
        {
            get { return m_strPortName; }
        }

        public int RThreshold
        {
            get { return m_iRThreshold; }
            set { m_iRThreshold = value; }
        }

        public int InputLen
        {
            get { return m_iInputLen; }
            set { m_iInputLen = value; }
        }

        public int SThreshold
        {
            get { return m_iSThreshold; }
            set { m_iSThreshold = value; }
        }

        public bool Open()
        {
            if (m_oStream != null)
            {
                return true;
            }
            string strDevice = ConfigurationManager.AppSettings[m_strPortName];
            if (strDevice == null)
            {
                strDevice = m_strPortName.TrimEnd(':');
            }
            try
            {
                m_oPort = new System.IO.Ports.SerialPort(strDevice, (int)m_oSettings.BasicSettings.BaudRate);
                // Bounds each read, so the read thread sees a Close.
                m_oPort.ReadTimeout = 100;
                m_oPort.Open();
                m_oStream = m_oPort.BaseStream;
                m_oOutStream = m_oStream;
            }
            catch (IOException)
            {
                // Mono's SerialPort fails on a device without modem lines, such as one end of a
                // pseudo-terminal pair; that device is read and written as a file, one stream each way
                // (Mono's FileStream writes its buffer again when a read comes in between).
                m_oPort = null;
                try
                {
                    m_oStream = new FileStream(strDevice, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                    m_oOutStream = new FileStream(strDevice, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                m_oPort = null;
                return false;
            }
            m_bStopRead = false;
            m_oReadThread = new Thread(new ThreadStart(ReadLoop));
            m_oReadThread.IsBackground = true;
            m_oReadThread.Start();
            return true;
        }

        /// <summary>
        /// A file read blocks until input comes, so only a SerialPort's read thread is waited for.
        /// </summary>
        public bool Close()
        {
            if (m_oStream == null)
            {
                return false;
            }
            m_bStopRead = true;
            if (m_oPort != null)
            {
                m_oReadThread.Join();
                m_oPort.Close();
                m_oPort = null;
            }
            m_oStream.Close();
            m_oOutStream.Close();
            m_oStream = null;
            return true;
        }

        public void Dispose()
        {
            Close();
        }

        public byte[] Output
        {
            set
            {
                m_oOutStream.Write(value, 0, value.Length);
                m_oOutStream.Flush();
            }
        }

        public byte[] Input
        {
            get
            {
                lock (m_oInput)
                {
                    byte[] abyteInput = new byte[m_iInputLen > 0 ? Math.Min(m_iInputLen, m_oInput.Count) : m_oInput.Count];
                    for (int i = 0; i < abyteInput.Length; i++)
                    {
                        abyteInput[i] = m_oInput.Dequeue();
                    }
                    return abyteInput;
                }
            }
        }

        private void ReadLoop()
        {
            Stream oStream = m_oStream;
            byte[] abyteBuffer = new byte[256];
            while (!m_bStopRead)
            {
                int iRead;
                try
                {
                    iRead = oStream.Read(abyteBuffer, 0, abyteBuffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    // Closed, or the device went away.
                    break;
                }
                if (iRead <= 0 || m_bStopRead)
                {
                    break;
                }
                lock (m_oInput)
                {
                    for (int i = 0; i < iRead; i++)
                    {
                        m_oInput.Enqueue(abyteBuffer[i]);
                    }
                    m_iUnreported += iRead;
                }
                while (m_iRThreshold > 0 && m_iUnreported >= m_iRThreshold)
                {
                    m_iUnreported -= m_iRThreshold;
                    if (DataReceived != null)
                    {
                        DataReceived();
                    }
                }
            }
        }
    }
}
