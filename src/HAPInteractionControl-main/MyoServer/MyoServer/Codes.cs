namespace MyoServer
{
    // status codes reported by the native layer
    enum StatusCodes
    {
        MYO_CONNECTED = 1,
        MYO_LOST_CONNECTION = 2,
        MYO_CONNECT_CONNECTED = 3,
        MYO_CONNECT_NOT_CONNECTED = 4
    }

    // event codes sent to clients on the event channel
    enum EventCodes
    {
        /// <summary>
        /// Values 1 to 4 match StatusCodes one to one. EMG_DATA has no status counterpart.
        /// </summary>
        MYO_DEVICE_CONNECTED = 1,
        MYO_DEVICE_DISCONNECTED = 2,
        MYO_CONNECT_CONNECTED = 3,
        MYO_CONNECT_DISCONNECTED = 4,
        EMG_DATA = 5
    }
}
