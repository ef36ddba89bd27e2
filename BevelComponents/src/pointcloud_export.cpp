// Point-cloud export: the visible clouds' non-cleaned points, moved by each cloud's transform,
// written to XYZ or ASCII PLY on a task (FileExporter_ExportVisiblePointClouds_ exports).
#include "scene.h"

#include <cstdio>

namespace
{
// The points are gathered at once, so the task never reads the scene; the file is written on the
// task, which Stop cancels (removing the partial file).
Task* Export(SceneGraph* scene, const char16_t* fileName, bool ply)
{
    std::string path = ToUtf8(U16(fileName));
    auto points = std::make_shared<std::vector<Point>>();
    if (scene)
    {
        std::lock_guard<std::recursive_mutex> lock(scene->mutex);
        for (PointCloud* cloud : scene->clouds)
        {
            if (!cloud->visible)
            {
                continue;
            }
            for (size_t i = 0; i < cloud->points.size(); ++i)
            {
                if (i < cloud->statuses.size() && cloud->statuses[i] == PointStatus::Cleaned)
                {
                    continue;
                }
                Point p = cloud->points[i];
                Point moved = p;
                TransformPoint(cloud->transform, &p.x, &moved.x);
                TransformNormal(cloud->transform, &p.nx, &moved.nx);
                points->push_back(moved);
            }
        }
    }
    return Task::Start([scene, path, ply, points](Task& task) -> uint32_t {
        if (!scene)
        {
            return SceneGraph_NoSceneGraph;
        }
        if (points->empty())
        {
            return Pointcloud_Has_No_Points;
        }
        FILE* file = std::fopen(path.c_str(), "w");
        if (!file)
        {
            return File_Write_Error;
        }
        if (ply)
        {
            std::fprintf(file, "ply\nformat ascii 1.0\nelement vertex %zu\nproperty float x\nproperty float y\n"
                "property float z\nproperty float nx\nproperty float ny\nproperty float nz\nproperty uchar red\n"
                "property uchar green\nproperty uchar blue\nend_header\n", points->size());
        }
        const size_t chunk = 10000;
        for (size_t i = 0; i < points->size(); ++i)
        {
            if (i % chunk == 0)
            {
                if (task.Cancelled())
                {
                    std::fclose(file);
                    std::remove(path.c_str());
                    return MFTask_TaskCancelled;
                }
                task.Progress(static_cast<float>(i) / points->size(), "Exporting points");
            }
            const Point& p = (*points)[i];
            std::fprintf(file, "%.9g %.9g %.9g %.9g %.9g %.9g %d %d %d\n", p.x, p.y, p.z, p.nx, p.ny, p.nz,
                static_cast<int>(p.r), static_cast<int>(p.g), static_cast<int>(p.b));
        }
        bool written = !std::ferror(file);
        written = std::fclose(file) == 0 && written;
        if (!written)
        {
            return File_Write_Error;
        }
        task.Progress(1.0f, "Exported " + std::to_string(points->size()) + " points");
        return No_Error;
    });
}
}

BEVEL_API Task* FileExporter_ExportVisiblePointClouds_XYZ_Threaded(SceneGraph* scene, const char16_t* fileName)
{
    return Export(scene, fileName, false);
}

BEVEL_API Task* FileExporter_ExportVisiblePointClouds_PLY_Threaded(SceneGraph* scene, const char16_t* fileName)
{
    return Export(scene, fileName, true);
}
