// Stand-in for the renderer: Graphic_Bind/Draw/UnBind draw nothing here. Bind records the graphic
// as bound, Draw counts the draws of a bound graphic, UnBind forgets it.
#include "scene.h"

namespace
{
std::mutex boundMutex;
std::map<const Graphic*, int> bound;
}

// 0 when bound, -1 without a graphic.
BEVEL_API int32_t Graphic_Bind(Graphic* graphic)
{
    if (!graphic)
    {
        return -1;
    }
    std::lock_guard<std::mutex> lock(boundMutex);
    bound.emplace(graphic, 0);
    return 0;
}

BEVEL_API void Graphic_Draw(Graphic* graphic)
{
    std::lock_guard<std::mutex> lock(boundMutex);
    auto found = bound.find(graphic);
    if (found != bound.end())
    {
        ++found->second;
    }
}

// 0 when the graphic was bound, -1 when it was not.
BEVEL_API int32_t Graphic_UnBind(Graphic* graphic)
{
    std::lock_guard<std::mutex> lock(boundMutex);
    return bound.erase(graphic) ? 0 : -1;
}
