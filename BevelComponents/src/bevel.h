// The imaging and calibration areas' shared types: constants, the loaded calibration, image
// access, laser peaks, chessboards, plane fits and the native mesh, path and frame holders.
// Everything lives in namespace bevel, apart from the scene's own types.
#pragma once

#include "common.h"

#include <array>
#include <vector>

#include <opencv2/core.hpp>

namespace bevel
{

// The library's constants; OverrideBevelConstants replaces them from the environment.
struct Constants
{
    int frameWidth = 1280;          // the frames the camera calibration applies to
    int frameHeight = 960;
    int boardColumns = 8;           // inner corners of the fixed calibration board (40 corners)
    int boardRows = 5;
    float boardSquareMm = 10.0f;
    int laserThreshold = 30;        // least laser signal (0 to 255) of a laser pixel
    float laserBandMm = 1.5f;       // half width of the laser sheet on a surface
    float cardBottomRowToBedMm = 20.0f;  // bottom corner row above the bed: card on the bed
    float boxBottomRowToBedMm = 60.0f;   // and card on the calibration box
    float leadScrewMinSpanMm = 10.0f;    // least head-height span for a lead screw estimate
};
Constants& GetConstants();

// A pinhole camera with OpenCV's lens model: fx, fy, cx, cy, k1, k2, p1, p2, k3, k4, k5, k6.
struct CameraModel
{
    std::array<double, 12> values{};
    cv::Matx33d Matrix() const;
    cv::Mat Distortion() const;
    // Camera space (x right, y down, z forward) to pixel, with the lens distortion.
    cv::Point2d Project(const cv::Vec3d& p) const;
    // Pixels to normalised, undistorted image coordinates.
    std::vector<cv::Point2f> Undistort(const std::vector<cv::Point2f>& pixels) const;
    static CameraModel FromFloats(const float* twelve);
    // A guess for an uncalibrated camera: focal length the image width, centre in the middle.
    static CameraModel Nominal(int width, int height);
};

// What LoadCameraCalibration and LoadLaserCalibration last loaded.
struct LoadedCalibration
{
    bool hasCamera = false;
    CameraModel camera;
    bool hasLaser = false;
    cv::Vec3d laserNormal;
    cv::Vec3d laserOrigin;
};
LoadedCalibration& Loaded();

// Rows of 8-bit pixels in B, G, R (or A) order. A Format24bppRgb bitmap pads its rows to 4 bytes.
cv::Mat WrapPixels(const void* data, int width, int height, int channels, size_t stride = 0);
size_t BitmapStride(int width);
cv::Mat ToGray(const cv::Mat& image);
// The laser signal of one image: how much red stands above green and blue.
cv::Mat Redness(const cv::Mat& image);
// The laser signal of a pair: red of the laser-on image over red of the laser-off image.
cv::Mat RedGain(const cv::Mat& laserOff, const cv::Mat& laserOn);

// One point a row where the signal peaks at or above threshold: the middle of the peak's run.
std::vector<cv::Point2f> PeakPerRow(const cv::Mat& signal, int threshold);
// Blais-Rioux sub-pixel refinement of a peak near x in row y; x itself when none is found.
float RefinePeak(const cv::Mat& signal, float x, float y);

// Chessboard corners, row by row from the top left of the image; with outside, the board's outer
// corners too (pattern then counts them).
bool FindBoard(const cv::Mat& gray, cv::Size pattern, bool outside, std::vector<cv::Point2f>& corners);
std::vector<cv::Point3f> BoardModel(cv::Size pattern, float square);

// Least-squares plane: unit normal, centroid, RMS distance and the two in-plane spreads.
struct PlaneFit
{
    cv::Vec3d normal;
    cv::Vec3d centroid;
    double rms = 0;
    double spread[2] = {0, 0};
};
PlaneFit FitPlane(const std::vector<cv::Vec3d>& points);
// The point of a laser plane that Scanner.Triangulate reads as its origin: on the camera's x axis.
cv::Vec3d LaserPlaneOrigin(const PlaneFit& plane);

// The bed plane from boards turned on the bed (see EstimateBedPlane).
bool EstimateBed(const std::vector<cv::Vec3d>& points, int boards, int rows, int cols, double bottomRowToBed,
    cv::Vec3d leadScrew, double headHeight, cv::Vec3d& origin, cv::Vec3d& normal);
// The head's direction of travel in camera space from corner tracks (see
// EstimateLeadScrewInCameraSpace).
bool EstimateLeadScrew(const CameraModel& camera, const std::vector<std::vector<cv::Point2f>>& poses,
    const std::vector<double>& heights, double minSpan, cv::Vec3d& direction);

// A mesh as Mesh.Load passes it: nine floats a vertex, three indices, six UV floats and one
// texture id (-1: none) a face.
struct Mesh
{
    std::vector<float> vertices;
    std::vector<int32_t> faces;
    std::vector<float> uvs;
    std::vector<int32_t> textureIds;
    size_t VertexCount() const { return vertices.size() / 9; }
    size_t FaceCount() const { return faces.size() / 3; }
    cv::Vec3d Vertex(size_t i) const { return cv::Vec3d(vertices[9 * i], vertices[9 * i + 1], vertices[9 * i + 2]); }
};

// One world-to-camera pose a frame: x_camera = R(rvec) x_world + tvec.
struct CameraPath
{
    std::vector<cv::Matx33d> rotations;
    std::vector<cv::Vec3d> translations;
    void Add(const float* rvec, const float* tvec);
};

// A chessboard capture of the calibration (CalibrationCapture.cs), with the laser points found on it.
struct LaserPoint
{
    float x, y, luma;
};
struct CalibrationCapture
{
    cv::Size pattern;
    float square = 0;
    int width = 0, height = 0;
    bool found = false;
    std::vector<cv::Point2f> corners;
    float headHeight = 0, bedRotation = 0;
    int32_t step = 0;
    std::vector<LaserPoint> lasers[2];
    // The board's pose (board to camera space) and its normal towards the camera.
    cv::Vec3d rvec, tvec;
    float cardNormal[3] = {0, 0, 0};
    void SetPose(const cv::Vec3d& r, const cv::Vec3d& t);
    // Poses the board through the loaded camera calibration, or a nominal camera without one.
    void Pose();
};

using FramesVector = std::vector<cv::Mat>;
using CameraIntrinsics = std::vector<CameraModel>;

}
