using FENVOTRO.Util.Primitives;
using OpenTK;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FENVOTRO.Util.Bevel
{
    /// <summary>
    /// Unmanaged memory of items of U, made for native calls. T names what one item stands for;
    /// Count is the number of Ts, which can take several Us each.
    /// </summary>
    public abstract unsafe class SharedBuffer<T, U> where U : unmanaged
    {
        protected U[] _data;
        private int allocated;

        public int Count { get; protected set; }
        public IntPtr Handle { get; private set; } = IntPtr.Zero;

        public virtual void Allocate(int count)
        {
            AllocateInternal(count);
            Count = count;
        }

        /// <summary>
        /// Allocates count zeroed items of U, replacing any earlier memory.
        /// </summary>
        protected void AllocateInternal(int count)
        {
            FreeMemory();
            long bytes = (long)Math.Max(count, 1) * sizeof(U);
            Handle = Marshal.AllocHGlobal((IntPtr)bytes);
            byte* p = (byte*)Handle.ToPointer();
            for (long i = 0; i < bytes; i++)
            {
                p[i] = 0;
            }
            allocated = count;
        }

        /// <summary>
        /// Copies _data into the unmanaged memory, growing it when it is too small.
        /// </summary>
        protected void CopyToMarshalled()
        {
            if (Handle == IntPtr.Zero || allocated < _data.Length)
            {
                AllocateInternal(_data.Length);
            }
            if (_data.Length > 0)
            {
                fixed (U* src = _data)
                {
                    long bytes = (long)_data.Length * sizeof(U);
                    Buffer.MemoryCopy(src, Handle.ToPointer(), bytes, bytes);
                }
            }
        }

        public virtual void Release()
        {
            FreeMemory();
        }

        private void FreeMemory()
        {
            if (Handle != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Handle);
                Handle = IntPtr.Zero;
            }
            allocated = 0;
        }
    }

    public class SharedBufferFloat : SharedBuffer<float, float>
    {
    }

    public class SharedBufferIntPtr : SharedBuffer<IntPtr, IntPtr>
    {
    }

    public class SharedBufferDouble : SharedBuffer<double, double>
    {
        public void Load(List<double> items)
        {
            _data = items.ToArray();
            Count = _data.Length;
            CopyToMarshalled();
        }
    }

    public class SharedBufferInt : SharedBuffer<int, int>
    {
        public void Load(List<int> items)
        {
            _data = items.ToArray();
            Count = _data.Length;
            CopyToMarshalled();
        }
    }

    /// <summary>
    /// Three floats a vector: x, y, z.
    /// </summary>
    public class SharedBufferVector3 : SharedBuffer<Vector3, float>
    {
        public void Load(Vector3[] items)
        {
            _data = new float[3 * items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                _data[3 * i] = items[i].X;
                _data[3 * i + 1] = items[i].Y;
                _data[3 * i + 2] = items[i].Z;
            }
            Count = items.Length;
            CopyToMarshalled();
        }
    }

    /// <summary>
    /// Nine floats a point: position, normal, and the colour as r, g, b from 0 to 255.
    /// </summary>
    public class SharedBufferPoint3D : SharedBuffer<Point3D, float>
    {
        public void Load(Point3D[] items)
        {
            _data = new float[9 * items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                Point3D p = items[i];
                float[] values = { p.x, p.y, p.z, p.nx, p.ny, p.nz, p.r, p.g, p.b };
                Array.Copy(values, 0, _data, 9 * i, 9);
            }
            Count = items.Length;
            CopyToMarshalled();
        }
    }

    /// <summary>
    /// Two floats a point: x, y. A null point becomes a NaN pair.
    /// </summary>
    public class SharedBufferPosition2D : SharedBuffer<Position2D, float>
    {
        public void Load(Position2D[] items)
        {
            _data = new float[2 * items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                _data[2 * i] = items[i] == null ? float.NaN : items[i].X;
                _data[2 * i + 1] = items[i] == null ? float.NaN : items[i].Y;
            }
            Count = items.Length;
            CopyToMarshalled();
        }
    }

    /// <summary>
    /// Three vertex indices a face, A, B, C; flipFaces gives A, C, B, the other winding.
    /// </summary>
    public class SharedBufferTriangle : SharedBuffer<Triangle, int>
    {
        public void Load(List<Triangle> faces, bool flipFaces)
        {
            _data = new int[3 * faces.Count];
            for (int i = 0; i < faces.Count; i++)
            {
                _data[3 * i] = faces[i].A.Index;
                _data[3 * i + 1] = flipFaces ? faces[i].C.Index : faces[i].B.Index;
                _data[3 * i + 2] = flipFaces ? faces[i].B.Index : faces[i].C.Index;
            }
            Count = faces.Count;
            CopyToMarshalled();
        }
    }

    /// <summary>
    /// Six floats a face: u, v of A, B and C, in the corner order SharedBufferTriangle uses.
    /// </summary>
    public class SharedBufferUVs : SharedBuffer<Triangle, float>
    {
        public void Load(List<Triangle> faces, bool flipFaces)
        {
            _data = new float[6 * faces.Count];
            for (int i = 0; i < faces.Count; i++)
            {
                TriangleVertex[] corners = flipFaces
                    ? new[] { faces[i].A, faces[i].C, faces[i].B }
                    : new[] { faces[i].A, faces[i].B, faces[i].C };
                for (int c = 0; c < 3; c++)
                {
                    _data[6 * i + 2 * c] = corners[c].U;
                    _data[6 * i + 2 * c + 1] = corners[c].V;
                }
            }
            Count = faces.Count;
            CopyToMarshalled();
        }
    }

    /// <summary>
    /// One texture index a face; -1 for an untextured face.
    /// </summary>
    public class SharedBufferTextureId : SharedBuffer<Triangle, int>
    {
        public void Load(List<Triangle> faces)
        {
            _data = new int[faces.Count];
            for (int i = 0; i < faces.Count; i++)
            {
                _data[i] = faces[i].TextureIndex;
            }
            Count = faces.Count;
            CopyToMarshalled();
        }
    }
}
