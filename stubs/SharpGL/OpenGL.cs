// Stand-in for SharpGL's OpenGL class (SharpGL is not served, and there is no renderer here):
// it draws nothing and keeps in memory the buffers and pointer layouts it is given.
using System;
using System.Collections.Generic;

namespace SharpGL
{
    public class OpenGL
    {
        public const uint GL_FLOAT = 0x1406;
        public const uint GL_ARRAY_BUFFER = 0x8892;
        public const uint GL_DYNAMIC_DRAW = 0x88E8;

        private uint lastBufferName;
        private uint boundArrayBuffer;

        /// <summary>
        /// The data last given to each buffer name.
        /// </summary>
        public Dictionary<uint, float[]> Buffers { get; } = new Dictionary<uint, float[]>();

        /// <summary>
        /// The bound buffer, component count and stride of the last vertex and colour pointers.
        /// </summary>
        public (uint Buffer, int Size, int Stride) VertexLayout { get; private set; }
        public (uint Buffer, int Size, int Stride) ColorLayout { get; private set; }

        public void GenBuffers(int n, uint[] buffers)
        {
            for (int i = 0; i < n; i++)
            {
                buffers[i] = ++lastBufferName;
            }
        }

        public void BindBuffer(uint target, uint buffer)
        {
            if (target == GL_ARRAY_BUFFER)
            {
                boundArrayBuffer = buffer;
            }
        }

        public void BufferData(uint target, float[] data, uint usage)
        {
            if (target == GL_ARRAY_BUFFER)
            {
                Buffers[boundArrayBuffer] = (float[])data.Clone();
            }
        }

        public void VertexPointer(int size, uint type, int stride, IntPtr pointer)
        {
            VertexLayout = (boundArrayBuffer, size, stride);
        }

        public void ColorPointer(int size, uint type, int stride, IntPtr pointer)
        {
            ColorLayout = (boundArrayBuffer, size, stride);
        }
    }
}
