/*
 * Joins a multicast broadcast group through a shared broadcast instance, then uses the returned
 * client id to poll for target servers and to fetch system and statistics data for each target.
 * The constructor must succeed before any other call, since every method passes piClientId, and
 * Detach releases that id. ReadSysInfo stores the target's versions, address and port in the
 * public fields, where the caller reads them afterwards.
 */
using System;
using System.Windows.Forms;
using LecConfigEditor;


public class ECBroadcast
{
    /// <summary>
    /// These four fields are filled only by ReadSysInfo; until then the address is empty and the
    /// port is 0.
    /// </summary>
    public string strCurrServerVer;
    public string strCurrFpgaVer;
    public string strCurrECAddress;
    public int iCurrECPortNumber;
    CalriNo.LECBroadcast.ILecBroadcast iA;
    int piClientId;

    public ECBroadcast(string strLocalAddress)
	{
		// Address and port come from the app settings and fall back to the defaults shown; a
		// non-numeric BroadcastPort makes Convert.ToInt32 throw before any attach is tried.
		string  strBroadcastAddr = System.Configuration.ConfigurationManager.AppSettings["BroadcastAddress"] ?? "224.168.100.2";
		int    iBroadcastPort = System.Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["BroadcastPort"] ?? "11000");
		strCurrECAddress = "";
		iCurrECPortNumber = 0;

        try
        {
            ECUtils.LogWrite("Creating BROADCAST object. ");
            iA = CalriNo.LECBroadcast.Broadcast.Instance;

            ECUtils.LogWrite("Querying BROADCAST Interface. ");
            // A nonzero return means the attach failed; the exception thrown here is logged a
            // second time by the catch below and then rethrown.
            if( iA.clientAttachBroadcast(strBroadcastAddr, strLocalAddress, iBroadcastPort, ref piClientId) != 0 )
            {
                ECUtils.LogWrite("\n iA.clientAttachBroadcast(" + strLocalAddress + ") FAILED. piClientId= " + piClientId);
                throw new InvalidOperationException("clientAttachBroadcast(" + strLocalAddress + ") failed");
            }
			ECUtils.LogWrite("\n iA.clientAttachBroadcast(" + strLocalAddress + ") Suceeded. piClientId= " + piClientId);
	    }
	    catch( Exception e )
	    {
	        ECUtils.LogWrite("\nUnexpected LECBroadcast server exception: " + e.Message);
	        // No object is built without an attached client; the caller keeps none.
	        throw;
	    }
	}

    //  clientDetachBroadcast
    public void Detach()
    {
        // Releases the client id taken by the constructor, then pauses half a second before
        // returning.
        ECUtils.LogWrite("\n\n Exiting.  clientDetachBroadcast( ) .......");
        iA.clientDetachBroadcast(piClientId) ;
        System.Threading.Thread.Sleep(500);
    }

    /// <summary>
    /// Polls the server list iPollCnt times, one second apart. Returns 1 when the final count is
    /// zero, which includes iPollCnt of 0 where no poll runs; otherwise it returns the last call's
    /// code.
    /// </summary>
    public uint SearchEC1000s(out int iServerCount, out String strServerList, int iPollCnt)
    {
        strServerList = "";
        iServerCount = 0 ;
        uint retVal = 0;

        for(int i = 0 ; i < iPollCnt; i++)
        {
            // Each poll overwrites both out values, so a later empty poll hides targets that an
            // earlier poll found.
            retVal = iA.getLECServerList(piClientId, out iServerCount, out strServerList);
            Console.Write("{0}",iServerCount);
            System.Threading.Thread.Sleep(1000);
        }

        ECUtils.LogWrite(" - Poll found " + iServerCount + " target(s)\n");

        if(iServerCount == 0)
            return 1;
        return retVal;
    }
    //  getBroadcastData,  request SYSTEM_INFO(1)
    public void ReadSysInfo(String strECName, out String strSysInfo)
    {
        // Retries once a second with no upper bound until the target answers, then copies the
        // versions, address and port out of the reply; a Port value that is not a number makes
        // Convert.ToInt32 throw.
        uint retVal = 0;
        strSysInfo ="";
        retVal = 1;
        while(retVal != 0)
        {
            retVal =  iA.getBroadcastData(piClientId, strECName, (int)CalriNo.LECBroadcast.LECReceiveThreadCommand.GetSystemInfo, out strSysInfo);
            if( 0 == retVal )
            {
                ECUtils.LogWrite("\n\n SUCCESS iA.getBroadcastData('" + strECName + "', 0x00000001)\n");
                ECUtils.ReadFromXML(strSysInfo, 0, "AVer", null, out strCurrServerVer);
                ECUtils.ReadFromXML(strSysInfo, 0, "FPGAFirmVer", null, out strCurrFpgaVer);
                ECUtils.ReadFromXML(strSysInfo, 0, "IP", null, out strCurrECAddress);
                string strPort = "";
                ECUtils.ReadFromXML(strSysInfo, 0, "Port",     null, out strPort);
                iCurrECPortNumber = System.Convert.ToInt32(strPort);

            }
            else
            {
                Console.Write(".");
                System.Threading.Thread.Sleep(1000);
            }
        }
    }

    //  getBroadcastData,  request STATUS_INFO(7)
    public void ReadStatInfo(String strECName, out String strStatInfo)
    {
        // Uses the same unbounded one-second retry as ReadSysInfo, but hands back the raw
        // statistics reply without parsing it.
        uint retVal = 0;
        strStatInfo = "";
        retVal = 1;
        while(retVal != 0)
        {
            retVal = iA.getBroadcastData(piClientId, strECName, (int)CalriNo.LECBroadcast.LECReceiveThreadCommand.GetStatisticInfo, out strStatInfo);
            if( 0 == retVal )
            {
                ECUtils.LogWrite("\n\n SUCCESS iA.getBroadcastData('" + strECName + "', 0x00000007)\n");
            }
            else
            {
                Console.Write(".");
                System.Threading.Thread.Sleep(1000);
            }
        }

    }
}
