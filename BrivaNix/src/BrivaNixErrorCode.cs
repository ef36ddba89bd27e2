/*
 * Error codes stored as unsigned integers, with No_Error as zero. Prefixes group them by area
 * (file access, point clouds, scene graph, MFTask), and two general exception codes close the
 * list.
 */
using System;

namespace BrivaNix
{
    public enum BrivaNixErrorCode : uint
    {
        No_Error,
        File_Read_Error,
        File_Write_Error,
        File_Creation_Error,
        Pointcloud_Has_No_Points,
        Pointcloud_Inconsistent_Data,
        Pointcloud_Invalid_Name,
        SceneGraph_Inconsistent_Data,
        SceneGraph_ObjectWithSameNameAlreadyExist,
        SceneGraph_NoSceneGraph,
        MFTask_NoTask,
        MFTask_AlignmentFailed,
        MFTask_MeshingFailed,
        MFTask_TexturingFailed,
        MFTask_TaskCancelled,

        Exception,
        UnspecifiedException
    }
}
