using System;
using System.Runtime.InteropServices;

namespace fenvotro
{
    public struct Vector2f
    {
        public float x, y;
    }

    public struct Vector3f
    {
        public float x, y, z;
    }

    /// <summary>
    /// A triangle by its three vertex indices and, in a blended result, its three UV indices.
    /// </summary>
    public struct PolyFace
    {
        public int aVertIndex, bVertIndex, cVertIndex;
        public int aUvIndex, bUvIndex, cUvIndex;
    }

    /// <summary>
    /// One camera image for the blender: the image file, the camera's pose (position, forward
    /// and up) and its lens.
    /// </summary>
    public class TextureData
    {
        public Vector3f CameraPosition, CameraNormal, CameraUp;
        public string ImageFile;
        public float fx, fy, cx, cy, k1, k2, p1, p2, k3, k4, k5, k6;
    }

    /// <summary>
    /// A blended texture: the UVs, the faces that index them, and a 24-bit texture whose rows are
    /// textureWidth * 3 bytes.
    /// </summary>
    public class FinishedObj
    {
        public Vector2f[] uvs;
        public PolyFace[] faces;
        public int textureWidth, textureHeight;
        public byte[] textureData;
    }

    /// <summary>
    /// Managed side of the native texture blender: every face takes the image that sees it best.
    /// </summary>
    public class TextureBlender
    {
        [DllImport("BevelComponents.dll")]
        private static extern IntPtr TextureBlender_Create();

        [DllImport("BevelComponents.dll")]
        private static extern void TextureBlender_Delete(IntPtr blender);

        [DllImport("BevelComponents.dll")]
        private static extern void TextureBlender_Cancel(IntPtr blender);

        [DllImport("BevelComponents.dll")]
        private static extern bool TextureBlender_IsCancelled(IntPtr blender);

        /// <summary>
        /// Returns a native result, or null when cancelled or failed. cameras holds 21 floats an
        /// image: position, normal, up, fx, fy, cx, cy, k1, k2, p1, p2, k3, k4, k5, k6.
        /// </summary>
        [DllImport("BevelComponents.dll")]
        private static extern IntPtr TextureBlender_Blend(IntPtr blender, int width, int height,
            float[] vertices, int vertexCount, int[] faces, int faceCount,
            float[] cameras, string[] imageFiles, int imageCount, string folder);

        [DllImport("BevelComponents.dll")]
        private static extern int TextureBlender_ResultUVCount(IntPtr result);

        [DllImport("BevelComponents.dll")]
        private static extern void TextureBlender_ResultGetUVs(IntPtr result, float[] uvs);

        [DllImport("BevelComponents.dll")]
        private static extern void TextureBlender_ResultGetFaces(IntPtr result, int[] uvIndices);

        [DllImport("BevelComponents.dll")]
        private static extern int TextureBlender_ResultTextureWidth(IntPtr result);

        [DllImport("BevelComponents.dll")]
        private static extern int TextureBlender_ResultTextureHeight(IntPtr result);

        [DllImport("BevelComponents.dll")]
        private static extern void TextureBlender_ResultGetTexture(IntPtr result, byte[] pixels);

        [DllImport("BevelComponents.dll")]
        private static extern void TextureBlender_ResultDelete(IntPtr result);

        private IntPtr blender = TextureBlender_Create();

        ~TextureBlender()
        {
            TextureBlender_Delete(blender);
        }

        public void CancelTexturing() => TextureBlender_Cancel(blender);

        public bool IsCancelled() => TextureBlender_IsCancelled(blender);

        /// <summary>
        /// Blends the images onto the mesh; width and height are the image size. Returns null when
        /// cancelled and throws when blending fails.
        /// </summary>
        public FinishedObj Blend(int width, int height, Vector3f[] vertices, PolyFace[] faces, TextureData[] images, string folder)
        {
            float[] v = new float[3 * vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                v[3 * i] = vertices[i].x;
                v[3 * i + 1] = vertices[i].y;
                v[3 * i + 2] = vertices[i].z;
            }
            int[] f = new int[3 * faces.Length];
            for (int i = 0; i < faces.Length; i++)
            {
                f[3 * i] = faces[i].aVertIndex;
                f[3 * i + 1] = faces[i].bVertIndex;
                f[3 * i + 2] = faces[i].cVertIndex;
            }
            float[] cameras = new float[21 * images.Length];
            string[] files = new string[images.Length];
            for (int i = 0; i < images.Length; i++)
            {
                TextureData t = images[i];
                float[] c = { t.CameraPosition.x, t.CameraPosition.y, t.CameraPosition.z, t.CameraNormal.x, t.CameraNormal.y, t.CameraNormal.z,
                    t.CameraUp.x, t.CameraUp.y, t.CameraUp.z, t.fx, t.fy, t.cx, t.cy, t.k1, t.k2, t.p1, t.p2, t.k3, t.k4, t.k5, t.k6 };
                Array.Copy(c, 0, cameras, 21 * i, 21);
                files[i] = t.ImageFile;
            }

            IntPtr result = TextureBlender_Blend(blender, width, height, v, vertices.Length, f, faces.Length, cameras, files, images.Length, folder);
            if (result == IntPtr.Zero)
            {
                if (IsCancelled())
                {
                    return null;
                }
                throw new Exception("Texture blending failed.");
            }

            FinishedObj finished = new FinishedObj
            {
                uvs = new Vector2f[TextureBlender_ResultUVCount(result)],
                faces = new PolyFace[faces.Length],
                textureWidth = TextureBlender_ResultTextureWidth(result),
                textureHeight = TextureBlender_ResultTextureHeight(result),
            };
            float[] uvs = new float[2 * finished.uvs.Length];
            TextureBlender_ResultGetUVs(result, uvs);
            for (int i = 0; i < finished.uvs.Length; i++)
            {
                finished.uvs[i] = new Vector2f { x = uvs[2 * i], y = uvs[2 * i + 1] };
            }
            int[] uvIndices = new int[3 * faces.Length];
            TextureBlender_ResultGetFaces(result, uvIndices);
            for (int i = 0; i < faces.Length; i++)
            {
                finished.faces[i] = faces[i];
                finished.faces[i].aUvIndex = uvIndices[3 * i];
                finished.faces[i].bUvIndex = uvIndices[3 * i + 1];
                finished.faces[i].cUvIndex = uvIndices[3 * i + 2];
            }
            finished.textureData = new byte[finished.textureWidth * finished.textureHeight * 3];
            TextureBlender_ResultGetTexture(result, finished.textureData);
            TextureBlender_ResultDelete(result);
            return finished;
        }
    }
}
