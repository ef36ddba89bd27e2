using System;
using System.Linq;
using System.Runtime.InteropServices;
using OpenTK;
using System.Drawing.Imaging;

namespace FENVOTRO.Util.Bevel
{
    public static class CameraPath
    {
        [DllImport("BevelComponents.dll")]
        private static extern IntPtr CameraPath_LoadVecs(IntPtr rvecsPtr, IntPtr tvecPtr, int camCount);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr CameraPath_LoadVecFromCameraParameters(IntPtr cameraPoses, int cameraCount);

        [DllImport("BevelComponents.dll")]
        private static extern void CameraPath_Delete(IntPtr path);

        [DllImport("BevelComponents.dll")]
        public static extern IntPtr FramesVector_LoadFrames(IntPtr imagesData, int frameCount, int width, int height);

        public static void Delete(IntPtr path)
        {
            CameraPath_Delete(path);
        }

        /// <summary>
        /// poses.Count is the number of cameras. Each camera contributes six floats, rotation then
        /// translation.
        /// </summary>
        public static IntPtr LoadCameras(SharedBufferCameraPose poses)
        {
            return CameraPath_LoadVecFromCameraParameters(poses.Handle, poses.Count);
        }

        public static IntPtr LoadCameras(Vector3[] rvecs, Vector3[] tvecs)
        {
            // Checked before any buffer is made, so a mismatch allocates nothing.
            if (rvecs.Length != tvecs.Length)
                throw new Exception("list lengths are different");
            SharedBufferVector3 rvecsPtr = new SharedBufferVector3();
            SharedBufferVector3 tvecsPtr = new SharedBufferVector3();
            rvecsPtr.Load(rvecs);
            tvecsPtr.Load(tvecs);
            // rvecsPtr.Count serves for both lists because the lengths were checked to be equal.
            IntPtr handle = CameraPath_LoadVecs(rvecsPtr.Handle, tvecsPtr.Handle, rvecsPtr.Count);
            // Both buffers are released as soon as the native call returns. Only the returned
            // handle outlives this method.
            rvecsPtr.Release();
            tvecsPtr.Release();
            return handle;
        }
    }
}
