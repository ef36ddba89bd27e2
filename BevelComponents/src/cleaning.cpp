// Cleaning: noisy points, the crop range, marking selections cleaned, and the bracket that makes
// the status changes between PointStatusUpdateStart and Stop one undoable command.
#include "processing.h"

#include <algorithm>
#include <cmath>
#include <future>

namespace
{
// Neighbours that a point's noise score averages over.
const int kNoiseNeighbours = 8;

// The marking task last started; the next one waits for it.
std::mutex noiseMutex;
Task* noiseTask = nullptr;

// The open status bracket: the statuses of every cloud when it was opened.
struct Bracket
{
    SceneGraph* scene = nullptr;
    bool withUI = false;
    std::array<float, 4> uiBefore{};
    std::vector<std::pair<PointCloud*, std::vector<PointStatus>>> before;
};
std::mutex bracketMutex;
std::unique_ptr<Bracket> bracket;

bool IsSelected(PointStatus status)
{
    return status == PointStatus::Selected_Brush || status == PointStatus::Selected_Cropped ||
        status == PointStatus::Selected_Noisy;
}

// Notifies each cloud once, for the property that its change names.
void NotifyChanged(std::vector<PointCloud*> clouds, ObservableProperty property)
{
    std::sort(clouds.begin(), clouds.end());
    clouds.erase(std::unique(clouds.begin(), clouds.end()), clouds.end());
    if (!clouds.empty())
    {
        MarkProjectChanged();
    }
    for (PointCloud* cloud : clouds)
    {
        cloud->Notify(property);
    }
}

// Marks Selected_Noisy the given share of the visible points that lie furthest from their
// neighbours; only Default points change. Returns the clouds changed.
std::vector<PointCloud*> MarkNoisy(SceneGraph& scene, float percent)
{
    std::vector<PointCloud*> changed;
    WorldPoints world = CollectVisiblePoints(scene);
    size_t count = world.positions.size();
    size_t marked = static_cast<size_t>(std::lround(std::min(100.0f, std::max(0.0f, percent)) / 100.0 * count));
    if (marked == 0)
    {
        return changed;
    }

    std::vector<float> score(count, 0.0f);
    if (marked < count)
    {
        NeighbourSearch search(world.positions);
        cv::Mat indices, distances;
        // The nearest found is the point itself.
        search.Find(world.positions, kNoiseNeighbours + 1, indices, distances);
        for (size_t i = 0; i < count; ++i)
        {
            const float* row = distances.ptr<float>(static_cast<int>(i));
            for (int k = 1; k < distances.cols; ++k)
            {
                score[i] += std::sqrt(row[k]);
            }
        }
    }

    std::vector<size_t> order(count);
    for (size_t i = 0; i < count; ++i)
    {
        order[i] = i;
    }
    std::nth_element(order.begin(), order.begin() + (marked - 1), order.end(),
        [&score](size_t a, size_t b) { return score[a] > score[b]; });

    for (size_t n = 0; n < marked; ++n)
    {
        auto origin = world.origins[order[n]];
        PointStatus& status = origin.first->statuses[origin.second];
        if (status == PointStatus::Default)
        {
            status = PointStatus::Selected_Noisy;
            changed.push_back(origin.first);
        }
    }
    return changed;
}

// Joins and frees the marking task last started, so its marks are in place; the caller holds
// noiseMutex.
void JoinNoiseTask()
{
    if (noiseTask)
    {
        noiseTask->Join();
        delete noiseTask;
        noiseTask = nullptr;
    }
}

void WaitForNoiseMarking()
{
    std::lock_guard<std::mutex> guard(noiseMutex);
    JoinNoiseTask();
}

void OpenBracket(SceneGraph* scene, bool withUI, const std::array<float, 4>& ui)
{
    WaitForNoiseMarking();
    std::lock_guard<std::recursive_mutex> lock(scene->mutex);
    std::lock_guard<std::mutex> guard(bracketMutex);
    if (bracket && bracket->scene == scene)
    {
        // A bracket already open keeps its first statuses; one left open on another scene
        // is dropped.
        return;
    }
    bracket.reset(new Bracket());
    bracket->scene = scene;
    bracket->withUI = withUI;
    bracket->uiBefore = ui;
    for (PointCloud* cloud : scene->clouds)
    {
        bracket->before.emplace_back(cloud, cloud->statuses);
    }
}

void CloseBracket(SceneGraph* scene, bool withUI, const std::array<float, 4>& ui)
{
    WaitForNoiseMarking();
    std::lock_guard<std::recursive_mutex> lock(scene->mutex);
    std::unique_ptr<Bracket> open;
    {
        std::lock_guard<std::mutex> guard(bracketMutex);
        if (!bracket || bracket->scene != scene)
        {
            return;
        }
        open = std::move(bracket);
    }

    std::vector<StatusChange> changes;
    for (auto& entry : open->before)
    {
        PointCloud* cloud = entry.first;
        // A cloud removed from the scene since the bracket opened takes no part.
        if (std::find(scene->clouds.begin(), scene->clouds.end(), cloud) == scene->clouds.end())
        {
            continue;
        }
        if (cloud->statuses != entry.second)
        {
            changes.push_back(StatusChange{cloud, std::move(entry.second), cloud->statuses});
        }
    }

    bool hasUI = open->withUI || withUI;
    std::array<float, 4> uiBefore = open->withUI ? open->uiBefore : ui;
    std::array<float, 4> uiAfter = withUI ? ui : open->uiBefore;
    if (changes.empty() && (!hasUI || uiBefore == uiAfter))
    {
        return;
    }
    if (hasUI)
    {
        PushCommand(std::unique_ptr<Command>(new PointStatusCommand(std::move(changes), uiBefore, uiAfter)));
    }
    else
    {
        PushCommand(std::unique_ptr<Command>(new PointStatusCommand(std::move(changes))));
    }
    MarkProjectChanged();
}
}

BEVEL_API void* SceneGraph_MarkNoisyPointsThreaded(SceneGraph* scene, float percent)
{
    if (!scene)
    {
        return nullptr;
    }
    std::lock_guard<std::mutex> guard(noiseMutex);
    JoinNoiseTask();
    // The task holds the scene's lock from before this call returns until its marks are made, so
    // every later call that takes the lock sees them.
    auto locked = std::make_shared<std::promise<void>>();
    std::future<void> ready = locked->get_future();
    noiseTask = Task::Start([scene, percent, locked](Task&) -> uint32_t {
        std::vector<PointCloud*> changed;
        {
            std::lock_guard<std::recursive_mutex> lock(scene->mutex);
            locked->set_value();
            changed = MarkNoisy(*scene, percent);
        }
        NotifyChanged(changed, ObservableProperty::PointStatuses_Selection);
        return No_Error;
    });
    ready.wait();
    return nullptr;
}

BEVEL_API void SceneGraph_PointStatusUpdateStart(SceneGraph* scene)
{
    if (scene)
    {
        OpenBracket(scene, false, {});
    }
}

BEVEL_API void SceneGraph_PointStatusUpdateStartWithUI(SceneGraph* scene, float autoClean, float cropTop, float cropBottom, float cropRadius)
{
    if (scene)
    {
        OpenBracket(scene, true, {autoClean, cropTop, cropBottom, cropRadius});
    }
}

BEVEL_API void SceneGraph_PointStatusUpdateStop(SceneGraph* scene)
{
    if (scene)
    {
        CloseBracket(scene, false, {});
    }
}

BEVEL_API void SceneGraph_PointStatusUpdateStoptWithUI(SceneGraph* scene, float autoClean, float cropTop, float cropBottom, float cropRadius)
{
    if (scene)
    {
        CloseBracket(scene, true, {autoClean, cropTop, cropBottom, cropRadius});
    }
}

// Keeps, in the visible clouds' range, the heights from cropBottom of the range above its bottom to
// cropTop of it below its top, and the distances from the vertical axis (x = z = 0, where the crop
// cylinder stands) up to 1 - cropRadius of the largest; the points outside become Selected_Cropped,
// and cropped points back inside become Default. The factors are fractions (1 = 100%).
BEVEL_API void SceneGraph_MarkSelectedOutsideRelativeBBRangeInVisiblePointCloud(SceneGraph* scene, float cropTop, float cropBottom, float cropRadius)
{
    if (!scene)
    {
        return;
    }
    WaitForNoiseMarking();
    std::unique_lock<std::recursive_mutex> lock(scene->mutex);
    WorldPoints world = CollectVisiblePoints(*scene);
    if (world.positions.empty())
    {
        return;
    }
    float minY = world.positions[0].y, maxY = minY, maxRadius = 0;
    std::vector<float> radius(world.positions.size());
    for (size_t i = 0; i < world.positions.size(); ++i)
    {
        const cv::Point3f& p = world.positions[i];
        minY = std::min(minY, p.y);
        maxY = std::max(maxY, p.y);
        radius[i] = std::sqrt(p.x * p.x + p.z * p.z);
        maxRadius = std::max(maxRadius, radius[i]);
    }
    auto clamp = [](float f) { return std::min(1.0f, std::max(0.0f, f)); };
    float height = maxY - minY;
    float top = maxY - clamp(cropTop) * height;
    float bottom = minY + clamp(cropBottom) * height;
    float keptRadius = (1 - clamp(cropRadius)) * maxRadius;

    std::vector<PointCloud*> changed;
    for (size_t i = 0; i < world.positions.size(); ++i)
    {
        const cv::Point3f& p = world.positions[i];
        bool outside = p.y > top || p.y < bottom || radius[i] > keptRadius;
        auto origin = world.origins[i];
        PointStatus& status = origin.first->statuses[origin.second];
        if (outside && status == PointStatus::Default)
        {
            status = PointStatus::Selected_Cropped;
            changed.push_back(origin.first);
        }
        else if (!outside && status == PointStatus::Selected_Cropped)
        {
            status = PointStatus::Default;
            changed.push_back(origin.first);
        }
    }
    lock.unlock();
    NotifyChanged(changed, ObservableProperty::PointStatuses_Selection);
}

BEVEL_API void SceneGraph_MarkSelectedPointsInVisiblePointCloudsAsCleaned(SceneGraph* scene)
{
    if (!scene)
    {
        return;
    }
    WaitForNoiseMarking();
    std::unique_lock<std::recursive_mutex> lock(scene->mutex);
    std::vector<PointCloud*> changed;
    for (PointCloud* cloud : scene->clouds)
    {
        if (!cloud->visible)
        {
            continue;
        }
        for (PointStatus& status : cloud->statuses)
        {
            if (IsSelected(status))
            {
                status = PointStatus::Cleaned;
                changed.push_back(cloud);
            }
        }
    }
    lock.unlock();
    NotifyChanged(changed, ObservableProperty::PointStatuses_Cleaned);
}
