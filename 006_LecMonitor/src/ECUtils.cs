/*
 * Static helpers for console colour, a shared log, LMC error reporting, picking the local IPv4
 * address, and finding or editing one XML element. The console handle and the log writer are
 * static fields shared by every caller. ConsoleInit and LogOpen have to run before colouring or
 * file logging does anything, and ConsoleEnd and LogClose undo them. All messages, including error
 * reports, address findings and failed XML writes, go through LogWrite, so they reach the console
 * and the open log alike. The string and stream overloads of the XML helpers only build a reader
 * or document and hand it to the overload that does the search or edit.
 */
using System;
using System.Diagnostics.Eventing;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using LecMonitor;
using Microsoft.Win32;
using System.Runtime.InteropServices;

public class ECUtils
{
    /// <summary>
    /// Null until LogOpen and again after LogClose; while it is null LogWrite prints to the console
    /// only.
    /// </summary>
    private static StreamWriter m_oLog = null;

    #region CONSOLE COLOR

    /// <summary>
    /// Bit flags passed straight to SetConsoleTextAttribute, so they can be combined with |. The
    /// values follow the Win32 console character attribute bits, and FOREGROUND_WHITE is
    /// blue|green|red = 0x0007, which lacks the intensity bit.
    /// </summary>
    public enum CharacterAttributes
    {
        FOREGROUND_WHITE = (FOREGROUND_BLUE | FOREGROUND_GREEN | FOREGROUND_RED),
        FOREGROUND_BLUE = 0x0001, //FOREGROUND_BLUE
        FOREGROUND_GREEN = 0x0002, //FOREGROUND_GREEN
        FOREGROUND_RED = 0x0004, //FOREGROUND_RED
        FOREGROUND_INTENSITY = 0x0008, //FOREGROUND_INTENSITY
        BACKGROUND_BLUE = 0x0010, //BACKGROUND_BLUE
        BACKGROUND_GREEN = 0x0020, //BACKGROUND_GREEN
        BACKGROUND_RED = 0x0040, //BACKGROUND_RED
        BACKGROUND_INTENSITY = 0x0080, //BACKGROUND_INTENSITY
        COMMON_LVB_LEADING_BYTE = 0x0100,
        COMMON_LVB_TRAILING_BYTE = 0x0200,
        COMMON_LVB_GRID_HORIZONTAL = 0x0400,
        COMMON_LVB_GRID_LVERTICAL = 0x0800,
        COMMON_LVB_GRID_RVERTICAL = 0x1000,
        COMMON_LVB_REVERSE_VIDEO = 0x4000,
        COMMON_LVB_UNDERSCORE = 0x8000  
    }

    /// <summary>
    /// SetLastError lets a failed call be examined through Marshal.GetLastWin32Error; the wrappers
    /// below only pass the bool result back.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "SetConsoleTextAttribute", SetLastError = true)]
    public static extern bool SetConsoleTextAttribute(IntPtr hConsoleOutput, CharacterAttributes wAttributes);

    /// <summary>
    /// ConsoleInit passes the standard Win32 value -11, which selects the standard output handle.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetStdHandle")]
    public static extern IntPtr GetStdHandle(int nStdHandle);

/// <summary>
/// Cached standard output handle. IntPtr.Zero means colouring is off, and while it is zero
/// ConsoleChangeColor and ConsoleRestoreColor do nothing and report true.
/// </summary>
static IntPtr  hConsole = IntPtr.Zero;
    /// <summary>
    /// Fetches the handle only when none is cached, so repeat calls keep the first handle; the
    /// result is always 0.
    /// </summary>
    public static int ConsoleInit()
    {
        if (IntPtr.Zero == hConsole) // static so it stays = 0 ie NULL
        {
             int STD_OUTPUT_HANDLE = -11;
            hConsole = GetStdHandle(STD_OUTPUT_HANDLE);
        }
        return 0;
    }

    /// <summary>
    /// Sets the text back to FOREGROUND_WHITE before dropping the handle, so the console is not
    /// left bright red. Afterwards the colour calls do nothing until ConsoleInit runs again.
    /// </summary>
    public static int ConsoleEnd()
    {
        if (IntPtr.Zero != hConsole)
        {
            SetConsoleTextAttribute(hConsole, ECUtils.CharacterAttributes.FOREGROUND_WHITE);
            hConsole = IntPtr.Zero;
        }
        return 0;
    }

    /// <summary>
    /// Makes later output bright red (intensity|red = 0x0008|0x0004 = 0x000C). ConsoleRestoreColor
    /// then sets white, not whatever colour was there before this call.
    /// </summary>
    public static bool ConsoleChangeColor()
    {
        bool bStatus = true;
        if (IntPtr.Zero != hConsole)
        {
            bStatus = SetConsoleTextAttribute(hConsole,
     ECUtils.CharacterAttributes.FOREGROUND_INTENSITY | ECUtils.CharacterAttributes.FOREGROUND_RED);
        }
        return bStatus;
    }

    public static bool ConsoleRestoreColor()
    {
        bool bStatus = true;
        if (IntPtr.Zero != hConsole)
        {
            bStatus = SetConsoleTextAttribute(hConsole, ECUtils.CharacterAttributes.FOREGROUND_WHITE);
        }
        return bStatus;
    }
    #endregion
    /// <summary>
    /// Opens the file only the first time, truncating any existing file because append is false;
    /// AutoFlush pushes each line to disk at once. A second call while open neither reopens nor
    /// renames, it only writes the header line again into the current file.
    /// </summary>
    public static void LogOpen(string strName)
    {
        if (m_oLog == null)
        {
            m_oLog = new StreamWriter(strName, false);
            m_oLog.AutoFlush = true;
        }
        m_oLog.WriteLine("EC1000 Firmware Loader log file.");
    }

    /// <summary>
    /// Does nothing when no log is open; putting the field back to null lets a later LogOpen start
    /// a new file.
    /// </summary>
    public static void LogClose()
    {
        if (m_oLog != null)
        {
            m_oLog.Flush();
            m_oLog.Close();
            m_oLog = null;
        }
    }

    /// <summary>
    /// The console copy is always written; the file copy only while a log is open.
    /// </summary>
    public static void LogWrite(string str)
    {
        Console.WriteLine(str);

        if (m_oLog != null)
        {
            m_oLog.WriteLine(str);
        }
    }

    // Display the and report the LMC error condition
    public static void DisplayErr(UInt32 err,
        string strFunctionName,
        string strParam1,
        string strParam2,
        string strRawData)
    {

        // NoError produces a single success line. ToString is called on the function name and both
        // parameters in either branch, so none of them may be null.
        if (err == (UInt32)LMC.LMC_ERR.NoError)
        {
            LogWrite("\n SUCCESS " + strFunctionName.ToString() + "( " + strParam1.ToString()
                + ", " + strParam2.ToString() + " )  SUCCESS\n");
        }
        else
        {
            // Any other code first logs one FAILED line with the call and both parameters, then
            // the switch adds one ERROR line that names the code.
            LogWrite("FAILED  " + strFunctionName.ToString() + "( " + strParam1.ToString()
                + ", " + strParam2.ToString() + " ) FAILED err= " + err.ToString() + "\n");

            // Each listed LMC_ERR value writes its own line and returns. Example: err equal to
            // LMC_ERR.Timeout gives the FAILED line followed by "ERROR: <number> - Timeout".
            switch (err)
            {

                case (UInt32)LMC.LMC_ERR.AccessDenied:
                    LogWrite("ERROR: " + err.ToString() + " - AccessDenied  \n");
                    return;

                case (UInt32)LMC.LMC_ERR.CommunicationLink:
                    LogWrite("ERROR: " + err.ToString() + " - CommunicationLink.  Could not establish a connection  \n");
                    return;

                case (UInt32)LMC.LMC_ERR.Connect:
                    LogWrite("ERROR: " + err.ToString() + " - NotConnected. Licensing is dening access to Broadcast Feature  \n");
                    return;

                case (UInt32)LMC.LMC_ERR.ClientId:
                    LogWrite("ERROR: " + err.ToString() + " - Illegal client identifier  \n");
                    return;

                case (UInt32)LMC.LMC_ERR.InvalidPersistState:
                    LogWrite("ERROR: " + err.ToString() + " - InvalidPersistState \n");
                    return;

                case (UInt32)LMC.LMC_ERR.HostName:
                    LogWrite("ERROR: " + err.ToString() + " - Server name not found  \n");
                    return;

                case (UInt32)LMC.LMC_ERR.InvalidParameter:
                    LogWrite("ERROR: " + err.ToString() + " - InvalidParameter  \n");
                    return;

                case (UInt32)LMC.LMC_ERR.NetworkConnection:
                    LogWrite("ERROR: " + err.ToString() + " - Network connection not established  \n");
                    return;

                case (UInt32)LMC.LMC_ERR.BroadCastItemNotFound:
                    LogWrite("ERROR: " + err.ToString() + " - Requested data not found in EC device  \n");
                    return;

                case (UInt32)LMC.LMC_ERR.BroadCastItemLocation:
                    LogWrite("ERROR: " + err.ToString() + " - Location of data not found in EC device  \n");
                    return;

                case (UInt32)LMC.LMC_ERR.RemoteAccess:
                   LogWrite("ERROR: " + err.ToString() + " - Canot access remote location of where the data resides/written on the EC device  \n");
                    return;

                case (UInt32)LMC.LMC_ERR.LocalAccess:
                    LogWrite("ERROR: " + err.ToString() + " - LocalAccess. Canot access local destination/source location where the data is resides/written to  \n");
                    return;

                case (UInt32)LMC.LMC_ERR.BroadCastType:
                    LogWrite("ERROR: " + err.ToString() + " - The data type requested is unknown or error in data format \n");
                    return;

                case (UInt32)LMC.LMC_ERR.Event:
                    LogWrite("ERROR: " + err.ToString() + " - Could not establish Event handling  \n");
                    return;

                case (UInt32)LMC.LMC_ERR.NotAvailable:
                    LogWrite("ERROR: " + err.ToString() + " -  NotAvailable \n");
                    return;

                case (UInt32)LMC.LMC_ERR.Cancelled:
                    LogWrite("ERROR: " + err.ToString() + " - Cancelled by user  \n");
                    return;

                case (UInt32)LMC.LMC_ERR.Aborting:
                    LogWrite("ERROR: " + err.ToString() + " -  Aborting \n");
                    return;
                case (UInt32)LMC.LMC_ERR.Aborted:
                    LogWrite("ERROR: " + err.ToString() + " -  Aborted \n");
                    return;
                case (UInt32)LMC.LMC_ERR.LicenseUnavailable:
                    LogWrite("ERROR: " + err.ToString() + " -  LicenseUnavailable \n");
                    return;
                case (UInt32)LMC.LMC_ERR.LicenseAccessDenied:
                    LogWrite("ERROR: " + err.ToString() + " -  LicenseAccessDenied \n");
                    return;
                case (UInt32)LMC.LMC_ERR.Exception:
                    LogWrite("ERROR: " + err.ToString() + " -  Exception. s/w error \n");
                    return;
                case (UInt32)LMC.LMC_ERR.Timeout:
                    LogWrite("ERROR: " + err.ToString() + " -  Timeout \n");
                    return;
                case (UInt32)LMC.LMC_ERR.NoData:
                    LogWrite("ERROR: " + err.ToString() + " -  NoData \n");
                    return;
                case (UInt32)LMC.LMC_ERR.DataExists:
                    LogWrite("ERROR: " + err.ToString() + " -  DataExists \n");
                    return;
                case (UInt32)LMC.LMC_ERR.LaserFile:
                    LogWrite("ERROR: " + err.ToString() + " -  LaserFile \n");
                    return;
                case (UInt32)LMC.LMC_ERR.RemoteFile :
                    LogWrite("ERROR: " + err.ToString() + " -  RemoteFile \n");
                    return;
                case (UInt32)LMC.LMC_ERR.StateError :
                    LogWrite("ERROR: " + err.ToString() + " -  StateError \n");
                    return;
                case (UInt32)LMC.LMC_ERR.NotFound :
                    LogWrite("ERROR: " + err.ToString() + " -  NotFound \n");
                    return;
                case (UInt32)LMC.LMC_ERR.BufferFull :
                    LogWrite("ERROR: " + err.ToString() + " -  Buffer full \n");
                    return;
                                
                // Any value not listed above still gets a line, reported as Unknown error with its
                // number.
                default:
                    LogWrite("ERROR: " + err.ToString() + " - Unknown error\n");
                    return;
            }
        }
    }


    public static void GetLocalIPAddress(out string strLocalIPAddress)
    {

        // read the local ip address
        // Open the key for reading
        Microsoft.Win32.RegistryKey adapterKeys = Microsoft.Win32.Registry.LocalMachine;
        // The adapter key is opened for reading only, as only values are read here.
        adapterKeys =
     adapterKeys.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces", false);

        // Counts qualifying addresses from both branches and across all keys, so DHCP and static
        // addresses share one count.
        int counter = 0;            // to count the number of local IP addresses
        // Default result, kept when no key qualifies.
        strLocalIPAddress = "0.0.0.0";

        Boolean bFoundDHCPEnabled = false;

        // List all the subkeys
        foreach (String keyName in adapterKeys.GetSubKeyNames())
        {
            // Reset for each key. Once the DHCP branch takes a key, that key's static IPAddress is
            // ignored, so a key adds at most one address.
            bFoundDHCPEnabled = false;  // false - DHCP is not enabled
            // Where there are ipadresses, print them out
            Microsoft.Win32.RegistryKey partKey = adapterKeys.OpenSubKey(keyName, false);
            if (partKey.GetValue("DhcpIPAddress") != null &&   // Sometimes have "DhcpIPAddress") value, but IP address 0.0.0.0
                 partKey.GetValue("DhcpIPAddress").ToString().CompareTo("0.0.0.0") != 0 &&
                 partKey.GetValue("EnableDHCP") != null &&
                "1" == partKey.GetValue("EnableDHCP").ToString() &&
                partKey.GetValue("DhcpRetryStatus") != null)
            {
                bFoundDHCPEnabled = true;
                LogWrite("Found one of your Local IP addresses: "
                    + partKey.GetValue("DhcpIPAddress").ToString() + " ...\n");
                counter++;
                // The first hit is stored silently.
                if (counter == 1)
                {
                    strLocalIPAddress = partKey.GetValue("DhcpIPAddress").ToString();
                }

                // On the second hit the user is asked about the address stored from the first; Yes
                // keeps it and ends the scan.
                if (counter == 2)
                {
                    string text = "Found multiple IP addresses in your PC\n Is Local IPAddress=  "
                        + strLocalIPAddress + "   Connected to EC1000 ? ";

                    DialogResult dialogResult = MessageBox.Show(text, "LecTester program", MessageBoxButtons.YesNo);
                    if (dialogResult == DialogResult.Yes)
                    {
                        break;
                    }
                }

                if (counter > 1)
                {
                    strLocalIPAddress = "0.0.0.0";
                    string text = "Found multiple IP addresses in your PC\n Is Local IPAddress=  "
                        + partKey.GetValue("DhcpIPAddress").ToString() + "   Connected to EC1000 ? ";

                    DialogResult dialogResult = MessageBox.Show(text, "LecTester program", MessageBoxButtons.YesNo);
                    if (dialogResult == DialogResult.Yes)
                    {
                        strLocalIPAddress = partKey.GetValue("DhcpIPAddress").ToString();
                        break;
                    }
                }
            }

            // Runs only when the DHCP branch did not take this key. IPAddress is read as a
            // multi-string and only its first entry is checked; the key is skipped when that entry
            // is 0.0.0.0.
            if (!bFoundDHCPEnabled &&
                partKey.GetValue("IPAddress") != null && ((string[])partKey.GetValue("IPAddress"))[0].CompareTo("0.0.0.0") != 0)
            {
                String s = ((string[])partKey.GetValue("IPAddress"))[0];
                LogWrite("Found one of your Local IP addresses: "
                    + s + " ...\n");
                // Same counting and prompting as the DHCP branch. A DHCP address on one key and a
                // static one on another still count as two and trigger the dialogs.
                counter++;
                if (counter == 1)
                {
                    strLocalIPAddress = s;
                }

                if (counter == 2)
                {
                    string text =
                        "Found multiple IP addresses in your PC\n Is Local IPAddress=  "
                        + strLocalIPAddress + "   Connected to EC1000 ? ";

                    DialogResult dialogResult =
                     MessageBox.Show(text, "LecTester program", MessageBoxButtons.YesNo);
                    if (dialogResult == DialogResult.Yes)
                    {
                        break;
                    }
                }

                if (counter > 1)
                {
                    strLocalIPAddress = "0.0.0.0";
                    string text =
                        "Found multiple IP addresses in your PC\n Is Local IPAddress=  "
                        + s + "   Connected to EC1000 ? ";

                    DialogResult dialogResult =
                     MessageBox.Show(text, "LecTester program", MessageBoxButtons.YesNo);
                    if (dialogResult == DialogResult.Yes)
                    {
                        strLocalIPAddress = s;
                        break;
                    }
                }
            }

            partKey.Close();
        }
        // Close the base key
        adapterKeys.Close();
    }

    /// <summary>
    /// Wraps the stream in an XmlTextReader and delegates the search. Unlike the string overload it
    /// has no empty-input check.
    /// </summary>
    public static void ReadFromXML(System.IO.StreamReader poData,
                    int iElementSkipCount,
                    string strSearchElement,
                    string strSearchAttribute,
                    out string strOutString)  // found result
    {
        strOutString = "";

        System.Xml.XmlTextReader xmlRead = new System.Xml.XmlTextReader(poData);
        // With no resolver, external DTDs and entities are not fetched while reading.
        xmlRead.XmlResolver = null;
        ECUtils.ReadFromXML(xmlRead, iElementSkipCount, strSearchElement, strSearchAttribute, out strOutString);
   
        xmlRead.Close();
    }

    /// <summary>
    /// Empty input returns "" at once without parsing; otherwise the text is read through a
    /// StringReader.
    /// </summary>
    public static void ReadFromXML(String pstrData,
        int iElementSkipCount,
        string strSearchElement,
        string strSearchAttribute,
        out string strOutString)  // found result
    {
        strOutString = "";

         if (pstrData.Length == 0)
            return;
        System.IO.StringReader sr = new System.IO.StringReader(pstrData);
        System.Xml.XmlTextReader xmlRead = new System.Xml.XmlTextReader(sr);
        xmlRead.XmlResolver = null;

        ECUtils.ReadFromXML(xmlRead, iElementSkipCount, strSearchElement, strSearchAttribute, out strOutString);

        xmlRead.Close();
        sr.Close();
    }

    /// <summary>
    /// Scans forward from the reader's current node and counts start tags whose Name equals
    /// strSearchElement. The match used is the one after skipping iElementSkipCount of them, where
    /// 0 means the first. If an attribute name is given and present, its value is returned;
    /// otherwise the first text node met after that start tag is returned. strOutString stays "" if
    /// nothing is found before the input ends.
    /// </summary>
    public static void ReadFromXML(System.Xml.XmlTextReader pxmlRead,
     int iElementSkipCount,
     string strSearchElement,
     string strSearchAttribute,
     out string strOutString)  // found result
    {
        bool continueReading = true;
        bool bInFoundElement = false;

        int iCount = 0;

        strOutString = "";

        while (continueReading)
        {
            // A fresh reader sits on node type None, which no case handles, so the first pass
            // simply falls through to Read.
            switch (pxmlRead.NodeType)
            {
                case XmlNodeType.Element: // The node is an element.
                    if (pxmlRead.Name == strSearchElement)
                    {
                        // Post-increment drives the skip. Example: element Set with skip 1 on
                        // strTstJobStream. The first Set tests 0>=1 and is passed over; the second
                        // tests 1>=1 and is chosen.
                        if (iCount++ >= iElementSkipCount)
                        {
                            bInFoundElement = true;

                            // With attribute "id", that second Set yields "MarkSpeed". With a null
                            // attribute, or an id the element lacks, the search goes on to its
                            // text and yields "15,5".
                            if (strSearchAttribute != null &&
                                pxmlRead.AttributeCount != 0 &&
                                pxmlRead.MoveToAttribute(strSearchAttribute))
                            {

                                continueReading = false;
                                // Each pass overwrites the output, so the last part of the
                                // attribute value is kept; a plain value has a single text part.
                                while (pxmlRead.ReadAttributeValue())
                                {
                                    strOutString = pxmlRead.Value;
                                }
                            }

                            // A self-closing element has no text and no end tag, so the search
                            // stops here. Example: LaserSignalOn with skip 0 and no attribute
                            // gives "".
                            if (pxmlRead.IsEmptyElement)
                            {
                                continueReading = false;
                            }
                        }
                    }

                    break;

                // The first Text node after the chosen start tag ends the search, even one inside
                // a nested child. Example: Draw with no attribute. The whitespace between tags
                // comes back as Whitespace nodes, not Text, so the first Vertex text
                // "15000,-15000" is returned.
                case XmlNodeType.Text:
                    if (bInFoundElement)
                    {
                        continueReading = false;
                        strOutString = pxmlRead.Value;
                    }

                    break;

                // Reaching the end tag of the found element ends the search even if no value was
                // found, for example an element with only child elements; the end tags of skipped
                // matches do not.
                case XmlNodeType.EndElement:
                    if (bInFoundElement && pxmlRead.Name == strSearchElement)
                    {
                        continueReading = false;
                    }
                    break;

                case XmlNodeType.EndEntity:
                    break;

                case XmlNodeType.XmlDeclaration:
                    break;

            } // switch statement

            // Read is still called once after the search ends, so the reader is left one node past
            // the match. A false result means the end of input, and the value found so far is
            // kept.
            if (!pxmlRead.Read())
            {
                return;
            }
        }
    }

    /// <summary>
    /// Loads the whole document from the stream and hands the edit to the XmlDocument overload.
    /// </summary>
    public static void WriteToXML(System.IO.StreamReader poData,
                          int iElementSkipCount,
                          string strSearchParent,
                          string strSearchElement,
                          string strSearchAttribute,
                          string strInString)  // found result
    {
        System.Xml.XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.XmlResolver = null;
        xmlDoc.Load(poData);

        ECUtils.WriteToXML(xmlDoc, iElementSkipCount, strSearchParent, strSearchElement, strSearchAttribute, strInString);
    }

      /// <summary>
      /// Empty input is left as is. Otherwise the text is parsed, edited in memory and saved back
      /// into pstrData, so the caller's string is replaced by the re-serialized document even when
      /// no element matched.
      /// </summary>
      public static void WriteToXML(ref string pstrData,
                            int iElementSkipCount,
                            string strSearchParent,
                            string strSearchElement,
                            string strSearchAttribute,
                            string strInString)  // found result
    {
        if (pstrData.Length == 0)
            return;
        System.Xml.XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.XmlResolver = null;
        xmlDoc.Load (new StringReader(pstrData));

        ECUtils.WriteToXML(xmlDoc, iElementSkipCount, strSearchParent, strSearchElement, strSearchAttribute, strInString);

        // get the updated string data
        System.IO.TextWriter sw = new StringWriter();
        xmlDoc.Save(sw);
        pstrData = sw.ToString();
    }


       /// <summary>
       /// The target comes from all elements named strSearchElement, in document order, at index
       /// iElementSkipCount (0 is the first). An empty strSearchParent uses that index as it is.
       /// Otherwise the index moves forward until it reaches an element whose parent has that name,
       /// so here the skip count is a starting index, not a count of parent matches to pass. A null
       /// strSearchAttribute replaces the element's text together with any children; otherwise only
       /// an existing attribute is changed, and none is ever added.
       /// </summary>
       public static void WriteToXML(System.Xml.XmlDocument xmlDoc,
     int iElementSkipCount,
     string strSearchParent,
     string strSearchElement,
     string strSearchAttribute,
     string strInString)  // found result
    {
        System.Xml.XmlNodeList lstElements = xmlDoc.GetElementsByTagName(strSearchElement);

        // No element of that name: the method returns without logging, and the document is
        // unchanged.
        if (lstElements.Count == 0)
            return;

        // Example on strTstJobStream: element Vertex, parent Draw and skip 2 select the third
        // Vertex. Element Set, parent Data and skip 0 select the first Set, the JumpSpeed one.
        while ("" != strSearchParent && lstElements.Item(iElementSkipCount).ParentNode.Name != strSearchParent)
        {
            // Early termination condition
            if (++iElementSkipCount >= lstElements.Count)
                return;
        }

        // We have a match

        if (strSearchAttribute == null)
        {
            if (lstElements != null)
            {
                lstElements.Item(iElementSkipCount).InnerText = strInString;
            }
            else
            {
                LogWrite("Has No Element<" + strSearchElement.ToString() + "> ");
            }
        }
        else
        {
            // An existing attribute gets its value overwritten. A missing one only logs "Has No
            // Attrib" and leaves the document unchanged.
            if (lstElements.Item(iElementSkipCount) != null &&
                         lstElements.Item(iElementSkipCount).Attributes != null &&
                          lstElements.Item(iElementSkipCount).Attributes[strSearchAttribute] != null)
                lstElements.Item(iElementSkipCount).Attributes[strSearchAttribute].Value = strInString;
            else
                LogWrite("Has No Attrib<" + strSearchAttribute.ToString() + "> ");
        }
    }


    /// <summary>
    /// Private and self-contained: it ignores the stream argument, parses the literal below, logs
    /// the two values it finds, and always returns 0 with strName set to a fixed label.
    /// </summary>
    private static int readXmlFile2(ref string stream, out string strName)
    {
        strName = "LabStation (02:00:00:00:00:01)";

        // <BusinessEntity> element is the root (document) element for the strean
        string strStream = @"<BusinessEntity xsi:type='DynamicEntity' Name='contact'
				xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'
				xmlns='http://schemas.microsoft.com/crm/2006/WebServices'>
					<Properties>
						<Property xsi:type='KeyProperty' Name='contactid'>
							<Value>{80FB716B-B189-DA11-84BD-0003FFC6732A}</Value>
						</Property>
						<Property xsi:type='StringProperty' Name='duplicateid'>
							<Value>{8e0c0022-2078-4017-9630-6453e80695c0}</Value>
						</Property>
					</Properties>
				</BusinessEntity>";

        //Load the XML document from the stream. 
        XmlDocument xDoc = new XmlDocument();
        // XPath has no syntax for a default namespace, so that namespace is bound to the prefix
        // def below, and each element step in the queries carries def:.
        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xDoc.NameTable);

        string contactId;
        string duplicateId;

        try
        {
            xDoc.LoadXml(strStream);

            //Use the element node's 
            //SelectSingleNode method to retrieve the contact id and 
            //duplicate id in a single command.
            nsmgr.AddNamespace("def", "http://schemas.microsoft.com/crm/2006/WebServices");

            // The Here lines mark how far the lookups got before any failure.
            ECUtils.LogWrite("Here 1");
            // SelectSingleNode returns null when the path matches nothing. Reading InnerText then
            // throws, and the general catch logs the message instead of letting it escape.
            contactId = xDoc.SelectSingleNode(
                "//def:Property[@Name='contactid']/def:Value", nsmgr).InnerText;
            ECUtils.LogWrite("Here 2");
            duplicateId = xDoc.SelectSingleNode(
                "//def:Property[@Name='duplicateid']/def:Value", nsmgr).InnerText;
            ECUtils.LogWrite("Contact ID: " + contactId);
            ECUtils.LogWrite("Duplicate ID: " + duplicateId);
        }
        catch (XmlException e)
        {
            //Display the error.
            ECUtils.LogWrite("Error loading XML: " + e.Message);
        }
        catch (Exception e)
        {
            //Display the error.
            ECUtils.LogWrite("Error: " + e.Message);
        }
        // Prints a prompt but reads no key, so execution does not pause here.
        Console.Write("\nPress any key to continue: ");
        
        return 0;
    }




	/// <summary>
	/// Sample job text. It has a single Data root with type and rev attributes, Set entries keyed
	/// by an id attribute, commands holding comma-separated values, self-closing commands, and a
	/// Draw block of Vertex children; each line ends in CR LF. Example: ReadFromXML with element
	/// MarkAbs, skip 3 and no attribute skips three MarkAbs and returns the fourth,
	/// "-15000,-15000".
	/// </summary>
	public static string strTstJobStream = 
				 "<Data type='JobData' rev='1.0'>\r\n" +
				 "<LaserSignalOn />\r\n" +
				 "<LongDelay>3000000</LongDelay>\r\n" +
				 "<LaserSignalOff />\r\n" +
				 "<Set id='JumpSpeed'>15,5</Set>\r\n" +
				 "<Set id='MarkSpeed'>15,5</Set>\r\n" +
				 "<JumpAbs>-15000,-15000</JumpAbs>\r\n" +
				 "<Set id='Wobble'>1000,100</Set>\r\n" +
				 "<WobbleEnable>1</WobbleEnable>\r\n" +
				 "<MarkAbs>15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,-15000</MarkAbs>\r\n" +
				 "<WobbleEnable>0</WobbleEnable>\r\n" +
				 "<LongDelay>1000000</LongDelay>\r\n" +
				 "<Draw>\r\n" +
				 "\t<Vertex>15000,-15000</Vertex>\r\n" +
				 "\t<Vertex>15000,15000</Vertex>\r\n" +
				 "\t<Vertex>-15000,15000</Vertex>\r\n" +
				 "\t<Vertex>-15000,-15000</Vertex>\r\n" +
				 "</Draw>\r\n" +
				 "</Data>";

    /// <summary>
    /// Second sample, wrapped in self-closing BeginJob and EndJob, with three Set entries and a
    /// WaitForIO command of four comma-separated values. Example: ReadFromXML with element Set,
    /// skip 2 and attribute id returns "MotfCalFactor"; with a null attribute it returns "0.5".
    /// WriteToXML on it with element Set, empty parent, skip 0 and a null attribute rewrites the
    /// JumpSpeed text.
    /// </summary>
    public static string strTstJobStream1 =
				 "<Data type='JobData' rev='1.0'>\r\n" +
				 "<BeginJob />\r\n" +
				 "<Set id='JumpSpeed'>15,5</Set>\r\n" +
				 "<Set id='MarkSpeed'>15,5</Set>\r\n" +
                "<Set id='MotfCalFactor'>0.5</Set>\r\n" +
                "<WaitForIO>2,1,10000000,0</WaitForIO>\r\n" +
				 "<JumpAbs>-15000,-15000</JumpAbs>\r\n" +
				 "<MarkAbs>15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>15000,-15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,15000</MarkAbs>\r\n" +
				 "<MarkAbs>-15000,-15000</MarkAbs>\r\n" +
				 "<LongDelay>1000000</LongDelay>\r\n" +
				 "<MarkAbs>500,-500</MarkAbs>\r\n" +
				 "<MarkAbs>500,500</MarkAbs>\r\n" +
				 "<MarkAbs>-500,500</MarkAbs>\r\n" +
				 "<MarkAbs>-500,-500</MarkAbs>\r\n" +
				 "<MarkAbs>500,500</MarkAbs>\r\n" +
				 "<MarkAbs>500,-500</MarkAbs>\r\n" +
				 "<MarkAbs>-500,500</MarkAbs>\r\n" +
				 "<MarkAbs>-500,-500</MarkAbs>\r\n" +
				 "<MarkAbs>500,-500</MarkAbs>\r\n" +
				 "<MarkAbs>500,500</MarkAbs>\r\n" +
				 "<MarkAbs>-500,500</MarkAbs>\r\n" +
				 "<MarkAbs>-500,-500</MarkAbs>\r\n" +
				 "<MarkAbs>500,500</MarkAbs>\r\n" +
				 "<MarkAbs>500,-500</MarkAbs>\r\n" +
				 "<MarkAbs>-500,500</MarkAbs>\r\n" +
				 "<MarkAbs>-500,-500</MarkAbs>\r\n" +
				 "<MarkAbs>500,-500</MarkAbs>\r\n" +
				 "<MarkAbs>500,500</MarkAbs>\r\n" +
				 "<MarkAbs>-500,500</MarkAbs>\r\n" +
				 "<MarkAbs>-500,-500</MarkAbs>\r\n" + 
 				 "<MarkAbs>500,500</MarkAbs>\r\n" +
				 "<MarkAbs>500,-500</MarkAbs>\r\n" +
				 "<MarkAbs>-500,500</MarkAbs>\r\n" +
				 "<MarkAbs>-500,-500</MarkAbs>\r\n" +
                 "<JumpAbs>-15000,-15000</JumpAbs>\r\n" +
				 "<EndJob />\r\n" +
				 "</Data>";
}
