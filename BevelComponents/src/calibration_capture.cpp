// CalibrationCapture: a chessboard image's corners, bed angle, head height and laser points, and its file form.
#include "bevel.h"

#include <algorithm>
#include <cmath>
#include <fstream>
#include <locale>
#include <string>

#include <opencv2/calib3d.hpp>

namespace bevel
{

void CalibrationCapture::SetPose(const cv::Vec3d& r, const cv::Vec3d& t)
{
    rvec = r;
    tvec = t;
    cv::Matx33d R;
    cv::Rodrigues(rvec, R);
    cv::Vec3d normal(R(0, 2), R(1, 2), R(2, 2));
    if (normal.dot(tvec) > 0)
    {
        normal = -normal;
    }
    for (int c = 0; c < 3; ++c)
    {
        cardNormal[c] = static_cast<float>(normal[c]);
    }
}

void CalibrationCapture::Pose()
{
    if (!found)
    {
        return;
    }
    CameraModel camera = Loaded().hasCamera ? Loaded().camera : CameraModel::Nominal(width, height);
    cv::Vec3d r, t;
    cv::solvePnP(BoardModel(pattern, square), corners, cv::Mat(camera.Matrix()), camera.Distortion(), r, t);
    SetPose(r, t);
}

}

using namespace bevel;

namespace
{
CalibrationCapture* Make(int32_t patternW, int32_t patternH, float squareSize)
{
    CalibrationCapture* capture = new CalibrationCapture();
    capture->pattern = cv::Size(patternW, patternH);
    capture->square = squareSize;
    return capture;
}
}

// Finds the patternW x patternH inner corners of a board in an image of numChannels 8-bit channels.
BEVEL_API CalibrationCapture* CreateCalibrationCapture(int32_t patternW, int32_t patternH, float squareSize,
    const uint8_t* image, int32_t imageWidth, int32_t imageHeight, int32_t numChannels, float platterAngle,
    float headHeightmm)
{
    CalibrationCapture* capture = Make(patternW, patternH, squareSize);
    capture->width = imageWidth;
    capture->height = imageHeight;
    capture->bedRotation = platterAngle;
    capture->headHeight = headHeightmm;
    capture->found = FindBoard(ToGray(WrapPixels(image, imageWidth, imageHeight, numChannels)), capture->pattern, false,
        capture->corners);
    capture->Pose();
    return capture;
}

BEVEL_API CalibrationCapture* CreateCalibrationCaptureWithoutImage(int32_t patternW, int32_t patternH, float squareSize)
{
    return Make(patternW, patternH, squareSize);
}

BEVEL_API void DisposeCalibrationCapture(CalibrationCapture* capture)
{
    delete capture;
}

BEVEL_API int32_t GetFound(CalibrationCapture* capture)
{
    return capture->found;
}

BEVEL_API void SetHeadHeight(CalibrationCapture* capture, float value)
{
    capture->headHeight = value;
}

BEVEL_API float GetHeadHeight(CalibrationCapture* capture)
{
    return capture->headHeight;
}

BEVEL_API void SetBedRotation(CalibrationCapture* capture, float value)
{
    capture->bedRotation = value;
}

BEVEL_API float GetBedRotation(CalibrationCapture* capture)
{
    return capture->bedRotation;
}

BEVEL_API void SetStep(CalibrationCapture* capture, int32_t value)
{
    capture->step = value;
}

BEVEL_API int32_t GetStep(CalibrationCapture* capture)
{
    return capture->step;
}

// The board's unit normal in camera space, pointing at the camera (zero when no board was found).
BEVEL_API const float* GetCardNormal(CalibrationCapture* capture)
{
    return capture->cardNormal;
}

// How far (degrees) the board must turn about the vertical to face the camera square on; positive
// when its normal leans towards the image's right.
BEVEL_API float GetCheckboardRotationToViewpointParallel(CalibrationCapture* capture)
{
    const float* n = capture->cardNormal;
    return capture->found ? static_cast<float>(std::atan2(n[0], -n[2]) * 180.0 / CV_PI) : 0.0f;
}

// Adds the points of laser 1 or 2: one a row where laser-on red stands above laser-off red,
// refined to sub-pixel, with the laser-on luma there.
BEVEL_API void AddLaserPoints2D(CalibrationCapture* capture, const uint8_t* imgLaserOff, const uint8_t* imgLaserOn,
    int32_t laserNumber, int32_t imgWidth, int32_t imgHeight, int32_t numChannels)
{
    if (laserNumber != 1 && laserNumber != 2)
    {
        return;
    }
    cv::Mat on = WrapPixels(imgLaserOn, imgWidth, imgHeight, numChannels);
    cv::Mat signal = RedGain(WrapPixels(imgLaserOff, imgWidth, imgHeight, numChannels), on);
    cv::Mat luma = ToGray(on);
    for (const cv::Point2f& p : PeakPerRow(signal, GetConstants().laserThreshold))
    {
        float x = RefinePeak(signal, p.x, p.y);
        capture->lasers[laserNumber - 1].push_back({x, p.y, static_cast<float>(luma.at<uint8_t>(cvRound(p.y), cvRound(p.x)))});
    }
}

// Reverses the order of each laser's points.
BEVEL_API void ReverseLaserPoints2D(CalibrationCapture* capture)
{
    for (auto& points : capture->lasers)
    {
        std::reverse(points.begin(), points.end());
    }
}

// The mean laser-on luma (0 to 255) at all laser points; 0 without any.
BEVEL_API int32_t GetLumaAtLaserPoints(CalibrationCapture* capture)
{
    double sum = 0;
    size_t count = 0;
    for (const auto& points : capture->lasers)
    {
        for (const LaserPoint& p : points)
        {
            sum += p.luma;
            ++count;
        }
    }
    return count ? static_cast<int32_t>(std::lround(sum / count)) : 0;
}

BEVEL_API int32_t LaserPointsCount(CalibrationCapture* capture, int32_t laserNumber)
{
    return laserNumber == 1 || laserNumber == 2 ? static_cast<int32_t>(capture->lasers[laserNumber - 1].size()) : 0;
}

// A text file: a line of names and values for the board, image size and bed, the corners one a line,
// then each laser's points (x, y, luma) one a line.
BEVEL_API void WriteToFile(CalibrationCapture* capture, const char* path)
{
    std::ofstream out(path);
    out.imbue(std::locale::classic());
    out.precision(9);
    out << "pattern " << capture->pattern.width << ' ' << capture->pattern.height << " square " << capture->square
        << " size " << capture->width << ' ' << capture->height << " found " << capture->found << " headHeight "
        << capture->headHeight << " bedRotation " << capture->bedRotation << " step " << capture->step << '\n';
    out << "corners " << capture->corners.size() << '\n';
    for (const cv::Point2f& p : capture->corners)
    {
        out << p.x << ' ' << p.y << '\n';
    }
    for (int n = 0; n < 2; ++n)
    {
        out << "laser" << n + 1 << ' ' << capture->lasers[n].size() << '\n';
        for (const LaserPoint& p : capture->lasers[n])
        {
            out << p.x << ' ' << p.y << ' ' << p.luma << '\n';
        }
    }
}

// Reads what WriteToFile wrote into this capture; a file that can't be read leaves it as it was.
BEVEL_API void ReadFromFile(CalibrationCapture* capture, const char* path)
{
    std::ifstream in(path);
    in.imbue(std::locale::classic());
    CalibrationCapture read;
    std::string name;
    size_t count = 0;
    in >> name >> read.pattern.width >> read.pattern.height >> name >> read.square >> name >> read.width >> read.height >>
        name >> read.found >> name >> read.headHeight >> name >> read.bedRotation >> name >> read.step >> name >> count;
    read.corners.resize(in ? count : 0);
    for (cv::Point2f& p : read.corners)
    {
        in >> p.x >> p.y;
    }
    for (auto& points : read.lasers)
    {
        in >> name >> count;
        points.resize(in ? count : 0);
        for (LaserPoint& p : points)
        {
            in >> p.x >> p.y >> p.luma;
        }
    }
    if (!in)
    {
        return;
    }
    *capture = read;
    capture->Pose();
}
