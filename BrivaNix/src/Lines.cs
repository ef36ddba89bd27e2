/*
 * Keeps line segments as CPU-side lists of endpoints and colours and uploads them to OpenGL
 * buffers for the fixed-function vertex and colour arrays. Subclasses change the lists through
 * AddLine and Clear; BindBuffers creates the two GL buffers on first use, re-uploads only after a
 * change set the dirty flag, and points both arrays at them.
 */
using OpenTK;
using System.Collections.Generic;
using SharpGL;
using System;

namespace BrivaNix
{
    public abstract class Lines
    {
        /// <summary>
        /// Two entries per line, endpoint A then B; colour gets the same colour twice so both lists
        /// stay index-aligned.
        /// </summary>
        List<Vector3> vertices = new List<Vector3>();
        List<Vector4> colour = new List<Vector4>();

        /// <summary>
        /// Zero means not yet generated, since GenBuffers never returns 0 as a name; names are
        /// created in whichever GL context first runs BindBuffers.
        /// </summary>
        uint VertexBuffer = 0;
        uint ColourBuffer = 0;
        /// <summary>
        /// Starts true so the first BindBuffers uploads; every change sets it, and it is cleared
        /// only after both uploads.
        /// </summary>
        bool dirty = true;

        bool visible = false;
        public bool Visible { get => visible; set => visible = value; }
        public virtual float Width { get => 1; }

        public Lines(bool visible)
        {
            this.Visible = visible;
        }

        protected void Clear()
        {
            vertices.Clear();
            colour.Clear();
            dirty = true;
        }

        public void AddLine(Vector3 A, Vector3 B, Vector4 colour)
        {
            this.vertices.Add(A); this.vertices.Add(B);
            this.colour.Add(colour); this.colour.Add(colour);
            this.dirty = true;
        }
        public void AddLine(FENVOTRO.Util.Primitives.Point3D A, FENVOTRO.Util.Primitives.Point3D B, Vector4 colour)
        {
            this.vertices.Add(A.toVector3); this.vertices.Add(B.toVector3);
            this.colour.Add(colour); this.colour.Add(colour);
            this.dirty = true;
        }

        /// <summary>
        /// Integer division of the endpoint count, e.g. 6 entries give 3 lines.
        /// </summary>
        public int LineCount { get => vertices.Count / 2; }

        private uint GenVertexBuffer(OpenGL gl)
        {
            if(VertexBuffer == 0)
            {
                uint[] buffers = new uint[1];
                gl.GenBuffers(1, buffers);
                VertexBuffer = buffers[0];
            }
            return VertexBuffer;
        }
        private uint GenColourBuffer(OpenGL gl)
        {
            if (ColourBuffer == 0)
            {
                uint[] buffers = new uint[1];
                gl.GenBuffers(1, buffers);
                ColourBuffer = buffers[0];
            }
            return ColourBuffer;
        }

        public void BindBuffers(OpenGL gl)
        {
            uint VertexBuffer = GenVertexBuffer(gl);
            gl.BindBuffer(OpenGL.GL_ARRAY_BUFFER, VertexBuffer);
            if (dirty)
            {
                //3 comes frome Vector3's X,Y,Z
                List<float> data = new List<float>();
                // Flattened to x, y, z per endpoint: one line gives 6 floats here and 8 in the
                // colour data below.
                vertices.ForEach((a) => { data.Add(a.X); data.Add(a.Y); data.Add(a.Z); });
                gl.BufferData(OpenGL.GL_ARRAY_BUFFER, data.ToArray(), OpenGL.GL_DYNAMIC_DRAW);
            }
            // Stride 12 bytes (Vector3.SizeInBytes) with offset 0 into the bound buffer; it must
            // follow BindBuffer because VertexPointer uses the buffer bound at call time.
            gl.VertexPointer(3, OpenGL.GL_FLOAT, Vector3.SizeInBytes, new IntPtr(0));

            uint ColourBuffer = GenColourBuffer(gl);
            gl.BindBuffer(OpenGL.GL_ARRAY_BUFFER, ColourBuffer);
            if (dirty)
            {
                //4 comes frome Vector4's R,G,B,A
                List<float> data = new List<float>();
                colour.ForEach((a) => { data.Add(a.X); data.Add(a.Y); data.Add(a.Z); data.Add(a.W); });
                gl.BufferData(OpenGL.GL_ARRAY_BUFFER, data.ToArray(), OpenGL.GL_DYNAMIC_DRAW);
            }
            gl.ColorPointer(4, OpenGL.GL_FLOAT, Vector4.SizeInBytes, new IntPtr(0));

            dirty = false;
        }
    }

}
