using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Collections;
using System.IO;
using System.Xml;
using CalriNo.CommonLib.Extension;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;
using CalriNo.CommonLib.Threading;

namespace CalriNo.LECBroadcast
{
    /// <summary>
    /// Receive thread of LEC Broadcast Controls
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public sealed class LECReceiveThread : BaseThread
    {
        /// <summary>
        /// Status codes carried in AdvertiseEventArgs.Status; subscribers compare against these
        /// values, so they must stay stable.
        /// </summary>
        public static readonly uint AdvertiseAddSysInfo = 0;
        public static readonly uint AdvertiseAddStatInfo = 1;
        public static readonly uint AdvertiseUpdateSysInfo = 2;
        public static readonly uint AdvertiseDeleteSysInfo = 3;
        public static readonly uint AdvertiseUpdateStatInfo = 4;
        public static readonly uint AdvertiseDeleteStatInfo = 5;

        /// <summary>
        /// Lifetime handed to every new DeviceBroadcastPacket.
        /// </summary>
        public static readonly int ExpirationTime = 8000;

        /// <summary>
        /// Advertise event as callback
        /// </summary>
        private AdvertiseEventHandler advertiseCallback;

        private IPAddress multicastIPAddress;

        private IPAddress localIPAddress;

        private int m_iPort;

        //Settings for listener
        private IPEndPoint m_oGroupEP        = null;
        private byte[] m_bReceived           = null;
        private UdpClient m_oClientReceive   = null;

        /// <summary>
        /// Signalled by the receive helper thread or by an abort request; it lets ExecuteWorkThread
        /// wake on either.
        /// </summary>
        private ManualResetEvent m_oReceiveEvent = new ManualResetEvent(false);
        
        /// <summary>
        /// Public constructor. Sets the multicast and local address and the local port.
        /// </summary>
        /// <param name="multicastAddress">Address of multicast server</param>
        /// <param name="localAddress">Local address</param>
        /// <param name="localPort">Local port</param>
        public LECReceiveThread(IPAddress multicastAddress, IPAddress localAddress, int localPort)
        {
            MulticastAddress = multicastAddress;
            LocalAddress = localAddress;
            LocalPort = localPort;
        }
	
        

        /// <summary>
        /// Advertise event for external requests.
        /// </summary>
        public event AdvertiseEventHandler OnAdvertiseEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { advertiseCallback += value; }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { advertiseCallback -= value; }
        }

        /// <summary>
        /// Sets / Gets the multicast broadcast address
        /// </summary>
        public IPAddress MulticastAddress
        {
            get { return multicastIPAddress; }
            set { multicastIPAddress = value; }
        }

        /// <summary>
        /// Sets / Gets the local address
        /// </summary>
        public IPAddress LocalAddress
        {
            get { return localIPAddress; }
            set { localIPAddress = value; }
        }

        /// <summary>
        /// Sets / Gets the local port
        /// </summary>
        public int LocalPort
        {
            get { return m_iPort; }
            set { m_iPort = value; }
        }

		/// <summary>
		/// Creates a detected LEC list in XML format
		/// </summary>
		public string ServerList
		{
			get
			{
                // Builds <LECList><LEC name ip mac/>…</LECList> with no XML declaration.
                // StatInfoData entries and duplicates are left out by GetServerNameList.
                StringWriter stringWriter = new StringWriter();
                XmlTextWriter textWriter = new XmlTextWriter(stringWriter);

				textWriter.WriteStartElement(null,"LECList",null);

                ArrayList lists = this.GetServerNameList();
                foreach (BroadcastNameData device in lists)
                {
                    textWriter.WriteStartElement(null, "LEC", null);
					textWriter.WriteAttributeString(null, "name", null, device.Name);
					textWriter.WriteAttributeString(null, "ip", null, device.IP);
					textWriter.WriteAttributeString(null, "mac", null, device.MAC);
					textWriter.WriteEndElement();
				}

				textWriter.WriteEndElement();

				return stringWriter.ToString();
			}
		}

        /// <summary>
        /// Creates a detected LEC list in array format
        /// </summary>
        public ArrayList ServerArrayList
        {
            get
            {
                return this.GetServerNameList();
            }
        }

        /// <summary>
        /// Returns the length of the detected server list
        /// </summary>
        public int ServerListCount
        {
            get
            {
                ArrayList lists = this.GetServerNameList();
                return lists.Count;
            }
        }

        /// <summary>
        /// Retrieves the data of a receive list entry by index, returning the XML representation of the data
        /// </summary>
        /// <param name="pstrServerName">Server name</param>
        /// <param name="piData">What data to retrieve</param>
        /// <param name="pstrData">XML representation of the data</param>
        /// <returns>"true" on success, otherwise "false"</returns>
        public bool GetData(string pstrServerName, int piData, out string pstrData)
        {
            BaseConfig _oData = null;

            // Returns "" and false when no entry of the requested kind matches the name.
            if (GetData(pstrServerName, piData, out _oData) == false)
            {
                pstrData = "";
                return false;
            }

            // The cast assumes every BaseConfig stored in the list implements IBaseXmlWriter.
            pstrData = ((IBaseXmlWriter)_oData).ToXML();

            return true;
        }

        /// <summary>
        /// Retrieves the data of a detected device by given parameter, returning the data (or null on error).
        /// </summary>
        /// <param name="pstrServerName">Server name</param>
        /// <param name="piData">What data to retrieve</param>
        /// <param name="poData">Data of given index (or null on error)</param>
        /// <returns>"true" on success, otherwise "false"</returns>
        public bool GetData(string pstrServerName, int piData, out BaseConfig poData)
        {
            return (GetLocData(pstrServerName, piData, out poData) != -1);
        }

        /// <summary>
        /// Retrieves the data of a detected device by given parameter, returning the data (or null on error)
        /// and the index of this element (-1 means not found)
        /// </summary>
        /// <param name="pstrServerName">Server name</param>
        /// <param name="piData">What data to retrieve</param>
        /// <param name="poData">Data of given index (or null on error)</param>
        /// <returns>Index of the element, -1 if not found</returns>
        public int GetLocData(string pstrServerName, int piData, out BaseConfig poData)
        {
            DeviceBroadcastPacket _oServer = null;

            int index = GetDetectedDeviceData(pstrServerName, piData, out _oServer);

            if (index == -1)
            {
                poData = null;
            }
            else
            {
                //Copy point of the server data
                poData = _oServer.ServerData;

                //If the client sends a SysInfo-Request-Data and the client data is usable:
                //set the state code from the client data and the connected address accordingly
                if (_oServer.ClientData.Length > 0 && piData == (int)LECReceiveThreadCommand.GetSystemInfo)
                {
                    SysInfoData _oSysInfo = poData as SysInfoData;

                    IPAddress _ipConnectedAddress = IPAddress.Parse("0.0.0.0");
                    uint _uiStateCode = Convert.ToUInt32(_oServer.ClientData);

                    if (_uiStateCode == SysInfoData.State_ClientTCP || _uiStateCode == SysInfoData.State_WaitingTCP)
                    {
                        _ipConnectedAddress = IPAddressEx.CurrentAddress;
                    }

                    _oSysInfo.ConnectedAddress = _ipConnectedAddress;
                    _oSysInfo.StateCode = _uiStateCode;
                }
            }

            return index;
        }

        /// <summary>
        /// Sets the data at given index within the internal server array.
        /// </summary>
        /// <param name="piIndex">Index of server</param>
        /// <param name="poData">Data</param>
        /// <returns>"true" on success, otherwise "false"</returns>
        public bool SetData(int piIndex, BaseConfig poData)
        {
            // Indexes refer to BroadcastPacketList positions, the same numbering GetLocData
            // returns.
            if (piIndex < 0 || piIndex >= BroadcastPacketList.Instance.Count)
            {
                return false;
            }

            // Goes through the property, so this also refreshes LastUpdate and keeps the entry
            // from expiring.
            BroadcastPacketList.Instance[piIndex].ServerData = poData;

            return true;
        }

        /// <summary>
        /// Sets the client data at given index within the internal server array.
        /// </summary>
        /// <param name="piIndex">Index of server</param>
        /// <param name="poClientData">Client Data</param>
        /// <returns>"true" on success, otherwise "false"</returns>
        public bool SetClientData(int piIndex, string poClientData)
        {
            if (piIndex < 0 || piIndex >= BroadcastPacketList.Instance.Count)
            {
                return false;
            }

            BroadcastPacketList.Instance[piIndex].ClientData = poClientData;

            return true;
        }

        /// <summary>
        /// This method is necessary to treat unicast packages within the broadcast receive class.
        /// If an unicast package comes, they will be treaded equal to the broadcast packages.
        /// Unicast packages will be:
        /// <li>Server answers on platform database request.</li>
        /// </summary>
        /// <param name="poData">The unicast package.</param>
        /// <returns>"true" always</returns>
        public bool AddData(BaseConfig poData)
        {
            // A null address marks the data as unicast in UpdateServerList's matching.
            UpdateServerList(null, poData);

            return true;
        }

        /// <summary>
        /// Thread initialization, perform all initializations and preparations for the 
        /// thread work method.
        /// </summary>
        /// <returns>True on success, otherwise False</returns>
        protected override bool InitializeWorkThread()
        {
            try
            {
                IPEndPoint _oLocalEP = null;

                //Receive on all
                if (LocalAddress.ToString() == "0.0.0.0" || LocalAddress.ToString() == "")
                {
                    _oLocalEP = new IPEndPoint(IPAddress.Any, LocalPort);
                }
                else
                {
                    _oLocalEP = new IPEndPoint(LocalAddress, LocalPort);
                }

                m_oClientReceive = new UdpClient(_oLocalEP);

                if (m_oClientReceive == null)
                {
                    return false;
                }

                // 50 is the multicast time-to-live passed to the join.
                m_oClientReceive.JoinMulticastGroup(MulticastAddress, 50);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Receives one package and signals the work thread afterwards.
        /// </summary>
        private void ReceiveProc()
        {
            try
            {
                if (m_oClientReceive != null && m_oGroupEP != null)
                {
                    // Receive blocks; it runs on a helper thread so an abort can wake
                    // ExecuteWorkThread through the event, without waiting for a packet.
                    m_bReceived = m_oClientReceive.Receive(ref m_oGroupEP);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Always signals, even after an exception or when nothing was read, so the work
                // loop is never left waiting.
                m_oReceiveEvent.Set();
            }
        }

        /// <summary>
        /// Thread work method invoked when the thread object is started.
        /// </summary>
        /// <returns>True on success, otherwise False, if False is returned, all threads of
        /// the dependency tree should be shutdown</returns>
        protected override bool ExecuteWorkThread()
        {
            try
            {  
                // Receive overwrites this endpoint with each sender. The value here only needs to
                // be non-null for ReceiveProc to read.
                m_oGroupEP = new IPEndPoint(MulticastAddress, LocalPort);
                
                while (Shutdown == false)
                {
					// Reset before starting the reader so that a Set from the previous round
					// cannot release the wait early.
					m_oReceiveEvent.Reset();

					Thread readThread = new Thread(new ThreadStart(ReceiveProc));
					readThread.IsBackground = true;

					readThread.Start();

					m_oReceiveEvent.WaitOne();

					// After an abort the loop exits here. The reader thread may still be blocked
					// and is only freed when TerminateWorkThread closes the socket.
					if (Shutdown == true)
					{
						return false;
					}

                    // m_bReceived is not cleared between rounds, so a failed receive handles the
                    // previous packet again. That only refreshes its entry.
                    if (m_bReceived != null && m_bReceived.Length >= 4)
                    {
                        byte [] _bSignature = new byte[4];

                        Array.Copy(m_bReceived, _bSignature, _bSignature.Length);

                        // Only datagrams that start with the four ASCII bytes "LECs" are parsed;
                        // all others are ignored.
                        if ("LECs".CompareTo(ASCIIEncoding.ASCII.GetString(_bSignature)) == 0)
                        {
                            //Read server package header.
                            ServerAdPacket serverAdPacket = new ServerAdPacket(m_bReceived);

                            //Read server data from package
                            BaseConfig serverData = null;

                            switch (serverAdPacket.Opcode)
                            {
                                case ServerAdData.System:
                                    serverData = new SysInfoData(serverAdPacket.Data);
                                    break;

                                case ServerAdData.StatList:
                                    serverData = new StatInfoData(serverAdPacket.Data);
                                    break;
                            }

                            //Update server list, if entry exists or add new one
                            if (serverData != null)
                            {
                                // Opcodes other than System and StatList are dropped.
                                UpdateServerList(serverAdPacket.Address, serverData);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                    Logging.Instance.Log("LECReceive.ExecuteWorkThread() - Exception =  " + e.Message);
                    Logging.Instance.Log(LoggingLevels.Error, e.ToString());
            }

	        return false;
        }

        /// <summary>
        /// Interruption request used to wakeup the thread from a long wait call.
        /// </summary>
        /// <param name="pbAbort">Abort thread</param>
        protected override void InterruptWorkThread(bool pbAbort)
        {
            if (pbAbort == true)
            {
                // Sets Shutdown before waking the loop, so the loop sees it right after WaitOne
                // returns.
                Shutdown = true;

                m_oReceiveEvent.Set();
            }
			     
            base.InterruptWorkThread(pbAbort);
        }

        /// <summary>
        /// Thread cleanup used to free up thread resources.
        /// </summary>
        /// <returns>True on success, otherwise False</returns>
        protected override bool TerminateWorkThread()
        {
            // Closing the socket ends the blocking Receive in any reader thread that is still
            // running.
            m_oClientReceive.Close();

            return base.TerminateWorkThread();
        }

        /// <summary>
        /// Invokes when receive package processed and package can be saved. In this method the
        /// device map will be updated.
        /// </summary>
        /// <param name="pipAddress">Address of server</param>
        /// <param name="newDataPackage">Received data</param>
        private void UpdateServerList(IPAddress pipAddress, BaseConfig newDataPackage)
        {
            for (int index = 0; index < BroadcastPacketList.Instance.Count; index++)
            {
                //Get current server
                DeviceBroadcastPacket oServer = BroadcastPacketList.Instance[index];

                /*
                 * The server was already added, when its MAC address matches.
                 * When the point of IP Address == null, then the data comes from 
                 * a unicast package.
                 */
                if ((
                    (pipAddress == null
                    || oServer.ServerAddress == null)
                    && oServer.ServerData.MACAddressString.CompareTo(newDataPackage.MACAddressString) == 0
                    )
                    || (
                    pipAddress != null
                    && oServer.ServerAddress != null
                    && oServer.ServerData.MACAddressString.CompareTo(newDataPackage.MACAddressString) == 0
                    )
                )
                {
                    //...the server entry matches the device type...
                    if (oServer.GetDataType() == newDataPackage.GetType())
                    {
                        //...update packet

                        oServer.ServerAddress = pipAddress;

                        #region Check update status information

                        //Check the package, whether the data changed.

                        bool changedHasBeenFound = false;

                        if (newDataPackage is SysInfoData)
                        {
                            byte[] oldDataBlock = ((SysInfoData)oServer.ServerData).ToBytes();

                            byte[] newDataBlock = ((SysInfoData)newDataPackage).ToBytes();

                            // Change detection compares the serialized bytes. An expired marker
                            // written by the timer therefore counts as a change when fresh data
                            // arrives.
                            changedHasBeenFound = !ArrayEx.CompareTo(oldDataBlock, newDataBlock);
                        }
                        else
                        {
                            byte[] oldDataBlock = ((StatInfoData)oServer.ServerData).ToBytes();

                            byte[] newDataBlock = ((StatInfoData)newDataPackage).ToBytes();

                            changedHasBeenFound = !ArrayEx.CompareTo(oldDataBlock, newDataBlock);

                        }
                        #endregion

                        // Assigned after the comparison, which still needs the old data, and
                        // before the event, so subscribers read the new values.
                        oServer.ServerData = newDataPackage;

                        //If the data changed, then invoke the AdvertiseEvent.
                        if (changedHasBeenFound)
                        {
                            if (newDataPackage is SysInfoData)
                            {
                                AdvertiseEventArgs _e = new AdvertiseEventArgs(
                                    oServer.GetDataType().ToString(),
                                    (oServer.ServerAddress == null) ? IPAddress.Parse("127.0.0.1") : oServer.ServerAddress,
                                    AdvertiseUpdateSysInfo);

                                // Update events are raised on the receiving thread while the list
                                // is being processed, and the expiry timer raises the same kind of
                                // event on timer threads.
                                if (advertiseCallback != null)
                                {
                                    advertiseCallback(this, _e);
                                }
                            }
                            else
                            {
                                AdvertiseEventArgs _e = new AdvertiseEventArgs(
                                    oServer.GetDataType().ToString(),
                                    (oServer.ServerAddress == null) ? IPAddress.Parse("127.0.0.1") : oServer.ServerAddress,
                                    AdvertiseUpdateStatInfo);

                                if (advertiseCallback != null)
                                {
                                    advertiseCallback(this, _e);
                                }
                            }
                        }

                        Logging.Instance.Log(
                                LoggingLevels.Trace, 
                                "LECReceive.UpdateServerList() - Server " 
                                + ((pipAddress == null) ? "127.0.0.1" : pipAddress.ToString()) 
                                + " holding " 
                                + newDataPackage.GetType().ToString() 
                                + " updated within receive list.");

                        return;
                    }
                }
            }

            //If server wasn't found, than add new server
            DeviceBroadcastPacket device = new DeviceBroadcastPacket(
                pipAddress,
                newDataPackage,
                ExpirationTime);

            //Set backward call in DeviceBroadcastPackage in order to receive the callback
            //from timeout handling. 
            // Its events go to whoever subscribes to this receiver when they are raised, so later
            // subscribers get them too and none need be attached yet.
            device.OnAdvertiseEvent += delegate(object sender, AdvertiseEventArgs e)
            {
                if (advertiseCallback != null)
                {
                    advertiseCallback(sender, e);
                }
            };

            // The entry is added before the add event is raised, so a subscriber can already query
            // it by name.
            BroadcastPacketList.Instance.Add(device);

            if (newDataPackage is SysInfoData)
            {
                AdvertiseEventArgs _e = new AdvertiseEventArgs(
                    device.GetDataType().ToString(),
                    (device.ServerAddress == null) ? IPAddress.Parse("127.0.0.1") : device.ServerAddress,
                    AdvertiseAddSysInfo);

                if (advertiseCallback != null)
                {
                    advertiseCallback(this, _e);
                }
            }
            else
            {
                AdvertiseEventArgs _e = new AdvertiseEventArgs(
                    device.GetDataType().ToString(),
                    (device.ServerAddress == null) ? IPAddress.Parse("127.0.0.1") : device.ServerAddress,
                    AdvertiseAddStatInfo);

                if (advertiseCallback != null)
                {
                    advertiseCallback(this, _e);
                }
            }

            Logging.Instance.Log(
                LoggingLevels.Trace,
                "LECReceive.UpdateServerList() - Server "
                + ((pipAddress == null) ? "127.0.0.1" : pipAddress.ToString())
                + " holding "
                + newDataPackage.GetType().ToString()
                + " added to receive list.");
        }

        /// <summary>
        /// This method is necessary to create a detected server array with
        /// existing server names.
        /// </summary>
        /// <returns>Array list with server names</returns>
        private ArrayList GetServerNameList()
        {
            // Create an Array List with existing LECs
            ArrayList list = new ArrayList();
            String lecList = "";

            for(int index = 0; index < BroadcastPacketList.Instance.Count; index++)
            {
                DeviceBroadcastPacket device = BroadcastPacketList.Instance[index];

                //skip csu detection
                if (device.ServerData is StatInfoData)
                {
                    continue;
                }
        
                // A device without an address falls back to its server name, and a device with
                // neither falls back to its node MAC.
                string sip   = (device.ServerAddress == null) ? "" : device.ServerAddress.ToString();
                string sname = (device.ServerData.ServerName.Length > 0) ? device.ServerData.ServerName : sip;
                string smac  = (device.ServerData is SysInfoData)? ((SysInfoData)(device.ServerData)).NodeMACAddress : "";

                if (sip.Length > 0 || sname.Length > 0 || smac.Length > 0)
                {
                    // An entry is added when the list is still empty or when either its address or
                    // its name has not been seen yet.
                    if (lecList.Length == 0 || (sip.Length > 0 && lecList.IndexOf(sip) == -1) || (sname.Length > 0 && lecList.IndexOf(sname) == -1))
                    {
                        if (sip.Length > 0)
                        {
                            lecList = lecList + " " + sip;
                        }
                        else
                        {
                            lecList = lecList + " " + sname;
                        }
                        list.Add(new BroadcastNameData(sname, sip, smac));
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Retrieves data of a server, specified by name
        /// </summary>
        /// <param name="pstrServerName">Name of server</param>
        /// <param name="piData">What data to retrieve</param>
        /// <param name="poData">Retrieved data on success, otherwise null</param>
        /// <returns>Index of server on success, otherwise -1</returns>
        private int GetDetectedDeviceData(string pstrServerName, int piData, out DeviceBroadcastPacket poData)
        {
            Type _oType = null;

            // For any other piData the type stays null and no entry matches by type.
            switch(piData)
            {
                case (int)LECReceiveThreadCommand.GetSystemInfo:
                    SysInfoData _oSysInfo = new SysInfoData();
                    _oType = _oSysInfo.GetType();
                    break;

                case (int)LECReceiveThreadCommand.GetStatisticInfo:
                    StatInfoData _oStatInfo = new StatInfoData();
                    _oType = _oStatInfo.GetType();
                    break;
            }

            //Split IP address of name between server name and IP address
            string _startIP = "";
            // A name of the form "name@ip" is looked up by the part after '@'. Without '@' the
            // whole string is tried as an address first.
            int intFind     = pstrServerName.IndexOf("@");

            if (intFind != -1)
            {
                _startIP = pstrServerName.Substring(intFind + 1);
            }
            else
            {
                _startIP = pstrServerName;
            }

            //Search for server
            int _index = 0;

            bool _serverFound  = false;
            bool _searchAgain  = false;

            do
            {
                _searchAgain = false;

                for(int i = 0; i < BroadcastPacketList.Instance.Count; i++)
                {
                    DeviceBroadcastPacket _current = BroadcastPacketList.Instance[i];

                    bool _serverNameMatch = (pstrServerName.CompareTo(_current.ServerData.ServerName) == 0);

                    // The first pass looks at entries of the requested type and returns on an
                    // address match or an exact name match.
                    if (_oType == _current.GetDataType())
                    {
                        //Server was found, when name or IP address is equal to entry
                        if (_current.ServerAddress != null && _current.ServerAddress.ToString().CompareTo(_startIP) == 0 || _serverNameMatch)
                        {
                            poData = _current;
                            // The list position, which SetData and SetClientData take.
                            return i;
                        }
                        else
                        {
                            //Server with given name isn't equal to current entry, but the type is correct
                            _serverFound = true;
                        }
                    }

                    //When name wasn't equal to current entry, then compare name
                    if (intFind == -1)
                    {
                        //When given name was found in array  and the IP Address is correct, then
                        //use this address for next loop
                        if (_serverNameMatch && _current.ServerAddress != null)
                        {
                            _startIP = _current.ServerAddress.ToString();
                            // Setting intFind to 0 makes sure the address is only replaced once.
                            intFind  = 0;

                            if (_serverFound == true)
                            {
                                _searchAgain = true;
                            }
                        }
                    }

                    _index++;
                }

            } while (_searchAgain);

            poData = null;

            return -1;
        }
    }
}
