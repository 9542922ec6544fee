using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections;

namespace CalriNo.LECHardwareAbstraction.SerialPortInterface
{
    /// <summary>
    /// Each value equals the rate in bits per second, so casting to uint gives the rate directly.
    /// </summary>
    public enum BaudRates : uint
    {
        CBR_110 = 110,
        CBR_300 = 300,
        CBR_600 = 600,
        CBR_1200 = 1200,
        CBR_2400 = 2400,
        CBR_4800 = 4800,
        CBR_9600 = 9600,
        CBR_14400 = 14400,
        CBR_19200 = 19200,
        CBR_38400 = 38400,
        CBR_56000 = 56000,
        CBR_57600 = 57600,
        CBR_115200 = 115200,
        CBR_128000 = 128000,
        CBR_256000 = 256000
    }

    public enum APIConstants : uint
    {
        //WaitForSingleObject
        WAIT_OBJECT_0 = 0x00000000,
        /// <summary>
        /// This shares 0x80 with WAIT_ABANDONED_0, and INFINITE shares 0xFFFFFFFF with WAIT_FAILED.
        /// ToString may return either name, and a switch cannot list both.
        /// </summary>
        WAIT_ABANDONED = 0x00000080,
        WAIT_ABANDONED_0 = 0x00000080,
        WAIT_FAILED = 0xFFFFFFFF,
        INFINITE = 0xFFFFFFFF
    }

    public enum APIErrors : int
    {

        //Generic returns
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_INVALID_NAME = 123,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_HANDLE = 6,
        /// <summary>
        /// The overlapped operation is still running; this value does not mean it failed.
        /// </summary>
        ERROR_IO_PENDING = 997,    //Overlapped IO Pending    
    }

    internal enum EventFlags : int
    {
        EVENT_PULSE = 1,
        EVENT_RESET = 2,
        EVENT_SET = 3
    }

    //Communication error flags EV_RXOVER, EV_OVERRUN, EV_RXPARITY, EV_FRAMING, EV_BREAK, EV_TXFULL, EV_PTO, EV_IOE, EV_DNS, EV_OOP, EV_MODE
    [Flags]
    public enum CommErrorFlags : uint
    {
        /// <summary>
        /// Several error bits can be set at once, so test each with a mask. Bits 0x20 to 0x80 are
        /// unused.
        /// </summary>
        RXOVER = 0x0001,        //EV_RXOVER 0x0001	//Receive Queue overflow       
        OVERRUN = 0x0002,       //EV_OVERRUN	0x0002	//Receive Overrun Error
        RXPARITY = 0x0004,      //EV_RXPARITY	0x0004	//Receive Parity Error
        FRAME = 0x0008,         //EV_FRAMING	0x0008	//Receive Framing error
        BREAK = 0x0010,         //EV_BREAK	0x0010	//Break Detected
        TXFULL = 0x0100,        //EV_TXFULLx	0x0100	//TX Queue is full
        PTO = 0x0200,           //EV_PTO	0x0200	//LPTx Timeout
        IOE = 0x0400,           //EV_IOE	0x0400	//LPTx I/O Error
        DNS = 0x0800,           //EV_DNS	0x0800	//LPTx Device not selected
        OOP = 0x1000,           //EV_OOP	0x1000	//LPTx Out-Of-Paper message    
        MODE = 0x8000           //EV_MODE	0x8000	//Requested mode is not supported
    }

    //Character escapes EscapeCommFunction ( http://msdn.microsoft.com/en-us/library/aa363258.aspx )
    public enum CommEscapes : uint
    {
        /// <summary>
        /// Each value is a single code per call, not a flag. Combining values yields a different
        /// code.
        /// </summary>
        SETXOFF = 1,  //COMMESC_XOFF
        SETXON = 2,   //COMMESC_XON
        SETRTS = 3,   //COMMESC_RTS
        CLRRTS = 4,   //COMMESC_RTS_CLR
        SETDTR = 5,   //COMMESC_DTR
        CLRDTR = 6,   //COMMESC_DTR_CLR
        RESETDEV = 7, //COMMESC_RESET	
        SETBREAK = 8, //COMMESC_SET_BREAK
        CLRBREAK = 9  //COMMESC_CLR_BREAK	
    }

    [Flags]
    public enum CommEventFlags : uint
    {
        //Waitable Events (  For use with WaitCommEvent, lpEvtMask, or sent as WM_COMM_EVENT )
        NONE = 0,
        /// <summary>
        /// NONE is 0, so a mask test against NONE is always true. Compare the whole value with zero
        /// instead.
        /// </summary>
        RXCHAR = 0x0001 ,   //COMM_RXCHAR Any Character received
        RXFLAG = 0x0002 ,   //COMM_RXFLAG Received certain character
        TXEMPTY = 0x0004,   //COMM_TXEMPTY Transmit Queue Empty
        CTS = 0x0008    ,   //Clear-To-Send Changed
        DSR = 0x0010    ,   //Data-Set-Ready Changed
        RLSD = 0x0020   ,   //Recevie-Line-Signal-Detector Changed
        BREAK = 0x0040  ,   //BREAK received
        ERR = 0x0080    ,   //Line status error occurred
        RING = 0x0100   ,   //Ring signal detected
        PERR = 0x0200   ,   //Printer error occured
        RX80FULL = 0x0400 , //Receive buffer is 80 percent full 
        EVENT1 = 0x0800 ,   // Provider specific event 1 
        EVENT2 = 0x1000,     // Provider specific event 2     
        POWER = 0x2000,      //Power Statud changed
        /// <summary>
        /// ALL is the OR of the fourteen bits from 0x0001 to 0x2000.
        /// </summary>
        ALL = 0x3fff        // All Win32 Event Flags (All Values combined)
    }

    [Flags]
    public enum CommModemStatusFlags : uint
    {
        /// <summary>
        /// Several lines can be on at once. A status of 0 has no name here and prints as "0".
        /// </summary>
        MS_CTS_ON = 0x0010,
        MS_DSR_ON = 0x0020,
        MS_RING_ON = 0x0040,
        MS_RLSD_ON = 0x0080,
    }
}
