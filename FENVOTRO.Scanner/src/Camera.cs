/*
 * Wraps one native camera behind a shared instance: DirectShowLib finds the device, and a native
 * library handles connection, feed control, exposure and frame grabs. Raw frames are then turned
 * into bitmaps. MakeConnection has to run first because it fills the device list, stores the
 * detected driver in a static field and sets the exposure range. SetExposure, MapExposure and
 * ExposureTimingEstimates all branch on that driver. ReadBuffer picks a grab mode from the Purpose
 * and fills the caller's buffer. Convert copies that buffer into a 24-bit bitmap, scaled to 800 by
 * 600 by default.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Linq;
using DirectShowLib;
using FENVOTRO.Util;

namespace FENVOTRO.Scanner
{
    public sealed class Camera: IDisposable
    {
        // Expose single camera through singlton to prevent multiple camera access
        private static readonly Camera single = new Camera();
        /// <summary>
        /// Static so that the static ExposureTimingEstimates can read it. It stays Unknown until
        /// MakeConnection detects a driver, and it keeps the detected value even when that method
        /// then rejects the driver.
        /// </summary>
        private static CameraDriver cameraDriver = CameraDriver.Unknown;
        /// <summary>
        /// Null until FindCameraDevice runs.
        /// </summary>
        private DsDevice[] videoDevices;
        /// <summary>
        /// Holds the user-scale value passed to SetExposure, not the value mapped for the backend.
        /// </summary>
        private int currentExposure;
        private SettingRange exposureRange;
        public event EventHandler NewImageAvailable;
        public EventHandler ConnectionAttemptCompleted;

        private Camera()
        {
        }

        public static Camera Shared { get { return single; } }
        public DsDevice[] VideoInputDevices
        {
            get
            {
                return this.videoDevices;
            }
        }
        public int Stride { get { return this.stride; } }
        public int Height { get { return this.height; } }
        public int Width { get { return this.width; } }
        /// <summary>
        /// 3840 * 960 = 3,686,400 bytes, the frame size Convert lays out. The stride of 3840 is
        /// 1280 pixels times 3 channels.
        /// </summary>
        public int BufferSize { get { return this.stride * this.height; } }
        public int Channels { get { return this.channels; } }
        public int CurrentSetExposure { get { return this.currentExposure; } }
        public SettingRange ExposureRange { get { return this.exposureRange; } }

        /// <summary>
        /// Fixed frame geometry; these values are never read back from the device.
        /// </summary>
        int width = 1280;
        int height = 960;
        int stride = 3840;
        int channels = 3;
        IntPtr cameraHandle = IntPtr.Zero;
        [DllImport("BevelComponents.dll", EntryPoint = "Connect")]
        private static extern IntPtr Connect(int devnumber);

        [DllImport("BevelComponents.dll", EntryPoint = "StartFeed")]
        static extern void StartFeed();

        [DllImport("BevelComponents.dll", EntryPoint = "StopFeed")]
        static extern void StopFeed();

        [DllImport("BevelComponents.dll", EntryPoint = "CameraReady")]
        static extern int CameraReady();

        [DllImport("BevelComponents.dll", EntryPoint = "ExposureSet")]
        static extern void ExposureSet(int value);

        [DllImport("BevelComponents.dll", EntryPoint = "GetExposure")]
        static extern int GetExposure();

        [DllImport("BevelComponents.dll", EntryPoint = "FPS")]
        static extern double Fps();

        [DllImport("BevelComponents.dll", EntryPoint = "Read")]
        static extern bool Read(byte[] image);

        [DllImport("BevelComponents.dll", EntryPoint = "Grab")]
        static extern bool Grab(int number);

        [DllImport("BevelComponents.dll", EntryPoint = "DestroyCamera")]
        static extern void DestroyCamera();

        public enum Purpose
        {
            Calibration = 0,
            TexturePreview = 1,
            QuickScanSetupLaser = 2,
            Quickscan = 3,
            RegularScan = 4,
            CameraStream = 5,
        }

        public bool IsReady()
        {
            // Only a return of 0 counts as ready.
            return CameraReady() == 0;
        }

        private int FindCameraDevice()
        {
            this.videoDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            int result = -1;

            int iVideoDevices = 0;
            // Keeps the index of the last device whose path contains "1", so with several matches
            // the highest index wins. The counter only drives the warning below.
            for (int i = 0; i < this.videoDevices.Count(); i++)
            {
                if (this.videoDevices[i].DevicePath.Contains("1"))
                {
                    result = i;
                    iVideoDevices += 1;
                }
            }

            if (result == -1)
            {
                Logger.Log("Could not find USBTMC device!", LogLevel.Debug);
            }

            if (iVideoDevices > 1)
            {
                Logger.Log("More than one USBTMC device found! Defaulting to the last one!", LogLevel.Debug);
            }

            // -1 when nothing matched, including when the device list is empty.
            return result;
        }

        public void MakeConnection()
        {
            var devnr = this.FindCameraDevice();
            // With no device, this returns before driver detection, leaving cameraDriver and the
            // exposure range as they were.
            if (devnr == -1)
                return;

            cameraDriver = UsbDriverDetection.Driver();

            // Both rejected drivers return before Connect, so no native camera is opened and the
            // exposure range is not set.
            if (cameraDriver == CameraDriver.WindowsUsb || cameraDriver == CameraDriver.Unknown)
            {
                Logger.Log($"Camera driver {cameraDriver.ToString()} for camera is not supported", LogLevel.Error);
                return;
            }

            this.cameraHandle = Connect(devnr);
            
            if (this.IsReady())
            {
                Logger.Log(message: $"Camera Initialized using {cameraDriver.ToString()} driver", LogLevel.Info);
            }
            else
            {
                Logger.Log(message: $"Camera Initialized using {cameraDriver.ToString()} driver", LogLevel.Info);
            }

            // User-scale range from -9 to 0, the span that MapExposure reverses for Logitech2022.
            this.exposureRange.Min = -9;
            this.exposureRange.Max = 0;
            this.exposureRange.Step = 1;
        }

        public void DeleteCamera()
        {
            DestroyCamera();
        }

        public void StopCameraFeed()
        {
            StopFeed();
        }

        public void StartCameraFeed()
        {
            StartFeed();
        }

        public double FramesPerSecond()
        {
            return Fps();
        }

        public bool ReadBuffer(byte[] image, Purpose purpose)
        {
            // The Grab result is ignored; the return value comes from Read alone.
            Grab(GrabModeFor(purpose));
            return Read(image);
        }

        public void SetExposure(int exposure)
        {
            // Example: with -3, Logitech2022 sends -6 to the backend and other drivers send -3. In
            // both cases currentExposure stores -3.
            if (cameraDriver == CameraDriver.Logitech2022)
            {
                ExposureSet(MapExposure(exposure));
            }
            else
            {
                ExposureSet(exposure);
            }
            this.currentExposure = exposure;
        }

        public int ExposureGet()
        {
            // Returns the last value given to SetExposure, or 0 before any call. The camera is not
            // queried.
            return this.currentExposure;
        }
        private int GrabModeFor(Purpose purpose)
        {
            // A Purpose not listed below keeps 0. Calibration uses 3, TexturePreview 2 and
            // RegularScan 1.
            int result = 0; // backup

            switch (purpose)
            {
                case Purpose.Calibration:
                    result = 3;
                    break;
                case Purpose.QuickScanSetupLaser:
                    result = 0;
                    break;
                case Purpose.TexturePreview:
                    result = 2;
                    break;
                case Purpose.Quickscan:
                    result = 0;
                    break;
                case Purpose.RegularScan:
                    result = 1;
                    break;
                case Purpose.CameraStream:
                    result = 0;
                    break;
            }

            return result;
        }

        // Convert user friendly exp value (-9:=Fast, 0=Slow) to camera backend values
        private int MapExposure(int exposure)
        {
            // Mapping exposure for most cameras
            if (cameraDriver != CameraDriver.Logitech2022)
            {
                // Repeats the check in SetExposure, so any other caller also gets values passed
                // through unchanged for other drivers.
                return exposure;
            }

            // Mapping for Logitech2022
            switch (exposure)
            {
                // Reverses the scale, so the result is -9 minus the exposure. For example, -3 becomes -6 and
                // 0 becomes -9. Values outside -9 to 0 pass through unchanged.
                case -9: { return 0; }
                case -8: { return -1; }
                case -7: { return -2; }
                case -6: { return -3; }
                case -5: { return -4; }
                case -4: { return -5; }
                case -3: { return -6; }
                case -2: { return -7; }
                case -1: { return -8; }
                case 0: { return -9; }

                default: { return exposure; }
            }
        }

        /// <summary>
        /// Returns a fixed estimate for the driver and exposure. Example: WindowsUsb with -7 gives
        /// 400, and -4 gives 96 because everything at or above -5 shares that value. Values below
        /// -9, and all values under other drivers, fall through to 150.
        /// </summary>
        public static int ExposureTimingEstimates(int specificExposure)
        {
            if (cameraDriver == CameraDriver.WindowsUsb)
            {
                if (specificExposure >= -5)
                    return 96;
                else if (specificExposure == -6)
                    return 192;
                else if (specificExposure == -7)
                    return 400;
                else if (specificExposure == -8)
                    return 750;
                else if (specificExposure == -9)
                    return 1500;
            }
            else if (cameraDriver == CameraDriver.Logitech2022)
            {
                // For Logitech2022, -6 and above give 96, -7 and -8 both give 150, and -9 gives
                // 200.
                if (specificExposure >= -6)
                    return 96;
                else if (specificExposure == -7)
                    return 150;
                else if (specificExposure == -8)
                    return 150;
                else if (specificExposure == -9)
                    return 200;
            }
            
            return 150;
        }

        #region Camera image conversion functions

        public Bitmap Convert(byte[] image, bool resize = true)
        {
            // At 24 bits and 1280 pixels wide, GDI+ rows are 3840 bytes with no padding, matching
            // the raw stride, so one block copy fills the image.
            Bitmap bitmap = new Bitmap(this.width, this.height, PixelFormat.Format24bppRgb);
            Rectangle r = new Rectangle(0, 0, this.width, this.height);
            BitmapData tmpData = bitmap.LockBits(r, ImageLockMode.WriteOnly, bitmap.PixelFormat);
            // Copies image.Length bytes, so the array has to be no longer than the bitmap's
            // 3,686,400 bytes.
            Marshal.Copy(image, 0, tmpData.Scan0, image.Length);
            bitmap.UnlockBits(tmpData);

            // The scaled copy replaces the full-size bitmap, which Resize disposes.
            if (resize)
                return this.Resize(bitmap);
            return bitmap;
        }

        private Bitmap Resize(Bitmap source)
        {
            try
            {
                // Fixed size regardless of the source. 1280x960 and 800x600 are both 4:3, so the
                // image keeps its proportions.
                var size = new Size(800, 600);
                var bitmap = new Bitmap(size.Width, size.Height);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(source, 0, 0, size.Width, size.Height);
                }
                // The source is disposed only on success. On failure the caller gets the full-size
                // source back, still undisposed.
                source.Dispose();
                return bitmap;
            }
            catch
            {
                Console.WriteLine("Camera: Resizing error!");
                return source; // If conversion error: return whole image, not resized..
            }
        }

        #endregion
        public void Dispose()
        {
            // Only logs a line. The native camera is released through DeleteCamera instead.
            Console.WriteLine("disposing fenvotro.camera...");
        }
    }
}
