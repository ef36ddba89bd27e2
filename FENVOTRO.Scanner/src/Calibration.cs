/*
 * Holds the calibrated scanner geometry (bed, two laser planes, lead-screw axis, camera intrinsics
 * and lens distortion) and turns it into a camera pose for one captured image. Every calibrated
 * field starts as NaN, so IsValid stays false until each one has been filled in.
 * BuildImageWithCameraInfo checks IsValid first, then moves the fixed camera into a frame centred
 * on the bed. It applies the head height and turntable angle, so each image is paired with its
 * pose, focal terms and distortion terms.
 */
using System;
using System.Drawing.Drawing2D;
using System.Text;
using FENVOTRO.Util;
using OpenCvSharp;
using OpenTK;

namespace FENVOTRO.Scanner
{
    public class Calibration
    {
        /// <summary>
        /// Positions and directions below start as NaN so IsValid can tell when one was never set;
        /// an exact zero vector is also rejected there.
        /// </summary>
        public Vector3 BedOrigin = new Vector3( Single.NaN, Single.NaN, Single.NaN );
        public Vector3 BedNormal = new Vector3( Single.NaN, Single.NaN, Single.NaN );
        /// <summary>
        /// Not used by the transform below; IsValid only accepts values from 1 to 2 inclusive, so
        /// 0.5 or 2.5 makes the calibration invalid.
        /// </summary>
        public double BedMotorDivisor = 1;
        public Vector3 Laser1Origin = new Vector3( Single.NaN, Single.NaN, Single.NaN );
        public Vector3 Laser1Normal = new Vector3( Single.NaN, Single.NaN, Single.NaN );
        public Vector3 Laser2Origin = new Vector3( Single.NaN, Single.NaN, Single.NaN );
        public Vector3 Laser2Normal = new Vector3( Single.NaN, Single.NaN, Single.NaN );
        public Vector3 LeadScrewNormal = new Vector3( Single.NaN, Single.NaN, Single.NaN );
        /// <summary>
        /// Laid out as the OpenCV pinhole matrix [fx 0 cx; 0 fy cy; 0 0 1]; every entry starts NaN
        /// and the constructor fills the fixed ones.
        /// </summary>
        public CvMat Intrinsics = new CvMat( 3, 3, MatrixType.F32C1, Double.NaN );
        /// <summary>
        /// Eight coefficients in OpenCV order k1, k2, p1, p2, k3, k4, k5, k6, read back by the
        /// properties below by index 0 to 7.
        /// </summary>
        public CvMat Distortion = new CvMat( 1, 8, MatrixType.F32C1, Double.NaN );

        /// <summary>
        /// Camera pose in its own frame: at the origin, looking down -Z with +Y up. IsValid does
        /// not check these, and BuildImageWithCameraInfo moves copies of them into the bed frame.
        /// </summary>
        public Vector3 CameraOrigin = Vector3.Zero;
        public Vector3 CameraNormal = new Vector3( 0f, 0f, -1f );
        public Vector3 CameraUp = new Vector3( 0f, 1f, 0f );

        /// <summary>
        /// After this runs, only [0,0], [0,2], [1,1] and [1,2] are still NaN, which are exactly the
        /// four entries Fx, Fy, Cx and Cy read.
        /// </summary>
        public Calibration()
        {
            Intrinsics[0, 1] = 0;
            Intrinsics[1, 0] = 0;
            Intrinsics[2, 0] = 0;
            Intrinsics[2, 1] = 0;
            Intrinsics[2, 2] = 1;
        }

        /// <summary>
        /// The float cast narrows the stored matrix value; the result is NaN until calibration
        /// writes the entry.
        /// </summary>
        public float Fx
        {
            get
            {
                return (float)Intrinsics[0, 0];
            }
        }

        public float Fy
        {
            get
            {
                return (float)Intrinsics[1, 1];
            }
        }

        /// <summary>
        /// Principal point is taken from column 2 of the first two rows.
        /// </summary>
        public float Cx
        {
            get
            {
                return (float)Intrinsics[0, 2];
            }
        }

        public float Cy
        {
            get
            {
                return (float)Intrinsics[1, 2];
            }
        }

        /// <summary>
        /// K1 to K6, P1 and P2 return NaN until Distortion is filled, since the matrix starts NaN.
        /// </summary>
        public float K1
        {
            get
            {
                return (float)Distortion[0];
            }
        }

        public float K2
        {
            get
            {
                return (float)Distortion[1];
            }
        }

        public float P1
        {
            get
            {
                return (float)Distortion[2];
            }
        }

        public float P2
        {
            get
            {
                return (float)Distortion[3];
            }
        }

        public float K3
        {
            get
            {
                return (float)Distortion[4];
            }
        }

        public float K4
        {
            get
            {
                return (float)Distortion[5];
            }
        }

        public float K5
        {
            get
            {
                return (float)Distortion[6];
            }
        }

        public float K6
        {
            get
            {
                return (float)Distortion[7];
            }
        }

        /// <summary>
        /// Writes one labelled line per field, then a tab-separated numeric row: fx, fy, cx, cy, a
        /// header text, the distortion values, then the X, Y and Z of bed origin, bed normal,
        /// lead-screw normal, laser 1 origin and normal, and laser 2 origin and normal.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine( String.Format( "BedOrigin {0}", BedOrigin ) );
            sb.AppendLine( String.Format( "BedNormal {0}", BedNormal ) );
            sb.AppendLine( String.Format( "BedMotorDivisor {0}", BedMotorDivisor ) );
            sb.AppendLine( String.Format( "Laser1Origin {0}", Laser1Origin ) );
            sb.AppendLine( String.Format( "Laser1Normal {0}", Laser1Normal ) );
            sb.AppendLine( String.Format( "Laser2Origin {0}", Laser2Origin ) );
            sb.AppendLine( String.Format( "Laser2Normal {0}", Laser2Normal ) );
            sb.AppendLine( String.Format( "LeadScrewNormal {0}", LeadScrewNormal ) );
            sb.AppendLine( String.Format( "Intrinsics {0}", Intrinsics ) );
            sb.AppendLine( String.Format( "Distortion {0}", Distortion ) );
            sb.AppendLine( "\tFx\tFy\tCx\tCy" );
            sb.Append( Intrinsics[0, 0] );
            sb.Append( '\t' );
            sb.Append( Intrinsics[1, 1] );
            sb.Append( '\t' );
            sb.Append( Intrinsics[0, 2] );
            sb.Append( '\t' );
            sb.Append( Intrinsics[1, 2] );
            sb.Append( "\tK1\tK2\tP1\tP2\tK3\tK4\tK5\tK6" );
            // Walks columns only, which covers all eight values because Distortion has a single
            // row.
            for ( int i = 0; i < Distortion.Cols; i++ )
            {
                sb.Append( (double)Distortion[i] );
                sb.Append( '\t' );
            }
            sb.Append( '\t' );
            sb.Append( BedOrigin.X );
            sb.Append( '\t' );
            sb.Append( BedOrigin.Y );
            sb.Append( '\t' );
            sb.Append( BedOrigin.Z );
            sb.Append( '\t' );
            sb.Append( BedNormal.X );
            sb.Append( '\t' );
            sb.Append( BedNormal.Y );
            sb.Append( '\t' );
            sb.Append( BedNormal.Z );
            sb.Append( '\t' );
            sb.Append( LeadScrewNormal.X );
            sb.Append( '\t' );
            sb.Append( LeadScrewNormal.Y );
            sb.Append( '\t' );
            sb.Append( LeadScrewNormal.Z );
            sb.Append( '\t' );
            sb.Append( Laser1Origin.X );
            sb.Append( '\t' );
            sb.Append( Laser1Origin.Y );
            sb.Append( '\t' );
            sb.Append( Laser1Origin.Z );
            sb.Append( '\t' );
            sb.Append( Laser1Normal.X );
            sb.Append( '\t' );
            sb.Append( Laser1Normal.Y );
            sb.Append( '\t' );
            sb.Append( Laser1Normal.Z );
            sb.Append( '\t' );
            sb.Append( Laser2Origin.X );
            sb.Append( '\t' );
            sb.Append( Laser2Origin.Y );
            sb.Append( '\t' );
            sb.Append( Laser2Origin.Z );
            sb.Append( '\t' );
            sb.Append( Laser2Normal.X );
            sb.Append( '\t' );
            sb.Append( Laser2Normal.Y );
            sb.Append( '\t' );
            sb.Append( Laser2Normal.Z );
            sb.AppendLine();
            sb.AppendLine( "\tFx\tFy\tCx\tCy" );

            return sb.ToString();
        }

        /// <summary>
        /// True only when no calibrated vector has a NaN component or equals zero exactly, the
        /// divisor lies in [1, 2], Intrinsics has no NaN and is not all zero, and Distortion has no
        /// NaN. A freshly constructed instance is therefore never valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return !(Single.IsNaN( BedOrigin.X ) || Single.IsNaN( BedOrigin.Y ) || Single.IsNaN( BedOrigin.Z ) || Single.IsNaN( BedNormal.X ) || Single.IsNaN( BedNormal.Y ) || Single.IsNaN( BedNormal.Z ) || BedOrigin == Vector3.Zero || BedNormal == Vector3.Zero ||
                    Double.IsNaN( BedMotorDivisor ) || BedMotorDivisor < 1 || BedMotorDivisor > 2 ||
                    Single.IsNaN( Laser1Origin.X ) || Single.IsNaN( Laser1Origin.Y ) || Single.IsNaN( Laser1Origin.Z ) || Laser1Origin == Vector3.Zero || Single.IsNaN( Laser1Normal.X ) || Single.IsNaN( Laser1Normal.Y ) || Single.IsNaN( Laser1Normal.Z ) ||
                    Laser1Normal == Vector3.Zero || Single.IsNaN( Laser2Origin.X ) || Single.IsNaN( Laser2Origin.Y ) || Single.IsNaN( Laser2Origin.Z ) || Laser2Origin == Vector3.Zero || Single.IsNaN( Laser2Normal.X ) || Single.IsNaN( Laser2Normal.Y ) ||
                    Single.IsNaN( Laser2Normal.Z ) || Laser2Normal == Vector3.Zero || Single.IsNaN( LeadScrewNormal.X ) || Single.IsNaN( LeadScrewNormal.Y ) || Single.IsNaN( LeadScrewNormal.Z ) || LeadScrewNormal == Vector3.Zero ||
                    IsNaN( Intrinsics ) || IsAllZero( Intrinsics ) ||
                    IsNaN( Distortion ) );
            }
        }

        private static bool IsNaN( Vector3 v )
        {
            if ( Single.IsNaN( v.X ) || Single.IsNaN( v.Y ) || Single.IsNaN( v.Z ) )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scans row by row and returns on the first NaN found; a matrix with no elements counts as
        /// free of NaN.
        /// </summary>
        private static bool IsNaN( CvMat m )
        {
            for ( int i = 0; i < m.Rows; i++ )
            {
                for ( int j = 0; j < m.Cols; j++ )
                {
                    if ( Single.IsNaN( (float)m[i, j] ) )
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false at the first nonzero entry; a matrix with no elements counts as all zero.
        /// </summary>
        private static bool IsAllZero( CvMat m )
        {
            for ( int i = 0; i < m.Rows; i++ )
            {
                for ( int j = 0; j < m.Cols; j++ )
                {
                    if ( (float)m[i, j] != 0 )
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Throws unless IsValid holds, so every calibrated field must be set before the first
        /// call. headHeight scales the lead-screw direction, and bedRotation turns the camera about
        /// the bed normal instead of turning the scanned object.
        /// </summary>
        public ImageWithCameraInfo BuildImageWithCameraInfo( byte[] pixels, int width, int height, Angle bedRotation, float headHeight )
        {
            if ( !IsValid )
            {
                throw new Exception( "Use of a partially-calibrated calibration" );
            }

            Vector3 pos = CameraOrigin;
            Vector3 forward = CameraNormal;
            Vector3 up = CameraUp;

            // Vector3 is a struct, so these are copies and the stored fields stay unchanged.
            // Negating Y and Z maps calibration coordinates into the world frame: a BedOrigin of
            // (1, 2, 3) becomes (1, -2, -3).
            Vector3 leadScrewNormalWorldCoords = LeadScrewNormal;
            leadScrewNormalWorldCoords.Y *= -1;
            leadScrewNormalWorldCoords.Z *= -1;

            Vector3 bedNormalWorldCoords = BedNormal;
            bedNormalWorldCoords.Y *= -1;
            bedNormalWorldCoords.Z *= -1;

            Vector3 bedOriginWorldCoords = BedOrigin;
            bedOriginWorldCoords.Y *= -1;
            bedOriginWorldCoords.Z *= -1;

            // The head is raised along the lead screw first, then the result is shifted so the bed
            // origin becomes (0,0,0). Rotation about the bed normal has to happen after that shift,
            // because it turns points about the origin. With the steps reordered, the camera would
            // orbit the wrong centre.
            pos += leadScrewNormalWorldCoords * headHeight;

            pos -= bedOriginWorldCoords;

            // The angle is converted to radians, and the axis is the flipped bed normal, so it
            // agrees with the flipped bed origin subtracted above.
            Matrix4 bedRotMatrix = Matrix4.CreateFromAxisAngle( bedNormalWorldCoords, (float)bedRotation.Radians );
            pos = Vector3.TransformPosition( pos, bedRotMatrix );

            // forward and up must turn with the same matrix as pos so the view direction stays
            // consistent with the moved camera; CreateFromAxisAngle has no translation, so
            // TransformPosition acts like a pure rotation on them.
            forward = Vector3.TransformPosition( forward, bedRotMatrix );
            up = Vector3.TransformPosition( up, bedRotMatrix );

            // Acos expects a dot product within [-1, 1], and reads it as the cosine of the angle
            // only when the bed normal is unit length. If BedNormal is not normalized, the dot product
            // can fall outside that range and the angle becomes NaN. If the bed normal is parallel to Y,
            // the cross product is zero and the rotation axis is degenerate.
            float angleToYAxis = (float)Math.Acos( Vector3.Dot( bedNormalWorldCoords, Vector3.UnitY ) );
            // Rotates about the axis perpendicular to both the bed normal and +Y, by the angle
            // between them. For example, a flipped normal of (0, 0, 1) gives a dot product of 0,
            // an angle of π/2 and an axis of (-1, 0, 0).
            Matrix4 alignBedWithYAxes = Matrix4.CreateFromAxisAngle( Vector3.Cross( bedNormalWorldCoords, Vector3.UnitY ), angleToYAxis );

            // All three vectors get the same second rotation, so the relation between pose and
            // view set up by the bed rotation is kept.
            pos = Vector3.TransformPosition( pos, alignBedWithYAxes );
            forward = Vector3.TransformPosition( forward, alignBedWithYAxes );
            up = Vector3.TransformPosition( up, alignBedWithYAxes );

            // The distortion terms are passed in the same index order as Distortion, 0 to 7.
            return new ImageWithCameraInfo( pixels, width, height, pos, forward, up, Fx, Fy, Cx, Cy, K1, K2, P1, P2, K3, K4, K5, K6 );
        }
    }
}
