// Part of the stand-in for AssimpNet (the package is not served), written for this project: the
// "obj" writer. The .obj holds v, vt (when the mesh has UVs), usemtl and f lines; the .mtl beside
// it, named after the file, holds each material's Kd and, for a diffuse texture, map_Kd.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Assimp
{
    internal static class ObjWriter
    {
        public static void Write(string filePath, Scene scene, List<ExportMesh> meshes)
        {
            string mtlPath = Path.ChangeExtension(filePath, ".mtl");
            var obj = new StringBuilder();
            obj.AppendLine("# Written by the Assimp stand-in");
            obj.AppendLine("mtllib " + Path.GetFileName(mtlPath));

            // OBJ indices start at 1 and count over the whole file.
            int firstPosition = 1, firstUV = 1;
            foreach (ExportMesh mesh in meshes)
            {
                obj.AppendLine("o " + mesh.Name);
                foreach (Vector3D p in mesh.Positions)
                {
                    obj.AppendLine("v " + Format.V(p));
                }
                if (mesh.UVs != null)
                {
                    foreach (Vector3D uv in mesh.UVs)
                    {
                        obj.AppendLine("vt " + Format.F(uv.X) + " " + Format.F(uv.Y));
                    }
                }
                obj.AppendLine("usemtl " + ExportMesh.MaterialName(scene, mesh.MaterialIndex));
                for (int t = 0; t < mesh.TriangleCount; t++)
                {
                    obj.Append('f');
                    for (int k = 0; k < 3; k++)
                    {
                        int index = mesh.Indices[3 * t + k];
                        obj.Append(' ').Append(firstPosition + index);
                        if (mesh.UVs != null)
                        {
                            obj.Append('/').Append(firstUV + index);
                        }
                    }
                    obj.AppendLine();
                }
                firstPosition += mesh.Positions.Count;
                firstUV += mesh.UVs?.Count ?? 0;
            }

            var mtl = new StringBuilder();
            mtl.AppendLine("# Written by the Assimp stand-in");
            for (int i = 0; i < scene.Materials.Count; i++)
            {
                Material material = scene.Materials[i];
                Color4D c = material.ColorDiffuse;
                mtl.AppendLine("newmtl " + ExportMesh.MaterialName(scene, i));
                mtl.AppendLine("Kd " + Format.F(c.R) + " " + Format.F(c.G) + " " + Format.F(c.B));
                if (material.HasTextureDiffuse)
                {
                    mtl.AppendLine("map_Kd " + material.TextureDiffuse.FilePath);
                }
            }

            File.WriteAllText(filePath, obj.ToString());
            File.WriteAllText(mtlPath, mtl.ToString());
        }
    }
}
