// Shared by the processing areas (cleaning, meshing, alignment, texturing): world-space points of
// the visible clouds, nearest neighbours, rigid transforms and the texture blender.
#pragma once

#include "scene.h"

#include <opencv2/core.hpp>
#include <opencv2/flann.hpp>

#include <functional>
#include <memory>
#include <utility>
#include <vector>

// Exact nearest neighbours among fixed points (a single KD-tree of OpenCV's flann).
class NeighbourSearch
{
public:
    explicit NeighbourSearch(const std::vector<cv::Point3f>& points);
    size_t Size() const { return static_cast<size_t>(data.rows); }
    // For each query, a row of the indices and squared distances of its k nearest points; k is
    // cut to the number of points.
    void Find(const std::vector<cv::Point3f>& queries, int k, cv::Mat& indices, cv::Mat& squaredDistances) const;

private:
    cv::Mat data;
    std::unique_ptr<cv::flann::Index> index;
};

// Points of some clouds moved by each cloud's transform, with where each one came from.
struct WorldPoints
{
    std::vector<cv::Point3f> positions;
    std::vector<cv::Point3f> normals;
    std::vector<cv::Point3f> colours;
    std::vector<std::pair<PointCloud*, int>> origins;
};

// The non-cleaned points of the visible clouds, leaving out the cloud skip (if any). The caller
// holds the scene's mutex.
WorldPoints CollectVisiblePoints(SceneGraph& scene, const PointCloud* skip = nullptr);

// Rotates a direction by a transform (no translation) and normalises it; zero stays zero.
cv::Point3f TransformDirection(const Transform& t, const cv::Point3f& direction);

// The column-major product a * b (b applied first).
Transform MultiplyTransforms(const Transform& a, const Transform& b);

// An image for the blender: 8-bit B, G, R pixels with the top row first, and the camera as
// AcquiredImage keeps it (position, normal, up, fx, fy, cx, cy, k1, k2, p1, p2, k3, k4, k5, k6).
struct BlendCamera
{
    cv::Mat image;
    std::array<float, 21> camera{};
};

// A blended texture: six floats a face (u, v of its three corners, v up from the texture's bottom
// row) and B, G, R pixels with the top row first, no larger than the bound given.
struct BlendResult
{
    std::vector<float> uvs;
    cv::Mat texture;
};

// Every face takes the image that sees it best (a face is seen from the side where its corners
// run counter-clockwise, or clockwise if so given); the images' parts that the faces use are
// packed into one texture. False when there is nothing to blend, when it can't fit or when
// cancelled.
bool BlendTexture(const std::vector<cv::Point3f>& vertices, const std::vector<std::array<int32_t, 3>>& faces, bool clockwise,
    const std::vector<BlendCamera>& cameras, int maxWidth, int maxHeight, const std::function<bool()>& cancelled,
    BlendResult& result);
