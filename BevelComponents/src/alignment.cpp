// Alignment: a cloud fitted rigidly to the other visible clouds (ICP on nearest neighbours), and
// taken back again.
#include "processing.h"

#include <opencv2/calib3d.hpp>

#include <algorithm>
#include <cmath>
#include <map>

namespace
{
const int kMaxIterations = 80;
// Points of the moving cloud that the fit uses at most.
const size_t kMaxSamples = 20000;
// Pairs further apart than this many times the median are left out of a step.
const double kOutlierFactor = 3.0;

// The transforms that aligned clouds had before, by UID.
std::mutex unalignedMutex;
std::map<uint64_t, Transform> unalignedTransforms;

// The rotation and translation that best move the points from onto the points to (least
// squares, by SVD); false when they don't fix one.
bool FitRigid(const std::vector<cv::Point3d>& from, const std::vector<cv::Point3d>& to, cv::Matx33d& rotation, cv::Vec3d& translation)
{
    if (from.size() < 3)
    {
        return false;
    }
    cv::Point3d fromCentre, toCentre;
    for (size_t i = 0; i < from.size(); ++i)
    {
        fromCentre += from[i];
        toCentre += to[i];
    }
    fromCentre *= 1.0 / from.size();
    toCentre *= 1.0 / from.size();
    cv::Matx33d covariance = cv::Matx33d::zeros();
    for (size_t i = 0; i < from.size(); ++i)
    {
        cv::Vec3d a = from[i] - fromCentre, b = to[i] - toCentre;
        covariance += a * b.t();
    }
    cv::Mat w, u, vt;
    cv::SVD::compute(cv::Mat(covariance), w, u, vt);
    if (w.at<double>(1) <= 1e-12 * std::max(1.0, w.at<double>(0)))
    {
        return false;
    }
    cv::Matx33d uMat(u), vMat(cv::Mat(vt.t()));
    // A reflection is turned into the nearest rotation.
    double sign = cv::determinant(vMat * uMat.t()) < 0 ? -1 : 1;
    rotation = vMat * cv::Matx33d(1, 0, 0, 0, 1, 0, 0, 0, sign) * uMat.t();
    translation = cv::Vec3d(toCentre) - rotation * cv::Vec3d(fromCentre);
    return true;
}

// The small rotation and translation that best move the points from onto the planes through
// the points to with the given normals (linearised, least squares); false when too few pairs.
bool FitToPlanes(const std::vector<cv::Point3d>& from, const std::vector<cv::Point3d>& to, const std::vector<cv::Point3d>& normals,
    cv::Matx33d& rotation, cv::Vec3d& translation)
{
    cv::Matx66d system = cv::Matx66d::zeros();
    cv::Vec6d right(0, 0, 0, 0, 0, 0);
    int used = 0;
    for (size_t i = 0; i < from.size(); ++i)
    {
        if (normals[i].dot(normals[i]) == 0)
        {
            continue;
        }
        cv::Point3d turn = from[i].cross(normals[i]);
        cv::Vec6d row(turn.x, turn.y, turn.z, normals[i].x, normals[i].y, normals[i].z);
        system += row * row.t();
        right += row * (to[i] - from[i]).dot(normals[i]);
        ++used;
    }
    if (used < 6)
    {
        return false;
    }
    cv::Vec6d step;
    // A surface that leaves a motion free (a plane, a sphere) gets the least motion along it.
    if (!cv::solve(system, right, step, cv::DECOMP_SVD))
    {
        return false;
    }
    cv::Rodrigues(cv::Vec3d(step[0], step[1], step[2]), rotation);
    translation = cv::Vec3d(step[3], step[4], step[5]);
    return true;
}

enum class IcpResult { Fitted, Failed, Cancelled };

// Iterates nearest-neighbour pairs and rigid fits until the error settles; delta moves the
// source onto the target. The pairs are fitted point to plane where the target has normals, else
// point to point.
IcpResult Icp(const std::vector<cv::Point3f>& source, const WorldPoints& target, Task& task, Transform& delta)
{
    size_t step = std::max<size_t>(1, (source.size() + kMaxSamples - 1) / kMaxSamples);
    std::vector<cv::Point3f> moved;
    for (size_t i = 0; i < source.size(); i += step)
    {
        moved.push_back(source[i]);
    }
    NeighbourSearch search(target.positions);
    cv::Matx33d totalRotation = cv::Matx33d::eye();
    cv::Vec3d totalTranslation(0, 0, 0);
    double lastError = -1;

    for (int iteration = 0; iteration < kMaxIterations; ++iteration)
    {
        if (task.Cancelled())
        {
            return IcpResult::Cancelled;
        }
        cv::Mat indices, distances;
        search.Find(moved, 1, indices, distances);
        std::vector<float> sorted(distances.begin<float>(), distances.end<float>());
        std::nth_element(sorted.begin(), sorted.begin() + sorted.size() / 2, sorted.end());
        double limit = kOutlierFactor * kOutlierFactor * sorted[sorted.size() / 2];

        std::vector<cv::Point3d> from, to, normals;
        double error = 0;
        for (size_t i = 0; i < moved.size(); ++i)
        {
            float d2 = distances.at<float>(static_cast<int>(i));
            if (d2 <= limit)
            {
                from.emplace_back(moved[i]);
                int nearest = indices.at<int>(static_cast<int>(i));
                to.emplace_back(target.positions[nearest]);
                normals.emplace_back(target.normals[nearest]);
                error += std::sqrt(d2);
            }
        }
        cv::Matx33d rotation;
        cv::Vec3d translation;
        if (!FitToPlanes(from, to, normals, rotation, translation) && !FitRigid(from, to, rotation, translation))
        {
            return IcpResult::Failed;
        }
        for (cv::Point3f& p : moved)
        {
            cv::Vec3d q = rotation * cv::Vec3d(p.x, p.y, p.z) + translation;
            p = cv::Point3f(static_cast<float>(q[0]), static_cast<float>(q[1]), static_cast<float>(q[2]));
        }
        totalRotation = rotation * totalRotation;
        totalTranslation = rotation * totalTranslation + translation;

        error /= from.size();
        task.Progress(static_cast<float>(iteration + 1) / kMaxIterations, "Aligning");
        if (lastError >= 0 && std::abs(lastError - error) <= 1e-6 * std::max(lastError, 1e-9))
        {
            break;
        }
        lastError = error;
    }

    delta = IdentityTransform();
    for (int row = 0; row < 3; ++row)
    {
        for (int column = 0; column < 3; ++column)
        {
            delta[column * 4 + row] = static_cast<float>(totalRotation(row, column));
        }
        delta[12 + row] = static_cast<float>(totalTranslation[row]);
    }
    return IcpResult::Fitted;
}
}

BEVEL_API Task* SceneGraph_ToggleAlignCloudByUID(SceneGraph* scene, uint64_t uid)
{
    return Task::Start([scene, uid](Task& task) -> uint32_t {
        if (!scene)
        {
            return SceneGraph_NoSceneGraph;
        }
        std::vector<cv::Point3f> source;
        WorldPoints target;
        Transform start;
        {
            std::unique_lock<std::recursive_mutex> lock(scene->mutex);
            PointCloud* cloud = scene->FindCloud(uid);
            if (!cloud)
            {
                return SceneGraph_Inconsistent_Data;
            }
            if (cloud->aligned)
            {
                // A cloud aligned before this run (e.g. in a loaded project) goes back to no
                // transform.
                std::lock_guard<std::mutex> guard(unalignedMutex);
                auto saved = unalignedTransforms.find(uid);
                cloud->transform = saved != unalignedTransforms.end() ? saved->second : IdentityTransform();
                if (saved != unalignedTransforms.end())
                {
                    unalignedTransforms.erase(saved);
                }
                cloud->aligned = false;
                lock.unlock();
                MarkProjectChanged();
                cloud->Notify(ObservableProperty::TransformMat);
                cloud->Notify(ObservableProperty::Alignment);
                return No_Error;
            }
            start = cloud->transform;
            for (size_t i = 0; i < cloud->points.size(); ++i)
            {
                if (i < cloud->statuses.size() && cloud->statuses[i] == PointStatus::Cleaned)
                {
                    continue;
                }
                float in[3] = {cloud->points[i].x, cloud->points[i].y, cloud->points[i].z};
                float out[3];
                TransformPoint(start, in, out);
                source.emplace_back(out[0], out[1], out[2]);
            }
            target = CollectVisiblePoints(*scene, cloud);
        }
        if (source.empty())
        {
            return Pointcloud_Has_No_Points;
        }
        if (target.positions.size() < 3)
        {
            return MFTask_AlignmentFailed;
        }

        Transform delta;
        IcpResult fit = Icp(source, target, task, delta);
        if (fit != IcpResult::Fitted)
        {
            return fit == IcpResult::Cancelled ? MFTask_TaskCancelled : MFTask_AlignmentFailed;
        }

        PointCloud* cloud;
        {
            std::lock_guard<std::recursive_mutex> lock(scene->mutex);
            cloud = scene->FindCloud(uid);
            if (!cloud)
            {
                return SceneGraph_Inconsistent_Data;
            }
            {
                std::lock_guard<std::mutex> guard(unalignedMutex);
                unalignedTransforms[uid] = start;
            }
            cloud->transform = MultiplyTransforms(delta, start);
            cloud->aligned = true;
        }
        MarkProjectChanged();
        cloud->Notify(ObservableProperty::TransformMat);
        cloud->Notify(ObservableProperty::Alignment);
        return No_Error;
    });
}
