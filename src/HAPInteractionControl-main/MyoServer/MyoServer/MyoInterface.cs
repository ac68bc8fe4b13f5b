/*
 * Bridges a native sensor library to the TCP channels and CSV logs. The constructor wraps five
 * handlers in delegates, holds them with GCHandles, and passes their function pointers to the
 * native setters; InitMyo then calls native Init, and DeinitMyo calls Deinit and closes the
 * loggers. Each sensor handler copies the native values into a reused array only when its channel
 * has a client or logging is on, then forwards them to the Server's Send methods and writes a CSV
 * row. The status handler sets IsLost, IsMyoConnectOK and LastValidTimestamp, which Server's main
 * loop polls, and forwards one-byte events.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace MyoServer
{
    public class MyoInterface
    {
        // C import functions
        [DllImport("MyoNative", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Init();

        [DllImport("MyoNative", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Deinit();

        [DllImport("MyoNative", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetOrientationCallback(IntPtr functionCallBack);

        [DllImport("MyoNative", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetAccelerometerCallback(IntPtr functionCallBack);

        [DllImport("MyoNative", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetGyroscopeCallback(IntPtr functionCallBack);

        [DllImport("MyoNative", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetEMGCallback(IntPtr functionCallBack);

        [DllImport("MyoNative", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetStatusCallback(IntPtr functionCallBack);
        
        // interface types
        private unsafe delegate void ByteDataCallBack(UInt64 timestamp, Byte* data);

        /// <summary>
        /// Receives a pointer to native floats; the handlers read a fixed count from it: four for
        /// orientation, three for accelerometer and three for gyroscope.
        /// </summary>
        private unsafe delegate void FloatDataCallBack(UInt64 timestamp, float* data);

        /// <summary>
        /// The status values correspond to StatusCodes; StatusDataHandler ignores any other value.
        /// </summary>
        private delegate void StatusDataCallBack(UInt64 timestamp, Int32 status);
        
        // server
        private Server _server;

        // loggers
        private DataLogger _orientationLogger;

        private DataLogger _accelerometerLogger;

        private DataLogger _gyroscopeLogger;

        private DataLogger _emgLogger;
        /// <summary>
        /// Handlers log only when this is true and the matching logger exists, so setting it true
        /// after constructing with logging off still writes nothing.
        /// </summary>
        public bool EnableLogging;

        // delegates (saved as private so .net doesn't garbage collect)
        private FloatDataCallBack _orientationDataCallBack;

        private FloatDataCallBack _accelerometerDataCallBack;

        private FloatDataCallBack _gyroscopeDataCallBack;
        
        private ByteDataCallBack _emgDataCallBack;

        private StatusDataCallBack _statusDataCallBack;

        // gc handles
        private GCHandle _gchOrientaion;

        private GCHandle _gchAccelerometer;

        private GCHandle _gchGyroscope;

        private GCHandle _gchEMG;

        private GCHandle _gchStatus;

        // buffers to keep data from different axes together
        private float[] _orientation;

        private float[] _accel;

        private float[] _gyro;

        private SByte[] _emg;

        // member variables
        public bool IsLost;

        /// <summary>
        /// Starts false and is polled by Server.CheckMyoConnect, which prints on each change.
        /// </summary>
        public bool IsMyoConnectOK;

        /// <summary>
        /// Taken from the status timestamp when the device is lost or the MYO_CONNECT_NOT_CONNECTED
        /// status arrives; Server shows it in its console messages.
        /// </summary>
        public ulong LastValidTimestamp;

        /// <summary>
        /// True once the EMG_DATA event has been sent for the current device session; status
        /// changes clear it so the event is sent again with the next EMG sample.
        /// </summary>
        private bool _dataRxFlag;

        /// <summary>
        /// Registers all five callbacks with the native library before Server.Main calls InitMyo;
        /// with enableLog true, it also opens four CSV files.
        /// </summary>
        public unsafe MyoInterface(Server server, bool enableLog)
        {
            // initlialize 
            _server = server;
            // These array sizes match how many values each handler reads from native memory: 4
            // orientation, 3 accelerometer, 3 gyroscope and 8 EMG.
            _orientation = new float[4];
            _accel = new float[3];
            _gyro = new float[3];
            _emg = new sbyte[8];
            IsLost = false;
            IsMyoConnectOK = false;
            _dataRxFlag = false;

            // create loggers if logging is enabled
            if (enableLog)
            {
                // loggers
                EnableLogging = true;
                _orientationLogger = new DataLogger("Orientation", "Time,MyoTime,x,y,z,w");
                _accelerometerLogger = new DataLogger("Accelerometer", "Time,MyoTime,x,y,z");
                _gyroscopeLogger = new DataLogger("Gyroscope", "Time,MyoTime,x,y,z");
                _emgLogger = new DataLogger("EMG", "Time,MyoTime,pod0,pod1,pod2,pod3,pod4,pod5,pod6,pod7");
            }
            else
            {
                EnableLogging = false;
                _orientationLogger = null;
                _accelerometerLogger = null;
                _gyroscopeLogger = null;
                _emgLogger = null;
            }

            // create callback funcions
            _orientationDataCallBack = new FloatDataCallBack(OrientationDataHandler);
            // GCHandle.Alloc adds a handle that keeps the delegate alive alongside the field,
            // because the native side keeps only a raw pointer that the garbage collector cannot
            // see.
            _gchOrientaion = GCHandle.Alloc(_orientationDataCallBack);
            // Hands the native library a pointer that calls OrientationDataHandler through this
            // delegate.
            SetOrientationCallback(Marshal.GetFunctionPointerForDelegate(_orientationDataCallBack));

            _accelerometerDataCallBack = new FloatDataCallBack(AccelerometerDataHandler);
            _gchAccelerometer = GCHandle.Alloc(_accelerometerDataCallBack);
            SetAccelerometerCallback(Marshal.GetFunctionPointerForDelegate(_accelerometerDataCallBack));

            _gyroscopeDataCallBack = new FloatDataCallBack(GyroscopeDataHandler);
            _gchGyroscope = GCHandle.Alloc(_gyroscopeDataCallBack);
            SetGyroscopeCallback(Marshal.GetFunctionPointerForDelegate(_gyroscopeDataCallBack));

            _emgDataCallBack = new ByteDataCallBack(EMGDataHandler);
            _gchEMG = GCHandle.Alloc(_emgDataCallBack);
            SetEMGCallback(Marshal.GetFunctionPointerForDelegate(_emgDataCallBack));

            _statusDataCallBack = new StatusDataCallBack(StatusDataHandler);
            _gchStatus = GCHandle.Alloc(_statusDataCallBack);
            SetStatusCallback(Marshal.GetFunctionPointerForDelegate(_statusDataCallBack));
        }

        ~MyoInterface()
        {
            _gchOrientaion.Free();
            _gchAccelerometer.Free();
            _gchGyroscope.Free();
            _gchEMG.Free();
        }

        /// <summary>
        /// Server.Main calls this after the constructor has registered the callbacks and after
        /// every channel has started listening.
        /// </summary>
        public void InitMyo()
        {
            Init();
            Server.GlobalLogger.LogTime("Myo Init called");
        }
        
        /// <summary>
        /// Calls native Deinit, then closes each logger that was created; a closed logger ignores
        /// later rows because Logger.Close disables writing.
        /// </summary>
        public void DeinitMyo()
        {
            Deinit();

            if (_orientationLogger != null)
            {
                _orientationLogger.Close();
            }
            if (_accelerometerLogger != null)
            {
                _accelerometerLogger.Close();
            }
            if (_gyroscopeLogger != null)
            {
                _gyroscopeLogger.Close();
            }
            if (_emgLogger != null)
            {
                _emgLogger.Close();
            }
        }

        /// <summary>
        /// Reads four floats from data. When no orientation client is connected and logging is off,
        /// the array keeps its previous values and nothing is sent or written.
        /// </summary>
        private unsafe void OrientationDataHandler(UInt64 timestamp, float* data)
        {
            // if there's a connection, or data logging is enabled, get orientation information
            if (_server.IsOrientConnected() || EnableLogging)
            {
                _orientation[0] = *(data + 0);
                _orientation[1] = *(data + 1);
                _orientation[2] = *(data + 2);
                _orientation[3] = *(data + 3);
            }

            // if there's a connection, send data
            if (_server.IsOrientConnected())
            {
                // SendOrientData copies the values into a new 24-byte packet before returning, so
                // the next sample can overwrite _orientation without altering what was sent.
                _server.SendOrientData(timestamp, _orientation);
            }

            // if logging is enabled, write data to log
            if (EnableLogging && _orientationLogger != null)
            {
                // The row is the device timestamp followed by four values to three decimals
                // (0.70710 becomes 0.707), and LogTime adds the time-of-day column in front to
                // match the Time,MyoTime,x,y,z,w header.
                _orientationLogger.LogTime(String.Format("{0},{1},{2},{3},{4}", timestamp, _orientation[0].ToString("F3"), _orientation[1].ToString("F3"), _orientation[2].ToString("F3"), _orientation[3].ToString("F3")));
            }
        }

        /// <summary>
        /// Same pattern as the orientation handler, with three floats and a 20-byte packet.
        /// </summary>
        private unsafe void AccelerometerDataHandler(UInt64 timestamp, float* data)
        {
            // if there's a connection, or data logging is enabled, get acceleromter information
            if (_server.IsAccelConnected() || EnableLogging)
            {
                _accel[0] = *(data + 0);
                _accel[1] = *(data + 1);
                _accel[2] = *(data + 2);
            }

            // if there's a connection, send data
            if (_server.IsAccelConnected())
            {
                _server.SendAccelData(timestamp, _accel);
            }

            // if logging is enabled, write data to log
            if (EnableLogging && _accelerometerLogger != null)
            {
                _accelerometerLogger.LogTime(String.Format("{0},{1},{2},{3}", timestamp, _accel[0].ToString("F3"), _accel[1].ToString("F3"), _accel[2].ToString("F3")));
            }
        }

        /// <summary>
        /// Same pattern as the accelerometer handler, sent on the gyroscope channel.
        /// </summary>
        private unsafe void GyroscopeDataHandler(UInt64 timestamp, float* data)
        {
            // if there's a connection, or data logging is enabled, get gryoscope information
            if (_server.IsGyroConnected() || EnableLogging)
            {
                _gyro[0] = *(data + 0);
                _gyro[1] = *(data + 1);
                _gyro[2] = *(data + 2);
            }
            
            // if there's a connection, send data
            if (_server.IsGyroConnected())
            {
                _server.SendGyroData(timestamp, _gyro);
            }

            // if logging is enabled, write data to log
            if (EnableLogging && _gyroscopeLogger != null)
            {
                _gyroscopeLogger.LogTime(String.Format("{0},{1},{2},{3}", timestamp, _gyro[0].ToString("F3"), _gyro[1].ToString("F3"), _gyro[2].ToString("F3")));
            }
        }

        /// <summary>
        /// Reads eight bytes and reinterprets each as signed; for example, raw 200 becomes -56 and
        /// raw 5 stays 5.
        /// </summary>
        private unsafe void EMGDataHandler(UInt64 timestamp, Byte* data)
        {
            // if there's a connection, or data logging is enabled, get emg information
            if (_server.IsEmgConnected() || EnableLogging)
            {
                _emg[0] = (SByte)(*(data + 0));
                _emg[1] = (SByte)(*(data + 1));
                _emg[2] = (SByte)(*(data + 2));
                _emg[3] = (SByte)(*(data + 3));
                _emg[4] = (SByte)(*(data + 4));
                _emg[5] = (SByte)(*(data + 5));
                _emg[6] = (SByte)(*(data + 6));
                _emg[7] = (SByte)(*(data + 7));
            }
            
            // if there's a connection, send data
            if (_server.IsEmgConnected())
            {
                // SendEMGData casts back to byte, so the wire carries the raw bits again (-56 is
                // sent as 200).
                _server.SendEMGData(timestamp, _emg);

                // if this is the first reception of data, send signal
                if ((_dataRxFlag == false) && _server.IsEventConnected())
                {
                    _dataRxFlag = true;
                    _server.SendEventData((byte)EventCodes.EMG_DATA);
                }
            }
            
            // if logging is enabled, write data to log
            if (EnableLogging && _emgLogger != null)
            {
                // The CSV holds the signed values, so it shows -56 where the wire carried 200.
                _emgLogger.LogTime(String.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8}", timestamp, _emg[0], _emg[1], _emg[2], _emg[3], _emg[4], _emg[5], _emg[6], _emg[7]));
            }
        }

        /// <summary>
        /// Maps native status codes to flags polled by Server and to one-byte events; a status
        /// outside StatusCodes falls through the switch with no effect.
        /// </summary>
        private void StatusDataHandler(UInt64 timestamp, Int32 status)
        {
            switch (status)
            {
                // Myo connected
                case (int)StatusCodes.MYO_CONNECTED:
                    Server.GlobalLogger.LogTime("Connected to the myo device");
                    IsLost = false;
                    // Clearing the flag makes the next EMG sample announce EMG_DATA again for the
                    // new device session.
                    _dataRxFlag = false;
                    if (_server.IsEventConnected())
                    {
                        _server.SendEventData((byte)EventCodes.MYO_DEVICE_CONNECTED);
                    }
                    break;

                // Myo disconnected
                case (int)StatusCodes.MYO_LOST_CONNECTION:
                    Server.GlobalLogger.LogTime(String.Format("No data received from the myo device since {0}, attempting reconnection...", timestamp));
                    IsLost = true;
                    _dataRxFlag = false;
                    // Kept for Server.CheckMyoConnection, which prints this value when it sees
                    // IsLost turn true.
                    LastValidTimestamp = timestamp;
                    if (_server.IsEventConnected())
                    {
                        _server.SendEventData((byte)EventCodes.MYO_DEVICE_DISCONNECTED);
                    }
                    break;

                // Connection to MyoConnect
                case (int)StatusCodes.MYO_CONNECT_CONNECTED:
                    Server.GlobalLogger.LogTime("Connected to the MyoConnect application");
                    // Unlike the other cases, this one leaves _dataRxFlag and LastValidTimestamp
                    // unchanged.
                    IsMyoConnectOK = true;
                    if (_server.IsEventConnected())
                    {
                        _server.SendEventData((byte)EventCodes.MYO_CONNECT_CONNECTED);
                    }
                    break;

                // Disconnection from MyoConnect
                case (int)StatusCodes.MYO_CONNECT_NOT_CONNECTED:
                    Server.GlobalLogger.LogTime(String.Format("Couldn't connect to the MyoConnect application, last timestamp {0}", timestamp));
                    IsMyoConnectOK = false;
                    _dataRxFlag = false;
                    // Server.CheckMyoConnect prints this value when IsMyoConnectOK falls back to
                    // false.
                    LastValidTimestamp = timestamp;
                    if (_server.IsEventConnected())
                    {
                        _server.SendEventData((byte)EventCodes.MYO_CONNECT_DISCONNECTED);
                    }
                    break;

            }
        }
    }
}
