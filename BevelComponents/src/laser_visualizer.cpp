// The laser overlay: draws the laser points of one or two lasers onto an image, each in the
// colour that its laser's image shows there.
#include "common.h"

#include <algorithm>
#include <cmath>

namespace
{
// A point is drawn as a square of this many pixels a side.
const int kDotSize = 3;

// Draws the points (x, y pairs; NaN or outside the image: skipped) with the colour of image at
// each point, or with the brighter of image and alternate in each channel when alternate is
// given. Pixels are 32-bit B, G, R, A with rows of width * 4 bytes.
void DrawLaser(int width, int height, uint8_t* target, bool alpha, const float* points, int count,
    const uint8_t* image, const uint8_t* alternate)
{
    if (!points || !image)
    {
        return;
    }
    for (int i = 0; i < count; ++i)
    {
        float x = points[2 * i], y = points[2 * i + 1];
        if (std::isnan(x) || std::isnan(y))
        {
            continue;
        }
        int cx = static_cast<int>(std::lround(x)), cy = static_cast<int>(std::lround(y));
        if (cx < 0 || cy < 0 || cx >= width || cy >= height)
        {
            continue;
        }
        size_t at = (static_cast<size_t>(cy) * width + cx) * 4;
        uint8_t colour[4];
        for (int c = 0; c < 4; ++c)
        {
            colour[c] = alternate ? std::max(image[at + c], alternate[at + c]) : image[at + c];
        }
        if (!alpha)
        {
            colour[3] = 255;
        }
        for (int dy = -kDotSize / 2; dy <= kDotSize / 2; ++dy)
        {
            for (int dx = -kDotSize / 2; dx <= kDotSize / 2; ++dx)
            {
                int px = cx + dx, py = cy + dy;
                if (px >= 0 && py >= 0 && px < width && py < height)
                {
                    std::copy(colour, colour + 4, target + (static_cast<size_t>(py) * width + px) * 4);
                }
            }
        }
    }
}
}

// Laser 1 is drawn first and laser 2 over it. With alpha false the drawn pixels are opaque; with
// alpha true they keep the alpha of the laser image.
BEVEL_API void LaserVisualizer_DrawPoints(int width, int height, uint8_t* imageInOut, int32_t alpha,
    const float* points1, int count1, const uint8_t* image1, const float* points2, int count2,
    const uint8_t* image2, const uint8_t* image1Alternate, const uint8_t* image2Alternate)
{
    if (!imageInOut || width <= 0 || height <= 0)
    {
        return;
    }
    DrawLaser(width, height, imageInOut, alpha != 0, points1, count1, image1, image1Alternate);
    DrawLaser(width, height, imageInOut, alpha != 0, points2, count2, image2, image2Alternate);
}
