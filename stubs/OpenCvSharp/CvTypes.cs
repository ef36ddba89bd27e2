// Stand-in for the old C-API types of OpenCvSharp that this project uses (no served version of
// OpenCvSharp has them): points, sizes, scalars and a dense matrix with real storage.
using System;
using System.Globalization;
using System.Text;

namespace OpenCvSharp
{
    public enum MatrixType
    {
        U8C1,
        F32C1,
        F32C2,
    }

    public struct CvScalar
    {
        public double Val0;
        public double Val1;
        public double Val2;
        public double Val3;

        public CvScalar(double val0, double val1 = 0, double val2 = 0, double val3 = 0)
        {
            Val0 = val0;
            Val1 = val1;
            Val2 = val2;
            Val3 = val3;
        }

        public double this[int i]
        {
            get => i == 0 ? Val0 : i == 1 ? Val1 : i == 2 ? Val2 : Val3;
            set
            {
                if (i == 0) Val0 = value;
                else if (i == 1) Val1 = value;
                else if (i == 2) Val2 = value;
                else Val3 = value;
            }
        }

        public static implicit operator CvScalar(double v) => new CvScalar(v);
        public static explicit operator double(CvScalar s) => s.Val0;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "[{0}, {1}, {2}, {3}]", Val0, Val1, Val2, Val3);
    }

    public struct CvSize
    {
        public int Width;
        public int Height;

        public CvSize(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct Size
    {
        public int Width;
        public int Height;

        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct Point
    {
        public int X;
        public int Y;

        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public struct CvPoint2D32f
    {
        public float X;
        public float Y;

        public CvPoint2D32f(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public struct CvPoint3D32f
    {
        public float X;
        public float Y;
        public float Z;

        public CvPoint3D32f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// An array of elements with one or more channels; the single index runs over the elements in
    /// row-major order.
    /// </summary>
    public abstract class CvArr
    {
        public abstract CvScalar this[int index] { get; set; }
    }

    /// <summary>
    /// A dense matrix. Values are stored per channel and rounded to the element type on every
    /// write, as OpenCV does.
    /// </summary>
    public class CvMat : CvArr
    {
        private readonly double[] data;

        public CvMat(int rows, int cols, MatrixType type)
        {
            Rows = rows;
            Cols = cols;
            ElemType = type;
            Channels = type == MatrixType.F32C2 ? 2 : 1;
            data = new double[rows * cols * Channels];
        }

        public CvMat(int rows, int cols, MatrixType type, double value) : this(rows, cols, type)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Saturate(value);
            }
        }

        public int Rows { get; }
        public int Cols { get; }
        public MatrixType ElemType { get; }
        public int Channels { get; }

        public static CvMat Identity(int rows, int cols, MatrixType type)
        {
            CvMat m = new CvMat(rows, cols, type);
            for (int i = 0; i < Math.Min(rows, cols); i++)
            {
                m[i, i] = 1;
            }
            return m;
        }

        /// <summary>
        /// The first channel of the element at row and column.
        /// </summary>
        public double this[int row, int col]
        {
            get => data[(row * Cols + col) * Channels];
            set => data[(row * Cols + col) * Channels] = Saturate(value);
        }

        public override CvScalar this[int index]
        {
            get
            {
                CvScalar s = new CvScalar();
                for (int c = 0; c < Channels; c++)
                {
                    s[c] = data[index * Channels + c];
                }
                return s;
            }
            set
            {
                for (int c = 0; c < Channels; c++)
                {
                    data[index * Channels + c] = Saturate(value[c]);
                }
            }
        }

        public void Zero()
        {
            Array.Clear(data, 0, data.Length);
        }

        private double Saturate(double v)
        {
            if (ElemType == MatrixType.U8C1)
            {
                return double.IsNaN(v) ? 0 : Math.Max(0, Math.Min(255, Math.Round(v)));
            }
            return (float)v;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CvMat ").Append(Rows).Append('x').Append(Cols).Append(' ').Append(ElemType).Append(" [");
            for (int r = 0; r < Rows; r++)
            {
                sb.Append(r == 0 ? "" : "; ");
                for (int c = 0; c < Cols; c++)
                {
                    CvScalar s = this[r * Cols + c];
                    sb.Append(c == 0 ? "" : ", ");
                    sb.Append(Channels == 1 ? s.Val0.ToString(CultureInfo.InvariantCulture)
                        : string.Format(CultureInfo.InvariantCulture, "({0} {1})", s.Val0, s.Val1));
                }
            }
            return sb.Append(']').ToString();
        }
    }
}

namespace OpenCvSharp.Flann
{
    /// <summary>
    /// The scanner code names this namespace in a using line but takes nothing from it.
    /// </summary>
    internal static class FlannNamespace
    {
    }
}
