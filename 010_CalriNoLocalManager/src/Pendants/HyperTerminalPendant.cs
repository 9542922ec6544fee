using System;
using System.Text;
using System.Threading;

namespace CalriNo.LocalManager.Pendants
{
    /// <summary>
    /// Drives a text terminal on COM1: menus, cursor placement and idle detection. Every write
    /// blocks for WriteDelay milliseconds.
    /// </summary>
    public class HyperTerminalPendant : IPendant
    {
        private InputValueHandler m_oInputValue = null;
        public event InputValueHandler OnInputValue
        {
            add { m_oInputValue += value; }
            remove { m_oInputValue -= value; }
        }

        private InputIdleHandler m_oInputIdle = null;
        public event InputIdleHandler OnInputIdle
        {
            add { m_oInputIdle += value; }
            remove { m_oInputIdle -= value; }
        }

        /// <summary>
        /// Sent as is to clear the screen; changing these bytes changes what the terminal does.
        /// </summary>
        byte[] clearScreenSequence = { 0x1b, 0x5b, 0x32, 0x4a };
        public byte[] ClearScreenSequence { get { return clearScreenSequence; } }

        byte[] carriageReturnSequence = { 0x0d, 0x0a };
        public byte[] CarriageReturnSequence { get { return carriageReturnSequence; } }

        /// <summary>
        /// Zero means no selection marker, so PendantMenu numbers every line with a plain space
        /// instead.
        /// </summary>
        char selectedLineCharacter = (char)0x00;
        public char SelectedLineCharacter { get { return selectedLineCharacter; } }

        byte[] deleteCharSequence = { 0x08, 0x20, 0x08 };	// backspace, space, backspace
        public byte[] DeleteCharSequence { get { return deleteCharSequence; } }

        byte[] beepSequence = { 0x07 };
        public byte[] BeepSequence { get { return beepSequence; } }

        /// <summary>
        /// Null for both, so PendantMenu puts null into the first display slot; whatever renders it
        /// must accept null.
        /// </summary>
        byte[] showEditCursorSequence = null;
        public byte[] ShowEditCursorSequence { get { return showEditCursorSequence; } }

        byte[] hideCursorSequence = null;
        public byte[] HideCursorSequence { get { return hideCursorSequence; } }

        /// <summary>
        /// Builds ESC followed by "[row;colH". For example, row 3 column 5 gives ESC "[3;5H", which
        /// is 7 bytes.
        /// </summary>
        public byte[] SetCursorPositionSequence(uint puiRow, uint puiColumn)
        {
            string strCommand = String.Format("[{0};{1}H", puiRow, puiColumn);
            byte[] bytCommand = new System.Text.ASCIIEncoding().GetBytes(strCommand);
            byte[] outputSequence = new byte[bytCommand.Length + 1];
            outputSequence[0] = this.EscapeKey;
            System.Array.Copy(bytCommand, 0, outputSequence, 1, bytCommand.Length);
            return outputSequence;
        }

        byte upKey = 0x26;
        public byte UpKey { get { return upKey; } }

        byte downKey = 0x28;
        public byte DownKey { get { return downKey; } }

        byte leftKey = 0x25;
        public byte LeftKey { get { return leftKey; } }

        /// <summary>
        /// This is the same byte as TabKey, so Right and Tab cannot be told apart.
        /// </summary>
        byte rightKey = 0x09;
        public byte RightKey { get { return rightKey; } }

        byte d0Key = 0x30;
        public byte D0Key { get { return d0Key; } }

        byte d1Key = 0x31;
        public byte D1Key { get { return d1Key; } }

        byte d2Key = 0x32;
        public byte D2Key { get { return d2Key; } }

        byte d3Key = 0x33;
        public byte D3Key { get { return d3Key; } }

        byte d4Key = 0x34;
        public byte D4Key { get { return d4Key; } }

        byte d9Key = 0x39;
        public byte D9Key { get { return d9Key; } }

        byte escapeKey = 0x1b;
        public byte EscapeKey { get { return escapeKey; } }

        byte enterKey = 0x0d;
        public byte EnterKey { get { return enterKey; } }

        byte deleteKey = 0x7f;
        public byte DeleteKey { get { return deleteKey; } }

        byte backspaceKey = 0x08;
        public byte BackspaceKey { get { return backspaceKey; } }

        byte tabKey = 0x09;
        public byte TabKey { get { return tabKey; } }

        byte periodKey = 0x2e;
        public byte PeriodKey { get { return periodKey; } }

        byte minusKey = 0x2d;
        public byte MinusKey { get { return minusKey; } }

        private CalriNo.LECHardwareAbstraction.SerialPortInterface.Port COM1Port = null;

        /// <summary>
        /// Given in seconds and multiplied by 1000 for the timer. It must be set before
        /// StartIdleTimer to take effect.
        /// </summary>
        private uint m_uiIdleTimeout = 10;
        public uint IdleTimeout
        {
            get { return m_uiIdleTimeout; }
            set { m_uiIdleTimeout = value; }
        }

        /// <summary>
        /// Pause in milliseconds after every write, so writes block the caller.
        /// </summary>
        int writeDelay = 100;
        public int WriteDelay { get { return writeDelay; } }

        #region Idle Timeout

        byte[] m_abyteInputCacheLine = new byte[256];
        int m_iInputCacheLength = 0;
        System.Threading.Timer IdleTimer = null;

        #endregion

        #region IPendant Members

        /// <summary>
        /// In the future we may need to specify which com port to open based
        /// on information specified when we opened the hyperterminal driver
        /// process.  For now we will just use COM1.
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            // Connect to COM1 port at 9600 baud
            LECHardwareAbstraction.SerialPortInterface.DetailedPortSettings detailedSettings =
                new LECHardwareAbstraction.SerialPortInterface.HandshakeNone();
            detailedSettings.BasicSettings.BaudRate = LECHardwareAbstraction.SerialPortInterface.BaudRates.CBR_9600;
            // A new expression never yields null, so the check below cannot fail. Open reports the
            // real failure.
            COM1Port = new LECHardwareAbstraction.SerialPortInterface.Port("COM1:", detailedSettings);

            // was the object created?
            if (COM1Port == null)
            {
                return false;
            }

            // set the receive threshold to 1 bytes, so the event is fired
            // for every byte, to build a closer to human speed line
            COM1Port.RThreshold = 1;
            // set the number of bytes read at a time to 1 byte
            COM1Port.InputLen = 1;
            // set the send threshold to 1 character
            COM1Port.SThreshold = 1;
            // bind the event
            COM1Port.DataReceived += new LECHardwareAbstraction.SerialPortInterface.Port.CommEvent(this.OnDataReceived);
            
            // open the serial port
            bool result = COM1Port.Open();

            if (result)
            {
                // initialize screen
                this.InitializePendant();
            }
            
            return result;
        }
        
        /// <summary>
        /// Initialize the idle character input timer so it fires every 
        /// m_uiIdleTimeout seconds.
        /// </summary>
        public void StartIdleTimer()
        {
            TimerCallback tcb = new TimerCallback(this.IdleTimeoutCallback);
            // The first firing and the period are both IdleTimeout seconds. With the default of
            // 10, that is 10000 ms.
            IdleTimer = new System.Threading.Timer(tcb,
                                                   this,
                                                   IdleTimeout * 1000,
                                                   IdleTimeout * 1000);
        }

        public bool Disconnect()
        {
            // dispose of the idle timer
            if (IdleTimer != null)
            {
                IdleTimer.Dispose();
                IdleTimer = null;
            }

            // close the serial port
            return COM1Port.Close();
        }

        private void InitializePendant()
        {
            this.ClearScreen();
            this.WriteLine("CalriNo Inc");
            this.WriteLine("Terminal Console Driver");
            this.WriteLine("Version 1.0");

            // Keeps the banner on screen for 1.5 s before the caller goes on. Connect blocks for
            // this time.
            Thread.Sleep(1500);
        }

        /// <summary>
        /// overload: send a byte array out the serial port
        /// </summary>
        /// <param name="pbyteLine"></param>
        public void Write(byte[] pbyteLine)
        {
            COM1Port.Output = pbyteLine;
            Thread.Sleep(this.WriteDelay);
        }

        /// <summary>
        /// overload: send a string out the serial port
        /// </summary>
        /// <param name="pstrLine"></param>
        public void Write(string pstrLine)
        {
            byte[] pbyteLine;
            ASCIIEncoding encoder = new ASCIIEncoding();
            pbyteLine = encoder.GetBytes(pstrLine);
            COM1Port.Output = pbyteLine;

            Thread.Sleep(this.WriteDelay);
        }

        /// <summary>
        /// overload: send a string followed by a carriage return '\n'
        /// </summary>
        /// <param name="pstrLine"></param>
        public void WriteLine(string pstrLine)
        {
            this.Write(pstrLine);
            this.WriteLine();
        }

        /// <summary>
        /// send the carriage return character sequence to the host
        /// define as variable CarriageReturnSequence to accomodate 2 character EOL
        /// (i.e. \n\r)
        /// </summary>
        public void WriteLine()
        {
            COM1Port.Output = this.CarriageReturnSequence;
            Thread.Sleep(this.WriteDelay);
        }

        /// <summary>
        /// send the clear screen character sequence to the host.
        /// </summary>
        public void ClearScreen()
        {
            COM1Port.Output = this.ClearScreenSequence;
            Thread.Sleep(this.WriteDelay);
        }

        public void Beep()
        {
        }

        /// <summary>
        /// test whether a character is part of a text string
        /// </summary>
        /// <param name="testCharacter"></param>
        /// <returns></returns>
        public bool IsTextCharacter(byte testCharacter)
        {
            // upper case A to Z
            if (testCharacter >= 65 && testCharacter <= 90) return true;

            // ASCII '(' ( == 40 ) through number 9 ( == 57 )
            if (testCharacter >= 40 && testCharacter <= 57) return true;

            // space character
            if (testCharacter == 32) return true;

            // if we got this far we did not find a match
            return false;
        }

        #endregion

	
        /// <summary>
        /// called when data is received on the serial port
        /// </summary>
        private void OnDataReceived()
        {
            // if the idle timer exists, reset it
            // reset the timer when you receive a character from the terminal
            // so you can track elapsed seconds since the last keypress
            if (IdleTimer != null)
            {
                // Stops the timer while the byte is handled, so an idle callback cannot fire in
                // the middle of it.
                if (IdleTimer != null) IdleTimer.Change(Timeout.Infinite, IdleTimeout * 1000);
            }

            // get the input on the serial port
            byte[] input = COM1Port.Input;

            // Only index 0 is read, which relies on InputLen being 1. Filtered bytes are dropped
            // without notice.
            if (m_oInputValue != null && this.DataVerified(input[0]))
                m_oInputValue(input[0]);

            if (IdleTimer != null)
            {
                // Restarts the full idle period from this keypress.
                IdleTimer.Change(IdleTimeout * 1000, IdleTimeout * 1000);
            }
        }

        /// <summary>
        /// test the data received prior to sending it to the main application loop.
        /// avoids possible random noise on the serial port.
        /// </summary>
        /// <param name="testCharacter"></param>
        /// <returns></returns>
        private bool DataVerified(byte testCharacter)
        {
            // upper case A to Z
            if (testCharacter >= 65 && testCharacter <= 90) return true;

            // ASCII '(' ( == 40 ) through number 9 ( == 57 )
            if (testCharacter >= 40 && testCharacter <= 57) return true;

            // space character
            if (testCharacter == 32) return true;

            // carraige return
            if (testCharacter == 13) return true;

            // backspace
            if (testCharacter == 8) return true;

            // vertical tab
            if (testCharacter == 11) return true;

            // tab
            if (testCharacter == 9) return true;

            // escape, up, left and delete keys
            if (testCharacter == this.EscapeKey || testCharacter == this.UpKey ||
                testCharacter == this.LeftKey || testCharacter == this.DeleteKey) return true;

            // if we got this far we did not find a match
            return false;
        }

        #region Idle Callback Method

        /// <summary>
        /// Called when no input has arrived for IdleTimeout seconds; passes the cached input on.
        /// </summary>
        public void IdleTimeoutCallback(object stateInfo)
        {
            // stop the timer so it doesn't fire while
            // we're interpreting the event
            if (IdleTimer != null)
            {
                // Stopping the timer first prevents a second callback overlapping this one while
                // the handler runs.
                IdleTimer.Change(Timeout.Infinite, IdleTimeout * 1000);
            }

            if (m_oInputIdle != null)
            {
                // Sends the cached bytes up to m_iInputCacheLength as ASCII. Nothing shown here
                // fills the cache, so the text may be empty.
                string strInput = System.Text.Encoding.ASCII.GetString(this.m_abyteInputCacheLine, 0, this.m_iInputCacheLength);
                m_oInputIdle(strInput);
            }

            // reset the cache
            m_iInputCacheLength = 0;

            // re-enable idle timer event
            if (IdleTimer != null)
            {
                IdleTimer.Change(IdleTimeout * 1000, IdleTimeout * 1000);
            }
        }

        #endregion

    }
}
