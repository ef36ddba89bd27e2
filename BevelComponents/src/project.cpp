// Projects: the current scene, its temp folder of plain files and the archive that packs it
// (ProjectManager_ exports, SceneGraph_Delete).
#include "scene.h"

namespace
{
std::atomic<bool> projectChanged{false};
}

void MarkProjectChanged()
{
    projectChanged = true;
}
