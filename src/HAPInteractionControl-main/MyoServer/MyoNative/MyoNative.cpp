// MyoNative: the native layer MyoInterface.cs reaches through P/Invoke. A hub thread drives the
// Myo SDK and hands the armband's data and its status (StatusCodes in Codes.cs) to the callbacks.
#include <atomic>
#include <chrono>
#include <cstdint>
#include <exception>
#include <thread>

#include <myo/myo.hpp>

#ifdef _WIN32
#define MYONATIVE_API extern "C" __declspec(dllexport)
#else
#define MYONATIVE_API extern "C"
#endif

typedef void (*FloatDataCallBack)(uint64_t timestamp, float* data);
typedef void (*ByteDataCallBack)(uint64_t timestamp, uint8_t* data);
typedef void (*StatusDataCallBack)(uint64_t timestamp, int32_t status);

enum StatusCodes
{
    MYO_CONNECTED = 1,
    MYO_LOST_CONNECTION = 2,
    MYO_CONNECT_CONNECTED = 3,
    MYO_CONNECT_NOT_CONNECTED = 4
};

static FloatDataCallBack orientationCallBack = nullptr;
static FloatDataCallBack accelerometerCallBack = nullptr;
static FloatDataCallBack gyroscopeCallBack = nullptr;
static ByteDataCallBack emgCallBack = nullptr;
static StatusDataCallBack statusCallBack = nullptr;

static std::atomic<bool> running(false);
static std::thread hubThread;

// no data for this long counts as a lost armband
static const std::chrono::milliseconds dataTimeout(1000);

class DataListener : public myo::DeviceListener
{
public:
    uint64_t lastTimestamp = 0;
    bool lost = false;
    std::chrono::steady_clock::time_point lastDataTime;

    void Report(int32_t status)
    {
        if (statusCallBack != nullptr)
        {
            statusCallBack(lastTimestamp, status);
        }
    }

    // reports the armband lost once per outage
    void CheckData()
    {
        if (!lost && std::chrono::steady_clock::now() - lastDataTime > dataTimeout)
        {
            lost = true;
            Report(MYO_LOST_CONNECTION);
        }
    }

    void onOrientationData(myo::Myo*, uint64_t timestamp, const myo::Quaternion<float>& rotation) override
    {
        float data[4] = { rotation.x(), rotation.y(), rotation.z(), rotation.w() };
        OnData(timestamp, orientationCallBack, data);
    }

    void onAccelerometerData(myo::Myo*, uint64_t timestamp, const myo::Vector3<float>& accel) override
    {
        float data[3] = { accel.x(), accel.y(), accel.z() };
        OnData(timestamp, accelerometerCallBack, data);
    }

    void onGyroscopeData(myo::Myo*, uint64_t timestamp, const myo::Vector3<float>& gyro) override
    {
        float data[3] = { gyro.x(), gyro.y(), gyro.z() };
        OnData(timestamp, gyroscopeCallBack, data);
    }

    void onEmgData(myo::Myo*, uint64_t timestamp, const int8_t* emg) override
    {
        uint8_t data[8];
        for (int i = 0; i < 8; i++)
        {
            data[i] = static_cast<uint8_t>(emg[i]);
        }
        OnData(timestamp, emgCallBack, data);
    }

private:
    template <typename T>
    void OnData(uint64_t timestamp, void (*callBack)(uint64_t, T*), T* data)
    {
        lastTimestamp = timestamp;
        lastDataTime = std::chrono::steady_clock::now();
        if (lost)
        {
            lost = false;
            Report(MYO_CONNECTED);
        }
        if (callBack != nullptr)
        {
            callBack(timestamp, data);
        }
    }
};

static void HubThreadFunc()
{
    DataListener listener;
    bool connectLost = false;

    while (running)
    {
        try
        {
            myo::Hub hub("com.hapinteractioncontrol.myoserver");
            connectLost = false;
            listener.Report(MYO_CONNECT_CONNECTED);

            myo::Myo* myo = nullptr;
            while (running && myo == nullptr)
            {
                myo = hub.waitForMyo(1000);
            }
            if (myo == nullptr)
            {
                break;
            }
            myo->setStreamEmg(myo::Myo::streamEmgEnabled);
            hub.addListener(&listener);
            listener.lost = false;
            listener.lastDataTime = std::chrono::steady_clock::now();
            listener.Report(MYO_CONNECTED);

            while (running)
            {
                hub.run(50);
                listener.CheckData();
            }
        }
        catch (const std::exception&)
        {
            // Myo Connect not reachable, or gone: report once per outage and retry about once a second
            if (!connectLost)
            {
                connectLost = true;
                listener.Report(MYO_CONNECT_NOT_CONNECTED);
            }
            for (int i = 0; i < 10 && running; i++)
            {
                std::this_thread::sleep_for(std::chrono::milliseconds(100));
            }
        }
    }
}

MYONATIVE_API void Init()
{
    running = true;
    hubThread = std::thread(HubThreadFunc);
}

MYONATIVE_API void Deinit()
{
    running = false;
    if (hubThread.joinable())
    {
        hubThread.join();
    }
}

MYONATIVE_API void SetOrientationCallback(FloatDataCallBack callBack)
{
    orientationCallBack = callBack;
}

MYONATIVE_API void SetAccelerometerCallback(FloatDataCallBack callBack)
{
    accelerometerCallBack = callBack;
}

MYONATIVE_API void SetGyroscopeCallback(FloatDataCallBack callBack)
{
    gyroscopeCallBack = callBack;
}

MYONATIVE_API void SetEMGCallback(ByteDataCallBack callBack)
{
    emgCallBack = callBack;
}

MYONATIVE_API void SetStatusCallback(StatusDataCallBack callBack)
{
    statusCallBack = callBack;
}
