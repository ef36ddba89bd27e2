// Texturing: each face of a mesh takes the camera image that sees it best, and the parts of the
// images that the faces use are packed into one texture; serves the native side of
// fenvotro.TextureBlender and SceneGraph_TexturizeMesh.
#include "processing.h"

#include <opencv2/calib3d.hpp>
#include <opencv2/imgcodecs.hpp>
#include <opencv2/imgproc.hpp>

#include <algorithm>
#include <cmath>
#include <limits>
#include <map>
#include <numeric>

// The scene's: one UV a vertex from six floats a face, splitting vertices whose corners differ.
BEVEL_API void Mesh_UpdateUVs(Mesh* mesh, const float* uvs, int32_t faceCount);

namespace
{
// The texture bound of SceneGraph_TexturizeMesh, as TexturingTask gives the blender.
const int kTextureWidth = 1280;
const int kTextureHeight = 960;
// Image pixels kept around each part, so that sampling at its edges stays inside it.
const int kPadding = 2;
// A face is hidden when something is nearer than its depth by more than this share.
const float kDepthTolerance = 0.01f;
// The parts shrink by this factor until they fit the bound.
const double kShrink = 0.85;
const double kMinScale = 0.02;
// Passes that let faces take the image of most of their neighbours.
const int kSmoothingPasses = 2;
// Faces that no image sees take this colour from a block of the texture, large enough that
// JPEG keeps its middle.
const int kUnseenBlock = 32;
const uint8_t kUnseenGrey = 128;

// The mesh's vertices seen by one camera: pixel positions and depths (0 or less: behind it).
struct View
{
    std::vector<cv::Point2f> pixels;
    std::vector<float> depths;
    cv::Point3f position;
    int width = 0;
    int height = 0;
};

// Projects with the camera's pose (forward = its normal, image y down) and its lens model.
View Project(const std::vector<cv::Point3f>& vertices, const BlendCamera& camera)
{
    const std::array<float, 21>& c = camera.camera;
    View view;
    view.width = camera.image.cols;
    view.height = camera.image.rows;
    view.position = cv::Point3f(c[0], c[1], c[2]);
    view.depths.assign(vertices.size(), 0.0f);
    view.pixels.assign(vertices.size(), cv::Point2f());

    cv::Vec3d forward(c[3], c[4], c[5]), up(c[6], c[7], c[8]);
    cv::Vec3d right = forward.cross(up);
    if (cv::norm(forward) == 0 || cv::norm(right) == 0)
    {
        return view;
    }
    forward /= cv::norm(forward);
    right /= cv::norm(right);
    cv::Vec3d down = forward.cross(right);
    cv::Matx33d rotation(right[0], right[1], right[2], down[0], down[1], down[2], forward[0], forward[1], forward[2]);
    cv::Vec3d translation = -(rotation * cv::Vec3d(c[0], c[1], c[2]));
    for (size_t i = 0; i < vertices.size(); ++i)
    {
        view.depths[i] = static_cast<float>((rotation * cv::Vec3d(vertices[i].x, vertices[i].y, vertices[i].z) + translation)[2]);
    }
    cv::Vec3d rvec;
    cv::Rodrigues(rotation, rvec);
    cv::Matx33d intrinsics(c[9], 0, c[11], 0, c[10], c[12], 0, 0, 1);
    std::vector<double> distortion(c.begin() + 13, c.end());
    if (!vertices.empty())
    {
        cv::projectPoints(vertices, rvec, translation, intrinsics, distortion, view.pixels);
    }
    return view;
}

bool InFront(const View& view, const std::array<int32_t, 3>& face)
{
    return view.depths[face[0]] > 0 && view.depths[face[1]] > 0 && view.depths[face[2]] > 0;
}

float Cross(const cv::Point2f& a, const cv::Point2f& b, const cv::Point2f& c)
{
    return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
}

// The nearest depth at each pixel centre of the image.
cv::Mat1f DepthBuffer(const View& view, const std::vector<std::array<int32_t, 3>>& faces)
{
    cv::Mat1f depth(view.height, view.width, std::numeric_limits<float>::infinity());
    for (const auto& face : faces)
    {
        if (!InFront(view, face))
        {
            continue;
        }
        const cv::Point2f& a = view.pixels[face[0]];
        const cv::Point2f& b = view.pixels[face[1]];
        const cv::Point2f& c = view.pixels[face[2]];
        float area = Cross(a, b, c);
        if (area == 0)
        {
            continue;
        }
        int x0 = std::max(0, static_cast<int>(std::ceil(std::min({a.x, b.x, c.x}))));
        int x1 = std::min(view.width - 1, static_cast<int>(std::floor(std::max({a.x, b.x, c.x}))));
        int y0 = std::max(0, static_cast<int>(std::ceil(std::min({a.y, b.y, c.y}))));
        int y1 = std::min(view.height - 1, static_cast<int>(std::floor(std::max({a.y, b.y, c.y}))));
        float inverse[3] = {1 / view.depths[face[0]], 1 / view.depths[face[1]], 1 / view.depths[face[2]]};
        for (int y = y0; y <= y1; ++y)
        {
            for (int x = x0; x <= x1; ++x)
            {
                cv::Point2f p(static_cast<float>(x), static_cast<float>(y));
                float wa = Cross(b, c, p) / area, wb = Cross(c, a, p) / area, wc = Cross(a, b, p) / area;
                if (wa < -1e-4f || wb < -1e-4f || wc < -1e-4f)
                {
                    continue;
                }
                // Depth is interpolated through its inverse, which is linear on the image.
                float z = 1 / (wa * inverse[0] + wb * inverse[1] + wc * inverse[2]);
                float& stored = depth(y, x);
                stored = std::min(stored, z);
            }
        }
    }
    return depth;
}

// How well the view sees the face: its area in pixels, or 0 when it is behind the camera,
// partly outside the image, turned away or hidden.
float Score(const View& view, const cv::Mat1f& depth, const std::vector<cv::Point3f>& vertices, const std::array<int32_t, 3>& face,
    bool clockwise)
{
    if (!InFront(view, face))
    {
        return 0;
    }
    const cv::Point3f& a = vertices[face[0]];
    cv::Point3f normal = (vertices[face[1]] - a).cross(vertices[face[2]] - a);
    cv::Point3f centre = (a + vertices[face[1]] + vertices[face[2]]) * (1.0f / 3);
    float facing = normal.dot(view.position - centre);
    if (clockwise ? facing >= 0 : facing <= 0)
    {
        return 0;
    }
    cv::Point2f centrePixel;
    for (int32_t v : face)
    {
        const cv::Point2f& p = view.pixels[v];
        if (p.x < 0 || p.y < 0 || p.x > view.width - 1 || p.y > view.height - 1)
        {
            return 0;
        }
        centrePixel += p * (1.0f / 3);
    }
    float centreDepth = 3 / (1 / view.depths[face[0]] + 1 / view.depths[face[1]] + 1 / view.depths[face[2]]);
    float nearest = depth(cvRound(centrePixel.y), cvRound(centrePixel.x));
    if (centreDepth > nearest * (1 + kDepthTolerance))
    {
        return 0;
    }
    return std::abs(Cross(view.pixels[face[0]], view.pixels[face[1]], view.pixels[face[2]])) / 2;
}

int Root(std::vector<int>& parent, int i)
{
    while (parent[i] != i)
    {
        parent[i] = parent[parent[i]];
        i = parent[i];
    }
    return i;
}

// Faces joined by edges that take the same image, and the part of that image they cover.
struct Chart
{
    int camera = -1;
    cv::Rect source;
    cv::Size size;
    cv::Point place;
};

// Places the charts' sizes in rows no wider than width; false when they overflow height.
bool Pack(std::vector<Chart>& charts, int width, int height, cv::Size& used)
{
    std::vector<size_t> order(charts.size());
    std::iota(order.begin(), order.end(), 0);
    std::sort(order.begin(), order.end(), [&charts](size_t a, size_t b) { return charts[a].size.height > charts[b].size.height; });
    int x = 0, y = 0, rowHeight = 0;
    used = cv::Size(0, 0);
    for (size_t i : order)
    {
        cv::Size size = charts[i].size;
        if (size.width > width)
        {
            return false;
        }
        if (x + size.width > width)
        {
            y += rowHeight;
            x = 0;
            rowHeight = 0;
        }
        if (y + size.height > height)
        {
            return false;
        }
        charts[i].place = cv::Point(x, y);
        x += size.width;
        rowHeight = std::max(rowHeight, size.height);
        used.width = std::max(used.width, x);
        used.height = std::max(used.height, y + size.height);
    }
    return true;
}
}

bool BlendTexture(const std::vector<cv::Point3f>& vertices, const std::vector<std::array<int32_t, 3>>& faces, bool clockwise,
    const std::vector<BlendCamera>& cameras, int maxWidth, int maxHeight, const std::function<bool()>& cancelled,
    BlendResult& result)
{
    // Rows of 24-bit pixels stay whole words, as a System.Drawing bitmap lays them out.
    maxWidth &= ~3;
    maxHeight &= ~3;
    if (faces.empty() || cameras.empty() || maxWidth < kUnseenBlock || maxHeight < kUnseenBlock)
    {
        return false;
    }
    for (const auto& face : faces)
    {
        for (int32_t v : face)
        {
            if (v < 0 || static_cast<size_t>(v) >= vertices.size())
            {
                return false;
            }
        }
    }

    // Each face takes the image that sees it largest.
    std::vector<View> views;
    std::vector<float> scores(faces.size() * cameras.size(), 0.0f);
    std::vector<int> choice(faces.size(), -1);
    for (size_t c = 0; c < cameras.size(); ++c)
    {
        if (cancelled())
        {
            return false;
        }
        views.push_back(Project(vertices, cameras[c]));
        cv::Mat1f depth = DepthBuffer(views.back(), faces);
        for (size_t f = 0; f < faces.size(); ++f)
        {
            float& score = scores[f * cameras.size() + c];
            score = Score(views.back(), depth, vertices, faces[f], clockwise);
            if (score > 0 && (choice[f] < 0 || score > scores[f * cameras.size() + choice[f]]))
            {
                choice[f] = static_cast<int>(c);
            }
        }
    }

    // The faces across each edge (-1 at a border).
    std::vector<std::array<int, 3>> neighbours(faces.size(), {-1, -1, -1});
    std::map<std::pair<int32_t, int32_t>, std::pair<int, int>> edges;
    for (size_t f = 0; f < faces.size(); ++f)
    {
        for (int e = 0; e < 3; ++e)
        {
            int32_t a = faces[f][e], b = faces[f][(e + 1) % 3];
            auto inserted = edges.emplace(std::make_pair(std::min(a, b), std::max(a, b)), std::make_pair(static_cast<int>(f), e));
            if (!inserted.second)
            {
                neighbours[f][e] = inserted.first->second.first;
                neighbours[inserted.first->second.first][inserted.first->second.second] = static_cast<int>(f);
            }
        }
    }

    // A face whose neighbours mostly took another image that sees it too takes that one, so that
    // the charts don't break up where the images meet.
    for (int pass = 0; pass < kSmoothingPasses; ++pass)
    {
        for (size_t f = 0; f < faces.size(); ++f)
        {
            for (int e = 0; e < 3 && choice[f] >= 0; ++e)
            {
                int other = neighbours[f][e] < 0 ? -1 : choice[neighbours[f][e]];
                int agreeing = 0;
                for (int g : neighbours[f])
                {
                    agreeing += g >= 0 && choice[g] == other;
                }
                if (other >= 0 && other != choice[f] && agreeing >= 2 && scores[f * cameras.size() + other] > 0)
                {
                    choice[f] = other;
                }
            }
        }
    }

    // Faces that share an edge and an image make one chart.
    std::vector<int> parent(faces.size());
    std::iota(parent.begin(), parent.end(), 0);
    for (size_t f = 0; f < faces.size(); ++f)
    {
        for (int g : neighbours[f])
        {
            if (g >= 0 && choice[f] >= 0 && choice[g] == choice[f])
            {
                parent[Root(parent, static_cast<int>(f))] = Root(parent, g);
            }
        }
    }
    std::vector<Chart> charts;
    std::vector<int> chartOf(faces.size(), -1);
    std::map<int, int> chartOfRoot;
    std::vector<cv::Rect2f> bounds;
    bool unseen = false;
    for (size_t f = 0; f < faces.size(); ++f)
    {
        if (choice[f] < 0)
        {
            unseen = true;
            continue;
        }
        int root = Root(parent, static_cast<int>(f));
        auto found = chartOfRoot.find(root);
        if (found == chartOfRoot.end())
        {
            found = chartOfRoot.emplace(root, static_cast<int>(charts.size())).first;
            Chart chart;
            chart.camera = choice[f];
            charts.push_back(chart);
            const cv::Point2f& p = views[choice[f]].pixels[faces[f][0]];
            bounds.emplace_back(p.x, p.y, 0.0f, 0.0f);
        }
        chartOf[f] = found->second;
        cv::Rect2f& box = bounds[found->second];
        for (int32_t v : faces[f])
        {
            const cv::Point2f& p = views[choice[f]].pixels[v];
            float x1 = std::max(box.x + box.width, p.x), y1 = std::max(box.y + box.height, p.y);
            box.x = std::min(box.x, p.x);
            box.y = std::min(box.y, p.y);
            box.width = x1 - box.x;
            box.height = y1 - box.y;
        }
    }
    for (size_t i = 0; i < charts.size(); ++i)
    {
        const View& view = views[charts[i].camera];
        int x0 = std::max(0, static_cast<int>(std::floor(bounds[i].x)) - kPadding);
        int y0 = std::max(0, static_cast<int>(std::floor(bounds[i].y)) - kPadding);
        int x1 = std::min(view.width - 1, static_cast<int>(std::ceil(bounds[i].x + bounds[i].width)) + kPadding);
        int y1 = std::min(view.height - 1, static_cast<int>(std::ceil(bounds[i].y + bounds[i].height)) + kPadding);
        charts[i].source = cv::Rect(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
    }
    if (unseen)
    {
        Chart block;
        block.size = cv::Size(kUnseenBlock, kUnseenBlock);
        charts.push_back(block);
    }

    // The parts shrink alike until they fit the bound.
    cv::Size used;
    double scale = 1;
    for (;; scale *= kShrink)
    {
        if (scale < kMinScale || cancelled())
        {
            return false;
        }
        for (Chart& chart : charts)
        {
            if (chart.camera >= 0)
            {
                chart.size = cv::Size(std::max(1, static_cast<int>(std::lround(chart.source.width * scale))),
                    std::max(1, static_cast<int>(std::lround(chart.source.height * scale))));
            }
        }
        if (Pack(charts, maxWidth, maxHeight, used))
        {
            break;
        }
    }
    cv::Size textureSize((used.width + 3) & ~3, (used.height + 3) & ~3);
    result.texture = cv::Mat(textureSize, CV_8UC3, cv::Scalar::all(kUnseenGrey));
    for (const Chart& chart : charts)
    {
        if (chart.camera < 0)
        {
            continue;
        }
        cv::Mat part = cameras[chart.camera].image(chart.source);
        cv::Mat target = result.texture(cv::Rect(chart.place, chart.size));
        if (chart.size == chart.source.size())
        {
            part.copyTo(target);
        }
        else
        {
            cv::resize(part, target, chart.size, 0, 0, cv::INTER_AREA);
        }
    }

    // A corner's UV: its pixel moved with its chart, v counted up from the bottom row.
    result.uvs.assign(6 * faces.size(), 0.0f);
    for (size_t f = 0; f < faces.size(); ++f)
    {
        for (int corner = 0; corner < 3; ++corner)
        {
            float x, y;
            if (chartOf[f] < 0)
            {
                const Chart& block = charts.back();
                x = block.place.x + kUnseenBlock / 2.0f;
                y = block.place.y + kUnseenBlock / 2.0f;
            }
            else
            {
                const Chart& chart = charts[chartOf[f]];
                const cv::Point2f& p = views[chart.camera].pixels[faces[f][corner]];
                x = chart.place.x + (p.x + 0.5f - chart.source.x) * chart.size.width / chart.source.width;
                y = chart.place.y + (p.y + 0.5f - chart.source.y) * chart.size.height / chart.source.height;
            }
            result.uvs[6 * f + 2 * corner] = x / textureSize.width;
            result.uvs[6 * f + 2 * corner + 1] = 1 - y / textureSize.height;
        }
    }
    return !cancelled();
}

// The native blender: a cancel flag that stays set once raised.
struct TextureBlender
{
    std::atomic<bool> cancelled{false};
};

struct TextureBlenderResult
{
    std::vector<float> uvs;
    cv::Mat texture;
};

BEVEL_API TextureBlender* TextureBlender_Create()
{
    return new TextureBlender();
}

BEVEL_API void TextureBlender_Delete(TextureBlender* blender)
{
    delete blender;
}

BEVEL_API void TextureBlender_Cancel(TextureBlender* blender)
{
    if (blender)
    {
        blender->cancelled = true;
    }
}

BEVEL_API int32_t TextureBlender_IsCancelled(TextureBlender* blender)
{
    return blender && blender->cancelled ? 1 : 0;
}

// The image files are the acquired images turned upside down (as TexturingTask saves them), and
// the texture goes back the same way; the UVs are for the texture the right way up. The faces'
// corners run clockwise seen from their front (TexturingTask hands them so). width and height
// bound the texture. Nothing is written to folder. Null when cancelled or failed.
BEVEL_API TextureBlenderResult* TextureBlender_Blend(TextureBlender* blender, int width, int height,
    const float* vertices, int vertexCount, const int32_t* faces, int faceCount,
    const float* cameras, const char** imageFiles, int imageCount, const char* /*folder*/)
{
    if (!blender || blender->cancelled)
    {
        return nullptr;
    }
    std::vector<cv::Point3f> points(static_cast<size_t>(std::max(0, vertexCount)));
    for (size_t i = 0; i < points.size(); ++i)
    {
        points[i] = cv::Point3f(vertices[3 * i], vertices[3 * i + 1], vertices[3 * i + 2]);
    }
    std::vector<std::array<int32_t, 3>> triangles(static_cast<size_t>(std::max(0, faceCount)));
    for (size_t i = 0; i < triangles.size(); ++i)
    {
        triangles[i] = {faces[3 * i], faces[3 * i + 1], faces[3 * i + 2]};
    }
    std::vector<BlendCamera> images(static_cast<size_t>(std::max(0, imageCount)));
    for (size_t i = 0; i < images.size(); ++i)
    {
        images[i].image = cv::imread(imageFiles[i] ? imageFiles[i] : "", cv::IMREAD_COLOR);
        if (images[i].image.empty())
        {
            return nullptr;
        }
        cv::flip(images[i].image, images[i].image, 0);
        std::copy(cameras + 21 * i, cameras + 21 * (i + 1), images[i].camera.begin());
    }

    BlendResult blended;
    if (!BlendTexture(points, triangles, true, images, width, height, [blender] { return blender->cancelled.load(); }, blended))
    {
        return nullptr;
    }
    TextureBlenderResult* result = new TextureBlenderResult();
    result->uvs = std::move(blended.uvs);
    cv::flip(blended.texture, result->texture, 0);
    return result;
}

BEVEL_API int TextureBlender_ResultUVCount(TextureBlenderResult* result)
{
    return static_cast<int>(result->uvs.size() / 2);
}

BEVEL_API void TextureBlender_ResultGetUVs(TextureBlenderResult* result, float* uvs)
{
    std::copy(result->uvs.begin(), result->uvs.end(), uvs);
}

// Every face corner has a UV of its own, so face i's corners use UVs 3i, 3i + 1 and 3i + 2.
BEVEL_API void TextureBlender_ResultGetFaces(TextureBlenderResult* result, int32_t* uvIndices)
{
    for (size_t i = 0; i < result->uvs.size() / 2; ++i)
    {
        uvIndices[i] = static_cast<int32_t>(i);
    }
}

BEVEL_API int TextureBlender_ResultTextureWidth(TextureBlenderResult* result)
{
    return result->texture.cols;
}

BEVEL_API int TextureBlender_ResultTextureHeight(TextureBlenderResult* result)
{
    return result->texture.rows;
}

BEVEL_API void TextureBlender_ResultGetTexture(TextureBlenderResult* result, uint8_t* pixels)
{
    size_t row = static_cast<size_t>(result->texture.cols) * 3;
    for (int y = 0; y < result->texture.rows; ++y)
    {
        std::copy(result->texture.ptr<uint8_t>(y), result->texture.ptr<uint8_t>(y) + row, pixels + y * row);
    }
}

BEVEL_API void TextureBlender_ResultDelete(TextureBlenderResult* result)
{
    delete result;
}

BEVEL_API Task* SceneGraph_TexturizeMesh(SceneGraph* scene)
{
    return Task::Start([scene](Task& task) -> uint32_t {
        if (!scene)
        {
            return SceneGraph_NoSceneGraph;
        }
        std::vector<Mesh*> meshes;
        std::vector<std::vector<cv::Point3f>> meshVertices;
        std::vector<BlendCamera> cameras;
        {
            std::lock_guard<std::recursive_mutex> lock(scene->mutex);
            for (Mesh* mesh : scene->meshes)
            {
                if (!mesh->visible)
                {
                    continue;
                }
                meshes.push_back(mesh);
                meshVertices.emplace_back();
                for (const Point& p : mesh->vertices)
                {
                    float in[3] = {p.x, p.y, p.z};
                    float out[3];
                    TransformPoint(mesh->transform, in, out);
                    meshVertices.back().emplace_back(out[0], out[1], out[2]);
                }
            }
            for (PointCloud* cloud : scene->clouds)
            {
                if (!cloud->visible)
                {
                    continue;
                }
                for (const AcquiredImage& image : cloud->images)
                {
                    BlendCamera camera;
                    camera.image = cv::Mat(image.height, image.width, CV_8UC3, const_cast<uint8_t*>(image.pixels.data())).clone();
                    camera.camera = image.camera;
                    cameras.push_back(camera);
                }
            }
        }
        if (meshes.empty() || cameras.empty())
        {
            return MFTask_TexturingFailed;
        }

        for (size_t m = 0; m < meshes.size(); ++m)
        {
            std::vector<std::array<int32_t, 3>> faces;
            {
                std::lock_guard<std::recursive_mutex> lock(scene->mutex);
                faces = meshes[m]->faces;
            }
            task.Progress(static_cast<float>(m) / meshes.size(), "Texturing");
            BlendResult blended;
            if (!BlendTexture(meshVertices[m], faces, false, cameras, kTextureWidth, kTextureHeight, [&task] { return task.Cancelled(); }, blended))
            {
                return task.Cancelled() ? MFTask_TaskCancelled : MFTask_TexturingFailed;
            }
            std::lock_guard<std::recursive_mutex> lock(scene->mutex);
            Mesh* mesh = meshes[m];
            if (std::find(scene->meshes.begin(), scene->meshes.end(), mesh) == scene->meshes.end() || mesh->faces != faces)
            {
                return SceneGraph_Inconsistent_Data;
            }
            Mesh_UpdateUVs(mesh, blended.uvs.data(), static_cast<int32_t>(faces.size()));
            mesh->textureWidth = blended.texture.cols;
            mesh->textureHeight = blended.texture.rows;
            mesh->texture.assign(blended.texture.datastart, blended.texture.dataend);
        }
        MarkProjectChanged();
        task.Progress(1.0f, "Texturing done");
        return No_Error;
    });
}
