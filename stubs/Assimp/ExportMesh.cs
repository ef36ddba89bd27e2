// Part of the stand-in for AssimpNet (the package is not served), written for this project: the
// checked copy of a mesh that the format writers read (positions, UVs or none, three indices per
// triangle, its material), with JoinIdenticalVertices applied, and the text forms of numbers
// (invariant culture) and of texture file paths (URI references).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Assimp
{
    internal sealed class ExportMesh
    {
        public string Name;
        public List<Vector3D> Positions = new List<Vector3D>();

        /// <summary>UV channel 0, one entry per position, or null when the mesh has no UVs.</summary>
        public List<Vector3D> UVs;

        /// <summary>Three indices into Positions per triangle.</summary>
        public List<int> Indices = new List<int>();
        public int MaterialIndex;

        public int TriangleCount => Indices.Count / 3;

        /// <summary>The material's name, or "Material" and its index when it has none.</summary>
        public static string MaterialName(Scene scene, int materialIndex)
        {
            string name = scene.Materials[materialIndex].Name;
            return string.IsNullOrEmpty(name) ? "Material" + materialIndex : name;
        }

        /// <summary>
        /// The meshes listed by the root node, or null when there are none or one of them can't be
        /// exported.
        /// </summary>
        public static List<ExportMesh> FromScene(Scene scene, bool joinIdenticalVertices)
        {
            if (scene.RootNode == null)
            {
                return null;
            }
            var result = new List<ExportMesh>();
            foreach (int meshIndex in scene.RootNode.MeshIndices)
            {
                if (meshIndex < 0 || meshIndex >= scene.Meshes.Count)
                {
                    return null;
                }
                Mesh mesh = scene.Meshes[meshIndex];
                if (mesh.MaterialIndex < 0 || mesh.MaterialIndex >= scene.Materials.Count)
                {
                    return null;
                }
                ExportMesh exportMesh = FromMesh(mesh, joinIdenticalVertices);
                if (exportMesh == null)
                {
                    return null;
                }
                result.Add(exportMesh);
            }
            return result.Count > 0 ? result : null;
        }

        private static ExportMesh FromMesh(Mesh mesh, bool joinIdenticalVertices)
        {
            int count = mesh.Vertices.Count;
            List<Vector3D> uvs = mesh.TextureCoordinateChannels[0];
            bool hasUVs = uvs.Count > 0;
            if (count == 0 || mesh.Faces.Count == 0 || (hasUVs && uvs.Count < count))
            {
                return null;
            }

            var result = new ExportMesh
            {
                Name = string.IsNullOrEmpty(mesh.Name) ? "Mesh" : mesh.Name,
                UVs = hasUVs ? new List<Vector3D>() : null,
                MaterialIndex = mesh.MaterialIndex,
            };

            // Each vertex goes to the first earlier vertex with the same position and UV, or to a
            // new one.
            int[] newIndex = new int[count];
            var firstWithKey = new Dictionary<(float, float, float, float, float, float), int>();
            for (int i = 0; i < count; i++)
            {
                Vector3D p = mesh.Vertices[i];
                Vector3D uv = hasUVs ? uvs[i] : new Vector3D();
                var key = (p.X, p.Y, p.Z, uv.X, uv.Y, uv.Z);
                if (joinIdenticalVertices && firstWithKey.TryGetValue(key, out int earlier))
                {
                    newIndex[i] = earlier;
                    continue;
                }
                newIndex[i] = result.Positions.Count;
                if (joinIdenticalVertices)
                {
                    firstWithKey.Add(key, newIndex[i]);
                }
                result.Positions.Add(p);
                result.UVs?.Add(uv);
            }

            foreach (Face face in mesh.Faces)
            {
                if (face.Indices.Count != 3)
                {
                    return null;
                }
                foreach (int index in face.Indices)
                {
                    if (index < 0 || index >= count)
                    {
                        return null;
                    }
                    result.Indices.Add(newIndex[index]);
                }
            }
            return result;
        }
    }

    internal static class Format
    {
        /// <summary>Shortest text that reads back as the same float, with a '.' decimal point.</summary>
        public static string F(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>"x y z".</summary>
        public static string V(Vector3D v)
        {
            return F(v.X) + " " + F(v.Y) + " " + F(v.Z);
        }

        /// <summary>A relative file path as a URI reference: '/' separators, each part escaped.</summary>
        public static string UriReference(string path)
        {
            return string.Join("/", path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
        }
    }
}
