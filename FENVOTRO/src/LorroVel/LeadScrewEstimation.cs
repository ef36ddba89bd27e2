/*
 * Estimates the lead screw direction in camera space by flattening per-view chessboard corner
 * lists and their head heights into unmanaged buffers and calling the native
 * EstimateLeadScrewInCameraSpace. The public overload first checks that every view has the same
 * corner count and that there is one height per view. It loads intrinsics and distortion together
 * into one buffer and packs corners as interleaved x, y floats. Finally it reads back three floats
 * as a Vector3 and releases all four buffers.
 */
using FENVOTRO.Util.Bevel;
using OpenCvSharp;
using OpenTK;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace LorroVel
{
    //     This class is used as the interface between the managed and unmanaged code when
    //     it comes to estimating the lead screw normal
    public class LeadScrewEstimation
    {
        #region Lead Screw Estimation Methods and Functions (insert class into other code and call function for estimating lead screw normal from set of corner points)
        [DllImport("BevelComponents.dll")]
        private unsafe static extern void EstimateLeadScrewInCameraSpace(nint intrinsics,
            int numAngles, int rows, nint imagepoints, nint zheights, double head_height_thresh, nint leadscrewnormal);
        public static unsafe Vector3 EstimateLeadScrewInCameraSpace(CvMat intrinsics, CvMat distortions, List<List<CvPoint2D32f>> corners, List<double> heights,
        double head_height_thresh)
        {
            // With an empty corners list, All returns true without evaluating corners[0], and the
            // height check can also pass; corners[0] is then indexed for the allocation below and
            // throws.
            if (!corners.All(x => x.Count == corners[0].Count))
            {
                throw new Exception(StringLookup.db(770456573));
            }

            if (corners.Count != heights.Count)
            {
                throw new Exception(StringLookup.db(770456573));
            }

            SharedBufferCameraIntrinsicDisto intrinsicsDisto = new SharedBufferCameraIntrinsicDisto();
            intrinsicsDisto.Load(intrinsics, distortions);

            SharedBufferFloat cornersMemory = new SharedBufferFloat();
            // Two floats per corner, sized from the first view, which is valid only because every
            // view was checked to have the same count.
            cornersMemory.Allocate(2 * corners.Count * corners[0].Count);

            SharedBufferDouble heightsMemory = new SharedBufferDouble();
            heightsMemory.Load(heights);

            SharedBufferFloat leadScrewNormal = new SharedBufferFloat();
            leadScrewNormal.Allocate(3);

            unsafe
            {
                float* cornersp = (float*)cornersMemory.Handle.ToPointer();
                for (int i = 0; i < corners.Count; i++)
                {
                    for (int j = 0; j < corners[i].Count; j++)
                    {
                        // The flat index is view i times corners per view plus j, doubled for x,
                        // y; with 40 corners per view, view 1, corner 3 goes to floats 86 and 87.
                        cornersp[2 * (i * corners[i].Count + j)] = corners[i][j].X;
                        cornersp[2 * (i * corners[i].Count + j) + 1] = corners[i][j].Y;
                    }
                }
            }

            // The native side receives the number of views as numAngles and the corners per view
            // as rows, and it writes the three components of the normal into leadScrewNormal.
            EstimateLeadScrewInCameraSpace(intrinsicsDisto.Handle, corners.Count, corners[0].Count, cornersMemory.Handle, heightsMemory.Handle, head_height_thresh, leadScrewNormal.Handle);
            float* returnval = (float*)(leadScrewNormal.Handle.ToPointer());
            Vector3 leadScrewNormalOut = new(returnval[0], returnval[1], returnval[2]);

            intrinsicsDisto.Release();
            cornersMemory.Release();
            heightsMemory.Release();
            leadScrewNormal.Release();

            return leadScrewNormalOut;
        }

        #endregion
    }

}
