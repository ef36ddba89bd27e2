using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using FENVOTRO.Util.Bevel;
using FENVOTRO.Util.Primitives;

namespace BrivaNix
{
    /// <summary>
    /// Managed wrapper around a native triangle mesh with one UV a vertex and an optional texture.
    /// The scene graph owns the native mesh.
    /// </summary>
    public class Mesh : Graphic
    {
        [DllImport("BevelComponents.dll")]
        private static extern int Mesh_VerticesCount(IntPtr mesh);

        [DllImport("BevelComponents.dll")]
        private static extern void Mesh_GetVertices(IntPtr mesh, IntPtr vertices);

        [DllImport("BevelComponents.dll")]
        private static extern int Mesh_FacesCount(IntPtr mesh);

        [DllImport("BevelComponents.dll")]
        private static extern void Mesh_GetFaces(IntPtr mesh, IntPtr faces);

        [DllImport("BevelComponents.dll")]
        private static extern void Mesh_GetUVs(IntPtr mesh, IntPtr uvs);

        [DllImport("BevelComponents.dll")]
        private static extern bool Mesh_HasTexture(IntPtr mesh);

        [DllImport("BevelComponents.dll")]
        private static extern int Mesh_TextureWidth(IntPtr mesh);

        [DllImport("BevelComponents.dll")]
        private static extern int Mesh_TextureHeight(IntPtr mesh);

        [DllImport("BevelComponents.dll")]
        private static extern void Mesh_GetTexture(IntPtr mesh, IntPtr pixels, int stride);

        [DllImport("BevelComponents.dll")]
        private static extern void Mesh_UpdateUVs(IntPtr mesh, IntPtr uvs, int faceCount);

        [DllImport("BevelComponents.dll")]
        private static extern void Mesh_UpdateTexture(IntPtr mesh, IntPtr pixels, int width, int height, int stride);

        internal Mesh(IntPtr _object) : base(_object)
        {
        }

        public int VerticesCount { get => Mesh_VerticesCount(_object); }
        public int FacesCount { get => Mesh_FacesCount(_object); }
        public bool HasTexture { get => Mesh_HasTexture(_object); }

        public Point3D[] Vertices
        {
            get
            {
                int count = VerticesCount;
                SharedBufferFloat buffer = new SharedBufferFloat();
                buffer.Allocate(9 * count);
                Mesh_GetVertices(_object, buffer.Handle);
                Point3D[] vertices = PointCloud.ReadPoints(buffer.Handle, count);
                buffer.Release();
                return vertices;
            }
        }

        public unsafe Triangle[] Faces
        {
            get
            {
                int count = FacesCount;
                SharedBufferInt buffer = new SharedBufferInt();
                buffer.Allocate(3 * count);
                Mesh_GetFaces(_object, buffer.Handle);
                int* f = (int*)buffer.Handle.ToPointer();
                Triangle[] faces = new Triangle[count];
                for (int i = 0; i < count; i++)
                {
                    faces[i] = new Triangle(f[3 * i], f[3 * i + 1], f[3 * i + 2]);
                }
                buffer.Release();
                return faces;
            }
        }

        /// <summary>
        /// One UV for each vertex, in vertex order.
        /// </summary>
        public unsafe Position2D[] UVs
        {
            get
            {
                int count = VerticesCount;
                SharedBufferFloat buffer = new SharedBufferFloat();
                buffer.Allocate(2 * count);
                Mesh_GetUVs(_object, buffer.Handle);
                float* p = (float*)buffer.Handle.ToPointer();
                Position2D[] uvs = new Position2D[count];
                for (int i = 0; i < count; i++)
                {
                    uvs[i] = new Position2D(p[2 * i], p[2 * i + 1]);
                }
                buffer.Release();
                return uvs;
            }
        }

        /// <summary>
        /// Copies the texture into a new 24-bit bitmap; null when the mesh has none.
        /// </summary>
        public void GetTexture(out Bitmap texture)
        {
            texture = null;
            if (!HasTexture)
            {
                return;
            }
            texture = new Bitmap(Mesh_TextureWidth(_object), Mesh_TextureHeight(_object), PixelFormat.Format24bppRgb);
            BitmapData data = texture.LockBits(new Rectangle(0, 0, texture.Width, texture.Height), ImageLockMode.WriteOnly, texture.PixelFormat);
            Mesh_GetTexture(_object, data.Scan0, data.Stride);
            texture.UnlockBits(data);
        }

        /// <summary>
        /// Sets the UVs of every face, six floats a face: u, v of its first, second and third
        /// corner.
        /// </summary>
        public void UpdateUVs(float[] uvs)
        {
            SharedBufferFloat buffer = new SharedBufferFloat();
            buffer.Allocate(uvs.Length);
            Marshal.Copy(uvs, 0, buffer.Handle, uvs.Length);
            Mesh_UpdateUVs(_object, buffer.Handle, uvs.Length / 6);
            buffer.Release();
        }

        public void UpdateTexture(Bitmap texture)
        {
            Rectangle rect = new Rectangle(0, 0, texture.Width, texture.Height);
            BitmapData data = texture.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            Mesh_UpdateTexture(_object, data.Scan0, texture.Width, texture.Height, data.Stride);
            texture.UnlockBits(data);
        }
    }
}
