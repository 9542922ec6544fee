/*
 * Lets clients register for LEC device broadcasts on a multicast address and port, read the device
 * data and server list those receivers collect, and override a device's connection state. Each
 * registration gets a client id from SharedArrayList.CalcId. Registrations that produce the same
 * id share one LECReceiveThread, held in broadcastRecords, and every access to that list takes its
 * SyncRoot lock. clientAttachBroadcast must run first to obtain the id that the other calls take.
 * Advertise events raised by receivers are re-raised through Broadcast.OnAdvertiseEvent, and
 * results come back as uint codes, with any exception reported as Error_Exception.
 */
using System;
using System.Net;
using System.Collections;
using System.Runtime.InteropServices;

using CalriNo;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Extension;
using CalriNo.CommonLib.Protocol;

namespace CalriNo.LECBroadcast
{
    #region DLL Interface Definition

    //=========================================================================
    // Enum   : ConnectionType
    // Summary: Define an enumeration type represents the connection states of
    //          a LEC-Device.
    //=========================================================================
    [ComVisible(false)]
    public enum ConnectionType
    {
        /// <summary>Internal use</summary>
        Null				= 0,
        /// <summary>
        /// updateBroadcastItemInList maps this to SysInfoData.State_ClientTCP and records
        /// IPAddressEx.CurrentAddress as the connected address. ConnectedBusy records the same
        /// address but uses State_WaitingTCP, and every other state records 0.0.0.0.
        /// </summary>
        Connected			= 1,
        /// <summary>connected with another tool</summary>
        ConnectedBusy		= 2,
        /// <summary>Idle and free to connect</summary>
        Disconnected		= 3,
        /// <summary>There is a comm tool connected to it,
        /// but this comm tool has not programmed it to reject
        /// connection by other tools yet.</summary>
        DisconnectedBusy	= 4,
        /// <summary>disconnected before timeout</summary>
        Lost				= 5,
        /// <summary>disconnected before timeout or response to query name by IP address</summary>
        NotFound			= 6
    }

    //=========================================================================
    // Struct : BroadcastNameData
    // Summary: Define a structure for passing Friendly Name, IP Address,
    //          and MAC Address for every devices that received by BroadcastRec.
    //=========================================================================
    [ComVisible(false)]
    public struct BroadcastNameData
    {
        /// <summary>
        /// The three fields are set only by the constructor and exposed read-only, so a value
        /// cannot change after creation; default(BroadcastNameData) leaves all three null.
        /// </summary>
        private string	m_strName;
        private string	m_strIP;
        private string	m_strMAC;
        
        public string Name
        {
            get { return m_strName; }
        }

        public string IP
        {
            get { return m_strIP; }
        }

        public string MAC
        {
            get { return m_strMAC; }
        }
 
        /// <summary>
        /// Stores the arguments exactly as given, with no parsing or validation of the IP or MAC
        /// text.
        /// </summary>
        public BroadcastNameData(string pstrName, string pstrIP, string pstrMAC)
        {
            m_strName	= pstrName;
            m_strIP		= pstrIP;
            m_strMAC	= pstrMAC;
        }
    }

    //=========================================================================
    // Event  : AdvertiseEventHandler
    // Summary: Define a delegate named AdvertiseEventHandler which represents
    //          the method to handle a advertise event.
    //============================================================
    [ComVisible(false)] 
    public delegate void AdvertiseEventHandler(object sender, AdvertiseEventArgs e);
    #endregion
}
namespace CalriNo.LECBroadcast
{
    #region Internal Structure & Interface Definition

    //=========================================================================
    // Interface: ILecBroadcast
    // Summary:	  Defines LEC-Broadcast DLL's interface.
    //=========================================================================
    [Guid("6EECEB33-7389-44fa-80E4-BE0C7D94B45D"), System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    public interface ILecBroadcast
    {
        /// <summary>
        /// Register broadcast to LEC server.
        /// </summary>
        [DispId(1)]
        uint clientAttachBroadcast(String multicastAddress, String localAddress, int localPortNumber, ref int piClientId);

        /// <summary>
        /// Unregister broadcast from LEC server.
        /// </summary>
        [DispId(2)]
        uint clientDetachBroadcast(int piClientId);

        /// <summary>
        /// Get information for device that search by broadcast data.
        /// </summary>
        [DispId(3)]
        uint getBroadcastData(int piClientId, string pstrFriendlyName, int piDataType, out string piData);

        /// <summary>
        /// Get number of LEC server list.
        /// </summary>
        [DispId(4)]
        uint getLECServerCount(int piClientId, out int piServerCount);

        /// <summary>
        /// Get delimiter string of server’s friendly name.
        /// </summary>
        [DispId(5)]
        uint getLECServerList(int piClientId, out int piServerCount, out string pstrFriendlyName);
    }

    //=========================================================================
    // Class  : BroadcastPacketList
    // Summary: Encapsulate an ArrayList containing DeviceBroadcastPacket objects
    //          as a singleton.
    //=========================================================================
    sealed class BroadcastPacketList
    {

        /// <summary>
        /// Single shared instance, reachable only through Instance because the constructor is
        /// private.
        /// </summary>
        private static readonly BroadcastPacketList instance = new BroadcastPacketList();
        private ArrayList packetList;

        /// <summary>
        /// An explicit static constructor, even an empty one, stops the type from being marked
        /// beforefieldinit, so instance is created when the class is first used rather than at an
        /// earlier point the runtime chooses.
        /// </summary>
        static BroadcastPacketList()
        {
        }

        private BroadcastPacketList()
        {
            packetList = new ArrayList();
        }

        public static BroadcastPacketList Instance
        {
            get { return instance; }
        }

        public int Count
        {
            get { return packetList.Count; }
        }

        /// <summary>
        /// The setter accepts only DeviceBroadcastPacket, so the cast in the getter holds for
        /// entries stored through this indexer.
        /// </summary>
        internal DeviceBroadcastPacket this[int index]
        {
            get { return (DeviceBroadcastPacket)packetList[index]; }
            set { packetList[index] = value; }
        }

        /// <summary>
        /// Null is rejected and reported as -1; otherwise the ArrayList index of the new entry is
        /// returned.
        /// </summary>
        internal int Add( DeviceBroadcastPacket obj )
        {
            if( obj != null )
            {
                return( packetList.Add( obj ) );
            }

            return( -1 );
        }
    }
    #endregion

    /// <summary>
    /// With ClassInterfaceType.None, COM clients see only the ILecBroadcast members. The overloads
    /// taking BaseConfig or ArrayList and updateBroadcastItemInList are reachable only from .NET
    /// code.
    /// </summary>
    [ProgId("LEC.Broadcast"), Guid("123D4A73-5433-4087-BD84-31C7A71C68C0"), ClassInterface(ClassInterfaceType.None)]
    public sealed class Broadcast : ILecBroadcast
    {
        //=========================================================================
        // Error code
        //=========================================================================
        public const uint		Success						= 0;
        /// <summary>
        /// Every public method below returns one of these codes. Any exception inside a method is
        /// caught and reported as Error_Exception instead of being thrown to the caller.
        /// </summary>
        public const uint		Error_NotConnected			= 3;
        public const uint		Error_IllegalClientId		= 4;
        public const uint		Error_InvalidPersistState	= 5;
        public const uint		Error_ServerNameNotFound	= 8;
        public const uint		Error_LicenseUnavailable	= 21;
        public const uint		Error_LicenseAccessDenied	= 22;
        public const uint       Error_Exception             = 23;

        /// <summary>
        /// A shared instance sits alongside the public constructor that COM activation needs. Each
        /// instance owns its own broadcastRecords, so a client id obtained from one instance is
        /// unknown to another.
        /// </summary>
        private static readonly Broadcast instance = new Broadcast();
        
        static Broadcast()
        {
        }
        public Broadcast()
        {
        }

        public static Broadcast Instance
        {
            get { return instance; }
        }

        #region Data Member

        /// <summary>
        /// Raised by locBroadcastRec_OnAdvertiseEvent whenever any attached receiver advertises,
        /// with this Broadcast as the sender.
        /// </summary>
        public event AdvertiseEventHandler			OnAdvertiseEvent;

        /// <summary>Collection of LECReceiveThread objects.</summary>
        private SharedArrayList	broadcastRecords = new SharedArrayList();
        #endregion

        #region Client function

        // register broadcast info to LEC-Server
        public uint clientAttachBroadcast(String multicastAddress, String localAddress, int localPortNumber, ref int piClientId)
        {
            int		liClientIndex	= 0;
            LECReceiveThread	locBroadcastRec	= null;

            try
            {
                piClientId = SharedArrayList.CalcId( multicastAddress + localPortNumber.ToString() );

                // 檢查此client是否已經attach
                liClientIndex = -1;

                lock(broadcastRecords.SyncRoot)
                {
                    // A result other than -1 means the id is already present, and the existing
                    // receiver is reused without creating a second thread.
                    liClientIndex = broadcastRecords.Add( piClientId );

                    if( liClientIndex != -1 )
                    {
                        return( Success );
                    }
                    else
                    {
                        // 檢查 client address 是否正確
                        IPAddress.Parse( multicastAddress );

                        // IPAddress.Parse throws on a null or malformed multicast or local
                        // address. The catch below then returns Error_Exception, and nothing has
                        // been added to broadcastRecords by that point.
                        locBroadcastRec = new LECReceiveThread( IPAddress.Parse( multicastAddress ),
                                                                 IPAddress.Parse( localAddress ),
                                                                 localPortNumber );

                        // Subscribing before StartThread means advertisements raised as soon as
                        // the thread runs are forwarded to OnAdvertiseEvent.
                        locBroadcastRec.OnAdvertiseEvent += new AdvertiseEventHandler( this.locBroadcastRec_OnAdvertiseEvent );

                        if( locBroadcastRec.StartThread() == true )
                        {
                            // This lock is nested inside the outer lock on the same SyncRoot;
                            // Monitor locks are re-entrant for the owning thread, so it does not
                            // block.
                            lock(broadcastRecords.SyncRoot)
                            {
                                // The receiver is stored under the id only after its thread has
                                // started, so every stored receiver began in the running state.
                                broadcastRecords.Add( locBroadcastRec, piClientId );
                            }

                            return( Success );
                        }
                        else
                        {
                            // On a failed start the receiver is not stored and the caller's id is
                            // reset to -1, so a later call with it gets Error_IllegalClientId.
                            piClientId = -1;

                            return( Error_NotConnected );
                        }
                    }
                }
            }
            catch( System.Exception )
            {
                return( Error_Exception );
            }
        }
        
        // unregister  broadcast info from LEC-Server
        public uint clientDetachBroadcast(int piClientId)
        {
            int		    liClientIndex	= 0;
            LECReceiveThread	locBroadcastRec	= null;

            try
            {
                lock(broadcastRecords.SyncRoot)
                {
                    // An id that is not found skips everything below, and the method still returns
                    // Success.
                    liClientIndex = broadcastRecords.IndexOf( piClientId );

                    if( liClientIndex != -1 )
                    {
                        // The thread is stopped only when ShareCountAt reports one or fewer
                        // sharers, so a receiver still used by another attach with the same id
                        // keeps running.
                        if( broadcastRecords.ShareCountAt( liClientIndex ) <= 1 )
                        {
                            locBroadcastRec = (LECReceiveThread)broadcastRecords[liClientIndex];

                            if( locBroadcastRec.IsThreadRunning == true )
                            {
                                locBroadcastRec.StopThread();
                            }
                        }

                        // RemoveAt runs for every id that was found, whether or not the receiver
                        // was stopped above.
                        broadcastRecords.RemoveAt( liClientIndex );
                    }
                }
                return( Success );
            }
            catch( System.Exception )
            {
                return( Error_Exception );
            }

        }

        // get broadcast info of LEC Server by friendly name
        public uint getBroadcastData(int piClientId, string pstrFriendlyName, int piDataType, out BaseConfig poData)
        {
            // poData is assigned before any check so it is defined on every return path, including
            // the exception path.
            poData = null;

            int		    liClientIndex	= 0;
            LECReceiveThread	locBroadcastRec	= null;

            try
            {
                // An empty name is rejected before any lookup. A null name throws here, and the
                // catch turns that into Error_Exception.
                if( pstrFriendlyName.Length == 0 )
                {
                    return( Error_ServerNameNotFound );
                }

                lock(broadcastRecords.SyncRoot)
                {
                    liClientIndex = broadcastRecords.IndexOf( piClientId );

                    if( liClientIndex != -1 )
                    {
                        locBroadcastRec = (LECReceiveThread)broadcastRecords[liClientIndex];

                        // The bool result is ignored; whether a record was found is decided by the
                        // null test on poData after the lock is released.
                        if( locBroadcastRec.GetData( pstrFriendlyName, piDataType, out poData ) == false )
                        {
                            // get nothing
                        }

                    }
                    else
                    {
                        return( Error_IllegalClientId );
                    }			
                }

                if( poData == null )
                {
                    return( Error_ServerNameNotFound );
                }
                return( Success );
            }
            catch( System.Exception )
            {
                return( Error_Exception );
            }

        }

        // get broadcast info of LEC Server by friendly name
        public uint getBroadcastData(int piClientId, string pstrFriendlyName, int piDataType, out string piData)
        {
            // Unlike the BaseConfig overload, there is no empty-name check here, so an empty name
            // goes straight to GetData.
            piData = "";

            int		    liClientIndex	= 0;
            LECReceiveThread	locBroadcastRec	= null;

            try
            {
                lock(broadcastRecords.SyncRoot)
                {
                    liClientIndex = broadcastRecords.IndexOf( piClientId );

                    if( liClientIndex != -1 )
                    {
                        locBroadcastRec = (LECReceiveThread)broadcastRecords[liClientIndex];

                        // A false result from GetData and an empty string from a true result both
                        // end as Error_ServerNameNotFound, the latter through the test below.
                        if( locBroadcastRec.GetData( pstrFriendlyName, piDataType, out piData ) == false )
                        {
                            piData = "";

                            return( Error_ServerNameNotFound );
                        }

                    }
                    else
                    {
                        return( Error_IllegalClientId );
                    }			
                }

                if( piData == "" )
                {
                    return( Error_ServerNameNotFound );
                }
                return( Success );
            }
            catch( System.Exception )
            {
                return( Error_Exception );
            }

        }
       

        // get how many LEC server's IP list in ServerList
        public uint getLECServerCount(int piClientId, out int piServerCount)
        {
            piServerCount = 0;

            int		    liClientIndex	= 0;
            LECReceiveThread	locBroadcastRec	= null;

            try
            {
                lock(broadcastRecords.SyncRoot)
                {
                    liClientIndex = broadcastRecords.IndexOf( piClientId );

                    if( liClientIndex != -1 )
                    {
                        locBroadcastRec = (LECReceiveThread)broadcastRecords[liClientIndex];

                        // The count is read while the SyncRoot lock is held, so the receiver
                        // cannot be detached and removed during the read.
                        piServerCount = locBroadcastRec.ServerListCount;

                        return( Success );
                    }
                }
                // Reached only when the id is not found, because the found branch returns Success
                // inside the lock.
                return( Error_IllegalClientId );
            }
            catch( System.Exception )
            {
                return( Error_Exception );
            }
        }

        // get LEC Server's friendly name list (server name sperated by space)
        public uint getLECServerList(int piClientId, out int piServerCount, out String pstrFriendlyName)
        {
            piServerCount	= 0;
            pstrFriendlyName = "";

            int		    liClientIndex	= 0;
            LECReceiveThread	locBroadcastRec	= null;

            try
            {
                lock(broadcastRecords.SyncRoot)
                {
                    liClientIndex = broadcastRecords.IndexOf( piClientId );

                    if( liClientIndex != -1 )
                    {
                        locBroadcastRec = (LECReceiveThread)broadcastRecords[liClientIndex];

                        piServerCount	= locBroadcastRec.ServerListCount;
                        // Count and string are read one after the other from the same receiver
                        // under the lock, but each comes from its own LECReceiveThread property.
                        pstrFriendlyName = locBroadcastRec.ServerList;

                        return( Success );
                    }
                }
                return( Error_IllegalClientId );
            }
            catch( System.Exception )
            {
                return( Error_Exception );
            }
        }

        // get LEC Server's friendly name list in the Collection
        public uint getLECServerList(int piClientId, out int piServerCount, out ArrayList plstFriendlyName)
        {
            piServerCount	= 0;
            // The caller receives this empty list on every failure path. On success it is replaced
            // by the receiver's ServerArrayList.
            plstFriendlyName	= new ArrayList();

            int		    liClientIndex	= 0;
            LECReceiveThread	locBroadcastRec	= null;

            try
            {
                lock(broadcastRecords.SyncRoot)
                {
                    liClientIndex = broadcastRecords.IndexOf( piClientId );

                    if( liClientIndex != -1 )
                    {
                        locBroadcastRec = (LECReceiveThread)broadcastRecords[liClientIndex];

                        piServerCount	= locBroadcastRec.ServerListCount;
                        plstFriendlyName = locBroadcastRec.ServerArrayList;

                        return( Success );
                    }
                }
            }
            catch( System.Exception )
            {
                return( Error_Exception );
            }
            // An unknown id here returns Error_NotConnected, whereas the other lookups in this
            // class return Error_IllegalClientId for the same case.
            return( Error_NotConnected );
        }

        // external function for updating the state of device LIST
        // some internal timeout may overwrite the updated state
        public uint updateBroadcastItemInList(int piClientId, string pstrFriendlyName, ConnectionType penumState, bool pbPersistState)
        {
            BaseConfig	locBaseConfig;

            int		    liClientIndex			= 0;
            int		    liLocalSysInfoIndex	= 0;

            LECReceiveThread	locBroadcastRec		= null;

            IPAddress   	locConnectIP		= null;
            UInt32      	luiCurrentState		= 0;

            try
            {
                // An empty name is rejected here, while a null name throws and is reported as
                // Error_Exception.
                if( pstrFriendlyName.Length == 0 )
                {
                    return( Error_ServerNameNotFound );
                }

                locBaseConfig	    = null;

                // ConnectionType.Null is the request to clear a persisted state, so it is accepted
                // only when pbPersistState is true; any other state is valid in either mode.
                if( ( penumState == ConnectionType.Null )
                    && ( pbPersistState == false) )
                {
                    return( Error_InvalidPersistState );
                }

                lock(broadcastRecords.SyncRoot)
                {
                    liClientIndex = broadcastRecords.IndexOf( piClientId );

                    if( liClientIndex != -1 )
                    {
                        locBroadcastRec = (LECReceiveThread)broadcastRecords[liClientIndex];

                        locConnectIP        = IPAddress.Parse("0.0.0.0");
                        luiCurrentState = SysInfoData.State_NotAvailable;

                        switch (penumState)
                        {
                            case ConnectionType.Connected:
                                luiCurrentState = SysInfoData.State_ClientTCP;
                                locConnectIP        = IPAddressEx.CurrentAddress;
                                break;
                            case ConnectionType.ConnectedBusy:
                                luiCurrentState = SysInfoData.State_WaitingTCP;
                                locConnectIP        = IPAddressEx.CurrentAddress;
                                break;
                            case ConnectionType.Disconnected:
                                luiCurrentState = SysInfoData.State_Available;
                                break;
                            case ConnectionType.DisconnectedBusy:
                                luiCurrentState = SysInfoData.State_Waiting;
                                break;
                            case ConnectionType.Lost:
                                luiCurrentState = SysInfoData.State_NotAvailable;
                                break;
                            case ConnectionType.NotFound:
                                luiCurrentState = SysInfoData.State_NotFound;
                                break;
                        }

                        // GetLocData looks up the system-info record for the name and returns its
                        // index in the receiver, or -1 when no such record exists. When found, it
                        // also returns the record itself through locBaseConfig.
                        liLocalSysInfoIndex = locBroadcastRec.GetLocData( pstrFriendlyName, (int)LECReceiveThreadCommand.GetSystemInfo, out locBaseConfig );

                        if( liLocalSysInfoIndex != -1 )
                        {
                            if( penumState == ConnectionType.Null )
                            {
                                // Null with persistence clears the stored client data for this
                                // record and returns at once, leaving the record's own state
                                // fields as they were.
                                locBroadcastRec.SetClientData( liLocalSysInfoIndex, "" );

                                return( Success );
                            }
                            else if( pbPersistState == true )
                            {
                                // In persistent mode the state code is stored as decimal text
                                // through SetClientData. The record's StateCode and
                                // ConnectedAddress are left unchanged.
                                locBroadcastRec.SetClientData( liLocalSysInfoIndex, luiCurrentState.ToString() );
                            }
                            else
                            {
                                // In non-persistent mode the found record is cast to SysInfoData
                                // and updated in place, then written back with SetData. If the
                                // record is not a SysInfoData, the cast throws and the method
                                // returns Error_Exception.
                                SysInfoData	locLocalSysInfo = (SysInfoData)locBaseConfig;

                                locLocalSysInfo.ConnectedAddress = locConnectIP;
                                locLocalSysInfo.StateCode = luiCurrentState;

                                locBroadcastRec.SetData( liLocalSysInfoIndex, locLocalSysInfo );
                            }
                        }
                        else
                        {
                            // With no existing record, a new one is created for the name with a
                            // null Address, even for a Null request in persistent mode. In that
                            // case it is added with State_NotAvailable and 0.0.0.0.
                            SysInfoData	locLocalSysInfo = new SysInfoData( pstrFriendlyName );
                            
                            locLocalSysInfo.ConnectedAddress = locConnectIP;
                            locLocalSysInfo.StateCode = luiCurrentState;
                            locLocalSysInfo.Address = null;
                            
                            locBroadcastRec.AddData( locLocalSysInfo );
                        }
                    }
                    else
                    {
                        return( Error_IllegalClientId );
                    }
                }
                return( Success );
            }
            catch( System.Exception )
            {

                return( Error_Exception );
            }
        }

        /// AdvertiseEvent Handler
        private void locBroadcastRec_OnAdvertiseEvent(object sender, AdvertiseEventArgs e)
        {
            // Copying the delegate to a local first means a handler removed by another thread
            // between the null test and the call cannot leave the invocation with null. The event
            // is re-raised with this Broadcast as sender in place of the receiver thread.
            AdvertiseEventHandler handler = OnAdvertiseEvent ;
            
            if( handler != null )
            {
                handler( this, e ) ;
            }
        }
        #endregion
    }
}
