/*
 * Wraps a native project manager from BevelComponents.dll as a single process-wide instance that
 * creates, loads, saves and unloads projects, and reads details from project files on disk. Each
 * successful create or load passes the native scene graph pointer to SceneGraph.SetInstance, so
 * managed code always works on the current project's graph, and unloading sets it back to null.
 * Native calls return BrivaNixErrorCode values in which zero means success, and the managed
 * follow-up steps run only on zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Drawing;
using System.Drawing.Imaging;

namespace BrivaNix
{

    public class ProjectManager : SharedObject
    {
        [DllImport("BevelComponents.dll")]
        static extern IntPtr ProjectManager_Instance();

        [DllImport("BevelComponents.dll")]
        static extern IntPtr ProjectManager_DeleteInstance();

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        static extern unsafe BrivaNixErrorCode ProjectManager_CreateProject(string filePath, string projectName, IntPtr* ptr);

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        static extern unsafe BrivaNixErrorCode ProjectManager_LoadProject(string filePath, IntPtr* ptr);

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        static extern unsafe BrivaNixErrorCode ProjectManager_LoadProjectFromTempFolder(string folderPath, IntPtr* ptr);

        [DllImport("BevelComponents.dll")]
        static extern BrivaNixErrorCode ProjectManager_UnloadProject();

        [DllImport("BevelComponents.dll")]
        static extern BrivaNixErrorCode ProjectManager_SaveProject();

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        static extern BrivaNixErrorCode ProjectManager_SaveProjectToNewFolder(String filePath);

        [DllImport("BevelComponents.dll")]
        static extern bool ProjectManager_ProjectNeedSaving();

        [DllImport("BevelComponents.dll")]
        static extern bool ProjectManager_HasArchivePath();

        [DllImport("BevelComponents.dll")]
        static extern IntPtr ProjectManager_GetSceneGraph();

        [DllImport("BevelComponents.dll")]
        internal static extern Int32 ProjectManager_Thumbnail_Width();

        [DllImport("BevelComponents.dll")]
        internal static extern Int32 ProjectManager_Thumbnail_Height();

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        internal static extern void ProjectManager_GetCurrentFilePath([MarshalAs(UnmanagedType.BStr)] out String filePath);

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        static extern void ProjectManager_GetTempFolderPath([MarshalAs(UnmanagedType.BStr)] out String filePath);

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        static extern BrivaNixErrorCode ProjectManager_ExtractThumbnailFromProjectFile(string filePath, IntPtr pixels);

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        static extern BrivaNixErrorCode ProjectManager_GetTemporarySavedProjectsList([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] out String[] tempsPath, Int32 length);

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        static extern BrivaNixErrorCode ProjectManager_ExtractProjectNameFromProjectFile(String filePath, [MarshalAs(UnmanagedType.BStr)] out String projectName);

        /// <summary>
        /// Stores the native handle in _object, inherited from SharedObject, and wraps the native
        /// scene graph at once, so SceneGraph.Instance is set even before any project is created or
        /// loaded.
        /// </summary>
        private ProjectManager()
        {
            _object = ProjectManager_Instance();
            SceneGraph.SetInstance(new SceneGraph(ProjectManager_GetSceneGraph()));
        }

        /// <summary>
        /// Built during static initialization, so the first use of ProjectManager runs the native
        /// calls in the constructor.
        /// </summary>
        public static readonly ProjectManager Instance = new ProjectManager();

        /// <summary>
        /// Deletes the native instance the constructor obtained; the managed Instance field still
        /// refers to this object afterwards.
        /// </summary>
        public void Release()
        {
            ProjectManager_DeleteInstance();
        }

        /// <summary>
        /// Reads the embedded resource named below from the executing assembly and builds a new
        /// Bitmap from it on every call.
        /// </summary>
        private Bitmap GetMissingThumnail()
        {
            Bitmap thumb = null;
            String thumbName = "BrivaNix.data.missing.png";
            using (Stream assemStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(thumbName))
            {
                thumb = new Bitmap(assemStream);
            }
            return thumb;
        }

        public unsafe BrivaNixErrorCode CreateProject(string filePath, string projectName)
        {
            IntPtr ptr = IntPtr.Zero;
            var result = ProjectManager_CreateProject(filePath, projectName, &ptr);
            // Runs only on success: the new scene graph replaces the old one, gets the placeholder
            // thumbnail, and the project is saved at once. The save's code replaces the creation
            // code, so a project created but not saved returns a nonzero result.
            if (result == 0)
            {
                SceneGraph.SetInstance(new SceneGraph(ptr));
                SceneGraph.Instance.UpdateThumbnail(GetMissingThumnail());
                result = SaveProject();
            }
            return result;
        }

        public unsafe BrivaNixErrorCode LoadProject(string filePath)
        {
            IntPtr ptr = IntPtr.Zero;
            var result = ProjectManager_LoadProject(filePath, &ptr);
            if (result == 0)
            {
                SceneGraph.SetInstance(new SceneGraph(ptr));
            }
            return result;
        }

        public unsafe BrivaNixErrorCode LoadProjectFromTempFolder(string folderPath)
        {
            IntPtr ptr = IntPtr.Zero;
            var result = ProjectManager_LoadProjectFromTempFolder(folderPath, &ptr);
            if (result == 0)
            {
                SceneGraph.SetInstance(new SceneGraph(ptr));
            }
            return result;
        }

        /// <summary>
        /// The scene graph instance is cleared whatever the native call returns, so managed code
        /// drops the graph even when unloading reports an error.
        /// </summary>
        public BrivaNixErrorCode UnloadProject()
        {
            var result = ProjectManager_UnloadProject();
            SceneGraph.SetInstance(null);
            return result;
        }

        public BrivaNixErrorCode SaveProject(string filePath = null)
        {
            // A null path saves to the current location. Any other path goes to
            // SaveProjectToNewFolder instead.
            if (null == filePath)
            {
                return ProjectManager_SaveProject();
            }
            return ProjectManager_SaveProjectToNewFolder(filePath);
        }

        public bool ProjectNeedSaving { get { return ProjectManager_ProjectNeedSaving(); } }
        public bool HasArchivePath { get { return ProjectManager_HasArchivePath(); } }
        public String CurrentFilePath { get { ProjectManager_GetCurrentFilePath(out String path); return path; } }
        public String TempFolderPath { get { ProjectManager_GetTempFolderPath(out String path); return path; } }

        public BrivaNixErrorCode GetThumbnailOnlyFromProjectFile(string filePath, out Bitmap thumbnail)
        {
            // The bitmap takes its size from the native thumbnail dimensions. At 32 bits ARGB each
            // row is width times 4 bytes, so a width of 128 gives 512 bytes per row.
            var bound = new Rectangle(0, 0, ProjectManager_Thumbnail_Width(), ProjectManager_Thumbnail_Height());
            thumbnail = new Bitmap(bound.Width, bound.Height, PixelFormat.Format32bppArgb);
            BitmapData data = thumbnail.LockBits(bound, ImageLockMode.WriteOnly, thumbnail.PixelFormat);
            // Native code writes pixels straight into the locked buffer at Scan0. The bitmap is
            // unlocked and returned whatever the result is, so callers must check the code before
            // using it.
            var result = ProjectManager_ExtractThumbnailFromProjectFile(filePath, data.Scan0);
            thumbnail.UnlockBits(data);
            return result;
        }

        /// <summary>
        /// Takes name by ref but forwards it as out, so any value the caller passed in is
        /// overwritten.
        /// </summary>
        public BrivaNixErrorCode GetProjectNameFromProjectPath(string path, ref String name)
        {
            return ProjectManager_ExtractProjectNameFromProjectFile(path, out name);
        }

        public List<String> GetTemporarySavedProjectsList()
        {
            // Passes 40 as the length argument and ignores the returned error code. A null array
            // produces an empty list rather than null.
            ProjectManager_GetTemporarySavedProjectsList(out var retval, 40);
            var result = new List<string>();
            if (null != retval)
                result.AddRange(retval);
            return result;
        }
    }
}
