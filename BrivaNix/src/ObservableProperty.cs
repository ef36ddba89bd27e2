/*
 * Property-change kinds, grouped by tens: Any is zero, object attributes sit in the 10s, content
 * changes in the 20s, and scene-graph additions and removals in the 30s.
 */
namespace BrivaNix
{
    public enum ObservableProperty
    {

        Any = 0,

        Visibility = 10,
        Name = 11,
        TransformMat = 12,
        Alignment = 13,

        Deletion = 14,

        PointAdded = 20,
        ImageAdded = 21,

        PointStatuses_Selection = 22,
        PointStatuses_Cleaned = 23,

        SceneGraph_PointCloudAdded = 30,
        SceneGraph_PointCloudRemoved = 31,
        SceneGraph_MeshAdded = 32,
        SceneGraph_MeshRemoved = 33,
    }
}
