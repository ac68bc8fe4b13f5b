/*
 * Serves one local TCP client per channel. The constructor binds a loopback port, and Start
 * launches a thread that listens and blocks on Accept. Once a client is accepted, SendData writes
 * whole packets to it. A failed send calls HandleDisconnect, which closes the client socket and,
 * unless Stop has cleared the reconnect flag, calls Start again so the same port waits for the
 * next client. Stop clears that flag first, so HandleDisconnect closes the listening socket
 * instead.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MyoServer
{
    class DataConnection
    {
        /// <summary>
        /// Read by Server from other threads; it is set only after Accept returns and is cleared on
        /// any disconnect.
        /// </summary>
        public bool IsConnected;

        private bool _autoReconnect;

        private Thread _thread;

        private Socket _listenSocket;

        private Socket _commSocket;
       
        private Int32 _portNumber;

        public DataConnection(Int32 portNumber)
        {
            IsConnected = false;
            _autoReconnect = true;
            _portNumber = portNumber;

            IPEndPoint serverEp = new IPEndPoint(IPAddress.Parse("127.0.0.1"), _portNumber);
            _listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _listenSocket.Bind(serverEp);
        }

        public void Start()
        {
            Server.GlobalLogger.LogTime(String.Format("Start connection to port {0}", _portNumber));
            _thread = new Thread(new ThreadStart(ConnectionThreadFunc));
            _thread.Start();
        }

        public void Stop()
        {
            _autoReconnect = false;
            HandleDisconnect();
        }

        private void ConnectionThreadFunc()
        {
            // With a backlog of 1 and a single Accept, this thread serves exactly one client and
            // then exits, so a second client is not accepted until the first is dropped.
            _listenSocket.Listen(1);
            IsConnected = false;
            
            try
            {
                _commSocket = _listenSocket.Accept();
                IsConnected = true;
                Server.GlobalLogger.LogTime(String.Format("Connected to port {0}", _portNumber));
            }
            catch
            {
            }
        }

        public void SendData(byte[] data)
        {
            if (IsConnected && _commSocket != null)
            {
                try
                {
                    _commSocket.Send(data, data.Length, SocketFlags.None);
                }
                catch
                {
                    // Any send error, such as the client having closed its end, is treated as a
                    // disconnect.
                    HandleDisconnect();
                }
            }
        }

        private void HandleDisconnect()
        {
            Server.GlobalLogger.LogTime(String.Format("Disconnecting from port {0}", _portNumber));
            IsConnected = false;
            
            if (_commSocket != null)
            {
                try
                {
                    if (_commSocket.Connected)
                    {
                        _commSocket.Shutdown(SocketShutdown.Both);
                    }
                    _commSocket.Close();
                }
                catch
                {
                }
                _commSocket = null;
            }

            // autoReconnect indicates that the application has not finished so reconnect
            if (_autoReconnect)
            {
                Server.GlobalLogger.LogTime(String.Format("Reconnecting to port {0}", _portNumber));
                Start();
            }
            // application has finished so stop listening
            else
            {
                if (_listenSocket != null)
                {
                    _listenSocket.Close();
                    _listenSocket = null;
                }
            }
        }
    }
}
