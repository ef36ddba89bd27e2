// Plane fits and the scanner's geometry: bed plane, laser planes and mask, lead screw direction.
#include "bevel.h"

#include <algorithm>
#include <cmath>
#include <limits>

#include <opencv2/calib3d.hpp>

namespace bevel
{

// The right singular vector of the smallest singular value: the direction rows are most nearly
// perpendicular to.
static cv::Vec3d NullDirection(const cv::Mat& rows, cv::Mat* singular = nullptr)
{
    cv::SVD svd(rows, cv::SVD::FULL_UV);
    if (singular)
    {
        *singular = svd.w;
    }
    return cv::Vec3d(svd.vt.row(2));
}

PlaneFit FitPlane(const std::vector<cv::Vec3d>& points)
{
    PlaneFit fit;
    if (points.size() < 3)
    {
        return fit;
    }
    for (const cv::Vec3d& p : points)
    {
        fit.centroid += p / static_cast<double>(points.size());
    }
    cv::Mat centred(static_cast<int>(points.size()), 3, CV_64F);
    for (size_t i = 0; i < points.size(); ++i)
    {
        cv::Vec3d d = points[i] - fit.centroid;
        for (int c = 0; c < 3; ++c)
        {
            centred.at<double>(static_cast<int>(i), c) = d[c];
        }
    }
    cv::Mat w;
    fit.normal = NullDirection(centred, &w);
    double n = std::sqrt(static_cast<double>(points.size()));
    fit.spread[0] = w.at<double>(0) / n;
    fit.spread[1] = w.at<double>(1) / n;
    fit.rms = w.at<double>(2) / n;
    return fit;
}

cv::Vec3d LaserPlaneOrigin(const PlaneFit& plane)
{
    // Triangulate takes the origin's dot product with a normal whose y and z it flipped, which
    // holds for a point with y and z zero.
    if (std::fabs(plane.normal[0]) < 1e-3)
    {
        return plane.centroid;
    }
    return cv::Vec3d(plane.normal.dot(plane.centroid) / plane.normal[0], 0, 0);
}

bool EstimateBed(const std::vector<cv::Vec3d>& input, int boards, int rows, int cols, double bottomRowToBed,
    cv::Vec3d leadScrew, double headHeight, cv::Vec3d& origin, cv::Vec3d& normal)
{
    int perBoard = rows * cols;
    if (boards < 2 || perBoard < 2 || static_cast<int>(input.size()) != boards * perBoard)
    {
        return false;
    }
    // Into the camera space of head height zero.
    std::vector<cv::Vec3d> points;
    for (const cv::Vec3d& p : input)
    {
        points.push_back(p + leadScrew * headHeight);
    }
    // Each corner turns on a circle about the bed axis: its offsets from its mean are
    // perpendicular to the axis.
    cv::Mat offsets(boards * perBoard, 3, CV_64F);
    for (int j = 0; j < perBoard; ++j)
    {
        cv::Vec3d mean;
        for (int b = 0; b < boards; ++b)
        {
            mean += points[b * perBoard + j] / static_cast<double>(boards);
        }
        for (int b = 0; b < boards; ++b)
        {
            cv::Vec3d d = points[b * perBoard + j] - mean;
            for (int c = 0; c < 3; ++c)
            {
                offsets.at<double>(b * perBoard + j, c) = d[c];
            }
        }
    }
    normal = NullDirection(offsets);
    // Up: the way the head rises, or up in the image when the lead screw is not known.
    if (cv::norm(leadScrew) > 0 ? normal.dot(leadScrew) < 0 : normal[1] > 0)
    {
        normal = -normal;
    }
    // The bed lies bottomRowToBed below the lowest corner row.
    double bottom = std::numeric_limits<double>::max();
    for (int r = 0; r < rows; ++r)
    {
        double height = 0;
        for (int b = 0; b < boards; ++b)
        {
            for (int c = 0; c < cols; ++c)
            {
                height += normal.dot(points[b * perBoard + r * cols + c]);
            }
        }
        bottom = std::min(bottom, height / (boards * cols));
    }
    double bedLevel = bottom - bottomRowToBed;
    // Every point of the axis is as far from a corner's positions on each board: for board b and
    // board 0, 2 (p_b - p_0) . a = |p_b|^2 - |p_0|^2; the last row puts a on the bed.
    cv::Mat A((boards - 1) * perBoard + 1, 3, CV_64F), rhs(A.rows, 1, CV_64F);
    double scale = 0;
    for (int b = 1; b < boards; ++b)
    {
        for (int j = 0; j < perBoard; ++j)
        {
            int row = (b - 1) * perBoard + j;
            cv::Vec3d pb = points[b * perBoard + j], p0 = points[j];
            cv::Vec3d d = 2 * (pb - p0);
            for (int c = 0; c < 3; ++c)
            {
                A.at<double>(row, c) = d[c];
            }
            rhs.at<double>(row) = pb.dot(pb) - p0.dot(p0);
            scale += cv::norm(d);
        }
    }
    scale = scale / (A.rows - 1) + 1;
    for (int c = 0; c < 3; ++c)
    {
        A.at<double>(A.rows - 1, c) = scale * normal[c];
    }
    rhs.at<double>(A.rows - 1) = scale * bedLevel;
    cv::Mat a;
    if (!cv::solve(A, rhs, a, cv::DECOMP_SVD))
    {
        return false;
    }
    origin = cv::Vec3d(a);
    return true;
}

bool EstimateLeadScrew(const CameraModel& camera, const std::vector<std::vector<cv::Point2f>>& poses,
    const std::vector<double>& heights, double minSpan, cv::Vec3d& direction)
{
    if (poses.size() < 2 || poses.size() != heights.size() || poses[0].size() < 2)
    {
        return false;
    }
    auto range = std::minmax_element(heights.begin(), heights.end());
    if (*range.second - *range.first < minSpan)
    {
        return false;
    }
    std::vector<std::vector<cv::Point2f>> normalised;
    for (const auto& pose : poses)
    {
        normalised.push_back(camera.Undistort(pose));
    }
    // As the head rises along u, each corner moves on a line through u's vanishing point: the
    // lines l satisfy l . u = 0.
    size_t corners = poses[0].size();
    cv::Mat lines(static_cast<int>(corners), 3, CV_64F);
    for (size_t j = 0; j < corners; ++j)
    {
        cv::Mat track(static_cast<int>(poses.size()), 3, CV_64F);
        for (size_t i = 0; i < poses.size(); ++i)
        {
            track.at<double>(static_cast<int>(i), 0) = normalised[i][j].x;
            track.at<double>(static_cast<int>(i), 1) = normalised[i][j].y;
            track.at<double>(static_cast<int>(i), 2) = 1;
        }
        cv::Vec3d line = NullDirection(track);
        line /= std::hypot(line[0], line[1]);
        for (int c = 0; c < 3; ++c)
        {
            lines.at<double>(static_cast<int>(j), c) = line[c];
        }
    }
    direction = NullDirection(lines);
    // A corner m moves by (m u_z - u_xy) / depth per millimetre of height.
    size_t low = range.first - heights.begin(), high = range.second - heights.begin();
    double sense = 0;
    for (size_t j = 0; j < corners; ++j)
    {
        cv::Point2d m = normalised[low][j], moved = normalised[high][j] - normalised[low][j];
        sense += moved.x * (m.x * direction[2] - direction[0]) + moved.y * (m.y * direction[2] - direction[1]);
    }
    if (sense < 0)
    {
        direction = -direction;
    }
    return true;
}

}

using namespace bevel;

namespace
{
void Write(float* out, const cv::Vec3d& v)
{
    for (int c = 0; c < 3; ++c)
    {
        out[c] = static_cast<float>(v[c]);
    }
}
}

// The bed from numBoards boards of rows x cols corners (camera space, x, y, z each) turned on the
// bed at head height headHeightAtCapture: the normal is the turning axis pointing up, the origin
// the axis point on the bed, distBottomBoardRowToBed below the lowest corner row.
BEVEL_API void EstimateBedPlane(const float* points, int32_t numBoards, int32_t rows, int32_t cols,
    float distBottomBoardRowToBed, float leadScrewNormalX, float leadScrewNormalY, float leadScrewNormalZ,
    float headHeightAtCapture, float* bedOrigin, float* bedNormal)
{
    std::vector<cv::Vec3d> input;
    for (int32_t i = 0; i < numBoards * rows * cols; ++i)
    {
        input.emplace_back(points[3 * i], points[3 * i + 1], points[3 * i + 2]);
    }
    cv::Vec3d origin, normal;
    cv::Vec3d leadScrew(leadScrewNormalX, leadScrewNormalY, leadScrewNormalZ);
    if (!EstimateBed(input, numBoards, rows, cols, distBottomBoardRowToBed, leadScrew, headHeightAtCapture, origin, normal))
    {
        origin = normal = cv::Vec3d();
    }
    Write(bedOrigin, origin);
    Write(bedNormal, normal);
}

// The plane through laser points (x, y, z each): a unit normal pointing away from the camera and
// the plane's point on the camera's x axis.
BEVEL_API void EstimateLaserPlane(const float* points, int32_t numPoints, float* laserPlaneOrigin, float* laserPlaneNormal)
{
    std::vector<cv::Vec3d> input;
    for (int32_t i = 0; i < numPoints; ++i)
    {
        input.emplace_back(points[3 * i], points[3 * i + 1], points[3 * i + 2]);
    }
    PlaneFit fit = FitPlane(input);
    if (fit.normal.dot(fit.centroid) < 0)
    {
        fit.normal = -fit.normal;
    }
    Write(laserPlaneOrigin, input.size() < 3 ? cv::Vec3d() : LaserPlaneOrigin(fit));
    Write(laserPlaneNormal, fit.normal);
}

// 255 where a pixel maps (through the row-major image-to-board homography, in millimetres) into the
// upper or lower half of the calibration board's corner grid, 0 elsewhere.
BEVEL_API void GenerateLaserPointMask(int32_t width, int32_t height, const float* imageToBoard, int32_t isUpperPass,
    uint8_t* mask)
{
    const Constants& c = GetConstants();
    double boardWidth = (c.boardColumns - 1) * c.boardSquareMm, boardHeight = (c.boardRows - 1) * c.boardSquareMm;
    double top = isUpperPass ? 0 : boardHeight / 2, bottom = isUpperPass ? boardHeight / 2 : boardHeight;
    const float* h = imageToBoard;
    for (int32_t y = 0; y < height; ++y)
    {
        for (int32_t x = 0; x < width; ++x)
        {
            double w = h[6] * x + h[7] * y + h[8];
            double bx = (h[0] * x + h[1] * y + h[2]) / w, by = (h[3] * x + h[4] * y + h[5]) / w;
            bool inside = bx >= 0 && bx <= boardWidth && by >= top && by <= bottom;
            mask[static_cast<size_t>(y) * width + x] = inside ? 255 : 0;
        }
    }
}

// The unit direction, in camera space, in which the head rises, from the same board corners seen at
// numAngles head heights (rows corners a pose, x and y each) through the camera (twelve floats);
// zero when the heights span less than head_height_thresh millimetres.
BEVEL_API void EstimateLeadScrewInCameraSpace(const float* intrinsics, int32_t numAngles, int32_t rows,
    const float* imagePoints, const double* heights, double headHeightThresh, float* leadScrewNormal)
{
    std::vector<std::vector<cv::Point2f>> poses(numAngles);
    for (int32_t i = 0; i < numAngles; ++i)
    {
        for (int32_t j = 0; j < rows; ++j)
        {
            poses[i].emplace_back(imagePoints[2 * (i * rows + j)], imagePoints[2 * (i * rows + j) + 1]);
        }
    }
    cv::Vec3d direction;
    if (!EstimateLeadScrew(CameraModel::FromFloats(intrinsics), poses, std::vector<double>(heights, heights + numAngles),
            headHeightThresh, direction))
    {
        direction = cv::Vec3d();
    }
    Write(leadScrewNormal, direction);
}
