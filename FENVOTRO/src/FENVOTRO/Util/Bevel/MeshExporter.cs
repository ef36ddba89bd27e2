using System;
using System.Collections.Generic;
using System.Linq;
using FENVOTRO.Util.Primitives;
using System.Runtime.InteropServices;

namespace FENVOTRO.Util.Bevel
{
    public class MeshExporter
    {
        [DllImport("BevelComponents.dll")]
        private static extern void MeshExporter_ExportObj(IntPtr meshPtr, [MarshalAs(UnmanagedType.LPStr)]string outputFolder, [MarshalAs(UnmanagedType.LPStr)]string meshName, string[] texturesPaths, int textureCount);

        public static void ExportObj(Point3D[] vertices, List<Triangle> faces, string outputFolder, string meshName, List<string> textureNames)
        {
            // A native mesh is built from the managed arrays first, and the export works only on
            // that handle.
            var meshHandle = FENVOTRO.Util.Bevel.Mesh.Load(vertices, faces, false);
           
            // Folder and name are marshalled as ANSI strings. Texture names go over as a string
            // array together with its count.
            MeshExporter_ExportObj(meshHandle, outputFolder, meshName, textureNames.ToArray(), textureNames.Count);
            FENVOTRO.Util.Bevel.Mesh.Delete(meshHandle);
        }
    }
}
