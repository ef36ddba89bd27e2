// Chessboard corners and camera calibration with OpenCV, for LorroVel.CameraCalibration.
#include "bevel.h"

#include <algorithm>
#include <cmath>

#include <opencv2/calib3d.hpp>
#include <opencv2/imgproc.hpp>

namespace bevel
{

std::vector<cv::Point3f> BoardModel(cv::Size pattern, float square)
{
    std::vector<cv::Point3f> model;
    for (int r = 0; r < pattern.height; ++r)
    {
        for (int c = 0; c < pattern.width; ++c)
        {
            model.emplace_back(c * square, r * square, 0.0f);
        }
    }
    return model;
}

bool FindBoard(const cv::Mat& gray, cv::Size pattern, bool outside, std::vector<cv::Point2f>& corners)
{
    cv::Size inner = outside ? cv::Size(pattern.width - 2, pattern.height - 2) : pattern;
    corners.clear();
    if (inner.width < 2 || inner.height < 2 ||
        !cv::findChessboardCorners(gray, inner, corners, cv::CALIB_CB_ADAPTIVE_THRESH | cv::CALIB_CB_NORMALIZE_IMAGE))
    {
        corners.clear();
        return false;
    }
    // OpenCV may start at either end of the board; start at the top left.
    if (corners.front().x + corners.front().y > corners.back().x + corners.back().y)
    {
        std::reverse(corners.begin(), corners.end());
    }
    double spacing = cv::norm(corners[1] - corners[0]);
    for (size_t i = 1; i < corners.size(); ++i)
    {
        if (i % inner.width)
        {
            spacing = std::min(spacing, cv::norm(corners[i] - corners[i - 1]));
        }
    }
    int window = std::max(2, std::min(10, static_cast<int>(spacing * 0.4)));
    const cv::TermCriteria criteria(cv::TermCriteria::EPS | cv::TermCriteria::COUNT, 40, 0.01);
    cv::cornerSubPix(gray, corners, cv::Size(window, window), cv::Size(-1, -1), criteria);
    if (!outside)
    {
        return true;
    }
    // The outer corners: predicted through the inner grid's homography, then refined.
    std::vector<cv::Point2f> grid;
    for (int r = 1; r <= inner.height; ++r)
    {
        for (int c = 1; c <= inner.width; ++c)
        {
            grid.emplace_back(static_cast<float>(c), static_cast<float>(r));
        }
    }
    cv::Mat homography = cv::findHomography(grid, corners);
    std::vector<cv::Point2f> full, predicted;
    for (cv::Point3f p : BoardModel(pattern, 1.0f))
    {
        full.emplace_back(p.x, p.y);
    }
    cv::perspectiveTransform(full, predicted, homography);
    std::vector<cv::Point2f> refined = predicted;
    cv::cornerSubPix(gray, refined, cv::Size(window, window), cv::Size(-1, -1), criteria);
    for (size_t i = 0; i < full.size(); ++i)
    {
        int c = static_cast<int>(full[i].x), r = static_cast<int>(full[i].y);
        bool isInner = c > 0 && r > 0 && c <= inner.width && r <= inner.height;
        full[i] = isInner ? corners[(r - 1) * inner.width + (c - 1)]
                          : (cv::norm(refined[i] - predicted[i]) < window ? refined[i] : predicted[i]);
    }
    corners = full;
    return true;
}

}

using namespace bevel;

namespace
{
// LorroVel.CameraCalibration packs 40 corners an image.
const int MaxCorners = 40;
}

// The corners of the calibration board (the constants' pattern and square size) in a 24-bit
// bitmap: at most 40, x and y each, with the board model in millimetres, x, y and z each. With
// detectOutsideCorners the pattern counts the board's outer corners as well.
BEVEL_API int32_t findChessboardCorners(const uint8_t* frame, int32_t width, int32_t height, float* imagePoints,
    float* modelPoints, int32_t detectOutsideCorners)
{
    const Constants& c = GetConstants();
    cv::Size pattern(c.boardColumns, c.boardRows);
    std::vector<cv::Point2f> corners;
    if (!FindBoard(ToGray(WrapPixels(frame, width, height, 3, BitmapStride(width))), pattern, detectOutsideCorners != 0, corners))
    {
        return 0;
    }
    std::vector<cv::Point3f> model = BoardModel(pattern, c.boardSquareMm);
    int count = std::min(static_cast<int>(corners.size()), MaxCorners);
    for (int i = 0; i < count; ++i)
    {
        imagePoints[2 * i] = corners[i].x;
        imagePoints[2 * i + 1] = corners[i].y;
        modelPoints[3 * i] = model[i].x;
        modelPoints[3 * i + 1] = model[i].y;
        modelPoints[3 * i + 2] = model[i].z;
    }
    return count;
}

// Calibrates from 40 corners an image: fx, fy, cx, cy, eight distortion coefficients (k1, k2, p1, p2,
// k3, k4, k5, k6) and a rotation and translation vector an image; returns the RMS reprojection
// error in pixels.
BEVEL_API double calibrateCamera(int32_t numImages, const float* imagePoints, const float* modelPoints, int32_t width,
    int32_t height, double* intrinsics, double* distortion, double* rvecs, double* tvecs)
{
    std::vector<std::vector<cv::Point2f>> image(numImages);
    std::vector<std::vector<cv::Point3f>> model(numImages);
    for (int i = 0; i < numImages; ++i)
    {
        for (int j = 0; j < MaxCorners; ++j)
        {
            const float* p = imagePoints + 2 * (i * MaxCorners + j);
            const float* m = modelPoints + 3 * (i * MaxCorners + j);
            image[i].emplace_back(p[0], p[1]);
            model[i].emplace_back(m[0], m[1], m[2]);
        }
    }
    cv::Mat camera, coefficients;
    std::vector<cv::Mat> rotations, translations;
    double error = cv::calibrateCamera(model, image, cv::Size(width, height), camera, coefficients, rotations, translations);
    intrinsics[0] = camera.at<double>(0, 0);
    intrinsics[1] = camera.at<double>(1, 1);
    intrinsics[2] = camera.at<double>(0, 2);
    intrinsics[3] = camera.at<double>(1, 2);
    for (int j = 0; j < 8; ++j)
    {
        distortion[j] = j < static_cast<int>(coefficients.total()) ? coefficients.at<double>(j) : 0.0;
    }
    for (int i = 0; i < numImages; ++i)
    {
        for (int c = 0; c < 3; ++c)
        {
            rvecs[3 * i + c] = rotations[i].at<double>(c);
            tvecs[3 * i + c] = translations[i].at<double>(c);
        }
    }
    return error;
}
