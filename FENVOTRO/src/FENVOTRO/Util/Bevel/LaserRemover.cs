using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FENVOTRO.Util.Primitives;

namespace FENVOTRO.Util.Bevel
{
    public static class LaserRemover
    {
        [DllImport("BevelComponents.dll")]
        private static extern IntPtr LaserRemover_Create();

        [DllImport("BevelComponents.dll")]
        private static extern void LaserRemover_Initialize(IntPtr laserRemover, int frameWidth, int frameHeight, int frameCount, IntPtr texturesIndices, int count, IntPtr mesh, IntPtr cameraPath);

        [DllImport("BevelComponents.dll")]
        private static extern void LaserRemover_ProcessNewFrame(IntPtr laserRemover, IntPtr imageData, int width, int height, IntPtr mesh, IntPtr path);

        [DllImport("BevelComponents.dll")]
        private static extern int LaserRemover_GetTextureCout(IntPtr laserRemover);


        [DllImport("BevelComponents.dll")]
        public static extern IntPtr LaserRemover_GetLaserlessFramesPtr(IntPtr laserRemover);

        [DllImport("BevelComponents.dll")]
        private static extern void LaserRemover_GetLaserlessFrames(IntPtr laserRemover, IntPtr outputFrames);

        [DllImport("BevelComponents.dll")]
        public static extern void FramesVector_Delete(IntPtr frameVec);

        [DllImport("BevelComponents.dll")]
        private static extern void LaserRemover_Delete(IntPtr laserRemover);

        public static IntPtr Create()
        {
            return LaserRemover_Create();
        }

        public static void Initialize(IntPtr laserRemover, int frameWidth, int frameHeight, int frameCount, List<int> texturesIndices, IntPtr mesh, IntPtr cameraPath)
        {
            // The indices are copied into a shared buffer for the call and released right after
            // it.
            SharedBufferInt texPtr = new SharedBufferInt();
            texPtr.Load(texturesIndices);

            LaserRemover_Initialize(laserRemover, frameWidth, frameHeight, frameCount, texPtr.Handle, texPtr.Count, mesh, cameraPath);

            texPtr.Release();
        }

        public static void ProcessNewFrame(IntPtr laserRemover, System.Drawing.Bitmap bmp, IntPtr mesh, IntPtr cameraPath)
        {
            var rect = new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height);

            // Locked in the bitmap's own format. Only Scan0, width and height reach native code;
            // stride and pixel format do not.
            var bmpData = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);

            LaserRemover_ProcessNewFrame(laserRemover, bmpData.Scan0, bmp.Width, bmp.Height, mesh, cameraPath);

            // Unlocked only after the native call returns, since Scan0 is valid only while the
            // bitmap is locked.
            bmp.UnlockBits(bmpData);
        }

        public static unsafe List<System.Drawing.Bitmap> GetLaserlessFrames(IntPtr laserRemover)
        {
            int imageCount = LaserRemover_GetTextureCout(laserRemover);

            // Output size comes from the calibration, not from the frames passed to
            // ProcessNewFrame.
            int frameWidth = Calibration.Calibration_FrameWidth();
            int frameHeight = Calibration.Calibration_FrameHeight();

            var rect = new System.Drawing.Rectangle(0, 0, frameWidth, frameHeight);

            List<System.Drawing.Bitmap> bmps = new List<System.Drawing.Bitmap>();
            // Format24bppRgb rows are padded to 4 bytes: width 1001 gives 3003 bytes of pixels and
            // a stride of 3004.
            for (int i = 0; i < imageCount; ++i)
                bmps.Add(new System.Drawing.Bitmap(frameWidth, frameHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb));

            IntPtr[] ptrs = new IntPtr[bmps.Count];
            var bmpDatas = new System.Drawing.Imaging.BitmapData[bmps.Count];
            // All bitmaps stay locked until native code has written into them.
            for (int i = 0; i < imageCount; ++i)
            {
                bmpDatas[i] = bmps[i].LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, bmps[i].PixelFormat);
                ptrs[i] = bmpDatas[i].Scan0;
            }

            // One pointer per frame, so 10 frames need 80 bytes in a 64-bit process.
            IntPtr outImageDatas = Marshal.AllocCoTaskMem(sizeof(IntPtr) * imageCount);
            Marshal.Copy(ptrs, 0, outImageDatas, imageCount);

            LaserRemover_GetLaserlessFrames(laserRemover, outImageDatas);

            for (int i = 0; i < imageCount; ++i)
                bmps[i].UnlockBits(bmpDatas[i]);

            Marshal.FreeCoTaskMem(outImageDatas);

            // The caller owns the returned bitmaps and must dispose them.
            return bmps;
        }

        public static void Delete(IntPtr laserRemover)
        {
            LaserRemover_Delete(laserRemover);
        }
    }
}
