// Laser removal: the chosen texture frames with the laser line replaced by what other frames saw there.
//
// Each frame is a view of the mesh from its pose on the camera path, through the loaded camera
// calibration. A pixel of a texture frame is laser-lit where the mesh surface it shows lies in the
// loaded laser sheet; its colour is taken from the nearest frame (the one before, then the ones
// after) that sees the same surface point unlit and unhidden. Pixels that no frame could fill are
// interpolated along their row.
#include "bevel.h"

#include <algorithm>
#include <cmath>
#include <limits>

#include <opencv2/imgproc.hpp>

using namespace bevel;

namespace
{
const float NaN = std::numeric_limits<float>::quiet_NaN();

double Edge(const cv::Point2d& a, const cv::Point2d& b, const cv::Point2d& p)
{
    return (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
}

// The camera-space surface point that each pixel shows (NaN where the mesh is not seen).
cv::Mat RenderSurface(const Mesh& mesh, const cv::Matx33d& R, const cv::Vec3d& t, const CameraModel& camera, int width,
    int height)
{
    cv::Mat surface(height, width, CV_32FC3, cv::Scalar::all(NaN));
    cv::Mat depth(height, width, CV_32F, cv::Scalar(std::numeric_limits<float>::max()));
    std::vector<cv::Vec3d> points(mesh.VertexCount());
    std::vector<cv::Point2d> pixels(mesh.VertexCount());
    for (size_t i = 0; i < points.size(); ++i)
    {
        points[i] = R * mesh.Vertex(i) + t;
        if (points[i][2] > 1e-6)
        {
            pixels[i] = camera.Project(points[i]);
        }
    }
    for (size_t f = 0; f < mesh.FaceCount(); ++f)
    {
        const int32_t* face = &mesh.faces[3 * f];
        if (std::any_of(face, face + 3, [&](int32_t v) { return v < 0 || v >= static_cast<int32_t>(points.size()) || points[v][2] <= 1e-6; }))
        {
            continue;
        }
        const cv::Point2d &p0 = pixels[face[0]], &p1 = pixels[face[1]], &p2 = pixels[face[2]];
        double area = Edge(p0, p1, p2);
        if (std::fabs(area) < 1e-12)
        {
            continue;
        }
        int x0 = std::max(0, static_cast<int>(std::floor(std::min({p0.x, p1.x, p2.x}))));
        int x1 = std::min(width - 1, static_cast<int>(std::ceil(std::max({p0.x, p1.x, p2.x}))));
        int y0 = std::max(0, static_cast<int>(std::floor(std::min({p0.y, p1.y, p2.y}))));
        int y1 = std::min(height - 1, static_cast<int>(std::ceil(std::max({p0.y, p1.y, p2.y}))));
        for (int y = y0; y <= y1; ++y)
        {
            for (int x = x0; x <= x1; ++x)
            {
                cv::Point2d q(x, y);
                double w0 = Edge(p1, p2, q) / area, w1 = Edge(p2, p0, q) / area, w2 = 1 - w0 - w1;
                if (w0 < -1e-9 || w1 < -1e-9 || w2 < -1e-9)
                {
                    continue;
                }
                // Perspective-correct interpolation of the camera-space corners.
                double a0 = w0 / points[face[0]][2], a1 = w1 / points[face[1]][2], a2 = w2 / points[face[2]][2];
                cv::Vec3d p = (a0 * points[face[0]] + a1 * points[face[1]] + a2 * points[face[2]]) / (a0 + a1 + a2);
                if (p[2] < depth.at<float>(y, x))
                {
                    depth.at<float>(y, x) = static_cast<float>(p[2]);
                    surface.at<cv::Vec3f>(y, x) = cv::Vec3f(p);
                }
            }
        }
    }
    return surface;
}

bool InLaser(const cv::Vec3d& p)
{
    const LoadedCalibration& c = Loaded();
    return c.hasLaser && std::fabs(c.laserNormal.dot(p - c.laserOrigin)) < GetConstants().laserBandMm;
}

struct Output
{
    int frame;
    cv::Mat image;
    std::vector<cv::Point> holes;
    std::vector<cv::Vec3d> world;
};
}

namespace bevel
{
struct LaserRemover
{
    std::vector<int32_t> textureIndices;
    const Mesh* mesh = nullptr;
    const CameraPath* path = nullptr;
    int next = 0;
    cv::Mat previousFrame, previousSurface;
    int previousIndex = -1;
    std::vector<Output> outputs;
    FramesVector finished;

    // Fills what it can of an output's holes from frame k.
    void Fill(Output& out, int k, const cv::Mat& frame, const cv::Mat& surface) const
    {
        if (surface.empty())
        {
            return;
        }
        const cv::Matx33d& R = path->rotations[k];
        const cv::Vec3d& t = path->translations[k];
        for (size_t i = 0; i < out.holes.size();)
        {
            cv::Vec3d p = R * out.world[i] + t;
            cv::Point2d q = p[2] > 1e-6 ? Loaded().camera.Project(p) : cv::Point2d(-1, -1);
            bool inside = q.x >= 0 && q.y >= 0 && q.x <= frame.cols - 1 && q.y <= frame.rows - 1;
            cv::Vec3f seen = inside ? surface.at<cv::Vec3f>(cvRound(q.y), cvRound(q.x)) : cv::Vec3f(NaN, NaN, NaN);
            if (!inside || std::isnan(seen[2]) || std::fabs(seen[2] - p[2]) > std::max(2.0, 0.01 * p[2]) || InLaser(p))
            {
                ++i;
                continue;
            }
            cv::Mat patch;
            cv::getRectSubPix(frame, cv::Size(1, 1), cv::Point2f(q), patch);
            out.image.at<cv::Vec3b>(out.holes[i]) = patch.at<cv::Vec3b>(0, 0);
            out.holes[i] = out.holes.back();
            out.holes.pop_back();
            out.world[i] = out.world.back();
            out.world.pop_back();
        }
    }

    void ProcessFrame(const cv::Mat& frame, const Mesh* frameMesh, const CameraPath* framePath)
    {
        int k = next++;
        mesh = frameMesh ? frameMesh : mesh;
        path = framePath ? framePath : path;
        cv::Mat surface;
        if (mesh && path && k < static_cast<int>(path->rotations.size()) && Loaded().hasCamera)
        {
            surface = RenderSurface(*mesh, path->rotations[k], path->translations[k], Loaded().camera, frame.cols, frame.rows);
        }
        for (Output& out : outputs)
        {
            Fill(out, k, frame, surface);
        }
        if (std::find(textureIndices.begin(), textureIndices.end(), k) != textureIndices.end())
        {
            Output out{k, frame.clone(), {}, {}};
            for (int y = 0; y < surface.rows; ++y)
            {
                for (int x = 0; x < surface.cols; ++x)
                {
                    cv::Vec3d p = surface.at<cv::Vec3f>(y, x);
                    if (!std::isnan(p[2]) && InLaser(p))
                    {
                        out.holes.emplace_back(x, y);
                        out.world.push_back(path->rotations[k].t() * (p - path->translations[k]));
                    }
                }
            }
            if (previousIndex >= 0)
            {
                Fill(out, previousIndex, previousFrame, previousSurface);
            }
            outputs.push_back(std::move(out));
        }
        previousFrame = frame;
        previousSurface = surface;
        previousIndex = surface.empty() ? -1 : k;
    }

    // Interpolates the holes left along their rows and makes the frames at the calibration size.
    void Finish()
    {
        finished.clear();
        for (Output& out : outputs)
        {
            cv::Mat hole(out.image.size(), CV_8U, cv::Scalar(0));
            for (const cv::Point& p : out.holes)
            {
                hole.at<uint8_t>(p) = 1;
            }
            for (int y = 0; y < hole.rows; ++y)
            {
                for (int x = 0; x < hole.cols; ++x)
                {
                    if (!hole.at<uint8_t>(y, x))
                    {
                        continue;
                    }
                    int end = x;
                    while (end < hole.cols && hole.at<uint8_t>(y, end))
                    {
                        ++end;
                    }
                    cv::Vec3b left = out.image.at<cv::Vec3b>(y, x > 0 ? x - 1 : std::min(end, hole.cols - 1));
                    cv::Vec3b right = out.image.at<cv::Vec3b>(y, end < hole.cols ? end : std::max(x - 1, 0));
                    for (int i = x; i < end; ++i)
                    {
                        double a = (i - x + 1.0) / (end - x + 1.0);
                        out.image.at<cv::Vec3b>(y, i) = cv::Vec3b(cv::Vec3d(left) * (1 - a) + cv::Vec3d(right) * a);
                    }
                    x = end;
                }
            }
            out.holes.clear();
            out.world.clear();
            cv::Size size(GetConstants().frameWidth, GetConstants().frameHeight);
            cv::Mat frame = out.image;
            if (frame.size() != size)
            {
                cv::resize(out.image, frame, size, 0, 0, cv::INTER_LINEAR);
            }
            finished.push_back(frame);
        }
    }
};
}

BEVEL_API LaserRemover* LaserRemover_Create()
{
    return new LaserRemover();
}

BEVEL_API void LaserRemover_Initialize(LaserRemover* remover, int32_t frameWidth, int32_t frameHeight, int32_t frameCount,
    const int32_t* textureIndices, int32_t count, const Mesh* mesh, const CameraPath* path)
{
    // The frames' size comes with each frame; the output size from the constants.
    *remover = LaserRemover();
    remover->textureIndices.assign(textureIndices, textureIndices + count);
    remover->mesh = mesh;
    remover->path = path;
}

// The frames come in order, frame 0 first, as 24-bit bitmaps.
BEVEL_API void LaserRemover_ProcessNewFrame(LaserRemover* remover, const uint8_t* imageData, int32_t width, int32_t height,
    const Mesh* mesh, const CameraPath* path)
{
    remover->ProcessFrame(WrapPixels(imageData, width, height, 3, BitmapStride(width)).clone(), mesh, path);
}

// The texture frames seen so far.
BEVEL_API int32_t LaserRemover_GetTextureCout(LaserRemover* remover)
{
    return static_cast<int32_t>(remover->outputs.size());
}

// The laserless frames, owned by the remover until LaserRemover_Delete.
BEVEL_API FramesVector* LaserRemover_GetLaserlessFramesPtr(LaserRemover* remover)
{
    remover->Finish();
    return &remover->finished;
}

// Writes each laserless frame into a 24-bit bitmap of Calibration_FrameWidth x Calibration_FrameHeight.
BEVEL_API void LaserRemover_GetLaserlessFrames(LaserRemover* remover, uint8_t** outputFrames)
{
    remover->Finish();
    for (size_t i = 0; i < remover->finished.size(); ++i)
    {
        const cv::Mat& frame = remover->finished[i];
        frame.copyTo(WrapPixels(outputFrames[i], frame.cols, frame.rows, 3, BitmapStride(frame.cols)));
    }
}

BEVEL_API void LaserRemover_Delete(LaserRemover* remover)
{
    delete remover;
}
