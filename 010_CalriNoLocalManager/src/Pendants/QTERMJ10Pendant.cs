using System;
using System.Threading;
using System.Text;
using CalriNo.CommonLib.Pendant;
using CalriNo.LECHardwareAbstraction.SerialPortInterface;
using CalriNo.LECHardwareAbstraction.Utilities;


namespace CalriNo.LocalManager.Pendants
{
	/// <summary>
	/// This class encapsulates access to a Qume QTERM/J10 operator control pendant
	/// </summary>
	public class QTERMJ10Pendant : IPendant
	{
		#region Event Definitions
		public event InputValueHandler OnInputValue;

		public event InputIdleHandler OnInputIdle;

		#endregion

		#region Definitions
		
		#endregion

		#region Protected Members

		private	byte[] clearScreenSequence= { 0x1B, 0x45 };
		private	byte[] carriageReturnSequence= { 0x0D };
		private char selectedLineCharacter= '~';
		private byte[] deleteCharSequence= { 0x7F };
		private byte[] beepSequence= { 0x07 };
		private byte[] showEditCursorSequence= { 0x1B, 0x62, 0x41 };
		private byte[] hideCursorSequence= { 0x1B, 0x62, 0x40 };

		/// <summary>
		/// Tab and Right share 0x63, so a caller comparing against these codes cannot tell the two
		/// keys apart.
		/// </summary>
		private	byte upKey= 0x61;
		private byte downKey= 0x62;
		private byte rightKey= 0x63;
		private byte leftKey= 0x64;
		private byte d0Key= 0x30;
		private byte d1Key= 0x31;
		private byte d2Key= 0x32;
		private byte d3Key= 0x33;
		private byte d4Key= 0x34;
		private byte d9Key= 0x39;
		private byte escapeKey= 0x1B;
		private byte enterKey= 0x0D;
		private byte deleteKey= 0x7F;
		private byte backspaceKey= 0x08;
		private byte tabKey= 0x63;
		private byte periodKey= 0x2E;
		private byte minusKey= 0x2D;	


		/// <summary>
		/// Null until Connect runs. Every Write, Beep, ClearScreen and Disconnect uses it without a
		/// check, so Connect must come first.
		/// </summary>
		private Port COM1Port= null;
		/// <summary>
		/// Seconds. The timer periods multiply it by 1000 and cast to int, so a value of 0 gives a
		/// zero period.
		/// </summary>
		private uint m_uiIdleTimeout= 1;
		/// <summary>
		/// Milliseconds to sleep after each write, used so that back-to-back writes are spaced
		/// apart.
		/// </summary>
		private int writeDelay= 3;
		private byte characterCache= 0x00;
		private bool processingCommand= false;
		private System.Threading.ManualResetEvent NewCharacterEvent;
		/// <summary>
		/// Set by Disconnect to end ProcessCharacterLoop; Connect clears it for its new loop.
		/// </summary>
		private bool disconnected= false;
		private Timer IdleTimer= null;
		#endregion

		#region Constructors

		public QTERMJ10Pendant()
		{

		}

		#endregion


#region Instance Data Accessors

		/// <summary>
		/// Gets the byte values making up the screen clear sequence
		/// </summary>
		public byte[] ClearScreenSequence
		{
			get { return clearScreenSequence; }
		}



		/// <summary>
		/// Gets the byte values making up the carriage return sequence
		/// </summary>
		public byte[] CarriageReturnSequence
		{
			get { return carriageReturnSequence; }
		}

		/// <summary>
		/// Gets the selected line character
		/// </summary>
		public char SelectedLineCharacter
		{
			get { return selectedLineCharacter; }
		}

		/// <summary>
		/// Gets the byte values making up the delete character sequence
		/// </summary>
		public byte[] DeleteCharSequence
		{
			get { return deleteCharSequence; }
		}

		/// <summary>
		/// Gets the byte values making up the beep sequence
		/// </summary>
		public byte[] BeepSequence
		{
			get { return beepSequence; }
		}

		/// <summary>
		/// Gets the byte values making up the show edit cursor sequence
		/// </summary>
		public byte[] ShowEditCursorSequence
		{
			get { return showEditCursorSequence; }
		}

		/// <summary>
		/// Gets the byte values making up the hide cursor sequence
		/// </summary>
		public byte[] HideCursorSequence
		{
			get { return hideCursorSequence; }
		}


		/// <summary>
		/// Gets the byte values making up the set cursor position sequence
		/// </summary>
		public byte[] SetCursorPositionSequence(uint puiRow, uint puiColumn)
		{
			byte[] bSequence;
			bSequence= new byte[4];
			bSequence[0] = 0x1B;
			bSequence[1] = 0x49;
			// Row and column are sent offset by 0x40, so row 0 becomes 0x40 and row 3 becomes
			// 0x43. The cast to byte drops the high bits, so a row above 191 wraps round.
			bSequence[2] = (byte)(puiRow + 0x40);
			bSequence[3] = (byte)(puiColumn + 0x40);
			return bSequence;
		}


		/// <summary>
		/// Gets the key code value for Up
		/// </summary>
		public byte UpKey
		{
			get { return upKey; }
		}

		/// <summary>
		/// Gets the key code value for Down
		/// </summary>
		public byte DownKey
		{
			get { return downKey; }
		}

		/// <summary>
		/// Gets the key code value for Right
		/// </summary>
		public byte RightKey
		{
			get { return rightKey; }
		}

		/// <summary>
		/// Gets the key code value for Left
		/// </summary>
		public byte LeftKey
		{
			get { return leftKey; }
		}

		/// <summary>
		/// Gets the key code value for 0
		/// </summary>
		public byte D0Key
		{
			get { return d0Key; }
		}

		/// <summary>
		/// Gets the key code value for 1
		/// </summary>
		public byte D1Key
		{
			get { return d1Key; }
		}

		/// <summary>
		/// Gets the key code value for 2
		/// </summary>
		public byte D2Key
		{
			get { return d2Key; }
		}

		/// <summary>
		/// Gets the key code value for 3
		/// </summary>
		public byte D3Key
		{
			get { return d3Key; }
		}

		/// <summary>
		/// Gets the key code value for 4
		/// </summary>
		public byte D4Key
		{
			get { return d4Key; }
		}

		/// <summary>
		/// Gets the key code value for 9
		/// </summary>
		public byte D9Key
		{
			get { return d9Key; }
		}

		/// <summary>
		/// Gets the key code value for Escape
		/// </summary>
		public byte EscapeKey
		{
			get { return escapeKey; }
		}

		/// <summary>
		/// Gets the key code value for Enter
		/// </summary>
		public byte EnterKey
		{
			get { return enterKey; }
		}

		/// <summary>
		/// Gets the key code value for Delete
		/// </summary>
		public byte DeleteKey
		{
			get { return deleteKey; }
		}

		/// <summary>
		/// Gets the key code value for Backspace
		/// </summary>
		public byte BackspaceKey
		{
			get { return backspaceKey; }
		}

		/// <summary>
		/// Gets the key code value for Tab
		/// </summary>
		public byte TabKey
		{
			get { return tabKey; }
		}

		/// <summary>
		/// Gets the key code value for the period key
		/// </summary>
		public byte PeriodKey
		{
			get { return periodKey; }
		}

		/// <summary>
		/// Gets the key code value for the minus key
		/// </summary>
		public byte MinusKey
		{
			get { return minusKey; }
		}

		/// <summary>
		/// Gets/Sets the OnInputIdle timeout
		/// </summary>
		public uint IdleTimeout
		{
			get { return m_uiIdleTimeout;}
			set { m_uiIdleTimeout= value;}
		}

		/// <summary>
		/// Gets the time between writes
		/// </summary>
		public int WriteDelay
		{
			get { return writeDelay; }
		}

		/// <summary>
		/// Gets/Sets CharacterCache
		/// </summary>
		private byte CharacterCache
		{
			get
			{
				return characterCache;
			}
			set
			{
				characterCache = value;
			}
		}

		/// <summary>
		/// Gets/Sets ProcessingCommand flag
		/// </summary>
		private bool ProcessingCommand
		{
			get
			{
				return processingCommand;
			}
			set
			{
				processingCommand = value;
			}
		}
#endregion

		#region COM Port Methods

		/// <summary>
		/// Connect to the pendant com port
		/// </summary>
		public bool Connect()
		{
			CalriNo.LECHardwareAbstraction.SerialPortInterface.DetailedPortSettings portSettings= 
				new CalriNo.LECHardwareAbstraction.SerialPortInterface.HandshakeNone();
			portSettings.BasicSettings.BaudRate= CalriNo.LECHardwareAbstraction.SerialPortInterface.BaudRates.CBR_19200;
			COM1Port= new CalriNo.LECHardwareAbstraction.SerialPortInterface.Port("COM1:", portSettings);
			if(COM1Port == null)
				return false;
			
			// One byte per receive event and one byte per read, so OnDataReceived only ever
			// handles a single character in Input[0].
			COM1Port.RThreshold= 1;
			COM1Port.InputLen= 1;
			COM1Port.SThreshold= 1;
			COM1Port.DataReceived += new CalriNo.LECHardwareAbstraction.SerialPortInterface.Port.CommEvent(OnDataReceived);

			// The event must exist before the port opens and the loop starts, because both
			// OnDataReceived and ProcessCharacterLoop use it.
			NewCharacterEvent= new System.Threading.ManualResetEvent(false);
			disconnected= false;

			Thread newThread= new Thread(new ThreadStart(ProcessCharacterLoop));
			newThread.Priority= ThreadPriority.Normal;
			newThread.IsBackground= true;

			// The reader thread starts only once the port is open, so a failed Open leaves no
			// thread behind and the method returns false.
			bool opened= COM1Port.Open();
			if(opened)
			{
				newThread.Start();
				InitializePendant();
			}
			return opened;
		}

		public void StartIdleTimer()
		{
			TimerCallback idleTimerCallback= new TimerCallback(IdleTimeoutCallback);
			// Both the first fire and the repeat period equal IdleTimeout seconds. A change to
			// IdleTimeout takes effect at the next Change call.
			IdleTimer= new Timer(idleTimerCallback, this, (int)IdleTimeout * 1000, (int)IdleTimeout * 1000);
		}

		/// <summary>
		/// Disconnect from the pendant com port
		/// </summary>
		public bool Disconnect()
		{
			if(IdleTimer != null)
			{
				IdleTimer.Dispose();
				IdleTimer= null;
			}
			// The reader thread started in Connect ends.
			disconnected= true;
			NewCharacterEvent.Set();
			return COM1Port.Close();
		}


		/// <summary>
		/// The order matters: setup commands, then clear, then a beep, then banner lines paced 200
		/// ms apart, and finally the software version.
		/// </summary>
		private void InitializePendant()
		{
			byte[] abyteInitMessage;
			// PIN to be sent as Command
			abyteInitMessage= new byte[3] {0x1B, 0x6C, 0x40};
			Write(abyteInitMessage);
			// Timer to be sent as Command
			abyteInitMessage= new byte[3] {0x1B, 0x52, 0x40};
			Write(abyteInitMessage);
			// SS to be sent as Command
			abyteInitMessage= new byte[3] {0x1B, 0x53, 0x40};
			Write(abyteInitMessage);
			// Hardware speed to be sent as Command
			abyteInitMessage= new byte[3] {0x1B, 0x63, 0x40};
			Write(abyteInitMessage);
			// Send as Command to make Term Keys UPPER/LOWER Case
			abyteInitMessage= new byte[3] {0x1B, 0x61, 0x42};
			Write(abyteInitMessage);
			abyteInitMessage= new byte[2] {0x1B, 0x69};
			Write(abyteInitMessage);
			ClearScreen();
			abyteInitMessage= new byte[3] {0x1B, 0x56, 0x41};
			Write(abyteInitMessage);
			Write(BeepSequence);
			WriteLine("Sample Devices Co");
			Thread.Sleep(200);
			WriteLine("Initializing...");
			Thread.Sleep(200);
			WriteLine("MENU: 2.3");
			Thread.Sleep(200);
			SystemInfo pendantSI= new SystemInfo();
			WriteLine("SW:   " + pendantSI.ApplicationVersion);
		}


		/// <summary>
		/// Write a byte array to the pendant writer using 3 ms delay between writes 
		/// </summary>
		/// <param name="pbyteLine"></param>
		public void Write(byte[] pbyteLine)
		{
			COM1Port.Output = pbyteLine;
			Thread.Sleep(WriteDelay);
		}

		/// <summary>
		/// Write a string to the pendant using 3 ms delay between writes 
		/// </summary>
		/// <param name="pstrLine"></param>
		public void Write(string pstrLine)
		{
			Encoding e = new ASCIIEncoding();
			byte[] bline = e.GetBytes(pstrLine);
			COM1Port.Output= bline;
			Thread.Sleep(WriteDelay);
		}

		/// <summary>
		/// Write a string followed by a CR to the pendant using 3 ms delay between writes 
		/// </summary>
		/// <param name="pstrLine"></param>
		public void WriteLine(string pstrLine)
		{
			Write(pstrLine);
			WriteLine();
		}

		/// <summary>
		/// Write a CR to the pendant using 3 ms delay between writes 
		/// </summary>
		public void WriteLine()
		{
			COM1Port.Output = CarriageReturnSequence;
			Thread.Sleep(WriteDelay);
		}

		/// <summary>
		/// Write the clear sequence to the pendant using 3 ms delay between writes 
		/// </summary>
		public void ClearScreen()
		{
			COM1Port.Output = ClearScreenSequence;
			Thread.Sleep(WriteDelay);
		}

		/// <summary>
		/// Write the Beep sequence to the pendant using 3 ms delay between writes 
		/// </summary>
		public void Beep()
		{
			COM1Port.Output = BeepSequence;
			Thread.Sleep(WriteDelay);
		}

		/// <summary>
		/// Determines whether the given char is a text input
		/// </summary>
		/// <param name="testCharacter"></param>
		public bool IsTextCharacter(byte testCharacter)
		{
			//alphas
			if(testCharacter >= 0x41 && testCharacter <= 0x5A)
				return true;
			// This range covers punctuation from '(' through '9', digits included. Lowercase
			// letters are not accepted.
			if(testCharacter >= 0x28 && testCharacter <= 0x39)
				return true;
			if(testCharacter == 0x20)
				return true;
			return false;
		}
		#endregion

		#region Event Handlers
		/// <summary>
		/// Handles Character Received
		/// </summary>
		private void OnDataReceived()
		{
			if (IdleTimer != null )
			{
				if (IdleTimer != null )
				{
					// The idle timer is stopped while the character is taken, then re-armed at the
					// end, so a key press restarts the full idle interval.
					IdleTimer.Change(Timeout.Infinite, (int)IdleTimeout * 1000);
				}
			}

			byte[] newCharacterArray= COM1Port.Input;
			// A character that arrives while the previous one is still being handled is dropped,
			// not queued.
			if(ProcessingCommand == false)
			{
				// A single-byte cache holds one pending key, and a later key overwrites it before
				// the loop reads it.
				CharacterCache= newCharacterArray[0];
				NewCharacterEvent.Set();
			}
			if (IdleTimer != null )
				IdleTimer.Change((int)IdleTimeout * 1000, (int)IdleTimeout *1000);
			
		}

		/// <summary>
		/// InputValueEvent generator
		/// </summary>
		private void ProcessCharacterLoop()
		{
			while(!disconnected)
			{
				NewCharacterEvent.WaitOne();
				// If no OnInputValue subscriber exists, the event is never reset. The loop then
				// spins without blocking until someone subscribes.
				if(OnInputValue != null && !disconnected)
				{
					ProcessingCommand = true;
					OnInputValue(CharacterCache);
					// Reset comes after the handler returns, so Set calls made during handling are
					// lost. ProcessingCommand blocks them anyway.
					CharacterCache= 0x00;
					ProcessingCommand = false;
					NewCharacterEvent.Reset();
				}
			}
		}

		/// <summary>
		/// The pendant idle timer callback
		/// </summary>
		/// <param name="stateInfo"></param>
		public void IdleTimeoutCallback(Object stateInfo)
		{
			if (IdleTimer != null )
			{
				// The timer is stopped while OnInputIdle runs, so a slow handler cannot overlap
				// with the next idle callback.
				IdleTimer.Change(Timeout.Infinite, (int)IdleTimeout * 1000);
			}

			if(OnInputIdle != null)
			{
				OnInputIdle("");
			}
			
			// Re-armed with a full interval after the handler, so idle notifications repeat every
			// IdleTimeout seconds until a key arrives.
			if (IdleTimer != null )
				IdleTimer.Change((int)IdleTimeout * 1000, (int)IdleTimeout *1000);
		}
		#endregion

	}
}
