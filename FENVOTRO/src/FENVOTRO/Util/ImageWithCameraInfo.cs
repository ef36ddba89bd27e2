using System;
using OpenTK;

namespace FENVOTRO.Util
{
    /// <summary>
    /// A captured image (24-bit pixels) with the pose and lens of the camera that took it. The pose
    /// is the camera's position, its forward direction (normal) and its up direction in the world.
    /// </summary>
    public class ImageWithCameraInfo
    {
        public ImageWithCameraInfo(byte[] pixels, int width, int height, Vector3 position, Vector3 normal, Vector3 up,
            float fx, float fy, float cx, float cy, float k1, float k2, float p1, float p2, float k3, float k4, float k5, float k6)
        {
            Image = pixels;
            Width = width;
            Height = height;
            CameraPosition = position;
            CameraNormal = normal;
            CameraUp = up;
            Fx = fx;
            Fy = fy;
            Cx = cx;
            Cy = cy;
            K1 = k1;
            K2 = k2;
            P1 = p1;
            P2 = p2;
            K3 = k3;
            K4 = k4;
            K5 = k5;
            K6 = k6;
        }

        public byte[] Image { get; }
        public int Width { get; }
        public int Height { get; }
        public Vector3 CameraPosition { get; }
        public Vector3 CameraNormal { get; }
        public Vector3 CameraUp { get; }
        public float Fx { get; }
        public float Fy { get; }
        public float Cx { get; }
        public float Cy { get; }
        public float K1 { get; }
        public float K2 { get; }
        public float P1 { get; }
        public float P2 { get; }
        public float K3 { get; }
        public float K4 { get; }
        public float K5 { get; }
        public float K6 { get; }

        /// <summary>
        /// The world-to-camera pose in the pinhole convention (camera x right, y down, z forward):
        /// x_camera = R * x_world + tvec, with R given as the Rodrigues rotation vector rvec.
        /// </summary>
        public void ComputePose(out Vector3 rvec, out Vector3 tvec)
        {
            Vector3 zAxis = Vector3.Normalize(CameraNormal);
            Vector3 xAxis = Vector3.Normalize(Vector3.Cross(zAxis, CameraUp));
            Vector3 yAxis = Vector3.Cross(zAxis, xAxis);

            tvec = new Vector3(-Vector3.Dot(xAxis, CameraPosition), -Vector3.Dot(yAxis, CameraPosition), -Vector3.Dot(zAxis, CameraPosition));

            // Rows of R are the camera axes, so R[i][j] is axis i's component j.
            double r01 = xAxis.Y, r02 = xAxis.Z, r10 = yAxis.X, r12 = yAxis.Z, r20 = zAxis.X, r21 = zAxis.Y;
            double trace = xAxis.X + yAxis.Y + zAxis.Z;
            double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, (trace - 1) / 2)));
            Vector3d axis = new Vector3d(r21 - r12, r02 - r20, r10 - r01);
            if (angle < 1e-6)
            {
                rvec = Vector3.Zero;
            }
            else if (Math.PI - angle < 1e-4)
            {
                // Near a half turn the skew part vanishes; the axis comes from the diagonal, with
                // its signs from the largest component.
                double[] diag = { xAxis.X, yAxis.Y, zAxis.Z };
                double ax = Math.Sqrt(Math.Max(0, (diag[0] + 1) / 2));
                double ay = Math.Sqrt(Math.Max(0, (diag[1] + 1) / 2));
                double az = Math.Sqrt(Math.Max(0, (diag[2] + 1) / 2));
                if (ax >= ay && ax >= az)
                {
                    ay = Math.Sign(r01 + r10) * ay;
                    az = Math.Sign(r02 + r20) * az;
                }
                else if (ay >= az)
                {
                    ax = Math.Sign(r01 + r10) * ax;
                    az = Math.Sign(r12 + r21) * az;
                }
                else
                {
                    ax = Math.Sign(r02 + r20) * ax;
                    ay = Math.Sign(r12 + r21) * ay;
                }
                rvec = (Vector3)(new Vector3d(ax, ay, az).Normalized() * angle);
            }
            else
            {
                rvec = (Vector3)(axis * (angle / (2 * Math.Sin(angle))));
            }
        }
    }
}
