/*
 * Wraps two native routines: one fits a laser plane to 3D points, the other builds a per-pixel
 * mask from an image-to-board matrix. Each method copies managed data into newly allocated
 * unmanaged buffers and calls the native function with their handles. It then copies the native
 * output back into managed types and releases every buffer it allocated, so no state is shared
 * between calls.
 */
using FENVOTRO.Util.Bevel;
using FENVOTRO.Util;
using OpenCvSharp;
using OpenTK;
using System;
using System.Collections.Generic;

namespace LorroVel
{
    // Summary:
    //     A class to facilitate calling into native code to determine the laser plane of a scanner
    public static class LaserPlaneEstimation
    {
        [System.Runtime.InteropServices.DllImport("BevelComponents.dll")]
        private unsafe static extern void EstimateLaserPlane(nint points, int numPoints, nint laserPlaneOrigin, nint laserPlaneNormal);

        [System.Runtime.InteropServices.DllImport("BevelComponents.dll")]
        private unsafe static extern void GenerateLaserPointMask(int imagesizewidth, int imagesizeheight, nint imagetoboardhomography, bool isupperpass, nint outputmask);

        // Summary:
        //     Estimate the plane spanned by the laser light given some points captured as the
        //     calibration board was translated under the laser
        public static unsafe Plane Estimate(List<CvPoint3D32f> points)
        {

            // Points are stored as consecutive x, y, z floats, three per point; with two points,
            // the second point's coordinates land at indices 3, 4 and 5.
            SharedBufferFloat inputpoints = new SharedBufferFloat();
            inputpoints.Allocate(3 * points.Count);


            // The native call writes three floats for the plane origin and three for its normal
            // into these buffers.
            SharedBufferFloat laserPlaneOrigin = new SharedBufferFloat();
            laserPlaneOrigin.Allocate(3);

            SharedBufferFloat laserPlaneNormal = new SharedBufferFloat();
            laserPlaneNormal.Allocate(3);

            float* inputpoints_p = (float*)inputpoints.Handle.ToPointer();
            for (int i = 0; i < points.Count; i++)
            {
                inputpoints_p[i * 3] = points[i].X;
                inputpoints_p[i * 3 + 1] = points[i].Y;
                inputpoints_p[i * 3 + 2] = points[i].Z;
            }

            EstimateLaserPlane(inputpoints.Handle, points.Count, laserPlaneOrigin.Handle, laserPlaneNormal.Handle);

            float* origin = (float*)laserPlaneOrigin.Handle.ToPointer();
            float* normal = (float*)laserPlaneNormal.Handle.ToPointer();

            Vector3 originVector = new(origin[0], origin[1], origin[2]);
            Vector3 normalVector = new(normal[0], normal[1], normal[2]);
            // Origin and normal are already copied into Vector3 values here, so the returned Plane
            // holds no reference to the released buffers.
            inputpoints.Release();
            laserPlaneOrigin.Release();
            laserPlaneNormal.Release();

            return new Plane(originVector, normalVector);

        }


        // Summary:
        //     Generate a mask that will show only laser points. This is done using knowledge about
        //     the probe corridor and the angles at calibration time.
        public static unsafe CvMat GenerateLaserPointMask(CvSize imageSize, CvMat imageToBoard, bool isUpperPass)
        {

            // The matrix is flattened row-major, with element [c1, c2] at index c1 * Cols + c2 and
            // cast to float; for a 3x3 matrix, [1, 2] goes to index 5.
            SharedBufferFloat fh = new SharedBufferFloat();
            fh.Allocate(imageToBoard.Rows * imageToBoard.Cols);


            // One byte per pixel, read back with the same row-major layout: pixel (row, col) is
            // byte row * Width + col, so in a 1280-wide image row 2, column 3 is byte 2563.
            SharedBufferByte ms = new SharedBufferByte();
            ms.Allocate(imageSize.Width * imageSize.Height);

            float* fhoutput = (float*)fh.Handle.ToPointer();

            for (int c1 = 0; c1 < imageToBoard.Rows; c1++)
            {
                for (int c2 = 0; c2 < imageToBoard.Cols; c2++) 
                { 
                    fhoutput[c1*imageToBoard.Cols + c2] = (float)(imageToBoard[c1, c2]);
                }
            }
             

            GenerateLaserPointMask(imageSize.Width, imageSize.Height, fh.Handle, isUpperPass, ms.Handle);
            var msbytes = (byte*)ms.Handle.ToPointer();
            CvMat maskedImage = new(imageSize.Height, imageSize.Width, MatrixType.U8C1);
            for (int c1 = 0; c1 < imageSize.Height; c1++)
            {
                for (int c2 = 0; c2 < imageSize.Width; c2++) 
                {
                    maskedImage[c1, c2] = msbytes[c1 * imageSize.Width + c2];
                }
            }
            fh.Release();
            ms.Release();

            return maskedImage;
        }
    }
}
