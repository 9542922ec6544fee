using System;
using System.Threading;
using System.Net;

using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;


namespace CalriNo.LECBroadcast
{
    [System.Runtime.InteropServices.ComVisible(false)]
    internal class DeviceBroadcastPacket
    {
        /// <summary>
        /// Default lifetime in milliseconds without an update; the three-argument constructor
        /// overwrites it, and the receive thread passes 8000.
        /// </summary>
        private int expirationTime = LECReceiveThread.ExpirationTime;

        /// <summary>
        /// Advertise event for callback
        /// </summary>
	    private AdvertiseEventHandler advertiseCallback;


	    /// <summary>
        /// Used to validate the device package. If package isn't 
        /// updated, the method calls a callback method.
        /// </summary>
        Timer validateTimer;


        private BaseConfig m_oServerData;
        private string m_strClientData = "";
        private int m_iLastUpdate;
        private IPAddress m_ipServerAddress;
        private uint m_uiContactRetry;


        /// <summary>
        /// Default constructor
        /// </summary>
        public DeviceBroadcastPacket()
        {
        }

        /// <summary>
        /// Ctor of DeviceBroadcastPackage class.
        /// </summary>
        /// <param name="serverAddress">Address of server</param>
        /// <param name="serverData">Server data which was received</param>
        public DeviceBroadcastPacket(IPAddress serverAddress, BaseConfig serverData, int expirationTime)
        {
            // ServerData is set through its property so that LastUpdate is stamped and
            // ContactRetry reset the moment the entry is created.
            ServerAddress = serverAddress;
            ServerData = serverData;
            this.expirationTime = expirationTime;

            // The timer first fires ValidateTimeout after construction and then at that period;
            // the instance itself is passed as state but the callback does not read it.
            validateTimer = new Timer(new TimerCallback(ValidateTimeoutCallback), this, ValidateTimeout, ValidateTimeout);
        }

        

        
        /// <summary>
        /// Advertise event for external requests.
        /// </summary>
        public event AdvertiseEventHandler OnAdvertiseEvent
        {
            // Synchronized locks the instance, so adding and removing handlers from several
            // threads cannot lose a delegate.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { advertiseCallback += value; }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { advertiseCallback -= value; }
        }

        /// <summary>
        /// Server data which was received
        /// </summary>
        public BaseConfig ServerData
        {
            get { return m_oServerData; }
            set
            {
                // Every assignment counts as contact: LastUpdate takes the current tick count and
                // the retry counter returns to zero, even when the same data is set again.
                m_oServerData = value;
                m_iLastUpdate = Environment.TickCount;
                m_uiContactRetry = 0;
            }
        }

        /// <summary>
        /// Client data from client.
        /// </summary>
        public string ClientData
        {
            get { return m_strClientData; }
            set { m_strClientData = value; }
        }

		/// <summary>
		/// Last time, when the data were updated
		/// </summary>
		public int LastUpdate
		{
			get{ return m_iLastUpdate; }
		}

		/// <summary>
		/// Returns the server's class type
		/// </summary>
		/// <returns>Server's class type</returns>
		public Type GetDataType()
		{
		    // Throws if ServerData is null, which is the case for an instance made with the
		    // default constructor.
		    return ServerData.GetType();
		}

		/// <summary>
		/// Address of server
		/// </summary>
		public IPAddress ServerAddress
		{
			get{ return m_ipServerAddress; }
			set{ m_ipServerAddress = value; }
		}

	    /// <summary>
        /// Interval of the validation timer.
        /// </summary>
        private int ValidateTimeout
        {
            // Checking 2000 ms after expiry means an entry that stopped reporting is flagged
            // between 8 and 20 seconds after its last update. For example, with 8000 the period is
            // 10000; an update 1 s before a tick is only 1 s old, so it is caught on the next tick
            // at 11 s.
            get { return expirationTime + 2000; }
        }

        /// <summary>
        /// used to guarantee contact retry
        /// </summary>
        public uint ContactRetry
        {
            get { return m_uiContactRetry; }
            set { m_uiContactRetry = value; }
        }

        /// <summary>
        /// Validation timeout callback.If time is beyond expiration, then notifies the advertise subscriber.
        /// </summary>
        public void ValidateTimeoutCallback(Object stateInfo)
        {
            if(validateTimer != null)
            {
                // Stops further due-time firings while this callback runs, so a slow subscriber
                // cannot cause overlapping callbacks.
                validateTimer.Change(Timeout.Infinite, ValidateTimeout);
            }

            // TickCount wraps about every 24.9 days; the subtraction below still gives the right
            // elapsed time across one wrap, because int arithmetic wraps too.
            int now = Environment.TickCount;

            //if time to now > expirationTime 
            if (now-LastUpdate >= expirationTime)
            {
                AdvertiseEventArgs _e = null;
                
                //System status  
                if(ServerData is SysInfoData)
                {
                    SysInfoData _sysInfoData = ServerData as SysInfoData;

                    // 0x80 marks the entry as expired. Writing it into the stored data means the
                    // event fires once per outage; a fresh SysInfoData assigned through ServerData
                    // rearms it.
                    if (_sysInfoData.StateCode != SysInfoData.State_NotAvailable)
                    {
                        _sysInfoData.StateCode        = SysInfoData.State_NotAvailable;
                        _e = new AdvertiseEventArgs(
                            GetDataType().ToString(), 
                            (ServerAddress == null) ? IPAddress.Parse("127.0.0.1"): ServerAddress,
                            LECReceiveThread.AdvertiseUpdateSysInfo);
                    }
                }
                else //Stat Info
                {
                    StatInfoData _statInfoData = ServerData as StatInfoData;

                    // -1 plays the same one-shot expired marker role for statistics entries. Any
                    // ServerData that is not SysInfoData is taken to be StatInfoData here.
                    if (_statInfoData.JobDataCounter != -1)
                    {
                        _statInfoData.JobDataCounter = -1;
                       
                         _e = new AdvertiseEventArgs(
                         GetDataType().ToString(), 
                         (ServerAddress == null) ? IPAddress.Parse("127.0.0.1"): ServerAddress,
                         LECReceiveThread.AdvertiseUpdateStatInfo);
                    }
                }

                if (_e != null)
                {
                    // Invoked without a null check; the receive thread always attaches a handler
                    // before the entry is stored.
                    advertiseCallback(this, _e); 
                }
            }          
            
            //Restart timer
            if(validateTimer != null)
            {
                // Rearms the periodic timer that was suspended at the top of the callback.
                validateTimer.Change(ValidateTimeout, ValidateTimeout);
            }
        }
    }
}
