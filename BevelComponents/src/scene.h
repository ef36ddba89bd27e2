// The scene's data model, shared by the scene, project, command and task code and by
// the processing code (cleaning, meshing, alignment, texturing). Enum values match the managed
// enums of BrivaNix.
#pragma once

#include "common.h"

#include <array>
#include <atomic>
#include <functional>
#include <map>
#include <memory>
#include <mutex>
#include <string>
#include <thread>
#include <vector>

enum class PointStatus : int32_t
{
    Default,
    Selected_Brush,
    Selected_Cropped,
    Selected_Noisy,
    Cleaned
};

enum class ObservableProperty : int32_t
{
    Any = 0,
    Visibility = 10,
    Name = 11,
    TransformMat = 12,
    Alignment = 13,
    Deletion = 14,
    PointAdded = 20,
    ImageAdded = 21,
    PointStatuses_Selection = 22,
    PointStatuses_Cleaned = 23,
    SceneGraph_PointCloudAdded = 30,
    SceneGraph_PointCloudRemoved = 31,
    SceneGraph_MeshAdded = 32,
    SceneGraph_MeshRemoved = 33,
};

enum class CommandCode : int32_t
{
    EmptyCommand,
    ChangeGraphicName,
    ChangeGraphicTransform,
    ChangeGraphicVisibility,
    ChangePointStatus,
    ChangePointStatusWithUI,
    ChangeGraphicDelete,
    NoUndoPossible = -1,
    NoRedoPossible = -2,
    Exception = -3,
};

enum ErrorCode : uint32_t
{
    No_Error,
    File_Read_Error,
    File_Write_Error,
    File_Creation_Error,
    Pointcloud_Has_No_Points,
    Pointcloud_Inconsistent_Data,
    Pointcloud_Invalid_Name,
    SceneGraph_Inconsistent_Data,
    SceneGraph_ObjectWithSameNameAlreadyExist,
    SceneGraph_NoSceneGraph,
    MFTask_NoTask,
    MFTask_AlignmentFailed,
    MFTask_MeshingFailed,
    MFTask_TexturingFailed,
    MFTask_TaskCancelled,
    Error_Exception,
    UnspecifiedException
};

// A point as the managed side reads it: nine floats, the colour from 0 to 255.
struct Point
{
    float x, y, z;
    float nx, ny, nz;
    float r, g, b;
};

// An image taken with a cloud: 24-bit pixels in System.Drawing's byte order (B, G, R), rows of
// width * 3 bytes, and the camera: position, normal (forward), up, then fx, fy, cx, cy, k1, k2,
// p1, p2, k3, k4, k5, k6.
struct AcquiredImage
{
    int width = 0;
    int height = 0;
    std::vector<uint8_t> pixels;
    std::array<float, 21> camera{};
    // The image's file in the project folder; empty until the project is saved.
    std::string fileName;
};

// Calls each subscribed callback with the property that a change names. A callback may
// unsubscribe while it is being called.
class GraphicObserver
{
public:
    using Callback = void (*)(int32_t property);
    // Observers are kept in a list of live ones, so that a late Subscribe or Unsubscribe on one
    // that was deleted with its graphic does nothing.
    GraphicObserver();
    ~GraphicObserver();
    static bool Alive(const GraphicObserver* observer);
    void Subscribe(const std::string& id, Callback callback);
    void Unsubscribe(const std::string& id);
    void Notify(ObservableProperty property);

private:
    std::mutex mutex;
    std::map<std::string, Callback> callbacks;
};

// A transform is 16 floats, column-major.
using Transform = std::array<float, 16>;
Transform IdentityTransform();
// Applies a transform to a position (w = 1).
void TransformPoint(const Transform& t, float in[3], float out[3]);
// Applies the rotation part of a transform to a direction (w = 0).
void TransformNormal(const Transform& t, float in[3], float out[3]);

class SceneGraph;

class Graphic
{
public:
    virtual ~Graphic();
    uint64_t uid;
    std::u16string name;
    bool visible = true;
    bool aligned = false;
    Transform transform = IdentityTransform();
    GraphicObserver observer;
    void Notify(ObservableProperty property) { observer.Notify(property); }
    // The scene that the graphic was added to, and its PLY file in the project folder (empty
    // until the project is saved).
    SceneGraph* scene = nullptr;
    std::string fileName;
    // Records the transform from here to TransformChangeStop as one undoable change, notified
    // with TransformMat.
    void TransformChangeStart();
    void TransformChangeStop();
    bool transformChanging = false;
    Transform transformBefore{};

protected:
    Graphic();
};

class PointCloud : public Graphic
{
public:
    std::vector<Point> points;
    std::vector<PointStatus> statuses;
    std::vector<AcquiredImage> images;
    // Sets the status of the given points (indices out of range are skipped). With canUndo it is
    // one undoable command of its own and is notified; without it only the statuses change.
    void UpdatePointStatus(const int32_t* indices, int count, PointStatus status, bool canUndo);
};

class Mesh : public Graphic
{
public:
    std::vector<Point> vertices;
    std::vector<std::array<int32_t, 3>> faces;
    // Two floats a vertex.
    std::vector<float> uvs;
    // 24-bit pixels in System.Drawing's byte order, rows of textureWidth * 3 bytes; empty when the
    // mesh has no texture.
    int textureWidth = 0;
    int textureHeight = 0;
    std::vector<uint8_t> texture;
};

class SceneGraph
{
public:
    ~SceneGraph();
    std::recursive_mutex mutex;
    std::u16string name;
    std::vector<PointCloud*> clouds;
    std::vector<Mesh*> meshes;

    PointCloud* AddPointCloud(const std::u16string& name);
    Mesh* AddMesh(const std::u16string& name);
    PointCloud* FindCloud(uint64_t uid);
    // name itself when no graphic has it, else name with the first free number appended.
    std::u16string UniqueName(const std::u16string& name);
    // Takes the graphic out of the scene. With canUndo the delete is one command and undo puts it
    // back; without, the graphic is destroyed. Both notify Deletion.
    void RemoveGraphic(Graphic* graphic, bool canUndo);
    // ThumbnailWidth * ThumbnailHeight pixels of 32 bits (B, G, R, A); empty until one is set.
    std::vector<uint8_t> thumbnail;
};

constexpr int ThumbnailWidth = 256;
constexpr int ThumbnailHeight = 256;

// A name that a graphic may take: not blank, no control characters, none of \ / : * ? " < > |.
bool IsNameValid(const std::u16string& name);

// Marks the loaded project as changed since its last save.
void MarkProjectChanged();

// A native task: the work runs on its own thread, and Join returns its error code.
class Task
{
public:
    using Work = std::function<uint32_t(Task&)>;
    static Task* Start(Work work);
    ~Task();
    uint32_t Join();
    void Stop();
    bool Cancelled() const { return cancelled; }
    // Reports progress (0 to 1) to the verbose callback, if one is registered.
    void Progress(float value, const std::string& message);
    // The managed delegate takes the message as a string without CharSet, so it is UTF-8.
    using ProgressCallback = void (*)(float value, const char* message);
    // A callback registered after progress was reported gets the last report at once.
    void SetProgressCallback(ProgressCallback callback);

private:
    Task() = default;
    std::thread thread;
    std::atomic<bool> cancelled{false};
    std::mutex progressMutex;
    ProgressCallback progressCallback = nullptr;
    bool reported = false;
    float lastValue = 0;
    std::string lastMessage;
    uint32_t result = No_Error;
    bool joined = false;
};

// An undoable change. Undo and redo return nothing; the result that the managed side reads
// carries code() and, for point statuses with UI, the slider values.
class Command
{
public:
    virtual ~Command() = default;
    virtual CommandCode Code() const = 0;
    virtual void Undo() = 0;
    virtual void Redo() = 0;
    // The slider values (auto clean, crop top, crop bottom, crop radius) that the UI shows after
    // an undo (the values before the change) or a redo (the values after); false when none.
    virtual bool UIValues(bool afterUndo, std::array<float, 4>& values) const { return false; }
    // Whether undo or redo would touch this graphic.
    virtual bool Uses(const Graphic* graphic) const { return false; }
};

// Puts an already applied command on the undo stack and clears the redo side.
void PushCommand(std::unique_ptr<Command> command);
// Empties both sides of the stack (a scene is going away).
void ClearCommands();
// Drops the commands that touch a graphic that is being destroyed.
void DropCommandsUsing(const Graphic* graphic);

// Point statuses of some clouds before and after a change; undo and redo put them back.
struct StatusChange
{
    PointCloud* cloud;
    std::vector<PointStatus> before;
    std::vector<PointStatus> after;
};

class PointStatusCommand : public Command
{
public:
    explicit PointStatusCommand(std::vector<StatusChange> changes);
    PointStatusCommand(std::vector<StatusChange> changes, std::array<float, 4> uiBefore, std::array<float, 4> uiAfter);
    CommandCode Code() const override;
    void Undo() override;
    void Redo() override;
    bool UIValues(bool afterUndo, std::array<float, 4>& values) const override;
    bool Uses(const Graphic* graphic) const override;

private:
    std::vector<StatusChange> changes;
    bool withUI = false;
    std::array<float, 4> uiBefore{};
    std::array<float, 4> uiAfter{};
};
