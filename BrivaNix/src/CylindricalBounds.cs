/*
 * Holds a cylinder's extent as top and bottom values plus a radius.
 */
using OpenTK;

namespace BrivaNix
{
    public struct CylindricalBounds
    {
        public float top, bottom, radius;
    }
}
