using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using FENVOTRO;
using FENVOTRO.Util.Bevel;

namespace BrivaNix
{
    /**
     * @brief SceneGraph contains the 3D scene (PointClouds, Meshes).
     * 
     */
    public sealed class SceneGraph : SharedObject, IDisposable
    {
        /// <summary>
        /// Process-wide current scene. It stays null until SetInstance is called and is replaced
        /// only through SetInstance.
        /// </summary>
        private static SceneGraph sInstance = null;
        public XYZCross XYZCross;

        [DllImport("BevelComponents.dll")]
        private static extern void SceneGraph_Delete(IntPtr i);

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string SceneGraph_GetName(IntPtr i);

        [DllImport("BevelComponents.dll", CharSet=CharSet.Unicode)]
        private static extern void SceneGraph_SetName(IntPtr i, String name);

        [DllImport("BevelComponents.dll")]
        private static extern void SceneGraph_UpdateThumbnail(IntPtr i, IntPtr image, int width, int height, int channels);

        [DllImport("BevelComponents.dll")]
        private static extern void SceneGraph_GetThumbnail(IntPtr i, IntPtr image);

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SceneGraph_CreatePointCloud(IntPtr i, string name);

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SceneGraph_CreateMesh(IntPtr i, string name);

        [DllImport("BevelComponents.dll")]
        private static extern void SceneGraph_GetPointClouds(IntPtr i, IntPtr p);

        [DllImport("BevelComponents.dll")]
        private static extern int SceneGraph_PointCloudCount(IntPtr i);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr SceneGraph_GetPointCloud(IntPtr i, int index);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr SceneGraph_RemovePointCloud(IntPtr i, int index);
        [DllImport("BevelComponents.dll")]
        private static extern IntPtr SceneGraph_RemovePointCloud(IntPtr i, int index, bool canUndo);

        [DllImport("BevelComponents.dll")]
        private static extern int SceneGraph_MeshCount(IntPtr i);

        [DllImport("BevelComponents.dll")]
        private static extern void SceneGraph_GetMeshes(IntPtr i, IntPtr p);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr SceneGraph_GetMesh(IntPtr i, int index);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr SceneGraph_RemoveMesh(IntPtr i, int index);
        [DllImport("BevelComponents.dll")]
        private static extern IntPtr SceneGraph_RemoveMesh(IntPtr i, int index, bool canUndo);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr SceneGraph_ToggleAlignCloudByUID(IntPtr i, UID guid);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr SceneGraph_MeshVisiblePointClouds(IntPtr i, int octreeDepth);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr SceneGraph_TexturizeMesh(IntPtr i);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr SceneGraph_MarkNoisyPointsThreaded(IntPtr i, float percent);

        [DllImport("BevelComponents.dll")]
        private static extern void SceneGraph_PointStatusUpdateStart(IntPtr i);

        [DllImport("BevelComponents.dll")]
        private static extern void SceneGraph_PointStatusUpdateStartWithUI(IntPtr i, float autoClean, float cropTop, float cropBottom, float cropRadius);

        [DllImport("BevelComponents.dll")]
        private static extern void SceneGraph_PointStatusUpdateStop(IntPtr i);

        [DllImport("BevelComponents.dll")]
        private static extern void SceneGraph_PointStatusUpdateStoptWithUI(IntPtr i, float autoClean, float cropTop, float cropBottom, float cropRadius);

        [DllImport("BevelComponents.dll")]
        private static extern void SceneGraph_MarkSelectedOutsideRelativeBBRangeInVisiblePointCloud(IntPtr i, float cropTopFactor, float cropBottomFactor, float cropRadiusFactor);

        [DllImport("BevelComponents.dll")]
        private static extern void SceneGraph_MarkSelectedPointsInVisiblePointCloudsAsCleaned(IntPtr i);

        [DllImport("BevelComponents.dll")]
        private static extern void SceneGraph_ToConsole(IntPtr i);

        /**
         * @brief Initializes a new instance of SceneGraph. Do not call this normally!
         * 
         * @param i The pointer to the unmanaged instance.
         */
        internal SceneGraph(IntPtr i)
        {
            // The wrapper keeps only the native pointer. Dispose frees the native scene, so every
            // later call on this object passes IntPtr.Zero.
            _object = i;
            XYZCross = new XYZCross();
        }

        /**
         * @brief Occurs when a new SceneGraph instance has been set.
         * 
         */
        public static event EventHandler InstanceChanged;
        /**
         * @brief Occurs when points are marked as 'cleaned'.
         * 
         */
        public static event EventHandler CleanVisiblePointTriggered;

        /**
         * @brief Occurs when a new PointCloud is added.
         * 
         */
        public event EventHandler PointCloudAdded;
        /**
         * @brief Occurs when a PointCloud is removed.
         * 
         */
        public event EventHandler PointCloudRemoved;
        /**
         * @brief Occurs when a new Mesh is added.
         * 
         */
        public event EventHandler MeshAdded;
        /**
         * @brief Occurs when a Mesh is removed.
         * 
         */
        public event EventHandler MeshRemoved;

        /**
         * @brief Gets the instance of the scene graph.
         * 
         */
        public static SceneGraph Instance
        {
            get { return sInstance; }
        }

        internal static void SetInstance(SceneGraph instance)
        {
            sInstance = instance;
            
            // Subscribers receive the new instance as sender, which can be null if null was set.
            // The event fires after the field is updated, so reading Instance inside a handler
            // gives the new value.
            InstanceChanged?.Invoke(sInstance, EventArgs.Empty);
        }

        /**
         * @brief Frees up all pointclouds and meshes. Should be last thing called before app exit.
         * 
         */
        public void Dispose()
        {
            // Frees the native scene together with its clouds and meshes. PointCloud and Mesh
            // wrappers obtained earlier still hold pointers into that memory.
            SceneGraph_Delete(_object);
            _object = IntPtr.Zero;
        }

        /**
         * @brief Prints debug info to the console.
         * 
         */
        public void ToConsole()
        {
            SceneGraph_ToConsole(_object);
        }

        /**
         * @brief Gets or sets the scene's name.
         * 
         */
        public string Name
        {
            get
            {
                return SceneGraph_GetName(_object);
            }
            set
            {
                SceneGraph_SetName(_object, value);
            }
        }

        /**
         * @brief Returns a bitmap of the scene's last thumbnail
         * 
         * @return Bitmap 
         */
        public Bitmap GetThumbnail()
        {
            // The buffer size comes from the project's thumbnail size, not from the scene. The
            // native side must write exactly Width*Height 32-bit pixels, so 256x256 needs 262144
            // bytes.
            var rect = new Rectangle(0, 0, ProjectManager.ProjectManager_Thumbnail_Width(), ProjectManager.ProjectManager_Thumbnail_Height());

            Bitmap dst = new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppArgb);
            // The lock must stay held while native code writes through Scan0, and it is released
            // only after the native call returns.
            BitmapData dstData = dst.LockBits(rect, ImageLockMode.WriteOnly, dst.PixelFormat);

            SceneGraph_GetThumbnail(_object, dstData.Scan0);

            dst.UnlockBits(dstData);
            
            return dst;
        }

        /**
         * @brief Updates the scene's thumbnail from the given bitmap.
         * 
         * @param image The new thumbnail image. Should be a 24 bit RGB or 32 bit ARGB image.
         */
        public void UpdateThumbnail(Bitmap image)
        {
            Rectangle rect = new Rectangle(0, 0, image.Width, image.Height);
            BitmapData srcData = image.LockBits(rect, ImageLockMode.ReadOnly, image.PixelFormat);

            // Formats other than 24bpp RGB and 32bpp ARGB pass channels as -1 to the native side,
            // with the bitmap still locked in its own format.
            int channels = -1;
            if (image.PixelFormat == PixelFormat.Format24bppRgb)
                channels = 3;
            else if (image.PixelFormat == PixelFormat.Format32bppArgb)
                channels = 4;

            // Width, height and channels describe the locked pixels. The native side reads them
            // through Scan0 before UnlockBits.
            SceneGraph_UpdateThumbnail(_object, srcData.Scan0, image.Width, image.Height, channels);
            
            image.UnlockBits(srcData);
        }

        /**
         * @brief Adds a PointCloud to the scene.
         * 
         * @param name The name of the new PointCloud.
         * @return PointCloud 
         */
        public PointCloud AddPointCloud(string name)
        {
            try
            {
                var ptr = SceneGraph_CreatePointCloud(_object, name);
                // The event fires after native creation and before the wrapper is built, so
                // handlers see the new cloud only by re-reading PointClouds.
                PointCloudAdded?.Invoke(this, EventArgs.Empty);
                    return new PointCloud(ptr);
            }
            catch (SEHException e)
            {
                // A native SEH failure is rewrapped with the original as the inner exception.
                // Other exception types pass through unchanged.
                throw new Exception("SceneGraph.AddPointCloud() ERROR: Couldn't allocate memory.", e);
            }
        }

        /**
         * @brief Adds a Mesh to the scene.
         * 
         * @param name The name of the new Mesh.
         * @return Mesh 
         */
        public Mesh AddMesh(string name)
        {
            try
            {
                var ptr = SceneGraph_CreateMesh(_object, name);
                // As with clouds, MeshAdded fires before the Mesh wrapper exists. Handlers should
                // re-read Meshes.
                MeshAdded?.Invoke(this, EventArgs.Empty);
                    return new Mesh(ptr);
            }
            catch (SEHException e)
            {
                throw new Exception("SceneGraph.AddMesh() ERROR: Couldn't allocate memory.", e);
            }
        }

        /**
         * @brief Gets a PointCloud from the scene.
         * 
         * @param cloudIndex The PointCloud's index in the scene.
         * @return PointCloud 
         */
        public PointCloud GetPointCloud(int cloudIndex)
        {
            // The index is not checked here. Each call returns a fresh wrapper, and wrappers
            // compare equal through the native pointer.
            return new PointCloud(SceneGraph_GetPointCloud(_object, cloudIndex));
        }

        /**
         * @brief Removes a PointCloud from the scene.
         * 
         * @param cloudIndex The index of the PointCloud.
         * @param canUndo Whether the remove should be undoable or not. Default is true.
         */
        public void RemovePointCloud(int cloudIndex, bool canUndo = true)
        {
            // The event fires after the native removal, so indexes of later clouds have already
            // shifted when handlers run.
            SceneGraph_RemovePointCloud(_object, cloudIndex, canUndo);
            PointCloudRemoved?.Invoke(this, EventArgs.Empty);
        }

        /**
         * @brief Removes a PointCloud from the scene.
         * 
         * @param cloud The PointCloud object to remove.
         * @param canUndo Whether the remove should be undoable or not. Default is true.
         */
        public void RemovePointCloud(PointCloud cloud, bool canUndo = true)
        {
            // IndexOf works because SharedObject.Equals compares native pointers. Each read of
            // PointClouds re-queries the native list, so this line and the bound check enumerate
            // it twice.
            int index = PointClouds.IndexOf(cloud);

            // A cloud not in the scene gives -1 and is silently ignored, with no event raised.
            if (index >= 0 && index < PointClouds.Count)
            {
                RemovePointCloud(index, canUndo);
            }
        }

        /**
         * @brief Gets a Mesh from the scene.
         * 
         * @param meshIndex The Mesh's index in the scene.
         * @return Mesh 
         */
        public Mesh GetMesh(int meshIndex)
        {
            return new Mesh(SceneGraph_GetMesh(_object, meshIndex));
        }

        /**
         * @brief Removes a Mesh from the scene.
         * 
         * @param meshIndex The index of the Mesh.
         * @param canUndo Whether the remove should be undoable or not. Default is true.
         */
        public void RemoveMesh(int meshIndex, bool canUndo = true)
        {
            // MeshRemoved fires after the native removal, so later mesh indexes have already moved
            // down by one.
            SceneGraph_RemoveMesh(_object, meshIndex, canUndo);
            MeshRemoved?.Invoke(this, EventArgs.Empty);
        }

        /**
         * @brief Removes a Mesh from the scene.
         * 
         * @param mesh The Mesh object to remove.
         * @param canUndo Whether the remove should be undoable or not. Default is true.
         */
        public void RemoveMesh(Mesh mesh, bool canUndo = true)
        {
            // Lookup is by native pointer equality. A mesh not in the scene is ignored without
            // raising MeshRemoved.
            int index = Meshes.IndexOf(mesh);

            if (index >= 0 && index < Meshes.Count)
            {
                RemoveMesh(index, canUndo);
            }
        }
        
        /**
         * @brief Runs MeshVisiblePointClouds as a threaded background task with the given octree depth.
         * 
         * @param octreeDepth 
         * @return MFTask 
         */
        public MFTask MeshVisiblePointClouds(int octreeDepth)
        {
             // Returns at once with a handle to the native background task. Completion and results
             // are tracked through MFTask.
             return MFTask.FromHandle(SceneGraph_MeshVisiblePointClouds(_object, octreeDepth));
        }

        /**
         * @brief Creates a UV texture from visible cameras.
         * 
         * @return MFTask 
         */
        public MFTask TexturizeMesh()
        {
            return MFTask.FromHandle(SceneGraph_TexturizeMesh(_object));
        }

        /**
         * @brief Marks the top percent of nearest points as noise, where percent is 100 the very nearest, 0 the very furthest.
         * 
         * @param percent 
         */
        public void MarkNoisyPointsThreaded(float percent)
        {
            // Earlier noise selection is cleared on every cloud before the new native marking pass
            // starts. Without this step, selections from the previous percent would stay in place.
            foreach (var cloud in PointClouds)
            {
                cloud.DeselectNoisyPoints();
            }

            // Percent runs from 0, the furthest points, to 100, the nearest points. Marking
            // continues on native threads after this call returns.
            SceneGraph_MarkNoisyPointsThreaded(_object, percent);
        }

        /**
         * @brief Starts clean-trimming when the user has no GUI for point clean-trimming (ie. custom scripts/automation)
         * 
         */
        public void PointStatusUpdateStart()
        {
            // Use this overload when no crop or auto-clean values come from a UI. Pair it with
            // PointStatusUpdateStop.
            SceneGraph_PointStatusUpdateStart(_object);
        }

        /**
         * @brief PointStatusUpdateStart With UI controls
         * 
         * @param autoClean The amount of auto noise removal in percent.
         * @param cropTop The amount of crop-top in percent.
         * @param cropBottom The amount of crop-bottom in percent.
         * @param cropRadius The amount of crop-radius in percent.
         */
        public void PointStatusUpdateStart(float autoClean, float cropTop, float cropBottom, float cropRadius)
        {
            // Values are fractions where 1.0 means 100%, matching the Stop overload.
            SceneGraph_PointStatusUpdateStartWithUI(_object, autoClean, cropTop, cropBottom, cropRadius);
        }

        /**
         * @brief  Stops points being marked while in threaded mode.
         * Call when there is no GUI for point clean-trimming.
         * 
         */
        public void PointStatusUpdateStop()
        {
            SceneGraph_PointStatusUpdateStop(_object);
        }

        /**
         * @brief PointStatusUpdateStop with UI Controls. Stops points being marked while in threaded mode. Autoclean, croptop, cropbottom, cropradius are in percentages (1.0 = 100%)
         * 
         * @param autoClean The amount of auto noise removal in percent.
         * @param cropTop The amount of crop-top in percent.
         * @param cropBottom The amount of crop-bottom in percent.
         * @param cropRadius The amount of crop-radius in percent.
         */
        public void PointStatusUpdateStop(float autoClean, float cropTop, float cropBottom, float cropRadius)
        {
            // Pass the same values that were given to the matching Start call, as fractions where
            // 1.0 means 100%.
            SceneGraph_PointStatusUpdateStoptWithUI(_object, autoClean, cropTop, cropBottom, cropRadius);
        }

        /**
         * @brief Marks all selected points in all visible point clouds as having been cleaned. This is the result of
         * a point clean operation. Cleaned points are still selected but appear red.
         * 
         */
        public void MarkSelectedPointsInVisiblePointCloudsAsCleaned()
        {
            SceneGraph_MarkSelectedPointsInVisiblePointCloudsAsCleaned(_object);

            // Raised as a static event with the global Instance as sender, which may differ from
            // this object.
            CleanVisiblePointTriggered?.Invoke(Instance, EventArgs.Empty);
        }

        /**
         * @brief Marks all points in all visible point clouds outside the given bounding-box factor as selected.
         * 
         * @param cropTopFactor The amount of crop-top in percent.
         * @param cropBottomFactor The amount of crop-bottom in percent.
         * @param cropRadiusFactor The amount of crop-radius in percent.
         */
        public void MarkSelectedOutsideRelativeBBRangeInVisiblePointCloud(float cropTopFactor, float cropBottomFactor, float cropRadiusFactor)
        {
            // Factors are relative to the bounding box of the visible clouds. Points are only
            // selected here; marking them cleaned is a separate step.
            SceneGraph_MarkSelectedOutsideRelativeBBRangeInVisiblePointCloud(_object, cropTopFactor, cropBottomFactor, cropRadiusFactor);
        }

        /**
         * @brief Toggles the alignment of the PointCloud with the given UID.
         * 
         * @param uid 
         * @return MFTask 
         */
        public MFTask ToggleAlignCloudByUID(UID uid)
        {
            // Returns a background task handle. Alignment is not complete when this returns.
            return MFTask.FromHandle(SceneGraph_ToggleAlignCloudByUID(_object, uid));
        }

        /**
         * @brief Count the number of selected points in all visible point clouds.
         * 
         * @return int 
         */
        public int CountVisibleSelectedPoints()
        {
            // This builds the full cloud list through native calls and then sums over visible
            // clouds only. The total is an int.
            return PointClouds.Where(a => a.Visible).Sum(a => a.SelectedPointCount);
        }
        
        /**
         * @brief A List of PointClouds in the scene.
         * 
         */
        public List<PointCloud> PointClouds
        {
            get
            {
                // The count is read before the buffer is filled, so the buffer holds exactly
                // numClouds pointers.
                int numClouds = SceneGraph_PointCloudCount(_object);

                SharedBufferIntPtr ptrList = new SharedBufferIntPtr();
                ptrList.Allocate(numClouds);
                SceneGraph_GetPointClouds(_object, ptrList.Handle);

                List<PointCloud> cloudList = new List<PointCloud>();

                unsafe
                {
                    // The buffer holds raw native pointers, one IntPtr per cloud.
                    IntPtr* ptrs = (IntPtr*)ptrList.Handle.ToPointer();

                    for (int i = 0; i < numClouds; i++)
                    {
                        // The pointer value is copied into the wrapper, so releasing the buffer
                        // below does not invalidate the wrapper.
                        cloudList.Add(new PointCloud(ptrs[i]));
                    }
                }

                // The buffer is released only after every pointer has been copied out. Each read
                // of this property returns a new list of new wrappers.
                ptrList.Release();

                return cloudList;
            }
        }

        /**
         * @brief A List of Meshes in the scene.
         * 
         */
        public List<Mesh> Meshes
        {
            get
            {
                // This uses the same count-then-fill order as PointClouds, and the buffer is sized
                // to numMeshes.
                int numMeshes = SceneGraph_MeshCount(_object);

                SharedBufferIntPtr ptrList = new SharedBufferIntPtr();
                ptrList.Allocate(numMeshes);
                SceneGraph_GetMeshes(_object, ptrList.Handle);

                List<Mesh> meshList = new List<Mesh>();

                unsafe
                {
                    IntPtr* ptrs = (IntPtr*)ptrList.Handle.ToPointer();

                    for (int i = 0; i < numMeshes; i++)
                    {
                        meshList.Add(new Mesh(ptrs[i]));
                    }
                }

                // Released after the pointers are copied into Mesh wrappers, which keep their own
                // copy of each value.
                ptrList.Release();

                return meshList;
            }
        }
    }
}
