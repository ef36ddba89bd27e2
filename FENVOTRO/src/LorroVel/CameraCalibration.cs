using FENVOTRO.Util.Bevel;
using FENVOTRO.Util.Primitives;
using OpenCvSharp;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LorroVel
{
    // Summary:
    //     A class to facilitate calling into native code to determine the location of planar
    //     chessboard corners given a 1280x960 monochrome image
    public class CameraCalibration
    {
        [DllImport("BevelComponents.dll")]
        private unsafe static extern int findChessboardCorners(nint frame, int width, int height, nint foundImagePoints, nint modelObjectPoints, bool detectOutsideCorners);

        [DllImport("BevelComponents.dll")]
        private unsafe static extern double calibrateCamera(
            int numImages, nint imagePoints, nint modelPoints, int width, int height,
                nint _intrinsicMatrix, nint _distortion,
                    nint _rvecs, nint _tvecs);


        // Summary:
        //     A function allowing for calling from managed code to the native
        //     calibration code from OpenCV
        public static unsafe double calibrateCamera(CvPoint3D32f[][] modelPoints, CvPoint2D32f[][] corners, out CvMat intrMat, out CvMat distMat, out CvMat[] rvecs, out CvMat[] tvecs)
        {
            //unmanaged code expects the input corners and outpoints to be packed - i.e., rows=1, cols=total, channels=2
            int numImagePairs = corners.Length;

            // Loop counters are declared up front and reused by several loops below.
            int c;
            int j;
            int i;

            SharedBufferFloat cornersMem = new SharedBufferFloat();
            SharedBufferFloat modelPointsMem = new SharedBufferFloat();
            // Each image holds exactly 40 corners: 40*2 floats for image points and 40*3 floats
            // for model points.
            cornersMem.Allocate(80 * numImagePairs);
            modelPointsMem.Allocate(120 * numImagePairs);

          
            //copy all the data into the shared memory
            unsafe
            {
                float* cornersmem = (float*)cornersMem.Handle.ToPointer();
                float* modelpointsmem = (float*)modelPointsMem.Handle.ToPointer();
                for (i = 0; i < numImagePairs; i++)
                {
                    // Every image must supply at least 40 corners and 40 model points, or indexing
                    // goes past the array.
                    for (j = 0; j < 40; j++)
                    {
                        // Corners are packed per image, so image 1, corner 0 lands at float 80.
                        cornersmem[i * 40 * 2 + 2 * j] = corners[i][j].X;
                        cornersmem[i * 40 * 2 + 2 * j + 1] = corners[i][j].Y;

                        modelpointsmem[i * 40 * 3 + 3 * j] = modelPoints[i][j].X;
                        modelpointsmem[i * 40 * 3 + 3 * j + 1] = modelPoints[i][j].Y;
                        modelpointsmem[i * 40 * 3 + 3 * j + 2] = modelPoints[i][j].Z;
                    }
                }
            }

            SharedBufferDouble intrinsic = new SharedBufferDouble();
            SharedBufferDouble distortion = new SharedBufferDouble();
            // The intrinsics come back as four doubles, fx, fy, cx, cy, while distortion comes
            // back as eight coefficients.
            intrinsic.Allocate(4);
            distortion.Allocate(8);

            SharedBufferDouble rvecsMem = new SharedBufferDouble();
            SharedBufferDouble tvecsMem = new SharedBufferDouble();
            // Each image gets one 3-element rotation vector and one 3-element translation vector.
            rvecsMem.Allocate(3 * numImagePairs);
            tvecsMem.Allocate(3 * numImagePairs);

            rvecs = new CvMat[numImagePairs];
            tvecs = new CvMat[numImagePairs];

            // Image size is fixed at 1280x960 here regardless of the input frames.
            double reprojectionError = calibrateCamera(
                numImagePairs, cornersMem.Handle, modelPointsMem.Handle, 1280, 960, intrinsic.Handle, distortion.Handle, rvecsMem.Handle, tvecsMem.Handle);

            //retrieve the parameters from the unmanaged code
            double* intp = (double*)intrinsic.Handle.ToPointer();
            double* distp = (double*)distortion.Handle.ToPointer();
            double* rvecp = (double*)rvecsMem.Handle.ToPointer();
            double* tvecp = (double*)tvecsMem.Handle.ToPointer();

            // Results are narrowed from double to float to fit F32 matrices.
            intrMat = new(3, 3, MatrixType.F32C1);
            distMat = new(1, 8, MatrixType.F32C1);

            //prepare the out parameters
            intrMat.Zero();
            distMat.Zero();
            // intp[0..3] fill fx, fy, cx and cy of the 3x3 camera matrix.
            intrMat[0, 0] = (float)intp[0]; intrMat[1, 1] = (float)intp[1]; intrMat[0, 2] = (float)intp[2]; intrMat[1, 2] = (float)intp[3]; intrMat[2, 2] = 1;
            for (j = 0; j < 8; j++)
            {
                distMat[j] = (float)distp[j];
            }

            for (i = 0; i < numImagePairs; i++)
            {
                rvecs[i] = new(3, 1, MatrixType.F32C1);
                tvecs[i] = new(3, 1, MatrixType.F32C1);
                for (c = 0; c < 3; c++)
                {
                    // Image i's vector occupies doubles 3*i through 3*i+2.
                    rvecs[i][c] = (float)rvecp[i * 3 + c];
                    tvecs[i][c] = (float)tvecp[i * 3 + c];
                }
            }


            // The buffers are released only after every value has been copied out of them.
            cornersMem.Release();
            modelPointsMem.Release();
            intrinsic.Release();
            distortion.Release();
            rvecsMem.Release();
            tvecsMem.Release();

            Console.WriteLine(StringLookup.db(770456343));
            Console.WriteLine(intrMat);
            Console.WriteLine(distMat);

            return reprojectionError;
        }



        //returns the number of corners found
        // Summary:
        //     Given a Bitmap image, find the chessboard corners as observed in the image, and
        //     produce the corresponding 2D locations in the plane of the chessboard. This method
        //     uses OpenCV types, but is ultimately used to call a native method that returns the
        //     same data as the more general overload.
        public static int findChessboardCorners(Bitmap frame, out CvPoint2D32f[] corners, out float[,] coords3D, bool detectOutisdeCorners)
        {
            // This delegates to the Position2D overload and then converts its results into OpenCV
            // types.
            int returnVal = findChessboardCorners(frame, out Position2D[] cs, out Point3D[] p3, detectOutisdeCorners);

            // Arrays are sized by the count found, so zero corners gives empty arrays.
            corners = new CvPoint2D32f[returnVal];
            coords3D = new float[returnVal, 3];
            for (int i = 0; i < returnVal; i++)
            {
                corners[i] = new(cs[i].X, cs[i].Y);
                coords3D[i, 0] = p3[i].x;
                coords3D[i, 1] = p3[i].y;
                coords3D[i, 2] = p3[i].z;
            }
            return returnVal;
        }

        //returns the number of corners found
        // Summary:
        //     Given a Bitmap image, find the chessboard corners as observed in the image, and
        //     produce the corresponding 2D locations in the plane of the chessboard
        public unsafe static int findChessboardCorners(Bitmap frame, out Position2D[] corners, out Point3D[] model3D, bool detectOutisdeCorners)
        {
            //assume at most 40 corners are found
            SharedBufferFloat bmpPoints = new SharedBufferFloat();
            SharedBufferFloat modelpoints = new SharedBufferFloat();
            // The buffers hold at most 40 corners, so the native call must not report more than
            // that.
            bmpPoints.Allocate(2 * 40);
            modelpoints.Allocate(3 * 40);

            System.Drawing.Rectangle sRect = new Rectangle(0, 0, frame.Width, frame.Height);

            // The bitmap is locked as 24bpp RGB, so the native code receives three bytes per
            // pixel.
            BitmapData bmpData = frame.LockBits(sRect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            int quantity_found = findChessboardCorners(bmpData.Scan0, frame.Width, frame.Height,
                bmpPoints.Handle, modelpoints.Handle, detectOutisdeCorners);
            corners = new Position2D[quantity_found];
            model3D = new Point3D[quantity_found];
            unsafe
            {

                float* output_vals = (float*)bmpPoints.Handle.ToPointer();
                float* model_vals = (float*)modelpoints.Handle.ToPointer();

                for (int i = 0; i < quantity_found; i++)
                {
                    corners[i] = new(output_vals[2 * i], output_vals[2 * i + 1]);
                    // Only the position is taken from native output; the remaining Point3D fields
                    // are fixed values.
                    model3D[i] = new Point3D(model_vals[3 * i], model_vals[3 * i + 1], model_vals[3 * i + 2], 0f, 0f, 0f, 0, 0, 0,-1);
                }
            }
            bmpPoints.Release();
            modelpoints.Release();
            // The bits are unlocked only after the native call, while Scan0 is still valid.
            frame.UnlockBits(bmpData);

            return quantity_found;
        }
    }
}
