// Part of the stand-in for AssimpNet (the package is not served), written for this project: the
// "stl" writer, an ASCII STL with one solid named after the file, holding every triangle of the
// exported meshes with the unit normal computed from its corners (0 0 0 for a degenerate one).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Assimp
{
    internal static class StlWriter
    {
        public static void Write(string filePath, Scene scene, List<ExportMesh> meshes)
        {
            string name = Path.GetFileNameWithoutExtension(filePath);
            var stl = new StringBuilder();
            stl.AppendLine("solid " + name);
            foreach (ExportMesh mesh in meshes)
            {
                for (int t = 0; t < mesh.TriangleCount; t++)
                {
                    Vector3D a = mesh.Positions[mesh.Indices[3 * t]];
                    Vector3D b = mesh.Positions[mesh.Indices[3 * t + 1]];
                    Vector3D c = mesh.Positions[mesh.Indices[3 * t + 2]];
                    stl.AppendLine("  facet normal " + Format.V(Normal(a, b, c)));
                    stl.AppendLine("    outer loop");
                    stl.AppendLine("      vertex " + Format.V(a));
                    stl.AppendLine("      vertex " + Format.V(b));
                    stl.AppendLine("      vertex " + Format.V(c));
                    stl.AppendLine("    endloop");
                    stl.AppendLine("  endfacet");
                }
            }
            stl.AppendLine("endsolid " + name);
            File.WriteAllText(filePath, stl.ToString());
        }

        /// <summary>(b - a) x (c - a), normalised; counter-clockwise corners face the viewer.</summary>
        private static Vector3D Normal(Vector3D a, Vector3D b, Vector3D c)
        {
            double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
            double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (length == 0)
            {
                return new Vector3D();
            }
            return new Vector3D((float)(nx / length), (float)(ny / length), (float)(nz / length));
        }
    }
}
