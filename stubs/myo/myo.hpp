// Stand-in for Thalmic Labs' Myo SDK, Myo Connect and the Myo armband, which no registry serves.
// It holds only the members MyoNative.cpp calls. The armband's samples come from the text file that
// the setting MYO_DEVICE names, one sample a line (T is the timestamp in microseconds):
//   orientation T x y z w | accel T x y z | gyro T x y z | emg T e0 e1 e2 e3 e4 e5 e6 e7
// Myo Connect counts as running while that file exists.
#pragma once

#include <chrono>
#include <cstdint>
#include <cstdlib>
#include <filesystem>
#include <fstream>
#include <sstream>
#include <stdexcept>
#include <string>
#include <thread>
#include <vector>

namespace myo {

template <typename T>
class Vector3 {
public:
    Vector3(T x, T y, T z) : _x(x), _y(y), _z(z) {}
    T x() const { return _x; }
    T y() const { return _y; }
    T z() const { return _z; }

private:
    T _x, _y, _z;
};

template <typename T>
class Quaternion {
public:
    Quaternion(T x, T y, T z, T w) : _x(x), _y(y), _z(z), _w(w) {}
    T x() const { return _x; }
    T y() const { return _y; }
    T z() const { return _z; }
    T w() const { return _w; }

private:
    T _x, _y, _z, _w;
};

class Myo {
public:
    enum StreamEmgType { streamEmgDisabled, streamEmgEnabled };
    void setStreamEmg(StreamEmgType type) { _streamEmg = type; }

private:
    friend class Hub;
    StreamEmgType _streamEmg = streamEmgDisabled;
};

class DeviceListener {
public:
    virtual ~DeviceListener() {}
    virtual void onOrientationData(Myo*, uint64_t, const Quaternion<float>&) {}
    virtual void onAccelerometerData(Myo*, uint64_t, const Vector3<float>&) {}
    virtual void onGyroscopeData(Myo*, uint64_t, const Vector3<float>&) {}
    virtual void onEmgData(Myo*, uint64_t, const int8_t*) {}
};

class Hub {
public:
    // throws when Myo Connect is not reachable: MYO_DEVICE unset or its file can't be opened
    explicit Hub(const std::string& applicationIdentifier)
    {
        (void)applicationIdentifier;
        const char* path = std::getenv("MYO_DEVICE");
        if (path == nullptr || !(_file.open(path), _file.is_open())) {
            throw std::runtime_error("Myo Connect is not running");
        }
        _path = path;
    }

    Myo* waitForMyo(unsigned int) { return &_myo; }

    void addListener(DeviceListener* listener) { _listeners.push_back(listener); }

    // reads the file's lines for up to milliseconds, as they are appended; throws once the file is gone
    void run(unsigned int milliseconds)
    {
        auto end = std::chrono::steady_clock::now() + std::chrono::milliseconds(milliseconds);
        while (std::chrono::steady_clock::now() < end) {
            std::string line;
            if (std::getline(_file, line) && !_file.eof()) {
                dispatch(_pending + line);
                _pending.clear();
                continue;
            }
            // at the end of the file: gone means Myo Connect has closed; else keep a part line until the rest is appended
            if (!std::filesystem::exists(_path)) {
                throw std::runtime_error("Myo Connect has closed");
            }
            _pending += line;
            _file.clear();
            std::this_thread::sleep_for(std::chrono::milliseconds(10));
        }
    }

private:
    void dispatch(const std::string& line)
    {
        std::istringstream in(line);
        std::string kind;
        uint64_t timestamp;
        if (!(in >> kind >> timestamp)) {
            return;
        }
        std::vector<float> v;
        for (float value; in >> value;) {
            v.push_back(value);
        }
        int8_t emg[8];
        for (size_t i = 0; i < 8 && i < v.size(); ++i) {
            emg[i] = static_cast<int8_t>(v[i]);
        }
        for (DeviceListener* listener : _listeners) {
            if (kind == "orientation" && v.size() == 4) {
                listener->onOrientationData(&_myo, timestamp, Quaternion<float>(v[0], v[1], v[2], v[3]));
            } else if (kind == "accel" && v.size() == 3) {
                listener->onAccelerometerData(&_myo, timestamp, Vector3<float>(v[0], v[1], v[2]));
            } else if (kind == "gyro" && v.size() == 3) {
                listener->onGyroscopeData(&_myo, timestamp, Vector3<float>(v[0], v[1], v[2]));
            } else if (kind == "emg" && v.size() == 8 && _myo._streamEmg == Myo::streamEmgEnabled) {
                listener->onEmgData(&_myo, timestamp, emg);
            }
        }
    }

    std::string _path;
    std::ifstream _file;
    std::string _pending;
    Myo _myo;
    std::vector<DeviceListener*> _listeners;
};

} // namespace myo
