// Camera: a device stand-in (no camera here). It serves the image files of the folder named by
// FENVOTRO_CAMERA_IMAGES, in name order and over again, as 1280x960 frames of 3 bytes a pixel
// in B, G, R order (the memory order of a 24-bit RGB bitmap), at a steady frame rate.
#include "common.h"

#include <opencv2/imgcodecs.hpp>
#include <opencv2/imgproc.hpp>

#include <algorithm>
#include <chrono>
#include <cstdlib>
#include <cstring>
#include <filesystem>
#include <memory>
#include <mutex>
#include <string>
#include <thread>
#include <vector>

namespace
{
const int kWidth = 1280;
const int kHeight = 960;
const double kFramesPerSecond = 30.0;

using Clock = std::chrono::steady_clock;

struct StandInCamera
{
    std::vector<std::string> files;
    size_t next = 0;
    int exposure = 0;
    int grabMode = 0;
    bool feeding = false;
    Clock::time_point nextFrameDue;
};

std::mutex cameraLock;
std::unique_ptr<StandInCamera> camera;

// The image files of the folder that OpenCV can read, in name order.
std::vector<std::string> ListImages(const char* folder)
{
    std::vector<std::string> files;
    std::error_code error;
    if (!folder || !std::filesystem::is_directory(folder, error))
    {
        return files;
    }
    for (const auto& entry : std::filesystem::directory_iterator(folder, error))
    {
        if (entry.is_regular_file(error) && cv::haveImageReader(entry.path().string()))
        {
            files.push_back(entry.path().string());
        }
    }
    std::sort(files.begin(), files.end());
    return files;
}
}

// The stand-in camera is device 0; it is there while its folder holds an image.
BEVEL_API void* Connect(int32_t devnumber)
{
    std::lock_guard<std::mutex> guard(cameraLock);
    camera.reset();
    std::vector<std::string> files = ListImages(std::getenv("FENVOTRO_CAMERA_IMAGES"));
    if (devnumber != 0 || files.empty())
    {
        return nullptr;
    }
    camera = std::make_unique<StandInCamera>();
    camera->files = std::move(files);
    return camera.get();
}

BEVEL_API void StartFeed()
{
    std::lock_guard<std::mutex> guard(cameraLock);
    if (camera && !camera->feeding)
    {
        camera->feeding = true;
        camera->nextFrameDue = Clock::now();
    }
}

BEVEL_API void StopFeed()
{
    std::lock_guard<std::mutex> guard(cameraLock);
    if (camera)
    {
        camera->feeding = false;
    }
}

// 0 once connected, as the managed side reads it.
BEVEL_API int32_t CameraReady()
{
    std::lock_guard<std::mutex> guard(cameraLock);
    return camera ? 0 : 1;
}

BEVEL_API void ExposureSet(int32_t value)
{
    std::lock_guard<std::mutex> guard(cameraLock);
    if (camera)
    {
        camera->exposure = value;
    }
}

BEVEL_API int32_t GetExposure()
{
    std::lock_guard<std::mutex> guard(cameraLock);
    return camera ? camera->exposure : 0;
}

// The rate frames are served at while the feed runs; 0 when it doesn't.
BEVEL_API double FPS()
{
    std::lock_guard<std::mutex> guard(cameraLock);
    return camera && camera->feeding ? kFramesPerSecond : 0.0;
}

BEVEL_API int32_t Grab(int32_t mode)
{
    std::lock_guard<std::mutex> guard(cameraLock);
    if (!camera)
    {
        return 0;
    }
    camera->grabMode = mode;
    return 1;
}

// Stand-in only: the grab mode last given, so a test can see what the caller asked for.
BEVEL_API int32_t CameraGrabMode()
{
    std::lock_guard<std::mutex> guard(cameraLock);
    return camera ? camera->grabMode : -1;
}

// Fills the caller's buffer (1280 x 960 x 3 bytes) with the next frame, waiting for its turn.
BEVEL_API int32_t Read(uint8_t* image)
{
    std::lock_guard<std::mutex> guard(cameraLock);
    if (!camera || !camera->feeding || !image)
    {
        return 0;
    }
    std::this_thread::sleep_until(camera->nextFrameDue);
    auto period = std::chrono::duration_cast<Clock::duration>(
        std::chrono::duration<double>(1.0 / kFramesPerSecond));
    camera->nextFrameDue = Clock::now() + period;

    const std::string& file = camera->files[camera->next];
    camera->next = (camera->next + 1) % camera->files.size();
    cv::Mat frame = cv::imread(file, cv::IMREAD_COLOR);
    if (frame.empty())
    {
        return 0;
    }
    if (frame.cols != kWidth || frame.rows != kHeight)
    {
        cv::resize(frame, frame, cv::Size(kWidth, kHeight), 0, 0, cv::INTER_AREA);
    }
    // OpenCV keeps B, G, R, as the bitmap does.
    cv::Mat target(kHeight, kWidth, CV_8UC3, image);
    frame.copyTo(target);
    return 1;
}

BEVEL_API void DestroyCamera()
{
    std::lock_guard<std::mutex> guard(cameraLock);
    camera.reset();
}
