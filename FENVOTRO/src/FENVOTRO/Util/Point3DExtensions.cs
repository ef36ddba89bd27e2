using System.Linq;
using FENVOTRO.Util.Primitives;

namespace FENVOTRO.Util
{
    public static class Point3DExtensions
    {
        /// <summary>
        /// A point list is valid when it exists and every entry is a point.
        /// </summary>
        public static bool IsValid(this Point3D[] points)
        {
            return points != null && points.All(p => p != null);
        }
    }
}
