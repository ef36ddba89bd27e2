// Part of the stand-in for AssimpNet (the package is not served), written for this project: the
// "collada" writer, a COLLADA 1.4.1 .dae with the asset, an image per diffuse texture, a lambert
// effect and a material per scene material (texture or colour), a geometry per exported mesh
// (positions, texcoords when present, triangles with offsets), and a visual scene whose root
// node instances each geometry bound to its material.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Assimp
{
    internal static class ColladaWriter
    {
        private static readonly XNamespace Ns = "http://www.collada.org/2005/11/COLLADASchema";

        public static void Write(string filePath, Scene scene, List<ExportMesh> meshes)
        {
            var images = new XElement(Ns + "library_images");
            var effects = new XElement(Ns + "library_effects");
            var materials = new XElement(Ns + "library_materials");
            for (int i = 0; i < scene.Materials.Count; i++)
            {
                Material material = scene.Materials[i];
                string id = "material" + i;
                var profile = new XElement(Ns + "profile_COMMON");
                XElement diffuse;
                if (material.HasTextureDiffuse)
                {
                    images.Add(new XElement(Ns + "image", new XAttribute("id", id + "-image"),
                        new XElement(Ns + "init_from", Format.UriReference(material.TextureDiffuse.FilePath))));
                    profile.Add(
                        new XElement(Ns + "newparam", new XAttribute("sid", id + "-surface"),
                            new XElement(Ns + "surface", new XAttribute("type", "2D"),
                                new XElement(Ns + "init_from", id + "-image"))),
                        new XElement(Ns + "newparam", new XAttribute("sid", id + "-sampler"),
                            new XElement(Ns + "sampler2D", new XElement(Ns + "source", id + "-surface"))));
                    diffuse = new XElement(Ns + "texture", new XAttribute("texture", id + "-sampler"),
                        new XAttribute("texcoord", "UVSET0"));
                }
                else
                {
                    Color4D c = material.ColorDiffuse;
                    diffuse = new XElement(Ns + "color", Format.F(c.R) + " " + Format.F(c.G) + " " + Format.F(c.B) + " " +
                        Format.F(c.A));
                }
                profile.Add(new XElement(Ns + "technique", new XAttribute("sid", "common"),
                    new XElement(Ns + "lambert", new XElement(Ns + "diffuse", diffuse))));
                effects.Add(new XElement(Ns + "effect", new XAttribute("id", id + "-effect"), profile));
                materials.Add(new XElement(Ns + "material", new XAttribute("id", id),
                    new XAttribute("name", Name(ExportMesh.MaterialName(scene, i))),
                    new XElement(Ns + "instance_effect", new XAttribute("url", "#" + id + "-effect"))));
            }

            var geometries = new XElement(Ns + "library_geometries");
            var root = new XElement(Ns + "node", new XAttribute("id", "root"),
                new XAttribute("name", Name(scene.RootNode.Name)));
            for (int k = 0; k < meshes.Count; k++)
            {
                ExportMesh mesh = meshes[k];
                string id = "mesh" + k;
                string symbol = "material" + mesh.MaterialIndex;
                bool hasUVs = mesh.UVs != null;
                var geometry = new XElement(Ns + "mesh",
                    Source(id + "-positions", mesh.Positions.SelectMany(p => new[] { p.X, p.Y, p.Z }), "X", "Y", "Z"));
                if (hasUVs)
                {
                    geometry.Add(Source(id + "-texcoords", mesh.UVs.SelectMany(uv => new[] { uv.X, uv.Y }), "S", "T"));
                }
                geometry.Add(new XElement(Ns + "vertices", new XAttribute("id", id + "-vertices"),
                    Input("POSITION", id + "-positions", null)));

                // Each corner lists its vertex index, then its texcoord index (the same one).
                var triangles = new XElement(Ns + "triangles", new XAttribute("count", mesh.TriangleCount),
                    new XAttribute("material", symbol), Input("VERTEX", id + "-vertices", 0));
                var corners = new StringBuilder();
                foreach (int index in mesh.Indices)
                {
                    corners.Append(corners.Length == 0 ? "" : " ").Append(index);
                    if (hasUVs)
                    {
                        corners.Append(' ').Append(index);
                    }
                }
                if (hasUVs)
                {
                    triangles.Add(Input("TEXCOORD", id + "-texcoords", 1, new XAttribute("set", 0)));
                }
                triangles.Add(new XElement(Ns + "p", corners.ToString()));
                geometry.Add(triangles);
                geometries.Add(new XElement(Ns + "geometry", new XAttribute("id", id),
                    new XAttribute("name", Name(mesh.Name)), geometry));

                var instanceMaterial = new XElement(Ns + "instance_material", new XAttribute("symbol", symbol),
                    new XAttribute("target", "#" + symbol));
                if (hasUVs)
                {
                    instanceMaterial.Add(new XElement(Ns + "bind_vertex_input", new XAttribute("semantic", "UVSET0"),
                        new XAttribute("input_semantic", "TEXCOORD"), new XAttribute("input_set", 0)));
                }
                root.Add(new XElement(Ns + "instance_geometry", new XAttribute("url", "#" + id),
                    new XElement(Ns + "bind_material", new XElement(Ns + "technique_common", instanceMaterial))));
            }

            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            var collada = new XElement(Ns + "COLLADA", new XAttribute("version", "1.4.1"),
                new XElement(Ns + "asset",
                    new XElement(Ns + "contributor", new XElement(Ns + "authoring_tool", "Assimp stand-in")),
                    new XElement(Ns + "created", now),
                    new XElement(Ns + "modified", now),
                    new XElement(Ns + "unit", new XAttribute("name", "meter"), new XAttribute("meter", 1)),
                    new XElement(Ns + "up_axis", "Y_UP")),
                // The schema wants at least one image in library_images.
                images.HasElements ? images : null,
                effects,
                materials,
                geometries,
                new XElement(Ns + "library_visual_scenes", new XElement(Ns + "visual_scene",
                    new XAttribute("id", "scene"), new XAttribute("name", "scene"), root)),
                new XElement(Ns + "scene", new XElement(Ns + "instance_visual_scene", new XAttribute("url", "#scene"))));

            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(filePath, settings))
            {
                new XDocument(collada).Save(writer);
            }
        }

        /// <summary>A float source read through an accessor with one param per component.</summary>
        private static XElement Source(string id, IEnumerable<float> values, params string[] components)
        {
            List<string> texts = values.Select(Format.F).ToList();
            return new XElement(Ns + "source", new XAttribute("id", id),
                new XElement(Ns + "float_array", new XAttribute("id", id + "-array"), new XAttribute("count", texts.Count),
                    string.Join(" ", texts)),
                new XElement(Ns + "technique_common",
                    new XElement(Ns + "accessor", new XAttribute("source", "#" + id + "-array"),
                        new XAttribute("count", texts.Count / components.Length),
                        new XAttribute("stride", components.Length),
                        components.Select(c => new XElement(Ns + "param", new XAttribute("name", c),
                            new XAttribute("type", "float"))))));
        }

        private static XElement Input(string semantic, string sourceId, int? offset, params XAttribute[] more)
        {
            return new XElement(Ns + "input", new XAttribute("semantic", semantic),
                new XAttribute("source", "#" + sourceId), offset == null ? null : new XAttribute("offset", offset), more);
        }

        /// <summary>
        /// COLLADA 1.4.1 names are NCNames: other characters are encoded, e.g. a space as _x0020_,
        /// and an empty name becomes "unnamed".
        /// </summary>
        private static string Name(string name)
        {
            return string.IsNullOrEmpty(name) ? "unnamed" : XmlConvert.EncodeLocalName(name);
        }
    }
}
