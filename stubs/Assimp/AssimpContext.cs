// Stand-in for AssimpNet's AssimpContext (the package is not served), written for this project:
// ExportFile checks the scene, applies JoinIdenticalVertices to a copy of each exported mesh and
// hands the result to the writer for the format id (obj, gltf2, ply, stl, collada; ply and stl
// are the ASCII variants).
using System;
using System.Collections.Generic;
using System.IO;

namespace Assimp
{
    [Flags]
    public enum PostProcessSteps
    {
        JoinIdenticalVertices = 0x2,
    }

    public class AssimpContext : IDisposable
    {
        /// <summary>
        /// Writes the meshes of the scene's root node to filePath. Returns false for an unknown
        /// format id, a scene with nothing valid to export (no meshes, faces that are not
        /// triangles, indices out of range, fewer UVs than vertices, a missing material) or a file
        /// that can't be written.
        /// The scene itself is never changed.
        /// </summary>
        public bool ExportFile(Scene scene, string filePath, string exportFormatId, PostProcessSteps preProcessing)
        {
            Action<string, Scene, List<ExportMesh>> write;
            switch (exportFormatId)
            {
                case "obj": write = ObjWriter.Write; break;
                case "gltf2": write = GltfWriter.Write; break;
                case "ply": write = PlyWriter.Write; break;
                case "stl": write = StlWriter.Write; break;
                case "collada": write = ColladaWriter.Write; break;
                default: return false;
            }
            if (scene == null || string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            var meshes = ExportMesh.FromScene(scene,
                (preProcessing & PostProcessSteps.JoinIdenticalVertices) != 0);
            if (meshes == null)
            {
                return false;
            }

            try
            {
                write(filePath, scene, meshes);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Holds nothing to release here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
