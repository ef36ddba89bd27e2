// Part of the stand-in for AssimpNet (the package is not served), written for this project: the
// "gltf2" writer, a glTF 2.0 JSON file whose binary buffer is embedded as a base64 data URI. The
// root node holds one glTF mesh with a triangle primitive per exported mesh (POSITION with
// min/max, TEXCOORD_0 when it has UVs, unsigned int indices); each material has a
// baseColorFactor from ColorDiffuse, or a baseColorTexture whose image uri is the slot's file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Assimp
{
    internal static class GltfWriter
    {
        private const int Float = 5126, UnsignedInt = 5125;
        private const int ArrayBuffer = 34962, ElementArrayBuffer = 34963;
        private const int Triangles = 4, Repeat = 10497;

        public static void Write(string filePath, Scene scene, List<ExportMesh> meshes)
        {
            var data = new MemoryStream();
            var binary = new BinaryWriter(data);
            var bufferViews = new List<string>();
            var accessors = new List<string>();
            var primitives = new List<string>();

            // Every value is 4 bytes long, so each view starts 4-byte aligned.
            int AddAccessor(long start, int target, int componentType, int count, string type, string extra)
            {
                binary.Flush();
                bufferViews.Add("{\"buffer\":0,\"byteOffset\":" + start + ",\"byteLength\":" + (data.Length - start) +
                    ",\"target\":" + target + "}");
                accessors.Add("{\"bufferView\":" + (bufferViews.Count - 1) + ",\"componentType\":" + componentType +
                    ",\"count\":" + count + ",\"type\":\"" + type + "\"" + extra + "}");
                return accessors.Count - 1;
            }

            foreach (ExportMesh mesh in meshes)
            {
                long start = data.Length;
                foreach (Vector3D p in mesh.Positions)
                {
                    binary.Write(p.X);
                    binary.Write(p.Y);
                    binary.Write(p.Z);
                }
                string min = "[" + Format.F(mesh.Positions.Min(p => p.X)) + "," + Format.F(mesh.Positions.Min(p => p.Y)) +
                    "," + Format.F(mesh.Positions.Min(p => p.Z)) + "]";
                string max = "[" + Format.F(mesh.Positions.Max(p => p.X)) + "," + Format.F(mesh.Positions.Max(p => p.Y)) +
                    "," + Format.F(mesh.Positions.Max(p => p.Z)) + "]";
                int position = AddAccessor(start, ArrayBuffer, Float, mesh.Positions.Count, "VEC3",
                    ",\"min\":" + min + ",\"max\":" + max);
                string attributes = "\"POSITION\":" + position;

                if (mesh.UVs != null)
                {
                    start = data.Length;
                    foreach (Vector3D uv in mesh.UVs)
                    {
                        // glTF puts the UV origin at the top left, Assimp at the bottom left.
                        binary.Write(uv.X);
                        binary.Write(1f - uv.Y);
                    }
                    attributes += ",\"TEXCOORD_0\":" + AddAccessor(start, ArrayBuffer, Float, mesh.UVs.Count, "VEC2", "");
                }

                start = data.Length;
                foreach (int index in mesh.Indices)
                {
                    binary.Write((uint)index);
                }
                int indices = AddAccessor(start, ElementArrayBuffer, UnsignedInt, mesh.Indices.Count, "SCALAR", "");
                primitives.Add("{\"attributes\":{" + attributes + "},\"indices\":" + indices + ",\"material\":" +
                    mesh.MaterialIndex + ",\"mode\":" + Triangles + "}");
            }
            binary.Flush();

            var materials = new List<string>();
            var images = new List<string>();
            var textures = new List<string>();
            for (int i = 0; i < scene.Materials.Count; i++)
            {
                Material material = scene.Materials[i];
                string baseColor;
                if (material.HasTextureDiffuse)
                {
                    images.Add("{\"uri\":" + Json(Format.UriReference(material.TextureDiffuse.FilePath)) + "}");
                    textures.Add("{\"sampler\":0,\"source\":" + (images.Count - 1) + "}");
                    baseColor = "\"baseColorTexture\":{\"index\":" + (textures.Count - 1) + "}";
                }
                else
                {
                    Color4D c = material.ColorDiffuse;
                    baseColor = "\"baseColorFactor\":[" + Format.F(c.R) + "," + Format.F(c.G) + "," + Format.F(c.B) +
                        "," + Format.F(c.A) + "]";
                }
                // A scan is not metal; glTF's default metallic factor of 1 would render it dark.
                materials.Add("{\"name\":" + Json(ExportMesh.MaterialName(scene, i)) + ",\"pbrMetallicRoughness\":{" +
                    baseColor + ",\"metallicFactor\":0}}");
            }

            var json = new StringBuilder();
            json.Append("{\"asset\":{\"version\":\"2.0\",\"generator\":\"Assimp stand-in\"}");
            json.Append(",\"scene\":0,\"scenes\":[{\"nodes\":[0]}]");
            json.Append(",\"nodes\":[{\"name\":" + Json(scene.RootNode.Name ?? "Root") + ",\"mesh\":0}]");
            // One glTF mesh for the root node, named after the first exported mesh.
            json.Append(",\"meshes\":[{\"name\":" + Json(meshes[0].Name) + ",\"primitives\":[" +
                string.Join(",", primitives) + "]}]");
            json.Append(",\"materials\":[" + string.Join(",", materials) + "]");
            if (images.Count > 0)
            {
                // TextureWrapMode.Wrap is the only wrap mode, in both directions.
                json.Append(",\"samplers\":[{\"wrapS\":" + Repeat + ",\"wrapT\":" + Repeat + "}]");
                json.Append(",\"images\":[" + string.Join(",", images) + "]");
                json.Append(",\"textures\":[" + string.Join(",", textures) + "]");
            }
            json.Append(",\"accessors\":[" + string.Join(",", accessors) + "]");
            json.Append(",\"bufferViews\":[" + string.Join(",", bufferViews) + "]");
            json.Append(",\"buffers\":[{\"byteLength\":" + data.Length + ",\"uri\":\"data:application/octet-stream;base64," +
                Convert.ToBase64String(data.ToArray()) + "\"}]");
            json.AppendLine("}");

            File.WriteAllText(filePath, json.ToString());
        }

        private static string Json(string text)
        {
            var quoted = new StringBuilder("\"");
            foreach (char ch in text)
            {
                if (ch == '"' || ch == '\\')
                {
                    quoted.Append('\\').Append(ch);
                }
                else if (ch < ' ')
                {
                    quoted.Append("\\u").Append(((int)ch).ToString("x4"));
                }
                else
                {
                    quoted.Append(ch);
                }
            }
            return quoted.Append('"').ToString();
        }
    }
}
