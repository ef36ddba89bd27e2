/*
 * Holds an axis-aligned box as a min and max corner, set once in the constructor, and derives each
 * extent by subtracting min from max on that axis.
 */
using FENVOTRO.Util.Primitives;

namespace BrivaNix
{
    public class BoundingBox
    {
        private Point3D _min;
        private Point3D _max;

        public BoundingBox(Point3D min, Point3D max)
        {
            _SetMin(min);
            _SetMax(max);
        }

        public Point3D Min => _min;
        private void _SetMin(Point3D value)
        {
            _min = value;
        }


        public Point3D Max => _max;
        private void _SetMax(Point3D value)
        {
            _max = value;
        }
        /// <summary>
        /// Corner order isn't checked, so min.x 3 and max.x 1 give Width -2.
        /// </summary>
        public float Width => Max.x - Min.x;
        public float Height => Max.y - Min.y;
        public float Depth => Max.z - Min.z;
    }
}
