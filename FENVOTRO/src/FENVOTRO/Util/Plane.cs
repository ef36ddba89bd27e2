using OpenTK;

namespace FENVOTRO.Util
{
    /// <summary>
    /// A plane given by a point on it and its normal.
    /// </summary>
    public class Plane
    {
        public Plane(Vector3 origin, Vector3 normal)
        {
            Origin = origin;
            Normal = normal;
        }

        public Vector3 Origin { get; }
        public Vector3 Normal { get; }
    }
}
