using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FENVOTRO.Util;
using FENVOTRO.Util.Bevel;
using FENVOTRO.Util.Primitives;

namespace BrivaNix
{
    /// <summary>
    /// Managed wrapper around a native point cloud: points with normals, colours and statuses, and
    /// the images acquired with them. The scene graph owns the native cloud.
    /// </summary>
    public class PointCloud : Graphic
    {
        [DllImport("BevelComponents.dll")]
        private static extern int PointCloud_PointCount(IntPtr cloud);

        [DllImport("BevelComponents.dll")]
        private static extern int PointCloud_SelectedPointCount(IntPtr cloud);

        [DllImport("BevelComponents.dll")]
        private static extern int PointCloud_NonCleanedPointCount(IntPtr cloud);

        [DllImport("BevelComponents.dll")]
        private static extern void PointCloud_GetTransformedPoints(IntPtr cloud, IntPtr points, IntPtr statuses);

        [DllImport("BevelComponents.dll")]
        private static extern void PointCloud_UpdatePointStatus(IntPtr cloud, IntPtr indices, int count, PointStatus status, bool canUndo);

        [DllImport("BevelComponents.dll")]
        private static extern void PointCloud_DeselectNoisyPoints(IntPtr cloud);

        [DllImport("BevelComponents.dll")]
        private static extern int PointCloud_AcquiredImagesCount(IntPtr cloud);

        [DllImport("BevelComponents.dll")]
        private static extern void PointCloud_GetAcquiredImageInfo(IntPtr cloud, int index, IntPtr size, IntPtr cameraInfo);

        [DllImport("BevelComponents.dll")]
        private static extern void PointCloud_GetAcquiredImagePixels(IntPtr cloud, int index, IntPtr pixels);

        internal PointCloud(IntPtr _object) : base(_object)
        {
        }

        public int SelectedPointCount { get => PointCloud_SelectedPointCount(_object); }
        public int NonCleanedPointCount { get => PointCloud_NonCleanedPointCount(_object); }
        public int AcquiredImagesCount { get => PointCloud_AcquiredImagesCount(_object); }

        /// <summary>
        /// Every point, cleaned ones included, in index order, moved by the cloud's transform, with
        /// its status.
        /// </summary>
        public IEnumerable<Tuple<Point3D, PointStatus>> TransformedPoints
        {
            get
            {
                int count = PointCloud_PointCount(_object);
                SharedBufferFloat points = new SharedBufferFloat();
                SharedBufferInt statuses = new SharedBufferInt();
                points.Allocate(9 * count);
                statuses.Allocate(count);
                PointCloud_GetTransformedPoints(_object, points.Handle, statuses.Handle);

                Point3D[] read = ReadPoints(points.Handle, count);
                var result = new List<Tuple<Point3D, PointStatus>>(count);
                unsafe
                {
                    int* s = (int*)statuses.Handle.ToPointer();
                    for (int i = 0; i < count; i++)
                    {
                        result.Add(new Tuple<Point3D, PointStatus>(read[i], (PointStatus)s[i]));
                    }
                }
                points.Release();
                statuses.Release();
                return result;
            }
        }

        /// <summary>
        /// Sets the status of the points at the given indices. With canUndo the change is one
        /// undoable command of its own; without it, it joins the PointStatusUpdateStart/Stop
        /// bracket that is open, if any.
        /// </summary>
        public void UpdatePointStatus(int[] indices, PointStatus status, bool canUndo)
        {
            SharedBufferInt buffer = new SharedBufferInt();
            buffer.Load(new List<int>(indices));
            PointCloud_UpdatePointStatus(_object, buffer.Handle, indices.Length, status, canUndo);
            buffer.Release();
        }

        /// <summary>
        /// Sets every Selected_Noisy point back to Default.
        /// </summary>
        public void DeselectNoisyPoints() => PointCloud_DeselectNoisyPoints(_object);

        /// <summary>
        /// The images taken with this cloud, 24-bit pixels with rows of Width * 3 bytes.
        /// </summary>
        public IEnumerable<ImageWithCameraInfo> AcquiredImages
        {
            get
            {
                var images = new List<ImageWithCameraInfo>();
                SharedBufferInt size = new SharedBufferInt();
                SharedBufferFloat info = new SharedBufferFloat();
                size.Allocate(2);
                // Position, normal and up, then fx, fy, cx, cy, k1, k2, p1, p2, k3, k4, k5, k6.
                info.Allocate(21);
                for (int i = 0; i < AcquiredImagesCount; i++)
                {
                    PointCloud_GetAcquiredImageInfo(_object, i, size.Handle, info.Handle);
                    float[] c = new float[21];
                    Marshal.Copy(info.Handle, c, 0, 21);
                    int width = Marshal.ReadInt32(size.Handle);
                    int height = Marshal.ReadInt32(size.Handle, 4);

                    SharedBufferByte pixels = new SharedBufferByte();
                    pixels.Allocate(width * height * 3);
                    PointCloud_GetAcquiredImagePixels(_object, i, pixels.Handle);
                    byte[] image = new byte[width * height * 3];
                    Marshal.Copy(pixels.Handle, image, 0, image.Length);
                    pixels.Release();

                    images.Add(new ImageWithCameraInfo(image, width, height,
                        new OpenTK.Vector3(c[0], c[1], c[2]), new OpenTK.Vector3(c[3], c[4], c[5]), new OpenTK.Vector3(c[6], c[7], c[8]),
                        c[9], c[10], c[11], c[12], c[13], c[14], c[15], c[16], c[17], c[18], c[19], c[20]));
                }
                size.Release();
                info.Release();
                return images;
            }
        }

        /// <summary>
        /// Reads points of nine floats each, as SharedBufferPoint3D lays them out.
        /// </summary>
        internal static unsafe Point3D[] ReadPoints(IntPtr handle, int count)
        {
            float* p = (float*)handle.ToPointer();
            Point3D[] points = new Point3D[count];
            for (int i = 0; i < count; i++)
            {
                float* q = p + 9 * i;
                points[i] = new Point3D(q[0], q[1], q[2], q[3], q[4], q[5], (byte)q[6], (byte)q[7], (byte)q[8], i);
            }
            return points;
        }
    }
}
