/*
 * Provides one process-wide logger that appends lines and hex dumps to a log file, and optionally
 * to the console. A message is written only when its level is at or below LoggingLevel, so with
 * the default of 0 only level-0 messages appear. The formatting overloads build the text with
 * String.Format and pass it to Log(int, string), which opens the shared StreamWriter on first use.
 * LogBytes uses the same writer and lock, and Dispose closes the writer so the next Log call
 * reopens the file.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections;
using System.Text;

namespace CalriNo.CommonLib.General
{
    /// <summary>
    /// The level names the parts pass to Logging.Log, on Logging's int levels: 0 errors (written
    /// at the default LoggingLevel), 1 warnings (the level of the overloads without one), 4 trace
    /// of calls, 8 details. The other names below are the same set under the names their callers
    /// use.
    /// </summary>
    public class LoggingLevels
    {
        /// <summary>
        /// Smaller numbers are more important: a message passes when its level is less than or
        /// equal to Logging.LoggingLevel. For example, a LoggingLevel of 4 lets 0, 1 and 4 through
        /// but not 8.
        /// </summary>
        public const int Error = 0, ERROR_MESSAGES = 0, ERROR = 0, LOGLEVEL_LOG = 0, Background = 0;
        public const int WARNING_MESSAGES = 1;
        public const int Trace = 4, Function = 4, Debug = 4, DEBUG_MESSAGES = 4;
        public const int Detailed = 8;
    }

    /// <summary>
    /// Empty subclasses that expose the same constants under other names, e.g. LogLevel.Error is 0.
    /// </summary>
    public class TraceLevels : LoggingLevels { }
    public class LogLevel : LoggingLevels { }
    public class LogSection : LoggingLevels { }
    public class LogType : LoggingLevels { }

    public class Logging : IDisposable
    {
        /// <summary>
        /// Bytes per hex-dump row; DisplayString holds one two-digit lowercase hex field for each
        /// of them.
        /// </summary>
        const int DisplayByteSize = 16;
        const string DisplayString =
            "{0:x2} {1:x2} {2:x2} {3:x2} {4:x2} {5:x2} {6:x2} {7:x2} {8:x2} {9:x2} {10:x2} {11:x2} {12:x2} {13:x2} {14:x2} {15:x2}";

        /// <summary>
        /// Guards the writer so Log, LogBytes and Dispose do not open, write or close it at the
        /// same time.
        /// </summary>
        private object thisLock = new object();

        #region Singleton

        /// <summary>
        /// Created when the class is initialised; the protected constructor leaves no other way to
        /// make an instance except through a subclass.
        /// </summary>
        private static readonly Logging instanceLogging = new Logging();

        protected Logging()
        {
        }

        /// <summary>
        /// Singleton interface
        /// </summary>
        public static Logging Instance
        {
            get
            {
                return instanceLogging;
            }
        }

        #endregion Singleton

        #region IDisposable implementation

        /// <summary>
        /// IDispposable interface
        /// </summary>
        public void Dispose()
        {
            lock (thisLock)
            {
                if (m_oLog != null)
                {
                    m_oLog.Flush();
                    m_oLog.Close();
                    m_oLog = null;
                }
            }
        }
        #endregion IDisposable implementation

        /// <summary>
        /// Nested copies of the level names, so inside this class LogLevel.Error resolves to these
        /// and still means 0.
        /// </summary>
        public class LoggingLevels : General.LoggingLevels { }
        public class LogLevel : General.LoggingLevels { }
        public class LogLevelEnum : General.LoggingLevels { }
        public class LogFlags : General.LoggingLevels { }

        /// <summary>
        /// The threshold compared against each call's level; messages with a larger level are
        /// dropped.
        /// </summary>
        public int LoggingLevel
        {
            get { return m_iLoggingLevel; }
            set { m_iLoggingLevel = value; }
        }

        /// <summary>
        /// Must not be null, since Log and LogBytes read its Length before their try blocks; an
        /// empty name turns file output off. A new name is used only after Dispose has closed the
        /// open writer.
        /// </summary>
        public string LogFile
        {
            get { return m_strLogFile; }
            set { m_strLogFile = value; }
        }

        public bool LogConsole
        {
            get { return false; }
            // The setter switches the console copy of each message in Log and LogBytes.
            set { m_bLogConsole = value; }
        }

        /// <summary>
        /// Overloads without a level log at 1, so their text appears only when LoggingLevel is 1 or
        /// more.
        /// </summary>
        public void Log(string pstrMessage, int piParameter1)
        {
            Log(LogLevel.WARNING_MESSAGES, pstrMessage, piParameter1);
        }

        /// <summary>
        /// The message holds format items for the arguments, e.g. "count {0}" with 5 becomes "count
        /// 5". A format item without a matching argument makes String.Format throw, and that
        /// happens before any level check.
        /// </summary>
        public void Log(int piLevel, string pstrMessage, int piParameter1)
        {
            // Format the message, with the parameters added into the string
            string lstrFormatted = String.Format(pstrMessage, piParameter1);

            Log(piLevel, lstrFormatted);
        }

        public void Log(string pstrMessage, int piParameter1, int piParameter2)
        {
            Log(LogLevel.WARNING_MESSAGES, pstrMessage, piParameter1, piParameter2);
        }

        public void Log(int piLevel, string pstrMessage, int piParameter1, int piParameter2)
        {
            // Format the message, with the parameters added into the string
            string lstrFormatted = String.Format(pstrMessage, piParameter1, piParameter2);

            Log(piLevel, lstrFormatted);
        }

        public void Log(string pstrMessage, int piParameter1, int piParameter2, int piParameter3)
        {
            Log(LogLevel.WARNING_MESSAGES, pstrMessage, piParameter1, piParameter2, piParameter3);
        }

        public void Log(int piLevel, string pstrMessage, int piParameter1, int piParameter2, int piParameter3)
        {
            // Format the message, with the parameters added into the string
            string lstrFormatted = String.Format(pstrMessage, piParameter1, piParameter2, piParameter3);

            Log(piLevel, lstrFormatted);
        }

        public void Log(string pstrMessage, int piParameter1, int piParameter2, int piParameter3, int piParameter4)
        {
            Log(LogLevel.WARNING_MESSAGES, pstrMessage, piParameter1, piParameter2, piParameter3, piParameter4);
        }

        public void Log(int piLevel, string pstrMessage, int piParameter1, int piParameter2, int piParameter3, int piParameter4)
        {
            // Format the message, with the parameters added into the string
            string lstrFormatted = String.Format(pstrMessage, piParameter1, piParameter2, piParameter3, piParameter4);

            Log(piLevel, lstrFormatted);
        }

        /// <summary>
        /// For arguments of other types than int (uint register words, say).
        /// </summary>
        public void Log(string pstrMessage, params object[] poParameters)
        {
            Log(LogLevel.WARNING_MESSAGES, pstrMessage, poParameters);
        }

        /// <summary>
        /// The array goes to String.Format as its argument list, so objects of any type can fill
        /// the format items.
        /// </summary>
        public void Log(int piLevel, string pstrMessage, params object[] poParameters)
        {
            Log(piLevel, String.Format(pstrMessage, poParameters));
        }

        public void Log(string pstrMessage)
        {
            Log(LogLevel.WARNING_MESSAGES, pstrMessage);
        }

        public void LogBytes(byte[] pbyteData, int piStart, int piLength)
        {
            LogBytes(LogLevel.WARNING_MESSAGES, pbyteData, piStart, piLength);
        }

        /// <summary>
        /// Unlike the two-argument LogTemp, this overload records the entry only when its level
        /// passes the threshold.
        /// </summary>
        public void LogTemp(int piLevel, string opCode, int intValue)
        {
            if (piLevel > LoggingLevel)
                return;

            LogTemp(opCode, intValue);
        }

        public void Log(int piLevel, string pstrMessage)
        {
            // Returns early when the level is above the threshold or when neither file nor console
            // output is enabled. For example, with LoggingLevel 0 a level-4 call returns here.
            if (piLevel > LoggingLevel ||
                ((m_strLogFile.Length == 0) && !m_bLogConsole))
            {
                return;
            }

            try
            {
                string[] strArr;
                if (m_strLogFile.Length > 0)
                {
                    lock (thisLock)
                    {
                        // The writer is opened lazily and reused; AutoFlush makes each line reach
                        // the file as soon as it is written.
                        if (m_oLog == null)
                        {
                            // The true argument appends to an existing file instead of overwriting
                            // it.
                            m_oLog = new StreamWriter(m_strLogFile, true); //append
                            m_oLog.AutoFlush = true;
                        }
                        // Environment.TickCount gives milliseconds since system start, so lines
                        // carry a relative time rather than a date.
                        int tickCount = Environment.TickCount;
                        strArr = new string[5];
                        strArr[0] = tickCount.ToString();
                        strArr[1] = ":";
                        strArr[2] = Thread.CurrentThread.GetHashCode().ToString();
                        strArr[3] = " ";
                        strArr[4] = pstrMessage;
                        // Produces lines such as 523400:17 message, that is, the tick count, then
                        // the thread's hash code, then the text.
                        m_oLog.WriteLine(String.Concat(strArr) );
                    }
                }

                // Calculate the current tick count of the system
                if (m_bLogConsole)
                {
                    // The console copy uses the same line format but is written outside the lock.
                    int tickCount = Environment.TickCount;
                    strArr = new string[5];
                    strArr[0] = tickCount.ToString();
                    strArr[1] = ":";
                    strArr[2] = Thread.CurrentThread.GetHashCode().ToString();
                    strArr[3] = " ";
                    strArr[4] = pstrMessage;
                    Console.WriteLine(String.Concat(strArr));
                }
            }
            catch (Exception x)
            {
                // Catch the exception so this doesn't cause issues
                Dispose();
                // Log an error message if we can, the easy way
                if (m_bLogConsole)
                {
                    // The catch has already closed the writer through Dispose, so the next Log
                    // call opens the file again. The error is reported only on the console, and
                    // only when console output is on.
                    if (m_strLogFile.Length > 0)
                    {
                        Console.WriteLine("Attempting to log to " + m_strLogFile + " failed. Exception thrown.");
                    }
                    Console.WriteLine("Logging.Log - Exception = " + x.Message);
                }
            }
        }

        /// <summary>
        /// Writes a hex dump of piLength bytes from piStart, 16 per row and each row indented by 16
        /// spaces, after a header with the date, thread hash and data size.
        /// </summary>
        public void LogBytes(int piLevel, byte[] pbyteData, int piStart, int piLength)
        {
            if (piLevel > LoggingLevel ||
                ((m_strLogFile.Length == 0) && !m_bLogConsole))
            {
                return;
            }
            // Under the lock used by Log, so a writer is opened once and lines do not interleave.
            lock (thisLock)
            try
            {
                // Open the file
                if (m_strLogFile.Length > 0 && m_oLog == null && piLevel == LogLevel.Error)
                {
                    // Here the file is opened and the header written only for level-0 calls.
                    m_oLog = new StreamWriter(m_strLogFile, true); //append
                    m_oLog.AutoFlush = true;
                }

                // The builder collects formatted rows and is written out whenever it holds at
                // least piLength characters.
                StringBuilder sb = new StringBuilder(piLength);

                // Calls at other levels get no header in the file, though their rows still go to a
                // writer that Log has already opened.
                if (m_oLog != null && piLevel == LogLevel.Error)
                {
                    m_oLog.WriteLine(
                        System.DateTime.Now.ToString() + ":" 
                            + Thread.CurrentThread.GetHashCode().ToString() 
                            + " Data size = "
                            + piLength.ToString()
                            + ":" );
                }
                if (m_bLogConsole)
                {
                    Console.WriteLine(
                        System.DateTime.Now.ToString()
                            + Thread.CurrentThread.GetHashCode().ToString()
                            + " Data size = "
                            + piLength.ToString()
                            + ":" );
                }

                object[] objArray = new object[DisplayByteSize];

                for (int i = piStart; i < piStart + piLength; i += DisplayByteSize)
                {
                    // A full row is used only while more than 16 bytes remain. For example,
                    // piStart 0 and piLength 20 give a full row for bytes 0 to 15 and then a
                    // 4-byte last row, while exactly 16 bytes go through the last-row branch.
                    if (i+DisplayByteSize < piStart + piLength)
                    {
                        for (int j=0; j < DisplayByteSize; j++)
                        {
                            objArray[j] = pbyteData[i+j];
                        }

                        sb.Append(String.Format(
                            "                " + DisplayString + (( m_oLog != null ) ? (m_oLog.NewLine): ("\r\n")), objArray));
                    }
                    else
                    {
                        // The last row builds a format string with one field per remaining byte,
                        // e.g. {0:x2} {1:x2} {2:x2} {3:x2} for 4 bytes.
                        objArray = new object[piStart + piLength - i];
                        string lstrFinal = "{0:x2}";
                        objArray[0] = pbyteData[i];

                        for (int j = i + 1; j < piStart + piLength; j++)
                        {
                            lstrFinal += (" {" + (j - i).ToString()) + ":x2}";
                            objArray[j - i] = pbyteData[j];
                        }

                        sb.Append( String.Format(
                            "                " + lstrFinal + ((m_oLog != null) ? (m_oLog.NewLine) : ("\r\n")), objArray));
                    }

                    // A full row is 16 spaces, 47 hex characters and the newline, so 65 characters
                    // with \r\n. For piLength 200 the builder is therefore written out after every
                    // fourth row.
                    if (sb.Length >= piLength)
                    {
                        if (m_oLog != null)
                        {
                            m_oLog.Write(sb.ToString());
                        }
                        if (m_bLogConsole)
                        {
                            Console.Write(sb.ToString());
                        }
                        sb = new StringBuilder(piLength);
                    }
                }
                // Writes the rows left in the builder after the loop, which for short dumps is all
                // of them.
                if (sb.Length > 0)
                {
                    if (m_oLog != null)
                    {
                        m_oLog.Write(sb.ToString());
                    }
                    if (m_bLogConsole)
                    {
                        Console.Write(sb.ToString());
                    }
                }
            }
            catch (Exception x)
            {
                // Unlike Log, this catch keeps the writer open, and the failure is reported only
                // on the console.
                if (m_bLogConsole)
                {
                    if (m_strLogFile.Length > 0)
                    {
                        Console.WriteLine("Attempting to log to " + m_strLogFile + " failed. Exception thrown.");
                    }
                    Console.WriteLine("Logging.LogBytes - Exception = " + x.Message);
                }
            }
        }

        public void LogTemp(string opCode, int intValue)
        {
            // Appends an entry such as op:  5 (the opcode, a colon, two spaces and the value) to
            // an in-memory list, with no level check.
            stringArray.Add(opCode + ":  " + intValue);
        }

        public void ForceLog()
        {
        }

        /// <summary>
        /// The default threshold of 0 lets only level-0 messages through.
        /// </summary>
        private int m_iLoggingLevel = 0;
        /// <summary>
        /// File output is on by default, appending to BaseLog.txt.
        /// </summary>
        private string m_strLogFile = "BaseLog.txt";
        private bool m_bLogConsole = false;
        /// <summary>
        /// Opened lazily by Log or by a level-0 LogBytes call, shared by both under thisLock, and
        /// closed by Dispose.
        /// </summary>
        private StreamWriter m_oLog = null;
        private ArrayList stringArray = new ArrayList();
    }
}
