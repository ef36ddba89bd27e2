using OpenTK;

namespace FENVOTRO.Util.Primitives
{
    /// <summary>
    /// A point with its normal, its colour and its index in the cloud it came from (-1 for none).
    /// </summary>
    public class Point3D
    {
        public float x, y, z;
        public float nx, ny, nz;
        public byte r, g, b;
        public int index;

        public Point3D(float x, float y, float z, float nx, float ny, float nz, byte r, byte g, byte b, int index)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.nx = nx;
            this.ny = ny;
            this.nz = nz;
            this.r = r;
            this.g = g;
            this.b = b;
            this.index = index;
        }

        public Vector3 Position => new Vector3(x, y, z);

        public Vector3 toVector3 => Position;

        /// <summary>
        /// Scales the normal to unit length; a zero normal stays zero.
        /// </summary>
        public void NormalizeNormal()
        {
            float length = new Vector3(nx, ny, nz).Length;
            if (length > 0)
            {
                nx /= length;
                ny /= length;
                nz /= length;
            }
        }
    }
}
