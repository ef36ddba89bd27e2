using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;
using FENVOTRO.Util.Bevel;
using FENVOTRO.Util;
using OpenTK;
using OpenCvSharp;

namespace LorroVel
{
    // Summary:
    //     This class is used as the interface between the managed and unmanaged code when
    //     it comes to estimating the bed plane
    public static class BedEstimation
    {
        [DllImport("BevelComponents.dll")]
        private unsafe static extern void EstimateBedPlane(
            nint points, int numBoards, int rows, int cols,
            float distBottomBoardRowToBed, float leadScrewNormalX, float leadScrewNormalY, float leadScrewNormalZ,
            float headHeightAtCapture, nint bedOrigin, nint bedNormal);


        // Summary:
        //     Given the location of board points (measured by a scanner), and properties about the
        //     calibration board, estimate the bed plane of a scanner
        public static Plane Estimate(List<CvPoint3D32f> points, int numBoards, int rows, int cols,
            float distBottomBoardRowToBed, Vector3 leadScrewNormal, float headHeightAtCapture)
        {
            // The native code reads exactly numBoards*rows*cols points, so a mismatched list would
            // make it read past the buffer.
            if (points.Count != numBoards * rows * cols)
            {
                throw new ArgumentException(StringLookup.db(770456376));
            }

            FENVOTRO.Util.Bevel.SharedBufferFloat mem = new FENVOTRO.Util.Bevel.SharedBufferFloat();

            //allocate unmanaged memory to store the points
            mem.Allocate(3 * points.Count);

            int i;

            //get a float pointer for the memory just allocated
            unsafe
            {
                // Points are packed as consecutive X,Y,Z floats, so point i starts at float 3*i.
                float* ptr3d = (float*)mem.Handle.ToPointer();

                //copy all the assets
                for (i = 0; i < points.Count; i++)
                {
                    ptr3d[i * 3] = points[i].X;
                    ptr3d[i * 3 + 1] = points[i].Y;
                    ptr3d[i * 3 + 2] = points[i].Z;
                }
            }

            // The native side writes three floats into each output buffer, origin and normal.
            FENVOTRO.Util.Bevel.SharedBufferFloat bedOrigin = new FENVOTRO.Util.Bevel.SharedBufferFloat();
            bedOrigin.Allocate(3);

            FENVOTRO.Util.Bevel.SharedBufferFloat bedNormal = new FENVOTRO.Util.Bevel.SharedBufferFloat();
            bedNormal.Allocate(3);

            // The lead screw normal is passed as three separate floats rather than as a pointer.
            EstimateBedPlane(mem.Handle, numBoards, rows, cols, distBottomBoardRowToBed, leadScrewNormal.X,
            leadScrewNormal.Y, leadScrewNormal.Z, headHeightAtCapture, bedOrigin.Handle, bedNormal.Handle);

            // The results are read back only after the native call returns, since that call fills
            // the buffers.
            unsafe
            {
                float* origin = (float*)bedOrigin.Handle.ToPointer();
                float* normal = (float*)bedNormal.Handle.ToPointer();

                Vector3 bedOriginVector = new(origin[0], origin[1], origin[2]);
                Vector3 bedNormalVector = new(normal[0], normal[1], normal[2]);
                mem.Release();
                bedOrigin.Release();
                bedNormal.Release();

                return new Plane(bedOriginVector, bedNormalVector);
            }

        }
    };

}
