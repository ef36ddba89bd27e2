// The library's constants and their overrides, the loaded camera and laser calibration, and the camera model.
#include "bevel.h"

#include <cstdlib>
#include <string>

#include <opencv2/calib3d.hpp>

namespace bevel
{

Constants& GetConstants()
{
    static Constants constants;
    return constants;
}

LoadedCalibration& Loaded()
{
    static LoadedCalibration loaded;
    return loaded;
}

cv::Matx33d CameraModel::Matrix() const
{
    return cv::Matx33d(values[0], 0, values[2], 0, values[1], values[3], 0, 0, 1);
}

cv::Mat CameraModel::Distortion() const
{
    cv::Mat d(1, 8, CV_64F);
    for (int i = 0; i < 8; ++i)
    {
        d.at<double>(i) = values[4 + i];
    }
    return d;
}

cv::Point2d CameraModel::Project(const cv::Vec3d& p) const
{
    double x = p[0] / p[2], y = p[1] / p[2];
    double k1 = values[4], k2 = values[5], p1 = values[6], p2 = values[7];
    double k3 = values[8], k4 = values[9], k5 = values[10], k6 = values[11];
    double r2 = x * x + y * y, r4 = r2 * r2, r6 = r4 * r2;
    double radial = (1 + k1 * r2 + k2 * r4 + k3 * r6) / (1 + k4 * r2 + k5 * r4 + k6 * r6);
    double xd = x * radial + 2 * p1 * x * y + p2 * (r2 + 2 * x * x);
    double yd = y * radial + p1 * (r2 + 2 * y * y) + 2 * p2 * x * y;
    return cv::Point2d(values[0] * xd + values[2], values[1] * yd + values[3]);
}

std::vector<cv::Point2f> CameraModel::Undistort(const std::vector<cv::Point2f>& pixels) const
{
    std::vector<cv::Point2f> out;
    if (!pixels.empty())
    {
        cv::undistortPoints(pixels, out, cv::Mat(Matrix()), Distortion());
    }
    return out;
}

CameraModel CameraModel::FromFloats(const float* twelve)
{
    CameraModel model;
    for (int i = 0; i < 12; ++i)
    {
        model.values[i] = twelve[i];
    }
    return model;
}

CameraModel CameraModel::Nominal(int width, int height)
{
    CameraModel model;
    model.values[0] = model.values[1] = width;
    model.values[2] = width / 2.0;
    model.values[3] = height / 2.0;
    return model;
}

}

using namespace bevel;

// Each constant can be replaced by an environment variable of its name (BEVEL_FRAME_WIDTH, ...);
// returns how many were replaced.
BEVEL_API int32_t OverrideBevelConstants()
{
    Constants& c = GetConstants();
    struct Entry
    {
        const char* name;
        int* integer;
        float* real;
    };
    const Entry entries[] = {
        {"BEVEL_FRAME_WIDTH", &c.frameWidth, nullptr},
        {"BEVEL_FRAME_HEIGHT", &c.frameHeight, nullptr},
        {"BEVEL_BOARD_COLUMNS", &c.boardColumns, nullptr},
        {"BEVEL_BOARD_ROWS", &c.boardRows, nullptr},
        {"BEVEL_BOARD_SQUARE_MM", nullptr, &c.boardSquareMm},
        {"BEVEL_LASER_THRESHOLD", &c.laserThreshold, nullptr},
        {"BEVEL_LASER_BAND_MM", nullptr, &c.laserBandMm},
        {"BEVEL_CARD_BOTTOM_ROW_TO_BED_MM", nullptr, &c.cardBottomRowToBedMm},
        {"BEVEL_BOX_BOTTOM_ROW_TO_BED_MM", nullptr, &c.boxBottomRowToBedMm},
        {"BEVEL_LEAD_SCREW_MIN_SPAN_MM", nullptr, &c.leadScrewMinSpanMm},
    };
    int32_t replaced = 0;
    for (const Entry& e : entries)
    {
        const char* text = std::getenv(e.name);
        if (!text || !*text)
        {
            continue;
        }
        char* end = nullptr;
        double value = std::strtod(text, &end);
        if (*end != 0)
        {
            continue;
        }
        if (e.integer)
        {
            *e.integer = static_cast<int>(value);
        }
        else
        {
            *e.real = static_cast<float>(value);
        }
        ++replaced;
    }
    return replaced;
}

BEVEL_API int32_t Calibration_FrameWidth()
{
    return GetConstants().frameWidth;
}

BEVEL_API int32_t Calibration_FrameHeight()
{
    return GetConstants().frameHeight;
}

BEVEL_API void LoadCameraCalibration(float fx, float fy, float cx, float cy, float k1, float k2, float p1, float p2,
    float k3, float k4, float k5, float k6)
{
    const float values[12] = {fx, fy, cx, cy, k1, k2, p1, p2, k3, k4, k5, k6};
    Loaded().camera = CameraModel::FromFloats(values);
    Loaded().hasCamera = true;
}

BEVEL_API void LoadLaserCalibration(float nx, float ny, float nz, float px, float py, float pz)
{
    cv::Vec3d normal(nx, ny, nz);
    double length = cv::norm(normal);
    Loaded().laserNormal = length > 0 ? normal / length : normal;
    Loaded().laserOrigin = cv::Vec3d(px, py, pz);
    Loaded().hasLaser = length > 0;
}
