// Meshing: a triangle mesh of the surface that the visible clouds' points and normals sample: a
// signed distance from the nearest oriented points, cut at zero by marching tetrahedra on a grid
// of 2^depth cells a side.
#include "processing.h"

#include <cmath>
#include <unordered_map>
#include <unordered_set>

namespace
{
// Oriented points that the distance at a grid node averages over.
const int kDistanceNeighbours = 8;
// Points whose colours a vertex averages.
const int kColourNeighbours = 4;
const int kMinDepth = 1;
const int kMaxDepth = 10;

// A cube of n cells a side; node (i, j, k) is at origin + cell * (i, j, k).
struct Grid
{
    cv::Point3f origin;
    float cell = 1;
    int n = 1;

    int64_t Key(int i, int j, int k) const { return (static_cast<int64_t>(i) * (n + 1) + j) * (n + 1) + k; }
    cv::Point3f Position(int64_t key) const
    {
        int64_t side = n + 1;
        int64_t k = key % side, j = (key / side) % side, i = key / (side * side);
        return origin + cell * cv::Point3f(static_cast<float>(i), static_cast<float>(j), static_cast<float>(k));
    }
    int CellOf(float value, float start) const
    {
        return std::min(n - 1, std::max(0, static_cast<int>(std::floor((value - start) / cell))));
    }
};

struct Surface
{
    std::vector<cv::Point3f> vertices;
    std::vector<std::array<int32_t, 3>> faces;
};

// Cuts the distances at zero.
class TetrahedraCutter
{
public:
    TetrahedraCutter(const Grid& grid, const std::unordered_map<int64_t, float>& values, Surface& surface)
        : grid(grid), values(values), surface(surface)
    {
    }

    // The six tetrahedra of a cell share its diagonal from corner 0 to corner 7 (corner bits:
    // 1 = +x, 2 = +y, 4 = +z), so neighbouring cells split their shared faces alike.
    void CutCell(int i, int j, int k)
    {
        static const int paths[6][2] = {{1, 2}, {1, 4}, {2, 1}, {2, 4}, {4, 1}, {4, 2}};
        int64_t corners[8];
        for (int c = 0; c < 8; ++c)
        {
            corners[c] = grid.Key(i + (c & 1), j + ((c >> 1) & 1), k + ((c >> 2) & 1));
        }
        for (const auto& path : paths)
        {
            int64_t tetrahedron[4] = {corners[0], corners[path[0]], corners[path[0] | path[1]], corners[7]};
            CutTetrahedron(tetrahedron);
        }
    }

private:
    const Grid& grid;
    const std::unordered_map<int64_t, float>& values;
    Surface& surface;
    std::unordered_map<uint64_t, int32_t> edgeVertices;

    int32_t EdgeVertex(int64_t a, int64_t b, float fa, float fb)
    {
        if (a > b)
        {
            std::swap(a, b);
            std::swap(fa, fb);
        }
        uint64_t key = (static_cast<uint64_t>(a) << 32) | static_cast<uint64_t>(b);
        auto found = edgeVertices.find(key);
        if (found != edgeVertices.end())
        {
            return found->second;
        }
        float t = fa / (fa - fb);
        cv::Point3f pa = grid.Position(a), pb = grid.Position(b);
        surface.vertices.push_back(pa + t * (pb - pa));
        int32_t index = static_cast<int32_t>(surface.vertices.size() - 1);
        edgeVertices.emplace(key, index);
        return index;
    }

    // Adds the triangle facing from the inside corners to the outside ones.
    void AddFace(int32_t a, int32_t b, int32_t c, const cv::Point3f& outward)
    {
        const auto& v = surface.vertices;
        cv::Point3f normal = (v[b] - v[a]).cross(v[c] - v[a]);
        if (normal.dot(outward) < 0)
        {
            std::swap(b, c);
        }
        surface.faces.push_back({a, b, c});
    }

    void CutTetrahedron(const int64_t nodes[4])
    {
        float f[4];
        std::vector<int> inside, outside;
        for (int c = 0; c < 4; ++c)
        {
            auto found = values.find(nodes[c]);
            if (found == values.end() || std::isnan(found->second))
            {
                return;
            }
            f[c] = found->second;
            (f[c] < 0 ? inside : outside).push_back(c);
        }
        if (inside.empty() || outside.empty())
        {
            return;
        }
        cv::Point3f inCentre, outCentre;
        for (int c : inside)
        {
            inCentre += grid.Position(nodes[c]) * (1.0f / inside.size());
        }
        for (int c : outside)
        {
            outCentre += grid.Position(nodes[c]) * (1.0f / outside.size());
        }
        cv::Point3f outward = outCentre - inCentre;
        auto edge = [&](int a, int b) { return EdgeVertex(nodes[a], nodes[b], f[a], f[b]); };

        if (inside.size() == 1 || outside.size() == 1)
        {
            int lone = inside.size() == 1 ? inside[0] : outside[0];
            const std::vector<int>& others = inside.size() == 1 ? outside : inside;
            AddFace(edge(lone, others[0]), edge(lone, others[1]), edge(lone, others[2]), outward);
        }
        else
        {
            int32_t quad[4] = {edge(inside[0], outside[0]), edge(inside[0], outside[1]),
                edge(inside[1], outside[1]), edge(inside[1], outside[0])};
            AddFace(quad[0], quad[1], quad[2], outward);
            AddFace(quad[0], quad[2], quad[3], outward);
        }
    }
};

// Builds the surface of the oriented points; returns false when cancelled.
bool BuildSurface(const std::vector<cv::Point3f>& positions, const std::vector<cv::Point3f>& normals, int depth,
    Task& task, Surface& surface)
{
    cv::Point3f low = positions[0], high = positions[0];
    for (const cv::Point3f& p : positions)
    {
        low = cv::Point3f(std::min(low.x, p.x), std::min(low.y, p.y), std::min(low.z, p.z));
        high = cv::Point3f(std::max(high.x, p.x), std::max(high.y, p.y), std::max(high.z, p.z));
    }
    // The cube holds the points with a margin, so the surface closes inside it.
    float side = std::max({high.x - low.x, high.y - low.y, high.z - low.z, 1e-3f});
    Grid grid;
    grid.n = 1 << depth;
    side *= static_cast<float>(grid.n + 4) / grid.n;
    grid.cell = side / grid.n;
    grid.origin = (low + high) * 0.5f - cv::Point3f(side, side, side) * 0.5f;

    // Cells within one cell of a point carry the surface.
    std::unordered_set<int64_t> cells;
    for (const cv::Point3f& p : positions)
    {
        int ci = grid.CellOf(p.x, grid.origin.x), cj = grid.CellOf(p.y, grid.origin.y), ck = grid.CellOf(p.z, grid.origin.z);
        for (int di = -1; di <= 1; ++di)
            for (int dj = -1; dj <= 1; ++dj)
                for (int dk = -1; dk <= 1; ++dk)
                {
                    int i = ci + di, j = cj + dj, k = ck + dk;
                    if (i >= 0 && j >= 0 && k >= 0 && i < grid.n && j < grid.n && k < grid.n)
                    {
                        cells.insert(grid.Key(i, j, k));
                    }
                }
    }
    if (task.Cancelled())
    {
        return false;
    }

    // Cell keys use the node numbering of their lowest corner.
    std::unordered_map<int64_t, float> values;
    for (int64_t cell : cells)
    {
        for (int c = 0; c < 8; ++c)
        {
            int64_t nodesPerSide = grid.n + 1;
            values.emplace(cell + (c & 1) * nodesPerSide * nodesPerSide + ((c >> 1) & 1) * nodesPerSide + ((c >> 2) & 1), NAN);
        }
    }
    std::vector<int64_t> keys;
    std::vector<cv::Point3f> nodes;
    keys.reserve(values.size());
    for (const auto& entry : values)
    {
        keys.push_back(entry.first);
        nodes.push_back(grid.Position(entry.first));
    }
    task.Progress(0.2f, "Meshing: distances");

    // The distance at a node: the points' planes, weighted by closeness.
    NeighbourSearch search(positions);
    const size_t batch = 65536;
    for (size_t start = 0; start < nodes.size(); start += batch)
    {
        if (task.Cancelled())
        {
            return false;
        }
        std::vector<cv::Point3f> query(nodes.begin() + start, nodes.begin() + std::min(nodes.size(), start + batch));
        cv::Mat indices, distances;
        search.Find(query, kDistanceNeighbours, indices, distances);
        for (size_t q = 0; q < query.size(); ++q)
        {
            const int* index = indices.ptr<int>(static_cast<int>(q));
            const float* d2 = distances.ptr<float>(static_cast<int>(q));
            float spread = std::max(d2[indices.cols - 1], grid.cell * grid.cell);
            float sum = 0, weights = 0;
            for (int n = 0; n < indices.cols; ++n)
            {
                float w = std::exp(-d2[n] / spread);
                sum += w * normals[index[n]].dot(query[q] - positions[index[n]]);
                weights += w;
            }
            values[keys[start + q]] = sum / weights;
        }
        task.Progress(0.2f + 0.5f * (start + query.size()) / nodes.size(), "Meshing: distances");
    }

    TetrahedraCutter cutter(grid, values, surface);
    size_t done = 0;
    for (int64_t cell : cells)
    {
        if ((++done & 4095) == 0 && task.Cancelled())
        {
            return false;
        }
        int64_t nodesPerSide = grid.n + 1;
        cutter.CutCell(static_cast<int>(cell / (nodesPerSide * nodesPerSide)), static_cast<int>((cell / nodesPerSide) % nodesPerSide), static_cast<int>(cell % nodesPerSide));
    }
    return !task.Cancelled();
}

// Fills the mesh's vertices: normals from the faces around them, colours from the nearest
// points.
void FillMesh(const Surface& surface, const WorldPoints& points, Mesh& mesh)
{
    std::vector<cv::Point3f> normals(surface.vertices.size());
    for (const auto& face : surface.faces)
    {
        cv::Point3f n = (surface.vertices[face[1]] - surface.vertices[face[0]]).cross(surface.vertices[face[2]] - surface.vertices[face[0]]);
        for (int32_t v : face)
        {
            normals[v] += n;
        }
    }
    NeighbourSearch search(points.positions);
    cv::Mat indices, distances;
    search.Find(surface.vertices, kColourNeighbours, indices, distances);

    mesh.vertices.resize(surface.vertices.size());
    for (size_t v = 0; v < surface.vertices.size(); ++v)
    {
        float length = std::sqrt(normals[v].dot(normals[v]));
        cv::Point3f n = length > 0 ? normals[v] * (1.0f / length) : normals[v];
        cv::Point3f colour;
        const int* index = indices.ptr<int>(static_cast<int>(v));
        for (int k = 0; k < indices.cols; ++k)
        {
            colour += points.colours[index[k]] * (1.0f / indices.cols);
        }
        const cv::Point3f& p = surface.vertices[v];
        mesh.vertices[v] = Point{p.x, p.y, p.z, n.x, n.y, n.z, colour.x, colour.y, colour.z};
    }
    mesh.faces = surface.faces;
    mesh.uvs.assign(2 * mesh.vertices.size(), 0.0f);
    mesh.texture.clear();
    mesh.textureWidth = 0;
    mesh.textureHeight = 0;
}
}

BEVEL_API Task* SceneGraph_MeshVisiblePointClouds(SceneGraph* scene, int octreeDepth)
{
    int depth = std::min(kMaxDepth, std::max(kMinDepth, octreeDepth));
    return Task::Start([scene, depth](Task& task) -> uint32_t {
        if (!scene)
        {
            return SceneGraph_NoSceneGraph;
        }
        WorldPoints world;
        {
            std::lock_guard<std::recursive_mutex> lock(scene->mutex);
            world = CollectVisiblePoints(*scene);
        }
        // Points without a normal give no side to the surface.
        std::vector<cv::Point3f> positions, normals;
        for (size_t i = 0; i < world.positions.size(); ++i)
        {
            if (world.normals[i].dot(world.normals[i]) > 0)
            {
                positions.push_back(world.positions[i]);
                normals.push_back(world.normals[i]);
            }
        }
        if (positions.empty())
        {
            return Pointcloud_Has_No_Points;
        }
        task.Progress(0.0f, "Meshing");

        Surface surface;
        if (!BuildSurface(positions, normals, depth, task, surface))
        {
            return MFTask_TaskCancelled;
        }
        if (surface.faces.empty())
        {
            return MFTask_MeshingFailed;
        }
        task.Progress(0.9f, "Meshing: vertices");
        {
            std::lock_guard<std::recursive_mutex> lock(scene->mutex);
            Mesh* mesh = scene->AddMesh(scene->UniqueName(u"Mesh"));
            FillMesh(surface, world, *mesh);
        }
        MarkProjectChanged();
        task.Progress(1.0f, "Meshing done");
        return No_Error;
    });
}
