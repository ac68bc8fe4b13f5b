/*
 * Runs the console program. Main creates the global CSV log, five loopback TCP channels (EMG,
 * accelerometer, gyroscope, orientation and events on ports 30100 to 30104) and the device
 * interface, starts them, then polls until '~' is typed. The interface calls back into the Send
 * methods, each of which packs an 8-byte timestamp and the sensor values into a fixed-size buffer
 * for the matching DataConnection; the Is*Connected methods let the interface skip channels that
 * have no client. The Check methods compare remembered flags with the live state, so console
 * messages print only when a connection or device state changes.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace MyoServer
{
    public class Server
    {
        // global logging
        public static DataLogger GlobalLogger;

        // interface
        private MyoInterface _interface;

        /// <summary>
        /// Only the '~' key in Main clears this, which ends the polling loop.
        /// </summary>
        private bool _running;

        private DataConnection _emgConnection;

        private DataConnection _accelConnection;

        private DataConnection _gyroConnection;

        private DataConnection _orientConnection;

        private DataConnection _eventConnection;

        private static void Main(string[] args)
        {
            // logs
            GlobalLogger = new DataLogger("Server", "Time,Event");

            Server server = new Server();

            // log
            GlobalLogger.LogTime("Started");

            // channel connections
            server._emgConnection = new DataConnection(30100);
            // Each constructor binds its port right away, so a port that is already taken fails
            // here, before any thread starts.
            server._accelConnection = new DataConnection(30101);
            server._gyroConnection = new DataConnection(30102);
            server._orientConnection = new DataConnection(30103);
            server._eventConnection = new DataConnection(30104);

            // start thalmic interface
            server._interface = new MyoInterface(server, true);
            server._running = true;

            // start new threads
            server._emgConnection.Start();
            server._accelConnection.Start();
            server._gyroConnection.Start();
            server._orientConnection.Start();
            server._eventConnection.Start();
            // InitMyo comes last, after the constructor registered the callbacks and every channel
            // started, so the handlers find all five connections already set.
            server._interface.InitMyo();

            // print instructions
            try
            {
                Console.WriteLine("MyoServer started. Press '~' to close application.");
                Console.WriteLine("Waiting for clients to connect...");
            }
            catch
            {
            }

            // wait for key press to stop
            ConsoleKeyInfo key;
            // These locals hold the last reported state for each check, so each console line
            // prints only on a change.
            bool emg = false;
            bool accel = false;
            bool gyro = false;
            bool orient = false;
            bool evnt = false;
            bool lost = false;
            bool connect = false;

            // The loop polls continuously; client connections and device status show up here only
            // as flag changes made by the accept threads and the status callback.
            while (server._running)
            {
                // wait for connection
                server.CheckDataConnection(ref emg, server._emgConnection, "EMG");
                server.CheckDataConnection(ref accel, server._accelConnection, "Accelerometer");
                server.CheckDataConnection(ref gyro, server._gyroConnection, "Gyroscope");
                server.CheckDataConnection(ref orient, server._orientConnection, "Orientation");
                server.CheckDataConnection(ref evnt, server._eventConnection, "Event");

                // wait for data outage
                server.CheckMyoConnection(ref lost);

                // check for myo connect
                server.CheckMyoConnect(ref connect);

                // wait for key press
                try
                {
                    // KeyAvailable keeps the loop from blocking; the try ignores the exception
                    // these console calls throw when input is redirected.
                    if (Console.KeyAvailable)
                    {
                        key = Console.ReadKey();
                        if (key.KeyChar == '~')
                        {
                            server._running = false;
                        }
                    }
                }
                catch
                {
                }
            }

            // Once GlobalLogger.Close below has run, logging is disabled, so the Disconnecting
            // messages from the Stop calls are not written.
            GlobalLogger.LogTime("Closing");

            if (GlobalLogger != null)
            {
                GlobalLogger.Close();
            }

            // Stop closes each client and listening socket without reconnecting; a thread still
            // blocked in Accept ends when its listening socket closes.
            server._emgConnection.Stop();
            server._accelConnection.Stop();
            server._gyroConnection.Stop();
            server._orientConnection.Stop();
            server._eventConnection.Stop();
            // Native Deinit runs last, and then the per-sensor CSV files close.
            server._interface.DeinitMyo();
        }

        /// <summary>
        /// Packet layout is bytes 0 to 7 for the timestamp and bytes 8 to 15 for the eight EMG
        /// values, 16 bytes in all. BitConverter uses the machine's byte order, which is
        /// little-endian on x86 and x64.
        /// </summary>
        public void SendEMGData(UInt64 timestamp, SByte[] data)
        {
            Byte[] bytes;
            Byte[] buff = new Byte[16];

            // timestamp
            bytes = BitConverter.GetBytes(timestamp);
            buff[0] = bytes[0];
            buff[1] = bytes[1];
            buff[2] = bytes[2];
            buff[3] = bytes[3];
            buff[4] = bytes[4];
            buff[5] = bytes[5];
            buff[6] = bytes[6];
            buff[7] = bytes[7];

            // emg
            buff[8] = (Byte)data[0];
            buff[9] = (Byte)data[1];
            buff[10] = (Byte)data[2];
            buff[11] = (Byte)data[3];
            buff[12] = (Byte)data[4];
            buff[13] = (Byte)data[5];
            buff[14] = (Byte)data[6];
            buff[15] = (Byte)data[7];

            // send
            _emgConnection.SendData(buff);
        }

        /// <summary>
        /// Layout is an 8-byte timestamp followed by three 4-byte floats at offsets 8, 12 and 16,
        /// giving 8 + 3 × 4 = 20 bytes.
        /// </summary>
        public void SendAccelData(UInt64 timestamp, float[] data)
        {
            Byte[] bytes;
            Byte[] buff = new Byte[20];

            // timestamp
            bytes = BitConverter.GetBytes(timestamp);
            buff[0] = bytes[0];
            buff[1] = bytes[1];
            buff[2] = bytes[2];
            buff[3] = bytes[3];
            buff[4] = bytes[4];
            buff[5] = bytes[5];
            buff[6] = bytes[6];
            buff[7] = bytes[7];

            // acceleration data
            bytes = BitConverter.GetBytes(data[0]);
            buff[8] = bytes[0];
            buff[9] = bytes[1];
            buff[10] = bytes[2];
            buff[11] = bytes[3];

            bytes = BitConverter.GetBytes(data[1]);
            buff[12] = bytes[0];
            buff[13] = bytes[1];
            buff[14] = bytes[2];
            buff[15] = bytes[3];

            bytes = BitConverter.GetBytes(data[2]);
            buff[16] = bytes[0];
            buff[17] = bytes[1];
            buff[18] = bytes[2];
            buff[19] = bytes[3];
           

            // send
            _accelConnection.SendData(buff);
        }

        /// <summary>
        /// Same 20-byte layout as SendAccelData, sent on the gyroscope channel.
        /// </summary>
        public void SendGyroData(UInt64 timestamp, float[] data)
        {
            Byte[] bytes;
            Byte[] buff = new Byte[20];

            // timestamp
            bytes = BitConverter.GetBytes(timestamp);
            buff[0] = bytes[0];
            buff[1] = bytes[1];
            buff[2] = bytes[2];
            buff[3] = bytes[3];
            buff[4] = bytes[4];
            buff[5] = bytes[5];
            buff[6] = bytes[6];
            buff[7] = bytes[7];

            // gryo data
            bytes = BitConverter.GetBytes(data[0]);
            buff[8] = bytes[0];
            buff[9] = bytes[1];
            buff[10] = bytes[2];
            buff[11] = bytes[3];

            bytes = BitConverter.GetBytes(data[1]);
            buff[12] = bytes[0];
            buff[13] = bytes[1];
            buff[14] = bytes[2];
            buff[15] = bytes[3];

            bytes = BitConverter.GetBytes(data[2]);
            buff[16] = bytes[0];
            buff[17] = bytes[1];
            buff[18] = bytes[2];
            buff[19] = bytes[3];

            // send
            _gyroConnection.SendData(buff);
        }

        /// <summary>
        /// An 8-byte timestamp plus four floats at offsets 8, 12, 16 and 20, giving 8 + 4 × 4 = 24
        /// bytes.
        /// </summary>
        public void SendOrientData(UInt64 timestamp, float[] data)
        {
            Byte[] bytes;
            Byte[] buff = new Byte[24];

            // timestamp
            bytes = BitConverter.GetBytes(timestamp);
            buff[0] = bytes[0];
            buff[1] = bytes[1];
            buff[2] = bytes[2];
            buff[3] = bytes[3];
            buff[4] = bytes[4];
            buff[5] = bytes[5];
            buff[6] = bytes[6];
            buff[7] = bytes[7];

            // orientation data
            bytes = BitConverter.GetBytes(data[0]);
            buff[8] = bytes[0];
            buff[9] = bytes[1];
            buff[10] = bytes[2];
            buff[11] = bytes[3];

            bytes = BitConverter.GetBytes(data[1]);
            buff[12] = bytes[0];
            buff[13] = bytes[1];
            buff[14] = bytes[2];
            buff[15] = bytes[3];

            bytes = BitConverter.GetBytes(data[2]);
            buff[16] = bytes[0];
            buff[17] = bytes[1];
            buff[18] = bytes[2];
            buff[19] = bytes[3];

            bytes = BitConverter.GetBytes(data[3]);
            buff[20] = bytes[0];
            buff[21] = bytes[1];
            buff[22] = bytes[2];
            buff[23] = bytes[3];

            // send
            _orientConnection.SendData(buff);
        }

        /// <summary>
        /// Each event is a single byte holding an EventCodes value; for example, 5 follows the
        /// first EMG sample.
        /// </summary>
        public void SendEventData(byte eventType)
        {
            Byte[] buff = new Byte[1];

            buff[0] = eventType;

            // send
            _eventConnection.SendData(buff);
        }

        /// <summary>
        /// The handlers call these before each send; SendData checks the flag again, so a client
        /// that drops between the two calls just causes that packet to be skipped.
        /// </summary>
        public bool IsEmgConnected()
        {
            return _emgConnection.IsConnected;
        }

        public bool IsAccelConnected()
        {
            return _accelConnection.IsConnected;
        }

        public bool IsGyroConnected()
        {
            return _gyroConnection.IsConnected;
        }

        public bool IsOrientConnected()
        {
            return _orientConnection.IsConnected;
        }

        public bool IsEventConnected()
        {
            return _eventConnection.IsConnected;
        }

       
        /// <summary>
        /// For example, with connected false and the EMG channel now connected, this prints "EMG
        /// data source connected." and sets connected to true; the reverse change prints the
        /// disconnected line, and nothing prints while the state holds.
        /// </summary>
        private void CheckDataConnection(ref bool connected, DataConnection connection, string dataType)
        {
            // not connected yet
            if (connected == false)
            {
                // newly connected
                if (connection.IsConnected == true)
                {
                    connected = true;
                    Console.WriteLine(String.Format("{0} data source connected.", dataType));
                }
            }

            // or just disconnected
            else if ((connected == true) && (connection.IsConnected == false))
            {
                connected = false;
                Console.WriteLine(String.Format("{0} data source disconnected.", dataType));
            }
        }

        /// <summary>
        /// Edge-triggered like CheckDataConnection; the lost message shows LastValidTimestamp, the
        /// device timestamp captured with the MYO_LOST_CONNECTION status.
        /// </summary>
        private void CheckMyoConnection(ref bool lost)
        {
            // connection lost ?
            if (lost == false)
            {
                if (_interface.IsLost == true)
                {
                    lost = true;
                    Console.WriteLine(String.Format("No data received from the myo since {0}, attempting reconnection...", _interface.LastValidTimestamp));
                }
            }

            // or connection reestablished
            else if (_interface.IsLost == false)
            {
                lost = false;
                Console.WriteLine("Connection to the myo has been reestablished");
            }
        }

        /// <summary>
        /// Starts from false, so the first MYO_CONNECT_CONNECTED status prints the established line
        /// and a later MYO_CONNECT_NOT_CONNECTED prints the failure line; a NOT_CONNECTED status
        /// that arrives first prints nothing, since the flag is already false.
        /// </summary>
        private void CheckMyoConnect(ref bool itsOK)
        {
            // connection established ?
            if (itsOK == false)
            {
                if (_interface.IsMyoConnectOK == true)
                {
                    itsOK = true;
                    Console.WriteLine("Established connection with MyoConnect");
                }
            }

            // or connection lost
            else if (_interface.IsMyoConnectOK == false)
            {
                itsOK = false;
                Console.WriteLine(String.Format("Could not communicate with MyoConnect since {0}, please check it is running", _interface.LastValidTimestamp));
            }
        }
    }
}
