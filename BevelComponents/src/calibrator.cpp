// The Calibrator: camera, lead screw, bed, motor divisor and both laser planes from the included captures.
//
// Steps and the captures they take (a step without the captures it needs reports false):
// - camera: every capture with its board found, at least three;
// - lead screw: the found captures of one bed angle, the angle with the most head heights;
// - bed: the found captures of one head height, the height with the most bed angles (at least two);
// - motor divisor: the board's measured turn against the commanded bed angles of those captures;
// - laser n: the points of laser n that fall on posed boards, from at least two captures.
// Vectors are in the camera space of head height zero (x right, y down, z forward, millimetres).
#include "bevel.h"

#include <cmath>
#include <map>
#include <set>

#include <opencv2/calib3d.hpp>

namespace bevel
{
struct CalibrationResults
{
    float bed[6] = {};        // normal, origin
    double motorDivisor = 1;
    float camera[12] = {};    // fx, fy, cx, cy, k1, k2, p1, p2, k3, k4, k5, k6
    float lasers[2][6] = {};  // normal, origin
    float leadScrew[3] = {};
    double cameraError = 0, laserError = 0, totalError = 0;
    int32_t success = 0, didCamera = 0, didLeadScrew = 0, didBed = 0, didLaser[2] = {0, 0}, didMotor = 0;
};

struct Calibrator
{
    std::vector<CalibrationCapture*> captures;
    CalibrationResults results;
    CameraModel camera;

    // The found captures grouped by a key, and the group with the most distinct values of another.
    template <typename Key, typename Value>
    std::vector<CalibrationCapture*> LargestGroup(const std::vector<CalibrationCapture*>& found, Key key, Value value) const
    {
        std::map<long, std::vector<CalibrationCapture*>> groups;
        for (CalibrationCapture* c : found)
        {
            groups[std::lround(key(c) * 100)].push_back(c);
        }
        std::vector<CalibrationCapture*> best;
        size_t bestCount = 0;
        for (const auto& group : groups)
        {
            std::set<long> values;
            for (CalibrationCapture* c : group.second)
            {
                values.insert(std::lround(value(c) * 100));
            }
            if (values.size() > bestCount)
            {
                bestCount = values.size();
                best = group.second;
            }
        }
        return bestCount >= 2 ? best : std::vector<CalibrationCapture*>();
    }

    bool CalibrateCamera(const std::vector<CalibrationCapture*>& found, cv::Size size)
    {
        if (found.size() < 3)
        {
            return false;
        }
        std::vector<std::vector<cv::Point3f>> model;
        std::vector<std::vector<cv::Point2f>> image;
        for (CalibrationCapture* c : found)
        {
            model.push_back(BoardModel(c->pattern, c->square));
            image.push_back(c->corners);
        }
        cv::Mat K, D;
        std::vector<cv::Mat> rvecs, tvecs;
        results.cameraError = cv::calibrateCamera(model, image, size, K, D, rvecs, tvecs);
        camera.values = {K.at<double>(0, 0), K.at<double>(1, 1), K.at<double>(0, 2), K.at<double>(1, 2)};
        for (int j = 0; j < 8 && j < static_cast<int>(D.total()); ++j)
        {
            camera.values[4 + j] = D.at<double>(j);
        }
        for (int i = 0; i < 12; ++i)
        {
            results.camera[i] = static_cast<float>(camera.values[i]);
        }
        for (size_t i = 0; i < found.size(); ++i)
        {
            found[i]->SetPose(cv::Vec3d(rvecs[i]), cv::Vec3d(tvecs[i]));
        }
        return true;
    }

    bool CalibrateLeadScrew(const std::vector<CalibrationCapture*>& found, cv::Vec3d& leadScrew)
    {
        auto group = LargestGroup(found, [](CalibrationCapture* c) { return c->bedRotation; },
            [](CalibrationCapture* c) { return c->headHeight; });
        std::vector<std::vector<cv::Point2f>> poses;
        std::vector<double> heights;
        for (CalibrationCapture* c : group)
        {
            poses.push_back(c->corners);
            heights.push_back(c->headHeight);
        }
        return !group.empty() && EstimateLeadScrew(camera, poses, heights, GetConstants().leadScrewMinSpanMm, leadScrew);
    }

    bool CalibrateBed(const std::vector<CalibrationCapture*>& found, bool usingCalibrationBox, const cv::Vec3d& leadScrew,
        cv::Vec3d& normal, double currentMotorDivisor)
    {
        auto group = LargestGroup(found, [](CalibrationCapture* c) { return c->headHeight; },
            [](CalibrationCapture* c) { return c->bedRotation; });
        if (group.empty())
        {
            return false;
        }
        std::vector<cv::Vec3d> points;
        for (CalibrationCapture* c : group)
        {
            cv::Matx33d R;
            cv::Rodrigues(c->rvec, R);
            for (const cv::Point3f& m : BoardModel(c->pattern, c->square))
            {
                points.push_back(R * cv::Vec3d(m.x, m.y, m.z) + c->tvec);
            }
        }
        const Constants& k = GetConstants();
        cv::Vec3d origin;
        if (!EstimateBed(points, static_cast<int>(group.size()), group[0]->pattern.height, group[0]->pattern.width,
                usingCalibrationBox ? k.boxBottomRowToBedMm : k.cardBottomRowToBedMm, leadScrew, group[0]->headHeight,
                origin, normal))
        {
            return false;
        }
        for (int c = 0; c < 3; ++c)
        {
            results.bed[c] = static_cast<float>(normal[c]);
            results.bed[3 + c] = static_cast<float>(origin[c]);
        }
        // The motor divisor: the board's turn about the bed normal against the commanded angle.
        cv::Matx33d R0;
        cv::Rodrigues(group[0]->rvec, R0);
        double turnTimesCommand = 0, commandSquared = 0;
        for (CalibrationCapture* c : group)
        {
            cv::Matx33d R;
            cv::Rodrigues(c->rvec, R);
            cv::Vec3d turn;
            cv::Rodrigues(R * R0.t(), turn);
            double command = c->bedRotation - group[0]->bedRotation;
            turnTimesCommand += turn.dot(normal) * 180 / CV_PI * command;
            commandSquared += command * command;
        }
        results.motorDivisor = currentMotorDivisor * std::fabs(turnTimesCommand / commandSquared);
        results.didMotor = 1;
        return true;
    }

    // The points of laser n on the boards, and whether they span a plane.
    bool CalibrateLaser(int n, std::vector<double>& squaredDistances)
    {
        std::vector<cv::Vec3d> points;
        int contributing = 0;
        for (CalibrationCapture* c : captures)
        {
            if (!c->found || c->lasers[n].empty())
            {
                continue;
            }
            std::vector<cv::Point2f> pixels;
            for (const LaserPoint& p : c->lasers[n])
            {
                pixels.emplace_back(p.x, p.y);
            }
            cv::Matx33d R;
            cv::Rodrigues(c->rvec, R);
            cv::Vec3d boardNormal(R(0, 2), R(1, 2), R(2, 2));
            size_t before = points.size();
            for (const cv::Point2f& m : camera.Undistort(pixels))
            {
                cv::Vec3d ray(m.x, m.y, 1);
                cv::Vec3d p = ray * (boardNormal.dot(c->tvec) / boardNormal.dot(ray));
                cv::Vec3d b = R.t() * (p - c->tvec);
                // On the board: its corner grid and a square around it.
                if (b[0] >= -c->square && b[0] <= c->pattern.width * c->square && b[1] >= -c->square &&
                    b[1] <= c->pattern.height * c->square)
                {
                    points.push_back(p);
                }
            }
            contributing += points.size() > before;
        }
        PlaneFit fit = FitPlane(points);
        if (contributing < 2 || fit.spread[1] < 1.0)
        {
            return false;
        }
        if (fit.normal.dot(fit.centroid) < 0)
        {
            fit.normal = -fit.normal;
        }
        cv::Vec3d origin = LaserPlaneOrigin(fit);
        for (int c = 0; c < 3; ++c)
        {
            results.lasers[n][c] = static_cast<float>(fit.normal[c]);
            results.lasers[n][3 + c] = static_cast<float>(origin[c]);
        }
        for (const cv::Vec3d& p : points)
        {
            double d = fit.normal.dot(p - fit.centroid);
            squaredDistances.push_back(d * d);
        }
        return true;
    }

    void Process(bool usingCalibrationBox, cv::Size size, double currentMotorDivisor)
    {
        results = CalibrationResults();
        results.motorDivisor = currentMotorDivisor;
        std::vector<CalibrationCapture*> found;
        for (CalibrationCapture* c : captures)
        {
            if (c->found && c->corners.size() == static_cast<size_t>(c->pattern.area()))
            {
                found.push_back(c);
            }
        }
        results.didCamera = CalibrateCamera(found, size);
        if (results.didCamera)
        {
            cv::Vec3d leadScrew, normal;
            results.didLeadScrew = CalibrateLeadScrew(found, leadScrew);
            for (int c = 0; c < 3; ++c)
            {
                results.leadScrew[c] = static_cast<float>(leadScrew[c]);
            }
            results.didBed = CalibrateBed(found, usingCalibrationBox, leadScrew, normal, currentMotorDivisor);
            std::vector<double> squaredDistances;
            for (int n = 0; n < 2; ++n)
            {
                results.didLaser[n] = CalibrateLaser(n, squaredDistances);
            }
            double sum = 0;
            for (double d : squaredDistances)
            {
                sum += d;
            }
            results.laserError = squaredDistances.empty() ? 0 : std::sqrt(sum / squaredDistances.size());
        }
        results.totalError = results.cameraError + results.laserError;
        results.success = results.didCamera && results.didLeadScrew && results.didBed && results.didMotor &&
            results.didLaser[0] && results.didLaser[1];
    }
};
}

using namespace bevel;

BEVEL_API Calibrator* GetCalibrator()
{
    return new Calibrator();
}

BEVEL_API void DisposeCalibrator(Calibrator* calibrator)
{
    delete calibrator;
}

// The captures stay owned by their CalibrationCapture objects.
BEVEL_API void IncludeForProcessing(Calibrator* calibrator, CalibrationCapture* capture)
{
    calibrator->captures.push_back(capture);
}

// Runs every step; the results stay with the calibrator until the next Process or its disposal.
BEVEL_API CalibrationResults* Process(Calibrator* calibrator, int32_t usingCalibrationBox, int32_t imageWidth,
    int32_t imageHeight, double currentMotorDivisor)
{
    calibrator->Process(usingCalibrationBox != 0, cv::Size(imageWidth, imageHeight), currentMotorDivisor);
    return &calibrator->results;
}

BEVEL_API const float* GetBedCalibration(CalibrationResults* results)
{
    return results->bed;
}

BEVEL_API double GetBedMotorDivisor(CalibrationResults* results)
{
    return results->motorDivisor;
}

BEVEL_API const float* GetCameraCalibration(CalibrationResults* results)
{
    return results->camera;
}

// Laser 1 or 2.
BEVEL_API const float* GetLaserCalibration(CalibrationResults* results, int32_t n)
{
    return results->lasers[n == 2 ? 1 : 0];
}

BEVEL_API const float* GetLeadscrewCalibration(CalibrationResults* results)
{
    return results->leadScrew;
}

// Pixels.
BEVEL_API double GetCameraReprojectionError(CalibrationResults* results)
{
    return results->cameraError;
}

// RMS distance of the laser points from their planes, in millimetres.
BEVEL_API double GetLaserReprojectionError(CalibrationResults* results)
{
    return results->laserError;
}

// The camera's error plus the lasers'.
BEVEL_API double GetTotalReprojectionError(CalibrationResults* results)
{
    return results->totalError;
}

BEVEL_API int32_t GetCalibrationSuccess(CalibrationResults* results)
{
    return results->success;
}

BEVEL_API int32_t DidCameraCalibrate(CalibrationResults* results)
{
    return results->didCamera;
}

BEVEL_API int32_t DidLeadscrewCalibrate(CalibrationResults* results)
{
    return results->didLeadScrew;
}

BEVEL_API int32_t DidBedCalibrate(CalibrationResults* results)
{
    return results->didBed;
}

BEVEL_API int32_t DidLaser1Calibrate(CalibrationResults* results)
{
    return results->didLaser[0];
}

BEVEL_API int32_t DidLaser2Calibrate(CalibrationResults* results)
{
    return results->didLaser[1];
}

BEVEL_API int32_t DidMotorCalibrate(CalibrationResults* results)
{
    return results->didMotor;
}
