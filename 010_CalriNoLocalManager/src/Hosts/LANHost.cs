/*
 * Runs a TCP command server on a background thread that serves one client at a time on port 12500
 * on all IPv4 interfaces. Each line the client sends is split on commas and passed to
 * OnInputCommand, and the returned strings are joined with commas and sent back as one line.
 * Initialize must run before StartHostAPI, because SocketLoop binds and listens on the socket that
 * Initialize creates. Disconnect sets the termination flag and closes that socket, which breaks a
 * blocked Accept and ends the loop. If the client goes away while this host is in control, an
 * Abort command and then a ReleaseHostControl command are raised on its behalf.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;

using CalriNo.CommonLib.General;

namespace CalriNo.LocalManager.Hosts
{
    public class LANHost : IHostControl
    {
        #region Event Handlers

        /// <summary>
        /// Raised by AssumeControl to report this host's connection status and the last client
        /// address.
        /// </summary>
        public event UpdateClientInfoHandler OnUpdateClientInfo;
        /// <summary>
        /// Receives this host's type and the comma-split fields of a command line, and returns the
        /// response fields, or null, which is answered with ERROR_SOFTWARE.
        /// </summary>
        public event InputCommandHandler OnInputCommand;

        #endregion

        #region Private Fields

        private HostTypes hostType = HostTypes.LAN;
        /// <summary>
        /// Set from outside; compared with ThisHostType to decide whether a lost client must abort
        /// the running work and release control.
        /// </summary>
        private HostTypes hostInControl;

        /// <summary>
        /// Created by Initialize, bound and listened on in SocketLoop, and closed by Disconnect.
        /// </summary>
        private Socket newSock = null;
        private Thread socketLoopThread = null;
        private String connectedClientAddress = "0.0.0.0";
        private bool terminated = false;

        #endregion

        #region Constructors

        public LANHost()
        {
        }

        #endregion

        #region IHostControl Members

        public bool Initialize()
        {
            // IPv4 stream socket over TCP. A socket closed by Disconnect cannot be bound again, so
            // Initialize has to create a new one before the loop is restarted.
            newSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            return true;
        }

        public void StartHostAPI()
        {
            socketLoopThread = new Thread(new ThreadStart(SocketLoop));
            socketLoopThread.Priority = ThreadPriority.Normal;
            // As a background thread, the loop does not keep the process alive at shutdown.
            socketLoopThread.IsBackground = true;
            socketLoopThread.Start();
        }

        public void AssumeControl()
        {
            if (OnUpdateClientInfo != null)
            {
                OnUpdateClientInfo(ClientConnectionStatus.Local, "Ethernet Host", connectedClientAddress, 0);
            }
        }

        public void ReleaseControl()
        {
        }

        public void Disconnect()
        {
            // Set client address to 0.0.0.0
            connectedClientAddress = "0.0.0.0";
            Terminated = true;
            // Closing the listening socket makes a blocked Accept throw, and the catch in
            // SocketLoop sees Terminated and leaves the loop.
            newSock.Close();
        }

        #endregion

        #region Public Properties

        public HostTypes ThisHostType
        {
            get { return this.hostType;  }
        }

        public HostTypes HostInControl
        {
            get { return this.hostInControl; }
            set { this.hostInControl = value; }
        }

        // Only allow the reception thread to terminate(read) itself.
        private bool Terminated
        {
            get { return this.terminated; }
            set { this.terminated = value; }
        }

        #endregion

        #region Public Methods

        public void SocketLoop()
        {
            // IPAddress.Any accepts connections on every IPv4 interface. The backlog of 10 only
            // limits connections waiting behind the one being served.
            IPEndPoint listenEndPoint = new IPEndPoint(IPAddress.Any, 12500);

            newSock.Bind(listenEndPoint);
            newSock.Listen(10);

            String dataBuffer = "";
            String responseBuffer = "";
            // The next Accept runs only after the current client's connection is closed, so
            // clients are served one after another.
            while (!Terminated)
            {                
                Socket activeSocket;
                try
                {
                    activeSocket = newSock.Accept();
                }
                catch (Exception)
                {
                    // Disconnect closed the listening socket.
                    if (Terminated)
                    {
                        break;
                    }
                    // Any Accept failure that Disconnect did not cause propagates out of
                    // SocketLoop.
                    throw;
                }

                // Store the client address
                IPEndPoint clientEndPoint = (IPEndPoint)activeSocket.RemoteEndPoint;
                connectedClientAddress = clientEndPoint.Address.ToString();
                
                                   
                // Using a NetworkStream, we can attach StreamReader and StreamWriter
                NetworkStream activeStream = new NetworkStream(activeSocket);
                StreamReader activeReader = new StreamReader(activeStream);
                StreamWriter activeWriter = new StreamWriter(activeStream);

                try
                {
                    // Initially, send the user a hello header
                    activeWriter.WriteLine("Example Scanning Inc. - Remote Command API v1.1");
                    // StreamWriter buffers its output, so each write is flushed or the client
                    // would not receive it.
                    activeWriter.Flush();                               

                    while (!Terminated)
                    {
                        // Wait on incoming data from a client
                        dataBuffer = activeReader.ReadLine();

                        // If this host is being controlled, and the host asks
                        // that host to release control, assume that the job
                        // is done and the remote host is no longer running
                        // because otherwise, we would not be stuck at the 
                        // ReadLine() above.
                        if (dataBuffer == null)
                        {
                            // ReadLine returns null when the client closed the connection. Abort
                            // is raised, then ReleaseHostControl 250 ms later, but only if this
                            // host holds control and Disconnect has not been called. Splitting an
                            // enum name on commas gives a one-element array.
                            if (HostInControl == ThisHostType && !Terminated)
                            {
                               OnInputCommand(ThisHostType, APICommands.Abort.ToString().Split(','));
                               Thread.Sleep(250);
                               OnInputCommand(ThisHostType, APICommands.ReleaseHostControl.ToString().Split(','));
                            }
                            break;
                        }

                        // A special exception to the rule above is the reset command
                        // which resets the controller.
                        if ((dataBuffer == APICommands.HardwareReset.ToString()) 
                             &&
                            (HostInControl == ThisHostType))
                        {
                            // While this host is in control, HardwareReset gets an immediate ACK,
                            // and the command is still forwarded below, so the client reads two
                            // lines: ACK, then the handler's response.
                            activeWriter.WriteLine(APIResponses.ACK.ToString());
                            activeWriter.Flush();
                        }

                        // Handle all user commands
                        responseBuffer = OnTCPInputCommand(dataBuffer);
                        activeWriter.WriteLine(responseBuffer);
                        activeWriter.Flush();                      
                       
                    }                    
                }
                catch (IOException ex)
                {
                    // We've lost communication with the remote host
                    Logging.Instance.Log(Logging.LoggingLevels.ERROR_MESSAGES,
                        "Exception thrown while waiting on a ReadLine in LANHost.");
                    // An IOException, such as a connection reset, is logged and handled like a
                    // clean close: Abort, then ReleaseHostControl, if this host is in control.
                    Logging.Instance.Log(Logging.LoggingLevels.ERROR_MESSAGES,
                        ex.ToString());
                    if (HostInControl == ThisHostType && !Terminated)
                    {
                        OnInputCommand(ThisHostType, APICommands.Abort.ToString().Split(','));
                        Thread.Sleep(250);
                        OnInputCommand(ThisHostType, APICommands.ReleaseHostControl.ToString().Split(','));
                    }                                        
                }

                // After the connection is closed, the outer loop returns to Accept for the next
                // client unless Terminated is set.
                activeWriter.Close();
                activeReader.Close();
                activeStream.Close();
                activeSocket.Close();
            }
        }

        /// <summary>
        /// Example: "MOVE,10" is passed as ["MOVE","10"]. If the handler returns ["OK","10"], the
        /// line sent back is "OK,10". With no subscriber, or a null result, ERROR_SOFTWARE is
        /// returned instead.
        /// </summary>
        public string OnTCPInputCommand(string dataBuffer)
        {
            if (OnInputCommand != null)
            {
                String[] outputStrings = OnInputCommand(ThisHostType, dataBuffer.Split(','));
                if (outputStrings == null) 
                { 
                    return APIResponses.ERROR_SOFTWARE.ToString(); 
                }
                else
                {
                    return string.Join(",", outputStrings);   
                }                
            }
            else
            {
                return APIResponses.ERROR_SOFTWARE.ToString();    
            }
        }

        #endregion       
    }
}
