using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FENVOTRO.Util.Primitives;

namespace FENVOTRO.Util.Bevel
{
    public static class Mesh
    {
        [DllImport("BevelComponents.dll")]
        private static extern IntPtr Mesh_LoadMesh(IntPtr verticesPtr, int verticesCount, IntPtr facesPtr, int faceCount, IntPtr uvsPtr, int uvsCount, IntPtr tecIdPtr, int textCount);

        [DllImport("BevelComponents.dll")]
        private static extern void Mesh_Delete(IntPtr mesh);

        public static void Delete(IntPtr mesh)
        {
            Mesh_Delete(mesh);
        }

        public static IntPtr Load(Point3D[] vertices, List<Triangle> faces, bool flipFaces)
        {
            // UVs and texture ids come from the same face list, so all buffers index faces in the
            // same order.
            SharedBufferTriangle buffTri = new SharedBufferTriangle();
            buffTri.Load(faces, flipFaces);

            SharedBufferPoint3D buffVert = new SharedBufferPoint3D();
            buffVert.Load(vertices);

            SharedBufferUVs buffUvs = new SharedBufferUVs();
            buffUvs.Load(faces, flipFaces);

            SharedBufferTextureId buffTexIds = new SharedBufferTextureId();
            buffTexIds.Load(faces);

            IntPtr handle = Mesh_LoadMesh(buffVert.Handle, buffVert.Count, buffTri.Handle, buffTri.Count, buffUvs.Handle, buffUvs.Count, buffTexIds.Handle, buffTexIds.Count);

            // Released once the native mesh exists. Only the handle is kept.
            buffVert.Release();
            buffTri.Release();
            buffUvs.Release();
            buffTexIds.Release();

            return handle;
        }

        public static void GetFromBuffers(int faceCount, IntPtr facesPointer, IntPtr uvsPointer, IntPtr textureIdsPointer, out List<Triangle> mesh)
        {
            mesh = new List<Triangle>();
            unsafe
            {
                // Per face i there are three vertex indices at faces[3i], six UV floats at uvs[6i]
                // (u, v for A, B, C) and one texture id at texs[i]. Face 2 reads faces[6..8] and
                // uvs[12..17].
                int* faces = (int*)facesPointer.ToPointer();
                float* uvs = (float*)uvsPointer.ToPointer();
                int* texs = (int*)textureIdsPointer.ToPointer();
                for (int i = 0; i < faceCount; i++)
                {
                    Triangle face = new Triangle(faces[3 * i], faces[3 * i + 1], faces[3 * i + 2]);

                    // A negative id marks an untextured face. Its UVs are skipped and TextureIndex
                    // keeps the Triangle default.
                    if (texs[i] >= 0)
                    {
                        // Narrowed to short, so ids above 32767 wrap.
                        face.TextureIndex = (short)texs[i];
                        face.A.UpdateUV(uvs[6 * i], uvs[6 * i + 1]);
                        face.B.UpdateUV(uvs[6 * i + 2], uvs[6 * i + 3]);
                        face.C.UpdateUV(uvs[6 * i + 4], uvs[6 * i + 5]);
                    }

                    mesh.Add(face);
                }
            }
        }
    }
}
