/*
 * Wraps one calibration capture held by the native BevelComponents library, keeping only the
 * pointer that library returns. Construction creates the native object either from a camera image
 * copied into a shared buffer or without any image. Each property and method then forwards its
 * get, set or call to the matching export, passing that pointer. Laser images go through shared
 * buffers the same way, Handle exposes the pointer so other native calls can take the capture, and
 * Dispose releases the native object.
 */
using OpenCvSharp;
using System;
using System.Runtime.InteropServices;

namespace DalreRix.LorroVel {
    using FENVOTRO.Util;
    using FENVOTRO.Util.Bevel;

    public class CalibrationCapture : IDisposable {
        #region C Interop

        /// <summary>
        /// Apart from the two create calls, every import here takes the capture pointer returned by
        /// one of them as its first argument.
        /// </summary>
        [DllImport("BevelComponents.dll")]
        private static extern IntPtr CreateCalibrationCapture(
            int patternW,
            int patternH,
            float squareSize,
            IntPtr image,
            int imageWidth,
            int imageHeight, 
            int numChannels,
            float platterAngle,
            float headHeightmm);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr CreateCalibrationCaptureWithoutImage(
            int patternW,
            int patternH,
            float squareSize);

        [DllImport("BevelComponents.dll")]
        private static extern void DisposeCalibrationCapture(IntPtr capture);

        [DllImport("BevelComponents.dll")]
        private static extern bool GetFound(IntPtr capture);

        [DllImport("BevelComponents.dll")]
        private static extern void SetHeadHeight(IntPtr capture, float v);

        [DllImport("BevelComponents.dll")]
        private static extern float GetHeadHeight(IntPtr capture);

        [DllImport("BevelComponents.dll")]
        private static extern void SetBedRotation(IntPtr capture, float v);
        
        [DllImport("BevelComponents.dll")]
        private static extern float GetBedRotation(IntPtr capture);

        [DllImport("BevelComponents.dll")]
        private static extern void SetStep(IntPtr capture, int v);

        [DllImport("BevelComponents.dll")]
        private static extern int GetStep(IntPtr capture);

        [DllImport("BevelComponents.dll")]
        private static extern float GetCheckboardRotationToViewpointParallel(IntPtr capture);

        [DllImport("BevelComponents.dll")]
        private static extern void AddLaserPoints2D(IntPtr capture, IntPtr imgLaserOff,
            IntPtr imgLaserOn, int laserNumber, int imgWidth, int imgHeight, int numChannels);

        [DllImport("BevelComponents.dll")]
        private static extern void ReverseLaserPoints2D(IntPtr capture);

        [DllImport("BevelComponents.dll")]
        private static extern int GetLumaAtLaserPoints(IntPtr capture);

        [DllImport("BevelComponents.dll")]
        private static extern int LaserPointsCount(IntPtr capture, int laserNumber);

        [DllImport("BevelComponents.dll")]
        private static extern void WriteToFile(IntPtr capture, string pathAndFilename);

        [DllImport("BevelComponents.dll")]
        private static extern void ReadFromFile(IntPtr capture, string pathAndFilename);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr GetCardNormal(IntPtr capture);

        #endregion

        /// <summary>
        /// Set once in a constructor; all later native calls and Dispose use this same pointer.
        /// </summary>
        private IntPtr capture;

        public CalibrationCapture(
            int patternW, 
            int patternH, 
            float squareSize, 
            byte[] image, 
            int imageWidth, 
            int imageHeight, 
            int numChannels,
            float platterAngle,
            float headHeightmm) {
            // The image bytes are copied into a shared buffer, and the native side receives the
            // buffer's Handle rather than the managed array.
            var imageBuffer = MakeBufferFromByteArr(image);//load to shared memory 
            capture = CreateCalibrationCapture(patternW, patternH, squareSize,
                imageBuffer.Handle, imageWidth, imageHeight, numChannels, platterAngle, headHeightmm);
            // Logs the native pointer value so it can be matched against the line Dispose writes.
            Console.WriteLine("Created " + capture.ToString());
        }

        public CalibrationCapture(int patternW, int patternH, float squareSize) {
            capture = CreateCalibrationCaptureWithoutImage(patternW, patternH, squareSize);
        }

        public void Dispose() {
            Console.WriteLine("Disposing "+capture.ToString());
            DisposeCalibrationCapture(capture);
        }

        /// <summary>
        /// Exposure is kept only on the managed side; no member of this class passes it to native
        /// code.
        /// </summary>
        public Exposure Exposure { get; set; }
        public bool Found => GetFound(capture);
        public float HeadHeight { get => GetHeadHeight(capture); set => SetHeadHeight(capture, value); }

        public float BedRotation { get => GetBedRotation(capture); set => SetBedRotation(capture, value); }

        public int Step { get => GetStep(capture); set => SetStep(capture, value); }

        public IntPtr Handle => capture;

        /// <summary>
        /// The native call returns a pointer to three consecutive floats; they are copied into a
        /// managed array and packed as x, y and z.
        /// </summary>
        public CvPoint3D32f CardNormal { 
            get {
                var values = new float[3];
                Marshal.Copy(GetCardNormal(capture), values, 0, 3);
                return new CvPoint3D32f(values[0], values[1], values[2]);
            }
        }

        /// <summary>
        /// Allocates exactly arr.Length bytes before loading the array; a null array throws at
        /// arr.Length before anything is allocated.
        /// </summary>
        private SharedBufferByte MakeBufferFromByteArr(byte[] arr) {
            SharedBufferByte ret = new SharedBufferByte();
            ret.Allocate(arr.Length);
            ret.Load(arr);
            return ret;
        }

        public float CheckboardRotationToViewpointParallel() => GetCheckboardRotationToViewpointParallel(capture);
        /// <summary>
        /// Each image gets its own shared buffer, but only one set of imgWidth, imgHeight and
        /// numChannels is passed, so both images must share the same size and channel count.
        /// </summary>
        public void AddLaserPoints2D(byte[] imgLaserOff, byte[] imgLaserOn, int laserNumber, int imgWidth, int imgHeight, int numChannels) {
            var laserOffbuffer = MakeBufferFromByteArr(imgLaserOff);
            var laserOnbuffer = MakeBufferFromByteArr(imgLaserOn);
            AddLaserPoints2D(capture, laserOffbuffer.Handle, laserOnbuffer.Handle, laserNumber, imgWidth, imgHeight, numChannels);
        }
        /// <summary>
        /// These one-line members pass straight through to the native exports of the same name,
        /// with the capture pointer added.
        /// </summary>
        public void ReverseLaserPoints2D() => ReverseLaserPoints2D(capture);
        public void WriteToFile(string pathAndFilename) => WriteToFile(capture, pathAndFilename);
        public void ReadFromFile(string pathAndFilename) => ReadFromFile(capture, pathAndFilename);

        public int LumaAtLaserPoints() => GetLumaAtLaserPoints(capture);
        public int LaserPointsCount(int laserNumber) => LaserPointsCount(capture, laserNumber);
    }
}
