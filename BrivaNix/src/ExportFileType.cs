/*
 * File formats for export, and whether a point cloud or a mesh is exported.
 */
namespace BrivaNix
{
    public enum ExportFileType : uint
    {
        OBJ,
        PLY,
        XYZ,
        STL,
        GLTF2,
        DAE
    }

    public enum ExportType
    {
        None,
        PointCloud,
        Mesh,
    }
}
