using FENVOTRO.Util.Primitives;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace FENVOTRO.Util.Bevel
{
    public class SharedBufferByte : SharedBuffer<byte, byte>
    {
        public override void Allocate(int count)
        {
            AllocateInternal(count);
        }

        public void Load(List<byte> items)
        {
            Load(items.ToArray());
        }

        public void Load(byte[] items)
        {
            // _data holds the caller's array itself, not a copy.
            _data = items;
            Count = items.Length;
            CopyToMarshalled();
        }
    }

    public class SharedBufferBitmap:SharedBuffer<System.Drawing.Bitmap, IntPtr>
    {
        private Bitmap[] _imgs;
        private BitmapData[] _dats;

        public void Load(Bitmap[] images)
        {
            // Every image is locked with the first image's size, so each must be at least that
            // large. An empty array throws here.
            var rect = new Rectangle(0, 0, images[0].Width, images[0].Height);
            int n = images.Length;
            _imgs = images;
            _dats = new BitmapData[n];
            for(int i = 0; i < n; ++i)
            {
                _dats[i] = images[i].LockBits(rect, ImageLockMode.ReadOnly, images[i].PixelFormat);
            }

            // Holds Scan0 pointers, which stay valid only while the bitmaps are locked.
            _data = new IntPtr[n];
            for(int i = 0; i < n; ++i)
            {
                _data[i] = _dats[i].Scan0;
            }

            Count = images.Length;

            CopyToMarshalled();
        }

        public override void Release()
        {
            // Load must have run first. Bitmaps are unlocked before the base releases the pointer
            // buffer.
            for(int i = 0; i < _imgs.Length; ++i)
            {
                _imgs[i].UnlockBits(_dats[i]);
            }
            base.Release();
        }
    }

    public class SharedBufferCameraPose : SharedBuffer<ImageWithCameraInfo, float>
    {
        public override void Allocate(int frameCount)
        {
            // Six floats per frame.
            AllocateInternal(6 * frameCount);
        }

        public void Load(List<ImageWithCameraInfo> items)
        {
            // Rotation fills the first three floats and translation the last three. Count is
            // frames, not floats: 4 frames fill 24 floats.
            this._data = new float[6 * items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                OpenTK.Vector3 r, t;

                items[i].ComputePose(out r, out t);

                this._data[6 * i] = r.X;
                this._data[6 * i + 1] = r.Y;
                this._data[6 * i + 2] = r.Z;
                this._data[6 * i + 3] = t.X;
                this._data[6 * i + 4] = t.Y;
                this._data[6 * i + 5] = t.Z;
            }

            Count = items.Count;
            CopyToMarshalled();
        }
    }
    
    public class SharedBufferCameraIntrinsicDisto : SharedBuffer<ImageWithCameraInfo, float>
    {
        public override void Allocate(int frameCount)
        {
            AllocateInternal(12 * frameCount);
        }

        public void Load(List<ImageWithCameraInfo> items)
        {
            // Twelve floats per camera, in the parameter order of
            // Calibration.LoadCameraCalibration: fx, fy, cx, cy, k1, k2, p1, p2, k3, k4, k5, k6.
            this._data = new float[12 * items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                this._data[12 * i] = items[i].Fx;
                this._data[12 * i + 1] = items[i].Fy;
                this._data[12 * i + 2] = items[i].Cx;
                this._data[12 * i + 3] = items[i].Cy;
                this._data[12 * i + 4] = items[i].K1;
                this._data[12 * i + 5] = items[i].K2;
                this._data[12 * i + 6] = items[i].P1;
                this._data[12 * i + 7] = items[i].P2;
                this._data[12 * i + 8] = items[i].K3;
                this._data[12 * i + 9] = items[i].K4;
                this._data[12 * i + 10] = items[i].K5;
                this._data[12 * i + 11] = items[i].K6;
            }
            Count = items.Count;
            CopyToMarshalled();
        }

        public void Load(OpenCvSharp.CvMat Intrinsics, OpenCvSharp.CvMat Distortions)
        {
            this._data = new float[12];

            // Focal lengths and principal point come from a 3x3 camera matrix: fx at (0,0), fy at
            // (1,1), cx at (0,2) and cy at (1,2).
            this._data[0] = (float)Intrinsics[0, 0];
            this._data[1] = (float)Intrinsics[1, 1];
            this._data[2] = (float)Intrinsics[0, 2];
            this._data[3] = (float)Intrinsics[1, 2];

            // Distortions needs at least eight elements, in k1, k2, p1, p2, k3, k4, k5, k6 order.
            this._data[4] = (float)Distortions[0];
            this._data[5] = (float)Distortions[1];
            this._data[6] = (float)Distortions[2];
            this._data[7] = (float)Distortions[3];
            this._data[8] = (float)Distortions[4];
            this._data[9] = (float)Distortions[5];
            this._data[10] = (float)Distortions[6];
            this._data[11] = (float)Distortions[7];

            // This describes one camera, so Count is 1 although twelve floats are loaded.
            Count = 1;
            CopyToMarshalled();
        }
    }

}
