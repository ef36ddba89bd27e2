/*
 * Plain data structs that hold scanner calibration results: per-laser plane data, success flags
 * for each calibration stage, and the combined calibration with bed plane, camera intrinsic and
 * distortion matrices, lead screw direction and reprojection errors. ScannerCalibration embeds two
 * CalibrationPlaneData values and one Metrics value. Because these are structs, assignment copies
 * the fields, but the List and CvMat members are references that the copies share.
 */
using FENVOTRO.Util;
using FENVOTRO.Util.Primitives;
using System.Collections.Generic;

namespace DalreRix.LorroVel
{
    public struct CalibrationPlaneData
    {
        public int LaserNumber;

        public OpenTK.Vector3 Normal;

        public OpenTK.Vector3 Origin;

        public int NumberofInliers;
        public int TotalPoints;

        public List<OpenTK.Vector3> DistancesToPlane;
    }

    public struct Metrics
    {
        public bool DidCameraCalibrate;

        public bool DidLeadScrewCalibrate;

        public bool DidBedCalibrate;

        public bool DidLaser1Calibrate;

        public bool DidLaser2Calibrate;

        public bool DidMotorCalibrate;
    }

    public struct ScannerCalibration
    {
        public OpenTK.Vector3 BedNormal;

        public OpenTK.Vector3 BedOrigin;

        public double BedMotorDivisor;

        public OpenCvSharp.CvMat CameraIntrinsic;

        public OpenCvSharp.CvMat CameraDistortion;

        public OpenTK.Vector3 CameraOrigin;

        public CalibrationPlaneData Laser1Plane;

        public CalibrationPlaneData Laser2Plane;

        public OpenTK.Vector3 LeadScrewNormal;

        public double CameraReprojectionError;

        public double LaserReprojectionError;

        public double TotalReprojectionError;

        public bool Successful;

        public Metrics Metrics;
    }

}
