// Laser line detection: image access, laser signals, peaks per row, Blais-Rioux refinement and slice normals.
#include "bevel.h"

#include <cmath>
#include <limits>

#include <opencv2/imgproc.hpp>

namespace bevel
{

cv::Mat WrapPixels(const void* data, int width, int height, int channels, size_t stride)
{
    return cv::Mat(height, width, CV_8UC(channels), const_cast<void*>(data),
        stride ? stride : static_cast<size_t>(width) * channels);
}

size_t BitmapStride(int width)
{
    return (static_cast<size_t>(width) * 3 + 3) & ~static_cast<size_t>(3);
}

cv::Mat ToGray(const cv::Mat& image)
{
    cv::Mat gray;
    if (image.channels() == 1)
    {
        gray = image.clone();
    }
    else
    {
        cv::cvtColor(image, gray, image.channels() == 4 ? cv::COLOR_BGRA2GRAY : cv::COLOR_BGR2GRAY);
    }
    return gray;
}

static cv::Mat Channel(const cv::Mat& image, int index)
{
    cv::Mat out;
    cv::extractChannel(image, out, image.channels() == 1 ? 0 : index);
    out.convertTo(out, CV_32F);
    return out;
}

cv::Mat Redness(const cv::Mat& image)
{
    if (image.channels() == 1)
    {
        return Channel(image, 0);
    }
    cv::Mat red = Channel(image, 2) - 0.5 * (Channel(image, 0) + Channel(image, 1));
    return cv::max(red, 0.0);
}

cv::Mat RedGain(const cv::Mat& laserOff, const cv::Mat& laserOn)
{
    cv::Mat gain = Channel(laserOn, 2) - Channel(laserOff, 2);
    return cv::max(gain, 0.0);
}

std::vector<cv::Point2f> PeakPerRow(const cv::Mat& signal, int threshold)
{
    std::vector<cv::Point2f> peaks;
    for (int y = 0; y < signal.rows; ++y)
    {
        const float* row = signal.ptr<float>(y);
        int best = 0;
        for (int x = 1; x < signal.cols; ++x)
        {
            if (row[x] > row[best])
            {
                best = x;
            }
        }
        if (row[best] < threshold)
        {
            continue;
        }
        int end = best;
        while (end + 1 < signal.cols && row[end + 1] == row[best])
        {
            ++end;
        }
        peaks.emplace_back((best + end) / 2.0f, static_cast<float>(y));
    }
    return peaks;
}

float RefinePeak(const cv::Mat& signal, float x, float y)
{
    int row = cvRound(y), xi = cvRound(x);
    if (row < 0 || row >= signal.rows || xi < 3 || xi > signal.cols - 4)
    {
        return x;
    }
    const float* s = signal.ptr<float>(row);
    auto g = [s](int i) { return s[i - 2] + s[i - 1] - s[i + 1] - s[i + 2]; };
    float refined = x;
    float nearest = std::numeric_limits<float>::max();
    for (int i = xi - 1; i <= xi; ++i)
    {
        float a = g(i), b = g(i + 1);
        if (a <= 0 && b > 0)
        {
            float at = i - a / (b - a);
            if (std::fabs(at - x) < nearest)
            {
                nearest = std::fabs(at - x);
                refined = at;
            }
        }
    }
    return refined;
}

}

using namespace bevel;

namespace
{
// The points handed back stay valid until the next call on the same thread.
thread_local std::vector<float> returned;

int32_t Return(const std::vector<float>& values, float** out)
{
    returned = values;
    *out = returned.data();
    return static_cast<int32_t>(values.size() / 2);
}

bool Valid(const float* p)
{
    return p && !std::isnan(p[0]) && !std::isnan(p[1]) && !std::isnan(p[2]);
}
}

// One point a row (x, y) on a vertical laser line of a 24-bit image.
BEVEL_API int32_t GetLaserPointsVertical(const uint8_t* imageData, int32_t width, int32_t height, float** items)
{
    cv::Mat signal = Redness(WrapPixels(imageData, width, height, 3));
    std::vector<float> values;
    for (const cv::Point2f& p : PeakPerRow(signal, GetConstants().laserThreshold))
    {
        values.push_back(p.x);
        values.push_back(p.y);
    }
    return Return(values, items);
}

// The given maxima refined to sub-pixel x, in the same order; a NaN pair stays NaN.
BEVEL_API int32_t BlaisRioux(const float* points, int32_t count, const uint8_t* imageData, int32_t width, int32_t height,
    float** outItems)
{
    cv::Mat signal = Redness(WrapPixels(imageData, width, height, 3));
    std::vector<float> values(2 * static_cast<size_t>(count));
    for (int32_t i = 0; i < count; ++i)
    {
        float x = points[2 * i], y = points[2 * i + 1];
        bool missing = std::isnan(x) || std::isnan(y);
        values[2 * i] = missing ? x : RefinePeak(signal, x, y);
        values[2 * i + 1] = y;
    }
    return Return(values, outItems);
}

// A normal for each point of the centre slice (three floats a point, NaN for none) from its
// neighbours in the slice and in the slices beside it, turned towards the camera.
BEVEL_API void EstimateNormalsForSlice(int32_t count, const float* left, const float* center, const float* right,
    const float* cameraPosition, float* normalsOut)
{
    const cv::Vec3d camera(cameraPosition[0], cameraPosition[1], cameraPosition[2]);
    auto at = [count](const float* slice, int i) -> const float* {
        return slice && i >= 0 && i < count && Valid(slice + 3 * i) ? slice + 3 * i : nullptr;
    };
    auto vec = [](const float* p) { return cv::Vec3d(p[0], p[1], p[2]); };
    for (int32_t i = 0; i < count; ++i)
    {
        float* out = normalsOut + 3 * i;
        const float* c = at(center, i);
        if (!c)
        {
            out[0] = out[1] = out[2] = std::numeric_limits<float>::quiet_NaN();
            continue;
        }
        const float* up = at(center, i + 1);
        const float* down = at(center, i - 1);
        const float* r = at(right, i);
        const float* l = at(left, i);
        cv::Vec3d along = vec(up ? up : c) - vec(down ? down : c);
        cv::Vec3d across = vec(r ? r : c) - vec(l ? l : c);
        cv::Vec3d toCamera = camera - vec(c);
        cv::Vec3d normal = across.cross(along);
        if (cv::norm(normal) < 1e-12)
        {
            normal = toCamera;
        }
        if (normal.dot(toCamera) < 0)
        {
            normal = -normal;
        }
        normal /= std::max(cv::norm(normal), 1e-12);
        out[0] = static_cast<float>(normal[0]);
        out[1] = static_cast<float>(normal[1]);
        out[2] = static_cast<float>(normal[2]);
    }
}
