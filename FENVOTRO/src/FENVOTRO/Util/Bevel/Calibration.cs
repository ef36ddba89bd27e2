using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace FENVOTRO.Util.Bevel
{
    public static class Calibration
   {
        [DllImport("BevelComponents.dll")]
        public static extern void LoadCameraCalibration(float fx, float fy, float cx, float cy, float k1, float k2, float p1, float p2, float k3, float k4, float k5, float k6);

        [DllImport("BevelComponents.dll")]
        public static extern void LoadLaserCalibration(float nx, float ny, float nz, float px, float py, float pz);

        /// <summary>
        /// LaserRemover.GetLaserlessFrames uses this width and the height below to size its output
        /// bitmaps.
        /// </summary>
        [DllImport("BevelComponents.dll")]
        public static extern int Calibration_FrameWidth();

        [DllImport("BevelComponents.dll")]
        public static extern int Calibration_FrameHeight();

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr CameraIntrinsicsWrapper_Load(IntPtr intrinsics, int count);

        [DllImport("BevelComponents.dll")]
        public static extern void CameraIntrinsics_Delete(IntPtr frameVec);

        /// <summary>
        /// Passes one 12-float record per camera, laid out as SharedBufferCameraIntrinsicDisto.Load
        /// writes it. Count is cameras, not floats.
        /// </summary>
        public static IntPtr LoadIntrinsics(SharedBufferCameraIntrinsicDisto intrinsics)
        {
            return CameraIntrinsicsWrapper_Load(intrinsics.Handle, intrinsics.Count);
        }
    }
}
