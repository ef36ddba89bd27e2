// Stand-in for the scene types of AssimpNet (the package is not served), written for this
// project: a scene with a root node, triangle meshes with one UV channel in use, and materials
// with a diffuse colour or a diffuse texture slot. Plain data that AssimpContext exports.
using System.Collections.Generic;

namespace Assimp
{
    public enum PrimitiveType
    {
        Triangle,
    }

    public enum TextureType
    {
        Diffuse,
    }

    public enum TextureMapping
    {
        Unknown,
    }

    public enum TextureOperation
    {
        Add,
    }

    public enum TextureWrapMode
    {
        Wrap,
    }

    public struct Vector3D
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3D(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public struct Color4D
    {
        public float R;
        public float G;
        public float B;
        public float A;

        /// <summary>Opaque colour: alpha is 1.</summary>
        public Color4D(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
            A = 1f;
        }
    }

    public class Face
    {
        /// <summary>Vertex indices into the mesh's Vertices; three for a triangle.</summary>
        public List<int> Indices { get; }

        public Face(int[] indices)
        {
            Indices = new List<int>(indices);
        }
    }

    public class Node
    {
        public string Name { get; }

        /// <summary>Indices into Scene.Meshes; only the meshes listed here are exported.</summary>
        public List<int> MeshIndices { get; } = new List<int>();

        public Node(string name)
        {
            Name = name;
        }
    }

    public class Mesh
    {
        public string Name { get; }
        public List<Vector3D> Vertices { get; } = new List<Vector3D>();
        public List<Face> Faces { get; } = new List<Face>();

        /// <summary>Index into Scene.Materials.</summary>
        public int MaterialIndex { get; set; }

        /// <summary>
        /// Eight UV channels, each empty or holding one entry per vertex; the writers use channel
        /// 0 and its first two components.
        /// </summary>
        public List<Vector3D>[] TextureCoordinateChannels { get; } = NewChannels();
        public int[] UVComponentCount { get; } = new int[8];

        /// <summary>Only triangle meshes exist here, so the primitive type is not kept.</summary>
        public Mesh(string name, PrimitiveType primitiveType)
        {
            Name = name;
        }

        private static List<Vector3D>[] NewChannels()
        {
            var channels = new List<Vector3D>[8];
            for (int i = 0; i < channels.Length; i++)
            {
                channels[i] = new List<Vector3D>();
            }
            return channels;
        }
    }

    public struct TextureSlot
    {
        public string FilePath;
        public TextureType TextureType;

        /// <summary>
        /// Keeps the file path and the type; the other arguments have a single meaning here (UV
        /// channel 0, wrap in both directions) and are not kept.
        /// </summary>
        public TextureSlot(string filePath, TextureType typeSemantic, int texIndex, TextureMapping mapping,
            int uvIndex, float blendFactor, TextureOperation texOp, TextureWrapMode wrapModeU,
            TextureWrapMode wrapModeV, int flags)
        {
            FilePath = filePath;
            TextureType = typeSemantic;
        }
    }

    public class Material
    {
        public string Name { get; set; }

        /// <summary>White until set, so a texture shows unchanged.</summary>
        public Color4D ColorDiffuse { get; set; } = new Color4D(1f, 1f, 1f);

        public bool HasTextureDiffuse { get; private set; }
        public TextureSlot TextureDiffuse { get; private set; }

        /// <summary>A diffuse slot replaces any earlier one.</summary>
        public void AddMaterialTexture(ref TextureSlot texture)
        {
            if (texture.TextureType == TextureType.Diffuse)
            {
                TextureDiffuse = texture;
                HasTextureDiffuse = true;
            }
        }
    }

    public class Scene
    {
        public Node RootNode { get; set; }
        public List<Material> Materials { get; } = new List<Material>();
        public List<Mesh> Meshes { get; } = new List<Mesh>();
    }
}
