// Part of the stand-in for AssimpNet (the package is not served), written for this project: the
// "ply" writer, an ASCII PLY with one vertex element (x y z, and s t when a mesh has UVs) and
// one face element holding vertex index lists. All exported meshes go into the same elements.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Assimp
{
    internal static class PlyWriter
    {
        public static void Write(string filePath, Scene scene, List<ExportMesh> meshes)
        {
            // A mesh without UVs gets s t of 0 0 when another mesh has them.
            bool hasUVs = meshes.Any(m => m.UVs != null);
            var ply = new StringBuilder();
            ply.AppendLine("ply");
            ply.AppendLine("format ascii 1.0");
            ply.AppendLine("comment Written by the Assimp stand-in");
            ply.AppendLine("element vertex " + meshes.Sum(m => m.Positions.Count));
            ply.AppendLine("property float x");
            ply.AppendLine("property float y");
            ply.AppendLine("property float z");
            if (hasUVs)
            {
                ply.AppendLine("property float s");
                ply.AppendLine("property float t");
            }
            ply.AppendLine("element face " + meshes.Sum(m => m.TriangleCount));
            ply.AppendLine("property list uchar int vertex_indices");
            ply.AppendLine("end_header");

            foreach (ExportMesh mesh in meshes)
            {
                for (int i = 0; i < mesh.Positions.Count; i++)
                {
                    Vector3D p = mesh.Positions[i];
                    ply.Append(Format.V(p));
                    if (hasUVs)
                    {
                        Vector3D uv = mesh.UVs?[i] ?? new Vector3D();
                        ply.Append(' ').Append(Format.F(uv.X)).Append(' ').Append(Format.F(uv.Y));
                    }
                    ply.AppendLine();
                }
            }
            int first = 0;
            foreach (ExportMesh mesh in meshes)
            {
                for (int t = 0; t < mesh.TriangleCount; t++)
                {
                    ply.Append('3');
                    for (int k = 0; k < 3; k++)
                    {
                        ply.Append(' ').Append(first + mesh.Indices[3 * t + k]);
                    }
                    ply.AppendLine();
                }
                first += mesh.Positions.Count;
            }

            File.WriteAllText(filePath, ply.ToString());
        }
    }
}
