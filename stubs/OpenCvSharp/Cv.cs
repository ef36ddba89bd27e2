// Stand-in for OpenCvSharp's Cv.UndistortPoints (the old C API, not in any served version): the
// iterative inversion of OpenCV's lens model with k1..k6, p1 and p2.
namespace OpenCvSharp
{
    public static class Cv
    {
        private const int Iterations = 20;

        /// <summary>
        /// src and dst hold one two-channel element per point. The distortion matrix holds k1, k2,
        /// p1, p2 and optionally k3, k4, k5, k6. Each undistorted point is turned by r and then
        /// mapped by the left 3x3 block of p; identity matrices give normalised coordinates.
        /// </summary>
        public static void UndistortPoints(CvMat src, CvMat dst, CvMat cameraMatrix, CvMat distCoeffs, CvMat r, CvMat p)
        {
            double fx = cameraMatrix[0, 0], fy = cameraMatrix[1, 1], cx = cameraMatrix[0, 2], cy = cameraMatrix[1, 2];
            int n = distCoeffs.Rows * distCoeffs.Cols;
            double[] k = new double[8];
            for (int i = 0; i < 8 && i < n; i++)
            {
                k[i] = (double)distCoeffs[i];
            }

            double[,] rr = new double[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    for (int m = 0; m < 3; m++)
                    {
                        rr[i, j] += p[i, m] * r[m, j];
                    }
                }
            }

            int count = src.Rows * src.Cols;
            for (int i = 0; i < count; i++)
            {
                CvScalar s = src[i];
                double x0 = (s.Val0 - cx) / fx, y0 = (s.Val1 - cy) / fy;
                double x = x0, y = y0;
                for (int it = 0; it < Iterations; it++)
                {
                    double r2 = x * x + y * y;
                    double icdist = (1 + ((k[7] * r2 + k[6]) * r2 + k[5]) * r2) / (1 + ((k[4] * r2 + k[1]) * r2 + k[0]) * r2);
                    double deltaX = 2 * k[2] * x * y + k[3] * (r2 + 2 * x * x);
                    double deltaY = k[2] * (r2 + 2 * y * y) + 2 * k[3] * x * y;
                    x = (x0 - deltaX) * icdist;
                    y = (y0 - deltaY) * icdist;
                }

                double xx = rr[0, 0] * x + rr[0, 1] * y + rr[0, 2];
                double yy = rr[1, 0] * x + rr[1, 1] * y + rr[1, 2];
                double ww = rr[2, 0] * x + rr[2, 1] * y + rr[2, 2];
                dst[i] = new CvScalar(xx / ww, yy / ww);
            }
        }
    }
}
