using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FENVOTRO.Util.Primitives;

namespace FENVOTRO.Util.Bevel
{
    public static class Laser
    {

        [DllImport("BevelComponents.dll", EntryPoint = "GetLaserPointsVertical")]
        public static extern unsafe int GetLaserPointsVertical(IntPtr imageData, int width, int height, out float* itemsHandle);

        [DllImport("BevelComponents.dll", EntryPoint = "BlaisRioux")]
        public static extern unsafe int BlaisRioux(float* points, int numberOfPoints, IntPtr imageData, int width, int height, out float* outItems);

        [DllImport("BevelComponents.dll", EntryPoint = "EstimateNormalsForSlice")]
        public static extern unsafe void EstimateNormalsForSlice(int numPoints, float* leftSlice, float* centerSlice, float* rightSlice, float* cameraPosition, float* normalsOut);

        /// <summary>
        /// Wraps the native GetLaserPointsVertical to detect the laser points in an image.
        /// </summary>
        public static Position2D[] GetLaserPointsVertical(byte[] pixels, int width, int height)
        {
            // The native call takes a raw pointer, so the managed pixels are first copied into
            // unmanaged memory.
            IntPtr imgPixelsPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(pixels.Length);

            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, imgPixelsPtr, pixels.Length);

            unsafe
            {
                float* outDataPtr;
                int numOutItems;

                numOutItems = GetLaserPointsVertical(imgPixelsPtr, width, height, out outDataPtr);

                // Freed right after the call and before the results are read. outDataPtr is a
                // separate native buffer.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(imgPixelsPtr);

                Position2D[] deflectedPoints = new Position2D[numOutItems];
                // Output is interleaved x, y floats: two points are read from [x0, y0, x1, y1].
                for (int i = 0; i < numOutItems; ++i)
                {
                    deflectedPoints[i] = new Position2D(
                        outDataPtr[2 * i],
                        outDataPtr[2 * i + 1]
                    );
                }
                return deflectedPoints;
            }
        }

        /// <summary>
        /// Wraps the native BlaisRioux to refine the given laser maximum pixels to sub-pixel positions.
        /// </summary>
        public static Position2D[] BlaisRioux(List<Position2D> maxPixels, byte[] pixels, int width, int height)
        {
            // This return is also required because &maxPixelsArr[0] below throws on an empty
            // array.
            if (maxPixels.Count == 0)
                return new Position2D[0];

            IntPtr imgPixelsPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(pixels.Length);
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, imgPixelsPtr, pixels.Length);

            float[] maxPixelsArr = new float[maxPixels.Count * 2];
            for (int i = 0; i < maxPixels.Count; i++)
            {
                var p = maxPixels[i];
                // A null entry becomes a NaN pair, so every later point keeps its index.
                maxPixelsArr[i * 2] = p == null ? float.NaN : p.X;
                maxPixelsArr[i * 2 + 1] = p == null ? float.NaN : p.Y;
            }

            int res = 0;
            unsafe
            {
                // fixed pins the array so the garbage collector cannot move it while native code
                // reads it.
                fixed (float* maxDataPtr = &maxPixelsArr[0])
                {
                    float* outDataPtr;
                    res = BlaisRioux(maxDataPtr, maxPixels.Count, imgPixelsPtr, width, height, out outDataPtr);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(imgPixelsPtr);

                    // res is the native count and need not match maxPixels.Count.
                    Position2D[] deflectedPoints = new Position2D[res];
                    for (int i = 0; i < res; ++i)
                    {
                        deflectedPoints[i] = new Position2D(
                            outDataPtr[2 * i],
                            outDataPtr[2 * i + 1]
                        );
                    }
                    return deflectedPoints;
                }
            }
        }

        private static float[] ToArray(List<Point3D> points)
        {
            // Three floats per point. Null points become NaN triples.
            float[] arr = new float[points.Count * 3];
            for (int i = 0; i < points.Count; i++)
            {
                Point3D p = points[i];
                arr[i * 3] = p == null ? float.NaN : p.x;
                arr[i * 3 + 1] = p == null ? float.NaN : p.y;
                arr[i * 3 + 2] = p == null ? float.NaN : p.z;
            }
            return arr;
        }
    }
}
