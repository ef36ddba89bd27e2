// Helpers shared by the processing areas: nearest neighbours, visible points in world space and
// transform products.
#include "processing.h"

#include <cmath>

NeighbourSearch::NeighbourSearch(const std::vector<cv::Point3f>& points)
{
    data = cv::Mat(static_cast<int>(points.size()), 3, CV_32F);
    for (size_t i = 0; i < points.size(); ++i)
    {
        float* row = data.ptr<float>(static_cast<int>(i));
        row[0] = points[i].x;
        row[1] = points[i].y;
        row[2] = points[i].z;
    }
    if (!points.empty())
    {
        index.reset(new cv::flann::Index(data, cv::flann::KDTreeIndexParams(1), cvflann::FLANN_DIST_L2));
    }
}

void NeighbourSearch::Find(const std::vector<cv::Point3f>& queries, int k, cv::Mat& indices, cv::Mat& squaredDistances) const
{
    k = std::min(k, data.rows);
    if (!index || k <= 0 || queries.empty())
    {
        indices = cv::Mat(static_cast<int>(queries.size()), 0, CV_32S);
        squaredDistances = cv::Mat(static_cast<int>(queries.size()), 0, CV_32F);
        return;
    }
    cv::Mat query(static_cast<int>(queries.size()), 3, CV_32F, const_cast<cv::Point3f*>(queries.data()));
    // One tree with unlimited checks searches exactly.
    index->knnSearch(query, indices, squaredDistances, k, cv::flann::SearchParams(cvflann::FLANN_CHECKS_UNLIMITED));
}

WorldPoints CollectVisiblePoints(SceneGraph& scene, const PointCloud* skip)
{
    WorldPoints out;
    for (PointCloud* cloud : scene.clouds)
    {
        if (!cloud->visible || cloud == skip)
        {
            continue;
        }
        for (size_t i = 0; i < cloud->points.size(); ++i)
        {
            if (i < cloud->statuses.size() && cloud->statuses[i] == PointStatus::Cleaned)
            {
                continue;
            }
            const Point& p = cloud->points[i];
            float in[3] = {p.x, p.y, p.z};
            float moved[3];
            TransformPoint(cloud->transform, in, moved);
            out.positions.emplace_back(moved[0], moved[1], moved[2]);
            out.normals.push_back(TransformDirection(cloud->transform, cv::Point3f(p.nx, p.ny, p.nz)));
            out.colours.emplace_back(p.r, p.g, p.b);
            out.origins.emplace_back(cloud, static_cast<int>(i));
        }
    }
    return out;
}

cv::Point3f TransformDirection(const Transform& t, const cv::Point3f& direction)
{
    float in[3] = {direction.x, direction.y, direction.z};
    float out[3];
    TransformNormal(t, in, out);
    cv::Point3f r(out[0], out[1], out[2]);
    float length = std::sqrt(r.dot(r));
    return length > 0 ? r * (1.0f / length) : r;
}

Transform MultiplyTransforms(const Transform& a, const Transform& b)
{
    Transform out{};
    for (int column = 0; column < 4; ++column)
    {
        for (int row = 0; row < 4; ++row)
        {
            float sum = 0;
            for (int k = 0; k < 4; ++k)
            {
                sum += a[k * 4 + row] * b[column * 4 + k];
            }
            out[column * 4 + row] = sum;
        }
    }
    return out;
}
