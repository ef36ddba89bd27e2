/*
 * Exports scene content to files in two ways: visible point clouds go to XYZ or PLY through native
 * exporters whose returned handle is wrapped as an MFTask, and the first mesh of the scene graph
 * goes to STL, OBJ, glTF2, Collada or PLY through Assimp inside a FuncAsIMFTask. The mesh path
 * converts that mesh into an Assimp Scene with one mesh and one material, writes any texture as a
 * JPEG beside the output file, then calls Assimp's ExportFile. ExportMeshThreaded calls Join on
 * that task and throws, with the type and path in the exception's Data, when the result is not
 * zero. The two filter strings list these formats for a file dialog.
 */
using Assimp;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace BrivaNix
{
    public partial class FileExporter
    {
        /// <summary>
        /// Lists the two point-cloud formats that ExportVisiblePointCloudsThreaded accepts, as
        /// description|pattern pairs joined by '|' in the file dialog filter form.
        /// </summary>
        public const string FileFilterPointCloud = "XYZ files (*.xyz)|*.xyz|PLY files (*.ply)|*.ply";

        /// <summary>
        /// Mesh formats in the same description|pattern form; each has a case in
        /// ExportMeshThreaded, where .dae is passed to Assimp as the id "collada".
        /// </summary>
        public const string FileFilterMesh = "STL files (*.stl)|*.stl|" +
            "OBJ files (*.obj)|*.obj|" +
            "glTF2 files (*.gltf)|*.gltf|" +
            "Collada files (*.dae)|*.dae|" +
            "PLY files (*.ply)|*.ply";

#pragma warning disable IDE0060 // Remove unused parameter
        /// <summary>
        /// Native exporter that starts writing the visible point clouds as XYZ and returns a task
        /// handle; CharSet.Unicode marshals the file name as UTF-16.
        /// </summary>
        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FileExporter_ExportVisiblePointClouds_XYZ_Threaded(IntPtr sceneGraphPtr,
            string fileName);

        /// <summary>
        /// PLY counterpart of the XYZ import, returning a task handle in the same way.
        /// </summary>
        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FileExporter_ExportVisiblePointClouds_PLY_Threaded(IntPtr sceneGraphPtr,
            string fileName);
#pragma warning restore IDE0060 // Remove unused parameter

        /// <summary>
        /// Picks the native exporter by type and wraps the returned handle with MFTask.FromHandle,
        /// which also registers the task with MFTaskManager. STL, OBJ and every other type throw
        /// here before any native code runs.
        /// </summary>
        public static MFTask ExportVisiblePointCloudsThreaded(SceneGraph sceneGraph, ExportFileType type,
            string filePath)
        {
            switch (type)
            {
                case ExportFileType.XYZ:
                    return MFTask.FromHandle(FileExporter_ExportVisiblePointClouds_XYZ_Threaded(sceneGraph.GetPointer(), filePath));
                case ExportFileType.PLY:
                    return MFTask.FromHandle(FileExporter_ExportVisiblePointClouds_PLY_Threaded(sceneGraph.GetPointer(), filePath));
                case ExportFileType.STL:
                case ExportFileType.OBJ:
                default:
                    throw new Exception("This function only exports point clouds.");
            }
        }

        public partial class FuncAsIMFTask : IMFTask
        {
            /// <summary>
            /// The work to run; it takes the token so it can stop early, and the export lambda
            /// below returns Assimp's bool result through it.
            /// </summary>
            private Func<System.Threading.CancellationToken, bool> Func;
            /// <summary>
            /// Cancelled by Stop; CancellationToken reads its token from this source, so any code
            /// holding that token sees the Stop.
            /// </summary>
            private System.Threading.CancellationTokenSource cancellationTokenSource =
                new System.Threading.CancellationTokenSource();
            private System.Threading.CancellationToken CancellationToken => cancellationTokenSource.Token;

            /// <summary>
            /// Registers with MFTaskManager as soon as it is built, as MFTask.FromHandle does for
            /// native tasks.
            /// </summary>
            public FuncAsIMFTask(Func<System.Threading.CancellationToken, bool> func)
            {
                Func = func;
                MFTaskManager.RegisterCurrentTask(this);
            }

            /// <summary>
            /// Only requests cancellation; the export lambda stops at its next
            /// ThrowIfCancellationRequested check, not mid-write.
            /// </summary>
            public void Stop()
            {
                cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Exports the first mesh in SceneGraph.Instance.Meshes; the empty check runs first so
        /// First() below cannot fail. The work runs in a FuncAsIMFTask, then this method calls Join
        /// and treats a zero result as success.
        /// </summary>
        public static void ExportMeshThreaded(Mesh mesh, ExportFileType type, string filePath)
        {
            if (SceneGraph.Instance.Meshes.Count == 0)
            {
                throw new Exception("This function exports point clouds, not meshes.");
            }

            FuncAsIMFTask exportTask = new FuncAsIMFTask(cancellationToken =>
            {
                // The base name, e.g. "scan" for out/scan.obj, names the Assimp scene, the mesh
                // and the texture file.
                string sceneName = Path.GetFileNameWithoutExtension(filePath);
                Scene scene = ConvertMFSceneGraphToAssimpSceneGraph(SceneGraph.Instance.Meshes.First(),
                    sceneName, out System.Drawing.Bitmap texture);
                // First cancellation point: after the conversion, before any file is written.
                cancellationToken.ThrowIfCancellationRequested();
                using AssimpContext exporter = new AssimpContext();
                string extension;
                bool exportTexture = true;
                switch (type)
                {
                    case ExportFileType.OBJ:
                    case ExportFileType.GLTF2:
                        // OBJ and GLTF2 pass their enum names lowercased ("obj", "gltf2") as
                        // Assimp's export format id.
                        extension = type.ToString().ToLowerInvariant();
                        break;
                    case ExportFileType.PLY:
                    case ExportFileType.STL:
                        extension = type.ToString().ToLowerInvariant();
                        // Assimp's ids "ply" and "stl" are the ASCII variants ("plyb" and "stlb"
                        // the binary ones). These formats take no texture file.
                        exportTexture = false;
                        break;
                    case ExportFileType.DAE:
                        // Collada's Assimp id differs from the DAE enum name, so it is spelled
                        // out.
                        extension = "collada";
                        break;
                    case ExportFileType.XYZ:
                    default:
                        throw new Exception("This function exports meshes, not point clouds.");
                }

                // The texture is written only when the mesh had one and the format takes it; it
                // lands next to the output as sceneName + ".jpg", the same file name the
                // material's texture slot refers to.
                if (texture != null && exportTexture)
                {
                    string texturePath = Path.Combine(Path.GetDirectoryName(filePath), sceneName + ".jpg");
                    texture.Save(texturePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                // Disposed on every path that reaches here, saved or not; null when the mesh had
                // no texture.
                texture?.Dispose();

                // JoinIdenticalVertices merges vertices with equal data before writing;
                // ExportFile's bool becomes the task's result.
                return exporter.ExportFile(scene, filePath, extension, PostProcessSteps.JoinIdenticalVertices);
            });

            // Zero is the only success value; any other value turns into the exception below.
            bool success = exportTask.Join() == 0;

            if (success)
                return;
            else
                throw new Exception("Export failed") { Data = { { "fileExportType", type.ToString() }, {"filePath", filePath} } };
        }

        /// <summary>
        /// Copies vertices and triangle indices into one Assimp mesh with material index 0, builds
        /// one material and attaches the mesh to the root node. Face indices come from each
        /// triangle corner's Index, so they must be positions in the Vertices array; only the first
        /// VerticesCount and FacesCount entries are copied. texture is set on both branches: the
        /// bitmap from GetTexture, or null.
        /// </summary>
        public static Scene ConvertMFSceneGraphToAssimpSceneGraph(Mesh sgMesh, string name,
            out System.Drawing.Bitmap texture)
        {
            FENVOTRO.Util.Primitives.Triangle[] faces = sgMesh.Faces;
            FENVOTRO.Util.Primitives.Point3D[] vertices = sgMesh.Vertices;
            Scene scene = new Scene()
            {
                RootNode = new Node("Root")
            };
            Assimp.Mesh mesh = new Assimp.Mesh(name, PrimitiveType.Triangle);
            for (int i = 0; i < sgMesh.VerticesCount; i++)
            {
                FENVOTRO.Util.Primitives.Point3D v = vertices[i];
                mesh.Vertices.Add(new Vector3D(v.x, v.y, v.z));
            }
            for (int i = 0; i < sgMesh.FacesCount; i++)
            {
                FENVOTRO.Util.Primitives.Triangle t = faces[i];
                Face face = new Face(new int[] { t.A.Index, t.B.Index, t.C.Index });
                mesh.Faces.Add(face);
            }
            mesh.MaterialIndex = 0;

            Material material = new Material()
            {
                Name = name + "Material",
            };
            if (sgMesh.HasTexture)
            {
                // Mesh from brivaNix has a texture; we use that.
                sgMesh.GetTexture(out texture);
                FENVOTRO.Util.Primitives.Position2D[] uvs = sgMesh.UVs;
                // UVs go into channel 0 as 3D vectors with z fixed at 0; the channel is cleared
                // and sized to the UV count first.
                var meshUVs = mesh.TextureCoordinateChannels[0];
                meshUVs.Clear();
                meshUVs.Capacity = uvs.Length;
                foreach (FENVOTRO.Util.Primitives.Position2D uv in uvs)
                {
                    meshUVs.Add(new Vector3D(uv.X, uv.Y, 0));
                }
                mesh.UVComponentCount[0] = 2; // Just the 2; not the third component.
                // Diffuse slot naming name + ".jpg", the file ExportMeshThreaded writes for
                // formats that take a texture; it reads UV channel 0, filled above, and wraps in
                // both directions.
                TextureSlot slot = new TextureSlot(name + ".jpg", TextureType.Diffuse, 0,
                    TextureMapping.Unknown, 0, 0,
                    TextureOperation.Add, TextureWrapMode.Wrap, TextureWrapMode.Wrap, 0);
                material.AddMaterialTexture(ref slot);
            }
            else
            {
                // Mesh has no texture; make it a default color
                material.ColorDiffuse = new Color4D(0.63529414f, 0.7058824f, 0.6901961f);
                texture = null;
            }
            // Added at index 0, matching the mesh's MaterialIndex.
            scene.Materials.Add(material);

            // Required, or object won't show up: at least one mesh is attached to the scene's root node.
            scene.Meshes.Add(mesh);
            // Index 0 is the position of the mesh just added to scene.Meshes.
            scene.RootNode.MeshIndices.Add(0);

            return scene;
        }
    }
}
