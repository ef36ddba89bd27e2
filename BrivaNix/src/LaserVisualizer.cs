/*
 * Draws laser points into a bitmap by handing native code raw pixel memory: the point arrays are
 * copied into shared buffers, each bitmap is locked as 32-bit ARGB over the output image's full
 * size, and one native call reads the laser images and writes into the output. Whether the second
 * laser and the two alternate images were given decides which pointers go as zero. Afterwards the
 * buffers are released and every locked bitmap is unlocked.
 */
using FENVOTRO.Util.Bevel;
using FENVOTRO.Util.Primitives;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BrivaNix
{
    public class LaserVisualizer
    {
        [DllImport("BevelComponents.dll")]
        private static extern void LaserVisualizer_DrawPoints(int imageWidth, int imageHeight, IntPtr imageDataInOut,
            bool alpha, IntPtr pointsl1, int pointsl1Length, IntPtr imageDatal1, IntPtr pointsl2, int pointsl2Length,
            IntPtr imageDatal2, IntPtr imageDatal1Alt, IntPtr imageDatal2Alt);

        /// <summary>
        /// imageInOut is locked read-write and receives the result; every other bitmap is locked
        /// read-only with the same rectangle, so each must be at least as large as imageInOut or
        /// LockBits throws. pointsl2 must be given whenever imageLaserB is, since the two-laser
        /// calls read its buffer.
        /// </summary>
        public static void DrawPoints(Bitmap imageInOut, Position2D[] pointsl1, Bitmap imageLaserA,
            Position2D[] pointsl2 = null, Bitmap imageLaserB = null, Bitmap imageLaserAAlt = null,
            Bitmap imageLaserBAlt = null)
        {
            //Point Buffers
            var pointsBufferl1 = new SharedBufferPosition2D();
            pointsBufferl1.Load(pointsl1);

            SharedBufferPosition2D pointsBufferl2 = null;
            if (pointsl2 != null)
            {
                pointsBufferl2 = new SharedBufferPosition2D();
                pointsBufferl2.Load(pointsl2);
            }

            //Image Data
            var rect = new System.Drawing.Rectangle(0, 0, imageInOut.Width, imageInOut.Height);
            // At 32 bits per pixel a row is width × 4 bytes, e.g. 2560 bytes for a 640-pixel
            // width, so width and height fix the layout the native side reads from Scan0.
            var imageDataInOut = imageInOut.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var imageDatal1 = imageLaserA.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            BitmapData imageDatal2 = null;
            if (imageLaserB != null)
            {
                imageDatal2 = imageLaserB.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            }

            BitmapData imageDatal1Alt = null;
            if (imageLaserAAlt != null)
            {
                imageDatal1Alt = imageLaserAAlt.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            }
            BitmapData imageDatal2Alt = null;
            if (imageLaserBAlt != null)
            {
                imageDatal2Alt = imageLaserBAlt.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            }
            // Without a second laser image, pass only the first laser's data
            // and no alternate images.
            if (imageDatal2 == null)
            {
                // Unused slots go as IntPtr.Zero with a point count of 0; alpha is false in all
                // three calls.
                LaserVisualizer_DrawPoints(rect.Width, rect.Height, imageDataInOut.Scan0
                    , false
                    , pointsBufferl1.Handle, pointsBufferl1.Count, imageDatal1.Scan0
                    , IntPtr.Zero, 0, IntPtr.Zero
                    , IntPtr.Zero, IntPtr.Zero);
            }
            // Without a first alternate image, pass both lasers' data
            // and no alternate images.
            else if (imageDatal1Alt == null)
            {
                LaserVisualizer_DrawPoints(rect.Width, rect.Height, imageDataInOut.Scan0,
                    false, pointsBufferl1.Handle, pointsBufferl1.Count,
                    imageDatal1.Scan0, pointsBufferl2.Handle, pointsBufferl2.Count, imageDatal2.Scan0,
                    IntPtr.Zero, IntPtr.Zero);
            }
            // Else, pass all the data, some of which may be null.
            else
            {
                // imageLaserBAlt reaches native code only here, so without imageLaserAAlt it is
                // locked and unlocked but never passed.
                LaserVisualizer_DrawPoints(rect.Width, rect.Height, imageDataInOut.Scan0,
                    false, pointsBufferl1.Handle, pointsBufferl1.Count,
                    imageDatal1.Scan0, pointsBufferl2.Handle, pointsBufferl2.Count, imageDatal2.Scan0,
                    imageDatal1Alt.Scan0, imageDatal2Alt != null ? imageDatal2Alt.Scan0 : IntPtr.Zero);
            }

            //Cleanup
            pointsBufferl1.Release();
            // Buffers are released before unlocking; each unlock repeats the null test of the lock
            // it undoes.
            if (pointsBufferl2 != null)
                pointsBufferl2.Release();

            imageInOut.UnlockBits(imageDataInOut);
            imageLaserA.UnlockBits(imageDatal1);
            if(imageDatal2 != null)
                imageLaserB.UnlockBits(imageDatal2);
            if (imageDatal1Alt != null)
                imageLaserAAlt.UnlockBits(imageDatal1Alt);
            if (imageDatal2Alt != null)
                imageLaserBAlt.UnlockBits(imageDatal2Alt);
        }
    }
}
