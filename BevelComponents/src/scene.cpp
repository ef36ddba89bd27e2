// The scene's data model (graphics, point clouds, meshes, observers, the scene graph), its undoable
// graphic commands, and the Graphic_, GraphicObserver_, PointCloud_, Mesh_ and SceneGraph_ exports.
#include "scene.h"

#include <opencv2/imgproc.hpp>

#include <algorithm>
#include <cstring>
#include <iostream>
#include <set>

namespace
{
std::atomic<uint64_t> nextUid{1};

using Lock = std::unique_lock<std::recursive_mutex>;

// Locks the scene that holds the graphic, if any: processing threads change graphics under it.
Lock Hold(const Graphic* graphic)
{
    return graphic && graphic->scene ? Lock(graphic->scene->mutex) : Lock();
}

void SetName(Graphic* graphic, const std::u16string& name)
{
    {
        Lock lock = Hold(graphic);
        graphic->name = name;
    }
    MarkProjectChanged();
    graphic->Notify(ObservableProperty::Name);
}

void SetVisible(Graphic* graphic, bool visible)
{
    graphic->visible = visible;
    MarkProjectChanged();
    graphic->Notify(ObservableProperty::Visibility);
}

void SetTransform(Graphic* graphic, const Transform& transform)
{
    {
        Lock lock = Hold(graphic);
        graphic->transform = transform;
    }
    MarkProjectChanged();
    graphic->Notify(ObservableProperty::TransformMat);
}

class NameCommand : public Command
{
public:
    NameCommand(Graphic* graphic, std::u16string before, std::u16string after)
        : graphic(graphic), before(std::move(before)), after(std::move(after)) {}
    CommandCode Code() const override { return CommandCode::ChangeGraphicName; }
    void Undo() override { SetName(graphic, before); }
    void Redo() override { SetName(graphic, after); }
    bool Uses(const Graphic* g) const override { return g == graphic; }

private:
    Graphic* graphic;
    std::u16string before, after;
};

class VisibilityCommand : public Command
{
public:
    VisibilityCommand(Graphic* graphic, bool after) : graphic(graphic), after(after) {}
    CommandCode Code() const override { return CommandCode::ChangeGraphicVisibility; }
    void Undo() override { SetVisible(graphic, !after); }
    void Redo() override { SetVisible(graphic, after); }
    bool Uses(const Graphic* g) const override { return g == graphic; }

private:
    Graphic* graphic;
    bool after;
};

class TransformCommand : public Command
{
public:
    TransformCommand(Graphic* graphic, const Transform& before, const Transform& after)
        : graphic(graphic), before(before), after(after) {}
    CommandCode Code() const override { return CommandCode::ChangeGraphicTransform; }
    void Undo() override { SetTransform(graphic, before); }
    void Redo() override { SetTransform(graphic, after); }
    bool Uses(const Graphic* g) const override { return g == graphic; }

private:
    Graphic* graphic;
    Transform before, after;
};

// Takes a graphic out of its scene's list; returns its index there, or -1 when it is not in it.
int Detach(SceneGraph* scene, Graphic* graphic)
{
    Lock lock(scene->mutex);
    auto cloud = std::find(scene->clouds.begin(), scene->clouds.end(), graphic);
    if (cloud != scene->clouds.end())
    {
        int index = static_cast<int>(cloud - scene->clouds.begin());
        scene->clouds.erase(cloud);
        return index;
    }
    auto mesh = std::find(scene->meshes.begin(), scene->meshes.end(), graphic);
    if (mesh != scene->meshes.end())
    {
        int index = static_cast<int>(mesh - scene->meshes.begin());
        scene->meshes.erase(mesh);
        return index;
    }
    return -1;
}

// A removed graphic: the command owns it while it is out of the scene, and undo puts it back at
// its index.
class DeleteCommand : public Command
{
public:
    DeleteCommand(SceneGraph* scene, Graphic* graphic, int index) : scene(scene), graphic(graphic), index(index) {}
    ~DeleteCommand() override
    {
        if (removed)
        {
            delete graphic;
        }
    }
    CommandCode Code() const override { return CommandCode::ChangeGraphicDelete; }
    void Undo() override
    {
        {
            Lock lock(scene->mutex);
            if (auto cloud = dynamic_cast<PointCloud*>(graphic))
            {
                scene->clouds.insert(scene->clouds.begin() + std::min<size_t>(index, scene->clouds.size()), cloud);
            }
            else
            {
                auto mesh = static_cast<Mesh*>(graphic);
                scene->meshes.insert(scene->meshes.begin() + std::min<size_t>(index, scene->meshes.size()), mesh);
            }
        }
        removed = false;
        MarkProjectChanged();
    }
    void Redo() override
    {
        index = Detach(scene, graphic);
        removed = true;
        MarkProjectChanged();
        graphic->Notify(ObservableProperty::Deletion);
    }
    bool Uses(const Graphic* g) const override { return g == graphic; }

private:
    SceneGraph* scene;
    Graphic* graphic;
    int index;
    bool removed = true;
};

std::u16string Number(size_t n)
{
    return FromUtf8(std::to_string(n));
}
}

// ---- Data model ----

namespace
{
std::mutex observersMutex;
std::set<const GraphicObserver*> observers;
}

GraphicObserver::GraphicObserver()
{
    std::lock_guard<std::mutex> lock(observersMutex);
    observers.insert(this);
}

GraphicObserver::~GraphicObserver()
{
    std::lock_guard<std::mutex> lock(observersMutex);
    observers.erase(this);
}

bool GraphicObserver::Alive(const GraphicObserver* observer)
{
    std::lock_guard<std::mutex> lock(observersMutex);
    return observers.count(observer) > 0;
}

void GraphicObserver::Subscribe(const std::string& id, Callback callback)
{
    std::lock_guard<std::mutex> lock(mutex);
    callbacks[id] = callback;
}

void GraphicObserver::Unsubscribe(const std::string& id)
{
    std::lock_guard<std::mutex> lock(mutex);
    callbacks.erase(id);
}

void GraphicObserver::Notify(ObservableProperty property)
{
    std::vector<std::string> ids;
    {
        std::lock_guard<std::mutex> lock(mutex);
        for (auto& entry : callbacks)
        {
            ids.push_back(entry.first);
        }
    }
    // No lock is held while a callback runs, and one that an earlier callback unsubscribed is
    // not called.
    for (auto& id : ids)
    {
        Callback callback = nullptr;
        {
            std::lock_guard<std::mutex> lock(mutex);
            auto found = callbacks.find(id);
            if (found != callbacks.end())
            {
                callback = found->second;
            }
        }
        if (callback)
        {
            callback(static_cast<int32_t>(property));
        }
    }
}

Transform IdentityTransform()
{
    return {1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1};
}

void TransformPoint(const Transform& t, float in[3], float out[3])
{
    for (int r = 0; r < 3; ++r)
    {
        out[r] = t[r] * in[0] + t[4 + r] * in[1] + t[8 + r] * in[2] + t[12 + r];
    }
}

void TransformNormal(const Transform& t, float in[3], float out[3])
{
    for (int r = 0; r < 3; ++r)
    {
        out[r] = t[r] * in[0] + t[4 + r] * in[1] + t[8 + r] * in[2];
    }
}

Graphic::Graphic() : uid(nextUid++) {}

Graphic::~Graphic() = default;

void Graphic::TransformChangeStart()
{
    Lock lock = Hold(this);
    transformChanging = true;
    transformBefore = transform;
}

void Graphic::TransformChangeStop()
{
    Transform before, after;
    {
        Lock lock = Hold(this);
        if (!transformChanging)
        {
            return;
        }
        transformChanging = false;
        before = transformBefore;
        after = transform;
    }
    if (before == after)
    {
        return;
    }
    MarkProjectChanged();
    PushCommand(std::make_unique<TransformCommand>(this, before, after));
    Notify(ObservableProperty::TransformMat);
}

void PointCloud::UpdatePointStatus(const int32_t* indices, int count, PointStatus status, bool canUndo)
{
    StatusChange change{this, {}, {}};
    bool changed = false;
    bool cleaned = status == PointStatus::Cleaned;
    {
        Lock lock = Hold(this);
        statuses.resize(points.size(), PointStatus::Default);
        if (canUndo)
        {
            change.before = statuses;
        }
        for (int i = 0; i < count; ++i)
        {
            int32_t index = indices[i];
            if (index < 0 || index >= static_cast<int32_t>(statuses.size()) || statuses[index] == status)
            {
                continue;
            }
            cleaned = cleaned || statuses[index] == PointStatus::Cleaned;
            statuses[index] = status;
            changed = true;
        }
        if (canUndo)
        {
            change.after = statuses;
        }
    }
    if (!changed)
    {
        return;
    }
    MarkProjectChanged();
    if (canUndo)
    {
        std::vector<StatusChange> changes;
        changes.push_back(std::move(change));
        PushCommand(std::make_unique<PointStatusCommand>(std::move(changes)));
        Notify(cleaned ? ObservableProperty::PointStatuses_Cleaned : ObservableProperty::PointStatuses_Selection);
    }
}

SceneGraph::~SceneGraph()
{
    // The graphics go without notifying Deletion: their observers go with them, and a managed
    // handler's late Unsubscribe finds none. Whoever replaces or deletes the open scene clears
    // the commands first; a half-read scene has none.
    for (Graphic* graphic : clouds)
    {
        delete graphic;
    }
    for (Graphic* graphic : meshes)
    {
        delete graphic;
    }
}

PointCloud* SceneGraph::AddPointCloud(const std::u16string& name)
{
    auto cloud = new PointCloud();
    cloud->scene = this;
    {
        Lock lock(mutex);
        cloud->name = UniqueName(IsNameValid(name) ? name : u"PointCloud");
        clouds.push_back(cloud);
    }
    MarkProjectChanged();
    return cloud;
}

Mesh* SceneGraph::AddMesh(const std::u16string& name)
{
    auto mesh = new Mesh();
    mesh->scene = this;
    {
        Lock lock(mutex);
        mesh->name = UniqueName(IsNameValid(name) ? name : u"Mesh");
        meshes.push_back(mesh);
    }
    MarkProjectChanged();
    return mesh;
}

PointCloud* SceneGraph::FindCloud(uint64_t uid)
{
    Lock lock(mutex);
    for (PointCloud* cloud : clouds)
    {
        if (cloud->uid == uid)
        {
            return cloud;
        }
    }
    return nullptr;
}

std::u16string SceneGraph::UniqueName(const std::u16string& name)
{
    Lock lock(mutex);
    auto taken = [this](const std::u16string& candidate) {
        for (Graphic* g : clouds)
        {
            if (g->name == candidate)
            {
                return true;
            }
        }
        for (Graphic* g : meshes)
        {
            if (g->name == candidate)
            {
                return true;
            }
        }
        return false;
    };
    if (!taken(name))
    {
        return name;
    }
    for (size_t n = 1;; ++n)
    {
        std::u16string candidate = name + u" " + Number(n);
        if (!taken(candidate))
        {
            return candidate;
        }
    }
}

void SceneGraph::RemoveGraphic(Graphic* graphic, bool canUndo)
{
    int index = Detach(this, graphic);
    if (index < 0)
    {
        return;
    }
    MarkProjectChanged();
    if (canUndo)
    {
        PushCommand(std::make_unique<DeleteCommand>(this, graphic, index));
        graphic->Notify(ObservableProperty::Deletion);
    }
    else
    {
        graphic->Notify(ObservableProperty::Deletion);
        DropCommandsUsing(graphic);
        delete graphic;
    }
}

bool IsNameValid(const std::u16string& name)
{
    bool blank = true;
    for (char16_t c : name)
    {
        if (c < 0x20 || c == 0x7F || std::u16string(u"\\/:*?\"<>|").find(c) != std::u16string::npos)
        {
            return false;
        }
        blank = blank && (c == u' ' || c == u'\t' || c == 0x3000);
    }
    return !blank;
}

// ---- Graphic ----

BEVEL_API uint64_t Graphic_GetUID(Graphic* graphic)
{
    return graphic ? graphic->uid : 0;
}

BEVEL_API int32_t Graphic_GetVisible(Graphic* graphic)
{
    return graphic && graphic->visible;
}

BEVEL_API void Graphic_SetVisible(Graphic* graphic, int32_t visible, int32_t canUndo)
{
    if (!graphic || graphic->visible == (visible != 0))
    {
        return;
    }
    if (canUndo)
    {
        PushCommand(std::make_unique<VisibilityCommand>(graphic, visible != 0));
    }
    SetVisible(graphic, visible != 0);
}

BEVEL_API char16_t* Graphic_GetName(Graphic* graphic)
{
    Lock lock = Hold(graphic);
    return AllocBStr(graphic ? graphic->name : std::u16string());
}

// Renames the graphic, undoably. An invalid name is ignored; one that another graphic has gets a
// number appended.
BEVEL_API void Graphic_SetName(Graphic* graphic, const char16_t* text)
{
    std::u16string name = U16(text);
    if (!graphic || !IsNameValid(name) || name == graphic->name)
    {
        return;
    }
    if (graphic->scene)
    {
        name = graphic->scene->UniqueName(name);
    }
    PushCommand(std::make_unique<NameCommand>(graphic, graphic->name, name));
    SetName(graphic, name);
}

BEVEL_API int32_t Graphic_IsNameValid(const char16_t* name)
{
    return IsNameValid(U16(name));
}

BEVEL_API float* Graphic_GetTransformData(Graphic* graphic)
{
    static Transform identity = IdentityTransform();
    return graphic ? graphic->transform.data() : identity.data();
}

namespace
{
// Inside a TransformChangeStart/Stop bracket the change waits for Stop; outside, it is one
// undoable change of its own.
void ChangeTransform(Graphic* graphic, const std::function<void(Transform&)>& change)
{
    if (!graphic)
    {
        return;
    }
    bool bracket;
    Transform before, after;
    {
        Lock lock = Hold(graphic);
        bracket = graphic->transformChanging;
        before = graphic->transform;
        change(graphic->transform);
        after = graphic->transform;
    }
    if (bracket || before == after)
    {
        return;
    }
    MarkProjectChanged();
    PushCommand(std::make_unique<TransformCommand>(graphic, before, after));
    graphic->Notify(ObservableProperty::TransformMat);
}
}

BEVEL_API void Graphic_Translate(Graphic* graphic, float x, float y, float z)
{
    ChangeTransform(graphic, [=](Transform& t) { t[12] += x; t[13] += y; t[14] += z; });
}

BEVEL_API int32_t Graphic_IsAligned(Graphic* graphic)
{
    return graphic && graphic->aligned;
}

BEVEL_API void Graphic_TransformChangeStart(Graphic* graphic)
{
    if (graphic)
    {
        graphic->TransformChangeStart();
    }
}

BEVEL_API void Graphic_TransformChangeStop(Graphic* graphic)
{
    if (graphic)
    {
        graphic->TransformChangeStop();
    }
}

BEVEL_API GraphicObserver* Graphic_GetGraphicObserver(Graphic* graphic)
{
    return graphic ? &graphic->observer : nullptr;
}

BEVEL_API void GraphicObserver_Subscribe(GraphicObserver* observer, const char* id, GraphicObserver::Callback callback)
{
    if (id && GraphicObserver::Alive(observer))
    {
        observer->Subscribe(id, callback);
    }
}

BEVEL_API void GraphicObserver_Unsubscribe(GraphicObserver* observer, const char* id)
{
    if (id && GraphicObserver::Alive(observer))
    {
        observer->Unsubscribe(id);
    }
}

// ---- PointCloud ----

BEVEL_API int32_t PointCloud_PointCount(PointCloud* cloud)
{
    Lock lock = Hold(cloud);
    return cloud ? static_cast<int32_t>(cloud->points.size()) : 0;
}

BEVEL_API int32_t PointCloud_SelectedPointCount(PointCloud* cloud)
{
    Lock lock = Hold(cloud);
    return cloud ? static_cast<int32_t>(std::count_if(cloud->statuses.begin(), cloud->statuses.end(), [](PointStatus s) {
        return s == PointStatus::Selected_Brush || s == PointStatus::Selected_Cropped || s == PointStatus::Selected_Noisy;
    })) : 0;
}

BEVEL_API int32_t PointCloud_NonCleanedPointCount(PointCloud* cloud)
{
    Lock lock = Hold(cloud);
    if (!cloud)
    {
        return 0;
    }
    auto cleaned = std::count(cloud->statuses.begin(), cloud->statuses.end(), PointStatus::Cleaned);
    return static_cast<int32_t>(cloud->points.size() - cleaned);
}

// Nine floats a point (position and normal moved by the transform, colour), one status each.
BEVEL_API void PointCloud_GetTransformedPoints(PointCloud* cloud, float* points, int32_t* statuses)
{
    Lock lock = Hold(cloud);
    if (!cloud)
    {
        return;
    }
    for (size_t i = 0; i < cloud->points.size(); ++i)
    {
        Point p = cloud->points[i];
        float* out = points + 9 * i;
        TransformPoint(cloud->transform, &p.x, out);
        TransformNormal(cloud->transform, &p.nx, out + 3);
        out[6] = p.r;
        out[7] = p.g;
        out[8] = p.b;
        statuses[i] = static_cast<int32_t>(i < cloud->statuses.size() ? cloud->statuses[i] : PointStatus::Default);
    }
}

BEVEL_API void PointCloud_UpdatePointStatus(PointCloud* cloud, const int32_t* indices, int32_t count, int32_t status, int32_t canUndo)
{
    if (cloud && indices)
    {
        cloud->UpdatePointStatus(indices, count, static_cast<PointStatus>(status), canUndo != 0);
    }
}

BEVEL_API void PointCloud_DeselectNoisyPoints(PointCloud* cloud)
{
    Lock lock = Hold(cloud);
    if (!cloud)
    {
        return;
    }
    bool changed = false;
    for (PointStatus& status : cloud->statuses)
    {
        if (status == PointStatus::Selected_Noisy)
        {
            status = PointStatus::Default;
            changed = true;
        }
    }
    if (changed)
    {
        MarkProjectChanged();
    }
}

BEVEL_API int32_t PointCloud_AcquiredImagesCount(PointCloud* cloud)
{
    Lock lock = Hold(cloud);
    return cloud ? static_cast<int32_t>(cloud->images.size()) : 0;
}

BEVEL_API void PointCloud_GetAcquiredImageInfo(PointCloud* cloud, int32_t index, int32_t* size, float* camera)
{
    Lock lock = Hold(cloud);
    if (!cloud || index < 0 || index >= static_cast<int32_t>(cloud->images.size()))
    {
        size[0] = size[1] = 0;
        return;
    }
    const AcquiredImage& image = cloud->images[index];
    size[0] = image.width;
    size[1] = image.height;
    std::copy(image.camera.begin(), image.camera.end(), camera);
}

BEVEL_API void PointCloud_GetAcquiredImagePixels(PointCloud* cloud, int32_t index, uint8_t* pixels)
{
    Lock lock = Hold(cloud);
    if (cloud && index >= 0 && index < static_cast<int32_t>(cloud->images.size()))
    {
        const AcquiredImage& image = cloud->images[index];
        std::copy(image.pixels.begin(), image.pixels.end(), pixels);
    }
}

// ---- Mesh ----

BEVEL_API int32_t Mesh_VerticesCount(Mesh* mesh)
{
    Lock lock = Hold(mesh);
    return mesh ? static_cast<int32_t>(mesh->vertices.size()) : 0;
}

BEVEL_API void Mesh_GetVertices(Mesh* mesh, float* vertices)
{
    Lock lock = Hold(mesh);
    if (mesh)
    {
        std::memcpy(vertices, mesh->vertices.data(), mesh->vertices.size() * sizeof(Point));
    }
}

BEVEL_API int32_t Mesh_FacesCount(Mesh* mesh)
{
    Lock lock = Hold(mesh);
    return mesh ? static_cast<int32_t>(mesh->faces.size()) : 0;
}

BEVEL_API void Mesh_GetFaces(Mesh* mesh, int32_t* faces)
{
    Lock lock = Hold(mesh);
    if (mesh)
    {
        std::memcpy(faces, mesh->faces.data(), mesh->faces.size() * sizeof(mesh->faces[0]));
    }
}

// Two floats a vertex; zeros when the mesh has no UVs.
BEVEL_API void Mesh_GetUVs(Mesh* mesh, float* uvs)
{
    Lock lock = Hold(mesh);
    if (!mesh)
    {
        return;
    }
    size_t count = 2 * mesh->vertices.size();
    for (size_t i = 0; i < count; ++i)
    {
        uvs[i] = i < mesh->uvs.size() ? mesh->uvs[i] : 0.0f;
    }
}

BEVEL_API int32_t Mesh_HasTexture(Mesh* mesh)
{
    Lock lock = Hold(mesh);
    return mesh && !mesh->texture.empty();
}

BEVEL_API int32_t Mesh_TextureWidth(Mesh* mesh)
{
    return mesh ? mesh->textureWidth : 0;
}

BEVEL_API int32_t Mesh_TextureHeight(Mesh* mesh)
{
    return mesh ? mesh->textureHeight : 0;
}

BEVEL_API void Mesh_GetTexture(Mesh* mesh, uint8_t* pixels, int32_t stride)
{
    Lock lock = Hold(mesh);
    if (!mesh || mesh->texture.empty())
    {
        return;
    }
    size_t row = static_cast<size_t>(mesh->textureWidth) * 3;
    for (int y = 0; y < mesh->textureHeight; ++y)
    {
        std::memcpy(pixels + static_cast<size_t>(y) * stride, mesh->texture.data() + y * row, row);
    }
}

// Takes six floats a face (u, v of each corner) and keeps one UV a vertex: a vertex that faces
// give different UVs is split into one vertex for each UV.
BEVEL_API void Mesh_UpdateUVs(Mesh* mesh, const float* uvs, int32_t faceCount)
{
    if (!mesh)
    {
        return;
    }
    {
        Lock lock = Hold(mesh);
        if (faceCount != static_cast<int32_t>(mesh->faces.size()))
        {
            return;
        }
        std::map<std::tuple<int32_t, float, float>, int32_t> made;
        std::vector<Point> vertices;
        std::vector<float> vertexUVs;
        for (size_t f = 0; f < mesh->faces.size(); ++f)
        {
            for (int k = 0; k < 3; ++k)
            {
                int32_t& index = mesh->faces[f][k];
                float u = uvs[6 * f + 2 * k];
                float v = uvs[6 * f + 2 * k + 1];
                auto key = std::make_tuple(index, u, v);
                auto found = made.find(key);
                if (found == made.end())
                {
                    found = made.emplace(key, static_cast<int32_t>(vertices.size())).first;
                    vertices.push_back(mesh->vertices[index]);
                    vertexUVs.push_back(u);
                    vertexUVs.push_back(v);
                }
                index = found->second;
            }
        }
        mesh->vertices = std::move(vertices);
        mesh->uvs = std::move(vertexUVs);
    }
    MarkProjectChanged();
}

BEVEL_API void Mesh_UpdateTexture(Mesh* mesh, const uint8_t* pixels, int32_t width, int32_t height, int32_t stride)
{
    if (!mesh || width <= 0 || height <= 0)
    {
        return;
    }
    {
        Lock lock = Hold(mesh);
        size_t row = static_cast<size_t>(width) * 3;
        mesh->texture.resize(row * height);
        for (int y = 0; y < height; ++y)
        {
            std::memcpy(mesh->texture.data() + y * row, pixels + static_cast<size_t>(y) * stride, row);
        }
        mesh->textureWidth = width;
        mesh->textureHeight = height;
    }
    MarkProjectChanged();
}

// ---- SceneGraph ----

BEVEL_API char16_t* SceneGraph_GetName(SceneGraph* scene)
{
    if (!scene)
    {
        return AllocBStr(u"");
    }
    Lock lock(scene->mutex);
    return AllocBStr(scene->name);
}

BEVEL_API void SceneGraph_SetName(SceneGraph* scene, const char16_t* name)
{
    if (scene)
    {
        Lock lock(scene->mutex);
        scene->name = U16(name);
        MarkProjectChanged();
    }
}

// Scales a 24-bit (channels 3) or 32-bit (channels 4) image, rows padded to 4 bytes as
// System.Drawing locks them, to the thumbnail size.
BEVEL_API void SceneGraph_UpdateThumbnail(SceneGraph* scene, const uint8_t* image, int32_t width, int32_t height, int32_t channels)
{
    if (!scene || !image || width <= 0 || height <= 0 || (channels != 3 && channels != 4))
    {
        return;
    }
    size_t stride = (static_cast<size_t>(width) * channels + 3) & ~static_cast<size_t>(3);
    cv::Mat source(height, width, channels == 3 ? CV_8UC3 : CV_8UC4, const_cast<uint8_t*>(image), stride);
    cv::Mat bgra, scaled;
    if (channels == 3)
    {
        cv::cvtColor(source, bgra, cv::COLOR_BGR2BGRA);
    }
    else
    {
        bgra = source;
    }
    cv::resize(bgra, scaled, cv::Size(ThumbnailWidth, ThumbnailHeight), 0, 0, cv::INTER_AREA);
    {
        Lock lock(scene->mutex);
        scene->thumbnail.assign(scaled.data, scaled.data + scaled.total() * 4);
    }
    MarkProjectChanged();
}

// Writes ThumbnailWidth * ThumbnailHeight 32-bit pixels; transparent when no thumbnail was set.
BEVEL_API void SceneGraph_GetThumbnail(SceneGraph* scene, uint8_t* image)
{
    size_t bytes = static_cast<size_t>(ThumbnailWidth) * ThumbnailHeight * 4;
    if (!scene || !image)
    {
        return;
    }
    Lock lock(scene->mutex);
    if (scene->thumbnail.size() == bytes)
    {
        std::memcpy(image, scene->thumbnail.data(), bytes);
    }
    else
    {
        std::memset(image, 0, bytes);
    }
}

BEVEL_API PointCloud* SceneGraph_CreatePointCloud(SceneGraph* scene, const char16_t* name)
{
    return scene ? scene->AddPointCloud(U16(name)) : nullptr;
}

BEVEL_API Mesh* SceneGraph_CreateMesh(SceneGraph* scene, const char16_t* name)
{
    return scene ? scene->AddMesh(U16(name)) : nullptr;
}

BEVEL_API int32_t SceneGraph_PointCloudCount(SceneGraph* scene)
{
    if (!scene)
    {
        return 0;
    }
    Lock lock(scene->mutex);
    return static_cast<int32_t>(scene->clouds.size());
}

BEVEL_API void SceneGraph_GetPointClouds(SceneGraph* scene, PointCloud** out)
{
    if (scene && out)
    {
        Lock lock(scene->mutex);
        std::copy(scene->clouds.begin(), scene->clouds.end(), out);
    }
}

BEVEL_API PointCloud* SceneGraph_GetPointCloud(SceneGraph* scene, int32_t index)
{
    if (!scene)
    {
        return nullptr;
    }
    Lock lock(scene->mutex);
    return index >= 0 && index < static_cast<int32_t>(scene->clouds.size()) ? scene->clouds[index] : nullptr;
}

BEVEL_API void* SceneGraph_RemovePointCloud(SceneGraph* scene, int32_t index, int32_t canUndo)
{
    if (PointCloud* cloud = SceneGraph_GetPointCloud(scene, index))
    {
        scene->RemoveGraphic(cloud, canUndo != 0);
    }
    return nullptr;
}

BEVEL_API int32_t SceneGraph_MeshCount(SceneGraph* scene)
{
    if (!scene)
    {
        return 0;
    }
    Lock lock(scene->mutex);
    return static_cast<int32_t>(scene->meshes.size());
}

BEVEL_API void SceneGraph_GetMeshes(SceneGraph* scene, Mesh** out)
{
    if (scene && out)
    {
        Lock lock(scene->mutex);
        std::copy(scene->meshes.begin(), scene->meshes.end(), out);
    }
}

BEVEL_API Mesh* SceneGraph_GetMesh(SceneGraph* scene, int32_t index)
{
    if (!scene)
    {
        return nullptr;
    }
    Lock lock(scene->mutex);
    return index >= 0 && index < static_cast<int32_t>(scene->meshes.size()) ? scene->meshes[index] : nullptr;
}

BEVEL_API void* SceneGraph_RemoveMesh(SceneGraph* scene, int32_t index, int32_t canUndo)
{
    if (Mesh* mesh = SceneGraph_GetMesh(scene, index))
    {
        scene->RemoveGraphic(mesh, canUndo != 0);
    }
    return nullptr;
}

BEVEL_API void SceneGraph_ToConsole(SceneGraph* scene)
{
    if (!scene)
    {
        std::cout << "SceneGraph: none" << std::endl;
        return;
    }
    Lock lock(scene->mutex);
    std::cout << "SceneGraph \"" << ToUtf8(scene->name) << "\": " << scene->clouds.size() << " point clouds, "
              << scene->meshes.size() << " meshes" << std::endl;
    for (PointCloud* cloud : scene->clouds)
    {
        std::cout << "  PointCloud " << cloud->uid << " \"" << ToUtf8(cloud->name) << "\": " << cloud->points.size()
                  << " points, " << cloud->images.size() << " images, " << (cloud->visible ? "visible" : "hidden")
                  << (cloud->aligned ? ", aligned" : "") << std::endl;
    }
    for (Mesh* mesh : scene->meshes)
    {
        std::cout << "  Mesh " << mesh->uid << " \"" << ToUtf8(mesh->name) << "\": " << mesh->vertices.size()
                  << " vertices, " << mesh->faces.size() << " faces" << (mesh->texture.empty() ? "" : ", textured")
                  << ", " << (mesh->visible ? "visible" : "hidden") << std::endl;
    }
}
