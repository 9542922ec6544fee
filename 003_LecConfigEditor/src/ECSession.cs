/*
 * Drives one login session to a target at a fixed address and port: the constructor wires three
 * event handlers, Attach logs in, and the fixed-data, stream and priority calls run until Detach
 * logs out. Eight fixed-data kinds are kept as parallel arrays of type codes and storage names,
 * indexed 0 to 7. Reading the CONTROL data rewrites storage names 2 to 7, so it has to come before
 * the kinds that use those names. The message and data handlers set two flags that the write loop
 * and the register-read loop poll with short sleeps, which bounds the wait for each reply.
 */
using System;
using System.IO;
using System.Windows.Forms;
using LecConfigEditor;
using CalriNo.LECSession;

public class ECSession
{
    /// <summary>
    /// Type codes for the fixed-data kinds; CORRECTION2 differs from CORRECTION only above the low
    /// 16 bits, which ReadFixData masks off.
    /// </summary>
    public enum eFixDataType
    {
        ADMIN       = 0x0000000A,
        CONTROL     = 0x00000005,
        LENS        = 0x00000002,
        LASER       = 0x00000006,
        USER        = 0x0000000F,
        CORRECTION  = 0x0000000D,
        CORRECTION2 = 0x1000000D,
        PERFORMANCE = 0x00000010,
    }
    /// <summary>
    /// Length of the parallel arrays below; every index passed to FixDataType, StorageName,
    /// ReadFixData or WriteFixData must be below it.
    /// </summary>
    public const int FIXDATACOUNT = 8;

    /// <summary>
    /// Codes matched in cS_OnMessageEvent: the PLS_ values against the low 16 bits of the high
    /// payload, the LEC_ and event values against its high 16 bits, and WAIT_4_LASER_LC1_ERR
    /// against the low 16 bits of the low payload.
    /// </summary>
    private const uint PLS_BUSY                  = 65;
    private const uint PLS_FREE                  = 66;
    private const uint PLS_IDLE                  = 20544;
    private const uint LEC_BUSY                  = 6;
    private const uint LEC_FREE                  = 7;
    private const uint LEC_FIXDATA_DONE          = 15;
    private const uint LEC_BUSY1                 = 65;
    private const uint LEC_FREE1                 = 66;
    private const uint LEC_JOB_ABORTED           = 9001;
    private const uint INTERLOCK_BIT_EVENT       = 9021;
    private const uint LEC_EXCEPTION_ERROR_EVENT = 42616;
    private const uint WAIT_4_LASER_LC1_ERR      = 9011;

    private Session cS;
	/// <summary>
	/// Set by the data handler and cleared before each GetRegisters request; the wait in
	/// SessionTest ends early only if the handler runs during its sleeps.
	/// </summary>
	private bool    bDataEventArrived;
	/// <summary>
	/// Set when a FixDataDone message arrives and cleared before each sendFixedData in
	/// WriteFixData.
	/// </summary>
	private bool    bFixDataEventArrived;
    uint   LEC_TIMEOUT = 15;
    /// <summary>
    /// Index i here pairs with index i of strStorageName, which is sent alongside the type code.
    /// </summary>
    private int[]    iFixDataType = new Int32[FIXDATACOUNT]{(int)ECSession.eFixDataType.ADMIN 
                                                           ,(int)ECSession.eFixDataType.CONTROL
                                                           ,(int)ECSession.eFixDataType.LENS
                                                           ,(int)ECSession.eFixDataType.LASER
                                                           ,(int)ECSession.eFixDataType.USER
                                                           ,(int)ECSession.eFixDataType.CORRECTION
                                                           ,(int)ECSession.eFixDataType.CORRECTION2
                                                           ,(int)ECSession.eFixDataType.PERFORMANCE };
    /// <summary>
    /// UpdateStorageNames replaces the defaults for indexes 2 to 7 once the CONTROL data is read;
    /// until then indexes 5 and 6 share the same name.
    /// </summary>
    private string[] strStorageName = new String[FIXDATACOUNT]{ "AdminConfig", 
                                                     "LECControlConfig",   
                                                     "LECLens",        
                                                     "laser00",  
                                                     "LecUser",
                                                     "NoCorrection",
                                                     "NoCorrection",          
                                                     "GlobalConfig" };
    /// <summary>
    /// Neither accessor checks bounds, so an i outside 0 to 7 throws IndexOutOfRangeException.
    /// </summary>
    public  eFixDataType  FixDataType(int i) { return (eFixDataType)iFixDataType[i]; }
    public  String StorageName(int i) { return strStorageName[i]; }

    public string LocalIPAddress
    {
        get { return _LocalIPAddress; }
        set { _LocalIPAddress = value; }
    }
    public string Address
    {
        get { return _strAddress; }
    }
    public int PortNumber
    {
        get { return _iPortNumber; }
    }
    string _LocalIPAddress;
    string _strAddress;
    Int32 _iPortNumber;

    /// <summary>
    /// Only stores the endpoint and subscribes the handlers; nothing is sent to the target until
    /// Attach.
    /// </summary>
    public ECSession(string strLocalIPAddress, string strAddress, int piPortNumber)
    {
        _strAddress = strAddress;
        _iPortNumber = piPortNumber;
        _LocalIPAddress = strLocalIPAddress;
        Console.WriteLine("\n\nCreating SESSION object. ");
        cS = new Session();

        cS.OnMessageEvent    += new MessageEventHandler(cS_OnMessageEvent);
        cS.OnDataEvent       += new DataEventHandler(cS_OnDataEvent);
        cS.OnConnectionEvent += new ConnectionEventHandler(cS_OnConnectionEvent);
    }
    //  loginSession
    public bool Attach()
	{
        // Logs in with an empty user name and password; a failure shows a message box and returns
        // false instead of throwing, and a success waits one second before returning true.
        string strUserName="";
        string strPassword="";

        Console.WriteLine("\nAbout to loginSession( ) .......");
    	uint retVal = cS.loginSession(_LocalIPAddress, _strAddress, _iPortNumber, strUserName, strPassword, LEC_TIMEOUT);
		ECUtils.DisplayErr(retVal,"cS.loginSession",_strAddress,System.Convert.ToString(_iPortNumber),"");

		if(0 != retVal)
		{
   	        MessageBox.Show("ERROR: failed to login to target: "+_strAddress,"LecSession client");
   	        return false;
		}
		System.Threading.Thread.Sleep(1000);
		return true;
	}
    //  logoutSession
    public bool Detach()
    {
		// Returns true whatever logoutSession reports; its code only goes to DisplayErr.
		Console.WriteLine("\nAbout to logoutSession( ) .......");
		uint retVal = cS.logoutSession(LEC_TIMEOUT);
		ECUtils.DisplayErr(retVal,"cS.logoutSession",_strAddress,"","");
		return true;
    }
    /// <summary>
    /// Runs interactive test rounds driven by Yes/No dialogs and one console prompt, and repeats
    /// them until the user declines. Any exception ends the test with a logout, and the method
    /// still returns true.
    /// </summary>
    public bool SessionTest()
    {
        string    strFixData;
        String    strChoice = "5";
        uint   retVal = 0;
        try
        {
            do
            {
                if( DialogResult.Yes == MessageBox.Show("Do you want to Read & Write back all FixData ?", "LecTester Program", MessageBoxButtons.YesNo) )
                {
                    // Reads the kinds in index order, so CONTROL at index 1 updates the storage
                    // names before kinds 2 to 7 are read; only data that was read successfully is
                    // written back.
                    for(int i = 0; i < FIXDATACOUNT; i++)
                    {
                        retVal = ReadFixData(out strFixData, i);
                        if( retVal == 0 )
                            WriteFixData(strFixData, i);
                    }
                }
           	    // Send full Correction FixData contents
                DialogResult result2;
                result2 = MessageBox.Show("Do you want to Send (45º Rotation) CorrectionData via sendStreamData() ?", "LecTester Program", MessageBoxButtons.YesNo);
                if( result2 == DialogResult.Yes )
                {
                    try
                    {
                        // If this file is missing, the exception is caught below and only logged,
                        // and the test carries on.
                        StreamReader oStream = new StreamReader(".\\D2_012_rotated.xml");
                        strFixData = oStream.ReadToEnd() ;
                        retVal = cS.sendStreamData(strFixData, LEC_TIMEOUT);
                        ECUtils.DisplayErr(retVal,"cS.sendStreamData","CorrectionData","",strFixData);
                    }
                    catch(Exception e)
                    {
                        ECUtils.LogWrite(e.Message);
                    }
                }
                int icnt = 2;
                Console.Write("\n\nEnter number of times to sendStreamData( ) test (1) > ");
                strChoice = Console.ReadLine() ;
                // Empty input means one send; non-numeric input makes Convert.ToInt32 throw, and
                // the outer catch then logs out.
                if( "" == strChoice)
                    icnt = 1;
                else
                    icnt = System.Convert.ToInt32(strChoice);
                Console.Write("\n\nCalling sendStreamData( ) {0} times. \n",icnt);

                // This built-in job stream is kept when TestJobData.xml cannot be read.
                string data = ECUtils.strTstJobStream;
                try
                {
                    StreamReader oStream = new StreamReader(".\\TestJobData.xml");
                    data = oStream.ReadToEnd() ;
                    oStream.Close();
                }
                catch(Exception e)
                {
                    ECUtils.LogWrite(e.Message);
                }
                for(int j=0; j<icnt; j++)
                {
                    retVal = cS.sendStreamData(data, LEC_TIMEOUT);
                    ECUtils.DisplayErr(retVal,"cS.sendStreamData",System.Convert.ToString(j),"",data);
                }
                // Saves the same job stream that the loop above sent.
                retVal = cS.saveJobData(1, "", data, 1, LEC_TIMEOUT);
                ECUtils.DisplayErr(retVal,"cS.saveJobData","","",data);

                System.Int32 count;
                String list;
                retVal = cS.requestJobNameList(1, out count, out list, LEC_TIMEOUT);
                ECUtils.DisplayErr(retVal,"cS.requestJobNameList", System.Convert.ToString(count), "", list);
                retVal  = cS.requestJobNameList(2, out count, out list, LEC_TIMEOUT);
                ECUtils.DisplayErr(retVal,"cS.requestJobNameList", System.Convert.ToString(count), "", list);

                // SUSPEND JOB
                result2 = MessageBox.Show("Do you want to SUSPEND JOB ?", "LecTester Program", MessageBoxButtons.YesNo);
                if( result2 == DialogResult.Yes )
                {
                    string strXml = "<Data type='ServiceData'> <Msg id='Suspend'/> </Data>";
                    retVal = cS.sendPriorityData(strXml, LEC_TIMEOUT);
                    ECUtils.DisplayErr(retVal,"cS.sendPriorityData","SUSPEND JOB", "","");
                }
                // RESUME JOB
                result2 = MessageBox.Show("Do you want to RESUME JOB ?", "LecTester Program", MessageBoxButtons.YesNo);
                if( result2 == DialogResult.Yes )
                {
                    string strXml = "<Data type='ServiceData'> <Msg id='Resume'/> </Data>";
                    retVal = cS.sendPriorityData(strXml, LEC_TIMEOUT);
                    ECUtils.DisplayErr(retVal,"cS.sendPriorityData","RESUME JOB", "","");
                }
                // ABORT JOB
                result2 = MessageBox.Show("Do you want to ABORT JOB ?", "LecTester Program", MessageBoxButtons.YesNo);
                if( result2 == DialogResult.Yes )
                {
                    string strXml = "<Data type='ServiceData' rev='1.0'> <Msg id='Abort' reason='Job'/> </Data>";
                    retVal = cS.sendPriorityData(strXml, LEC_TIMEOUT);
                    ECUtils.DisplayErr(retVal,"cS.sendPriorityData","ABORT JOB", "","");
                    System.Threading.Thread.Sleep(1000);
                }
                // SET INTERLOCK Enable
                result2 = MessageBox.Show("Do you want to SET INTERLOCKS ?", "LecTester Program", MessageBoxButtons.YesNo);
                if( result2 == DialogResult.Yes )
                {
                    string strXml = "<Data type='ServiceData' rev='1.0'> <Msg id='SetInterlockEnable' config='0x11'/> </Data>";
                    retVal = cS.sendPriorityData(strXml, LEC_TIMEOUT);
                    ECUtils.DisplayErr(retVal,"cS.sendPriorityData","SetInterlockEnable", "","");
                }
                // GET FPGA registers
                result2 = MessageBox.Show("Do you want to GET FPGA REGISTERS ?", "LecTester Program", MessageBoxButtons.YesNo);
                if( result2 == DialogResult.Yes )
                {
                    string strXml = "<Data type='ServiceData' rev='1.0'> <Msg id='GetRegisters'/> </Data>";
                    DateTime t1 = System.DateTime.Now;
                    Console.WriteLine("repeat GetRegisters 10 times\n" + t1);
                    // Sends GetRegisters ten times, printing the wait for each reply and then the
                    // total elapsed time.
                    for(int i=0; i<10; i++)
                    {
                        bDataEventArrived = false;
                        retVal = cS.sendPriorityData(strXml, LEC_TIMEOUT);
                        ECUtils.DisplayErr(retVal,"cS.sendPriorityData","GetRegisters", "","");
                        DateTime t2 = System.DateTime.Now;
                        int j = 0;
                        // Polls every 10 ms; the check j++ > 200 first holds when j is 201, so the
                        // wait gives up after 202 sleeps, about 2 seconds.
                        while( !bDataEventArrived )
                        {
                            System.Threading.Thread.Sleep(10) ;
                            if( j++ > 200 )
                            {
                                Console.WriteLine("TIMEOUT: waiting for DataEvent with Registers data.");
                                break;
                            }
                        }
                        DateTime t3 = System.DateTime.Now;
                        TimeSpan tDif = t3-t2;
                        Console.Write("{0}  ", tDif);
                    }
                    DateTime t4 = System.DateTime.Now;
                    Console.WriteLine(t4);
                    TimeSpan tDelta = t4-t1;
                    Console.WriteLine(tDelta);
                }
            }
	    	while( DialogResult.Yes == MessageBox.Show("**** DO YOU WANT TO REPEAT TESTS ?  ******", "LecTester Program", MessageBoxButtons.YesNo) );

	        DialogResult result;
	        result = MessageBox.Show("Do you want to REBOOT/RESTART target ?", "LecTester Program", MessageBoxButtons.YesNo);
	        // The restart is offered once, only after the repeat loop has ended.
	        if( result == DialogResult.Yes )
	        {
                // RESTART
                string strXml = "<Data type='ServiceData'> <Msg id='Restart'/> </Data>";
                retVal = cS.sendPriorityData(strXml, LEC_TIMEOUT);
                ECUtils.DisplayErr(retVal,"cS.sendPriorityData", "RESTART TARGET", "", "");
                System.Threading.Thread.Sleep(1000);
	        }
        }
        catch( Exception e )
        {
           Console.WriteLine("Unexpected LECSession Server exception: " + e.Message);
           Console.WriteLine("\n\n Exiting test.  logoutSession( ) .......") ;
           cS.logoutSession(LEC_TIMEOUT);
        }
        return true;
    }

    /// <summary>
    /// Takes the storage names for indexes 2 to 7 from the CONTROL data; indexes 0 and 1 keep their
    /// fixed names.
    /// </summary>
    public void UpdateStorageNames(string strFixData)
    {
        ECUtils.ReadFromXML(strFixData, 0, "LensFile",     null, out strStorageName[2]);
        ECUtils.ReadFromXML(strFixData, 0, "LaserFile",    null, out strStorageName[3]);
        ECUtils.ReadFromXML(strFixData, 0, "UserFile",     null, out strStorageName[4]);
        ECUtils.ReadFromXML(strFixData, 0, "CorrFile1",    null, out strStorageName[5]);
        ECUtils.ReadFromXML(strFixData, 0, "CorrFile2",    null, out strStorageName[6]);
        ECUtils.ReadFromXML(strFixData, 0, "PerformanceFile",    null, out strStorageName[7]);
        Console.WriteLine("\nUpdateStorageNames: ");
        for(int i=0; i<FIXDATACOUNT; i++)
            Console.WriteLine(strStorageName[i] + " ");
    }
    /// <summary>
    /// Requests one fixed-data kind by its masked type code and storage name, with at most two
    /// tries one second apart. Returns 0 on success, otherwise the last error code, and 1 when i is
    /// out of range.
    /// </summary>
    public uint ReadFixData(out string strFixData, int i)
    {
        strFixData = "";
        uint retVal = 1;
        int iReadCount= 0;    // try one more time after 1 second delay
        if( i >= FIXDATACOUNT)
            return retVal ;
        while(retVal != 0)
        {
            // Masking gives CORRECTION2 (0x1000000D) the same request code 0x000D as CORRECTION,
            // so only the storage name tells the two apart.
            retVal = cS.requestFixedData(iFixDataType[i]&0xFFFF, strStorageName[i], out strFixData, LEC_TIMEOUT);
            ECUtils.DisplayErr(retVal,"cS.requestFixedData",strStorageName[i],iFixDataType[i].ToString("X").PadLeft(8,'0'),strFixData);
            if(retVal == 0)
            {
                if( iFixDataType[i] == (int)eFixDataType.CONTROL )
                    UpdateStorageNames(strFixData);
                // retVal is 0 here, so continue ends the loop.
                continue;
            }
            System.Threading.Thread.Sleep(1000);
            // The first failure leaves iReadCount at 1 and retries; the second raises it to 2 and
            // stops.
            if(++iReadCount > 1)
                break;
        }
        return retVal;
    }
    /// <summary>
    /// Sends one fixed-data kind and waits for its FixDataDone message. A nonzero send code is
    /// retried after one second, for at most three sends, and the last code is returned.
    /// </summary>
    public uint WriteFixData(string strFixData, int i)
    {
        uint retVal = 1;
        int iWriteCount = 0;    // try one more time after 2 second delay
        // Wait limits indexed by the same i as the storage names; the two 200 entries fall on
        // indexes 5 and 6, the correction kinds.
        int [] iWaitTimes = {10, 10, 10, 10, 10, 200, 200, 10};     // in 100msec increments
        while(retVal != 0)
        {
    		// Cleared before each send so that a done message from an earlier write cannot end
    		// this wait.
    		bFixDataEventArrived = false;
            retVal = cS.sendFixedData(strFixData, strStorageName[i], LEC_TIMEOUT);
            ECUtils.DisplayErr(retVal,"cS.sendFixedData",strStorageName[i],iFixDataType[i].ToString("X").PadLeft(8,'0'),strFixData);

			int j = 0;
    		while( !bFixDataEventArrived )
    		{
				System.Threading.Thread.Sleep(100) ;
				// With a limit of 10 the check first holds at j = 11, after 12 sleeps of 100 ms
				// (about 1.2 s); with 200 it holds after 202 sleeps (about 20 s). The message
				// prints the limit divided by 10.
				if( j++ > iWaitTimes[i] )
				{
					Console.WriteLine("TIMEOUT: {0} sec waiting for FixData Event Done.",iWaitTimes[i]/10);
					break;
				}
    		}
            // The wait above runs even when the send failed; only after it does a failed send
            // pause one second, and the third failure stops the loop.
            if(retVal != 0)
            {
                System.Threading.Thread.Sleep(1000);
                if(++iWriteCount > 2)
                        break;
            }
        }
        return retVal;
    }

    private void cS_OnConnectionEvent(string pstrName, bool pbConnected)
    {
        ECUtils.ConsoleChangeColor();
        Console.WriteLine("<<=== cS_OnConnectionEvent:  pstrName= {0} pbConnected= {1}\n", pstrName, pbConnected);
        ECUtils.ConsoleRestoreColor();
    }

    /// <summary>
    /// Decodes a two-word status message: the low 16 bits of the high word pick the first case, and
    /// only the idle code 20544 goes on to its high 16 bits. For example, a high word of (15
    /// &lt;&lt; 16) | 20544 gives lo16 20544 and hi16 15, which prints FixDataDone and releases the
    /// wait in WriteFixData. Any other lo16 value prints nothing.
    /// </summary>
    private void cS_OnMessageEvent(UInt32 puiPayloadHigh, UInt32 puiPayloadLow)
    {
        UInt32 msg;
        UInt32  hi16 = (puiPayloadHigh>>16);

        ECUtils.ConsoleChangeColor();
        uint lo16 = puiPayloadHigh & 0xFFFF;
        switch(lo16)
        {
        case PLS_BUSY:
            Console.Write(" <=Busy");
            break ;
        case PLS_FREE:
            Console.Write(" <=Free");
            break ;
        case PLS_IDLE:
            msg = hi16 ;
            switch(msg)
            {
            // LEC_BUSY1 and LEC_FREE1 have the same values as PLS_BUSY and PLS_FREE, but here they
            // are matched against the high half.
            case LEC_BUSY:
            case LEC_BUSY1:
                Console.Write(" <=Busy"+hi16);
                break ;
            case LEC_FREE:
            case LEC_FREE1:
                Console.Write(" <=Free 0x{0:X4}",hi16);
                break ;
            case LEC_FIXDATA_DONE:     // FixData done (ERROR code is in low 2 bytes of PayLoadHigh
                Console.Write(" <=FixDataDone");
				bFixDataEventArrived = true;
                break ;
            case LEC_JOB_ABORTED:
                Console.Write(" <=Aborted");
                break;
            case INTERLOCK_BIT_EVENT:   // interlock change (bits are in low 16 of PayloadLow
                Console.Write(" <=Interlock 0x{0:X4}", puiPayloadLow & 0xFFFF) ;
                break ;
            case LEC_EXCEPTION_ERROR_EVENT:
                {
                    switch(puiPayloadLow & 0xFFFF)
                    {
                    case WAIT_4_LASER_LC1_ERR:         // exception 9011  (LC-1 9010)
                        Console.Write(" <=Wait4IO_Timeout");
                        break ;
                    default:
                        Console.Write(" <=Exeption 0x{0:X4}", puiPayloadLow & 0xFFFF) ;
                        break ;
                    }
                }
                break ;
            // Any unmatched high half inside an idle message is printed with both halves of the
            // high word and the whole low word, in decimal and hex.
            default:
                string strErr = "\n  <== Exception: PayLoadHigh= Lo={0}(0x{1:X4}) Hi={2}(0x{3:X4}),\n\tPayLoadLow= {4}(0x{5:X8}) ";
                Console.WriteLine(strErr, (puiPayloadHigh & 0xFFFF),(puiPayloadHigh & 0xFFFF),(puiPayloadHigh >> 16),(puiPayloadHigh >> 16),puiPayloadLow,puiPayloadLow);
                break;
            }
            break;
        }
        ECUtils.ConsoleRestoreColor();
    }

    /// <summary>
    /// Prints each data reply and sets bDataEventArrived, which releases the GetRegisters wait
    /// whatever the data ID or error code.
    /// </summary>
    private void cS_OnDataEvent(UInt32 puiDataID, UInt32 puiErrorCode, string pstrData)
    {
        ECUtils.ConsoleChangeColor();
        Console.WriteLine("<<=== cS_OnDataEvent:  puiDataID= {0} puiErrorCode= {1} \n{2}\n", Convert.ToString(puiDataID,16), Convert.ToString(puiErrorCode,16), pstrData);
        ECUtils.ConsoleRestoreColor();
		bDataEventArrived = true;
    }

}
