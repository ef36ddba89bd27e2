/*
 * Runs the native scanner calibration and copies its results into a managed ScannerCalibration. A
 * Calibrator creates a native calibrator when it is constructed. Captures are registered through
 * IncludeForProcessing by their native handles. ProcessCaptures then runs the solve and reads the
 * bed, laser, camera, lead-screw and error values out of the native result. The result pointer and
 * the calibration object are static, so every instance writes into the same ScannerCalibration
 * that CurrentCalibration returns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DalreRix.LorroVel {
    using FENVOTRO.Util;
    using FENVOTRO.Util.Bevel;
    using OpenCvSharp;

    public class Calibrator : IDisposable {
        public Calibrator() {
            calibrator=GetCalibrator();
        }

        /// <summary>
        /// Releases the native calibrator created in the constructor.
        /// </summary>
        public void Dispose()=> DisposeCalibrator(calibrator);

        #region C Interop

        
        [DllImport("BevelComponents.dll")]
        private static extern IntPtr GetCalibrator();

        [DllImport("BevelComponents.dll")]
        private static extern void DisposeCalibrator(IntPtr cal);

        /// <summary>
        /// Solves over the captures previously registered with IncludeForProcessing and returns a
        /// result pointer; the Get and Did imports below all read from that pointer.
        /// </summary>
        [DllImport("BevelComponents.dll")]
        private static extern IntPtr Process(
            IntPtr cal, 
            bool usingCalibrationBox,
            int imageWidth,
            int imageHeight,
            double currentMotorDivisor);

        [DllImport("BevelComponents.dll")]
        private static extern void IncludeForProcessing(
            IntPtr cal, 
            IntPtr capture);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr GetBedCalibration(IntPtr results);

        [DllImport("BevelComponents.dll")]
        private static extern double GetBedMotorDivisor(IntPtr results);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr GetCameraCalibration(IntPtr results);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr GetLaserCalibration(IntPtr results, int n);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr GetLeadscrewCalibration(IntPtr results);

        [DllImport("BevelComponents.dll")]
        private static extern  double GetCameraReprojectionError(IntPtr results);

        [DllImport("BevelComponents.dll")]
        private static extern double GetLaserReprojectionError(IntPtr results);

        [DllImport("BevelComponents.dll")]
        private static extern  double GetTotalReprojectionError(IntPtr results);

        [DllImport("BevelComponents.dll")]
        private static extern bool GetCalibrationSuccess(IntPtr results);

        [DllImport("BevelComponents.dll")]
        private static extern bool DidCameraCalibrate(IntPtr results);

        [DllImport("BevelComponents.dll")]
        private static extern bool DidLeadscrewCalibrate(IntPtr results);

        [DllImport("BevelComponents.dll")]
        private static extern bool DidBedCalibrate(IntPtr results);

        [DllImport("BevelComponents.dll")]
        private static extern bool DidLaser1Calibrate(IntPtr results);

        [DllImport("BevelComponents.dll")]
        private static extern bool DidLaser2Calibrate(IntPtr results);

        [DllImport("BevelComponents.dll")]
        private static extern bool DidMotorCalibrate(IntPtr results);

        #endregion


        public static ScannerCalibration CurrentCalibration => _currentCalibration;
        /// <summary>
        /// Process must run first, because GetBed, GetLaser, GetCamera and GetLeadscrew all read
        /// the static results field that this line sets.
        /// </summary>
        public ScannerCalibration ProcessCaptures(bool usingCalibrationBox, int imageWidth, int imageHeight, double currentMotorDivisor) {
            results = Process(calibrator, usingCalibrationBox, imageWidth, imageHeight, currentMotorDivisor);
            float[] bed = GetBed();
            float[] laser1, laser2, cam, leadscrew;
            // The returned divisor comes from the solve, while currentMotorDivisor is only an
            // input to Process.
            double motorDiv = GetBedMotorDivisor(results);
            laser1 = GetLaser(1);
            laser2 = GetLaser(2);
            cam = GetCamera();
            leadscrew  =  GetLeadscrew();
            // The bed array holds the normal in its first three floats and the origin in its last
            // three; for example, {0,0,1, 0,0,5} gives normal (0,0,1) and origin (0,0,5).
            _currentCalibration.BedNormal = new OpenTK.Vector3(bed[0], bed[1], bed[2]);
            _currentCalibration.BedOrigin = new OpenTK.Vector3(bed[3], bed[4], bed[5]);
            _currentCalibration.BedMotorDivisor = motorDiv;

            // The camera array packs fx, fy, cx and cy into cam[0..3], giving the matrix
            // [[cam0,0,cam2],[0,cam1,cam3],[0,0,1]]; for example, cam = {800, 810, 320, 240, ...}
            // gives focal lengths 800 and 810 and principal point (320, 240).
            _currentCalibration.CameraIntrinsic = new OpenCvSharp.CvMat(3, 3, MatrixType.F32C1);
            _currentCalibration.CameraIntrinsic[0, 0] = cam[0];
            _currentCalibration.CameraIntrinsic[0, 1] = 0.0f;
            _currentCalibration.CameraIntrinsic[0, 2] = cam[2];

            _currentCalibration.CameraIntrinsic[1, 0] = 0.0f;
            _currentCalibration.CameraIntrinsic[1, 1] = cam[1];
            _currentCalibration.CameraIntrinsic[1, 2] = cam[3];

            _currentCalibration.CameraIntrinsic[2, 0] = 0.0f;
            _currentCalibration.CameraIntrinsic[2, 1] = 0.0f;
            _currentCalibration.CameraIntrinsic[2, 2] = 1.0f;

            // The remaining eight floats, cam[4] to cam[11], fill a 1x8 distortion row in the same
            // order.
            _currentCalibration.CameraDistortion = new OpenCvSharp.CvMat(1, 8, MatrixType.F32C1);
            _currentCalibration.CameraDistortion[0] = cam[4];
            _currentCalibration.CameraDistortion[1] = cam[5];
            _currentCalibration.CameraDistortion[2] = cam[6];
            _currentCalibration.CameraDistortion[3] = cam[7];
            _currentCalibration.CameraDistortion[4] = cam[8];
            _currentCalibration.CameraDistortion[5] = cam[9];
            _currentCalibration.CameraDistortion[6] = cam[10];
            _currentCalibration.CameraDistortion[7] = cam[11];

            // Laser arrays use the bed layout of normal then origin, and LaserNumber is set to the
            // same n that was passed to GetLaser.
            _currentCalibration.Laser1Plane.LaserNumber = 1;
            _currentCalibration.Laser1Plane.Normal = new OpenTK.Vector3(laser1[0], laser1[1], laser1[2]);
            _currentCalibration.Laser1Plane.Origin = new OpenTK.Vector3(laser1[3], laser1[4], laser1[5]);
            
            _currentCalibration.Laser2Plane.LaserNumber = 2;
            _currentCalibration.Laser2Plane.Normal = new OpenTK.Vector3(laser2[0], laser2[1], laser2[2]);
            _currentCalibration.Laser2Plane.Origin = new OpenTK.Vector3(laser2[3], laser2[4], laser2[5]);

            // The lead screw has a direction only, so its array has three floats and no origin.
            _currentCalibration.LeadScrewNormal = new OpenTK.Vector3(leadscrew[0], leadscrew[1], leadscrew[2]);

            _currentCalibration.CameraReprojectionError = GetCameraReprojectionError(results);
            _currentCalibration.LaserReprojectionError = GetLaserReprojectionError(results);
            _currentCalibration.TotalReprojectionError = GetTotalReprojectionError(results);
            // Overall success is read separately from the per-component flags below, and not
            // computed from them.
            _currentCalibration.Successful = GetCalibrationSuccess(results);
            _currentCalibration.Metrics.DidCameraCalibrate = DidCameraCalibrate(results);
            _currentCalibration.Metrics.DidLeadScrewCalibrate = DidLeadscrewCalibrate(results);
            _currentCalibration.Metrics.DidBedCalibrate = DidBedCalibrate(results);
            _currentCalibration.Metrics.DidLaser1Calibrate = DidLaser1Calibrate(results);
            _currentCalibration.Metrics.DidLaser2Calibrate = DidLaser2Calibrate(results);
            _currentCalibration.Metrics.DidMotorCalibrate = DidMotorCalibrate(results);

            return _currentCalibration;
        }

        /// <summary>
        /// Only the native handles are passed on; the managed list itself is not kept.
        /// </summary>
        public void IncludeForProcessing(List<CalibrationCapture> captures) {
            //call IncludeForProcessing for each capture
            foreach (CalibrationCapture capture in captures) {
                IncludeForProcessing(calibrator, capture.Handle);
            }
        }

        /// <summary>
        /// Each helper copies a fixed number of floats from the results pointer: 6 for the bed and
        /// for each laser, 12 for the camera and 3 for the lead screw. Marshal.Copy reads exactly
        /// that many, so these counts must match what the native side returns.
        /// </summary>
        private float[] GetBed() {
            int size = 6;
            var ret=new float[size];
            Marshal.Copy(GetBedCalibration(results), ret, 0,size);
            return ret;
        }

        private float[] GetLaser(int n) {
            int size = 6;
            var ret = new float[size];
            Marshal.Copy(GetLaserCalibration(results,n), ret, 0, size);
            return ret;
        }

        private float[] GetCamera() {
            int size = 12;
            var ret = new float[size];
            Marshal.Copy(GetCameraCalibration(results), ret, 0, size);
            return ret;
        }

        private float[] GetLeadscrew() {
            int size = 3;
            var ret = new float[size];
            Marshal.Copy(GetLeadscrewCalibration(results), ret, 0, size);
            return ret;
        }

        /// <summary>
        /// The calibrator pointer belongs to each instance, while results and _currentCalibration
        /// are shared by all instances.
        /// </summary>
        private  readonly IntPtr calibrator;
        private static IntPtr results;
        private static ScannerCalibration _currentCalibration; 

    }
}
