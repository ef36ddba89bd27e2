/*
 * Selects points of the visible point clouds under a circular screen-space brush, marking hits as
 * brush-selected or setting them back to default depending on the mode. For each visible cloud it
 * caches a snapshot of transformed points with their status and a VoxelGrid built over them with
 * arguments 16, 16, 16. Scene graph, undo/redo and per-cloud visibility or transform events only
 * flag that cache as outdated. UpdateCache rebuilds it on the next StartSelection, mode change or
 * SelectAt. A stroke is StartSelection, repeated SelectAt calls, then StopSelection. SelectAt
 * casts a ray from the camera through the cursor, culls voxel blocks against a cone around it,
 * then checks each candidate's projected pixel distance from the cursor.
 */
using FENVOTRO.Util.Primitives;
using OpenTK;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNix
{
    public class BrushSelector
    {
        #region consts
        /// <summary>
        /// Minimum Brush Radius in Pixel
        /// </summary>
        public static float BrushRadiusMin = 5.0f;
        /// <summary>
        /// Maximum Brush Radius in Pixel
        /// </summary>
        public static float BrushRadiusMax = 40f;
        #endregion
        #region fields
        /// <summary>
        /// Brush Radius in Pixel
        /// </summary>
        private float _brushRadiusInPixel = 10f;

        /// <summary>
        /// Active Brush Mode
        /// </summary>
        private BrushMode _brushMode;
        /// <summary>
        /// brush mode is preserved while the brush is paused.
        /// </summary>
        private BrushMode? _resumeMode;
        /// <summary>
        /// brush mode changed event
        /// </summary>
        private EventHandler _BrushModeChanged;

        /// <summary>
        /// Did we change any point status while painting?
        /// </summary>
        private bool _changedPointStatus;

        /// <summary>
        /// Camera Position in World Space
        /// </summary>
        private Vector3 _glCameraPosition = Vector3.Zero;
        /// <summary>
        /// Projection Matrix
        /// </summary>
        private Matrix4 _glPMatrix = Matrix4.Identity;
        /// <summary>
        /// Inverse Projection Matrix
        /// </summary>
        private Matrix4 _glInvPMatrix = Matrix4.Identity;
        /// <summary>
        /// View Matrix
        /// </summary>
        private Matrix4 _glVMatrix = Matrix4.Identity;
        /// <summary>
        /// Inverse View Matrix
        /// </summary>
        private Matrix4 _glInvVMatrix = Matrix4.Identity;

        /// <summary>
        /// Transformed Points
        /// </summary>
        private List<List<Tuple<Point3D, PointStatus>>> transformedPointsList = new List<List<Tuple<Point3D, PointStatus>>>();

        /// <summary>
        /// Indexer Objects
        /// </summary>
        private List<VoxelGrid> voxels = new List<VoxelGrid>();
        /// <summary>
        /// PointClouds
        /// </summary>
        private List<PointCloud> pointClouds = new List<PointCloud>();
        /// <summary>
        /// Visible PointClouds
        /// </summary>
        private List<PointCloud> visiblePointClouds = new List<PointCloud>();
        /// <summary>
        /// Caches need to be recreated
        /// </summary>
        private bool _notifyCacheOutdated = true;
        #endregion

        #region constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public BrushSelector()
        {
            //Init Caches when PointClouds are added/removed
            SceneGraph.InstanceChanged += SceneGraphChanged;
            //Clean Caches when only some PointClouds are changed
            SceneGraph.CleanVisiblePointTriggered += OnCleanVisiblePoints;

            CommandManager.Instance.UndoExecuted += OnUndoRedo;
            CommandManager.Instance.RedoExecuted += OnUndoRedo;
        }
        #endregion
        #region methods

        /// <summary>
        /// Only sets the flag, and UpdateCache does the rebuild lazily, so several events between
        /// strokes cost a single rebuild.
        /// </summary>
        private void OnCleanVisiblePoints(object sender, EventArgs e)
        {
            _notifyCacheOutdated = true;
        }

        private void SceneGraphChanged(object sender, EventArgs e)
        {
            _notifyCacheOutdated = true;
        }
        /// <summary>
        /// Undo or redo of a point-status command changes statuses behind the cached tuples, so
        /// both of those codes invalidate the cache; other return codes leave it as it is.
        /// </summary>
        private void OnUndoRedo(object sender, UndoRedoEventArgs e)
        {
            if (e.Code == BrivaNixCommandReturnCode.CommandChangePointStatus
                || e.Code == BrivaNixCommandReturnCode.CommandChangePointStatusWithUI)
            {
                _notifyCacheOutdated = true;
            }

        }

        /// <summary>
        /// Hooked onto each cloud in UpdateCache. Visibility decides which clouds are cached, and
        /// the transform decides where their transformed points lie, so either change invalidates
        /// the cache.
        /// </summary>
        private void PointCloudPropertyChanged(object sender, ObservablePropertyEventArgs e)
        {
            if (e.Property == ObservableProperty.Visibility
                || e.Property == ObservableProperty.TransformMat)
            {
                _notifyCacheOutdated = true;
            }
        }

        #endregion

        #region properties
        /// <summary>
        /// Brush Radius in Pixel
        /// </summary>
        public float BrushRadiusInPixel
        {
            get => _brushRadiusInPixel;
            set
            {
                // Out-of-range values are ignored, not clamped: with the defaults, setting 50
                // leaves the radius unchanged. The bounds are public static fields, so the
                // accepted range can change at run time.
                if (value >= BrushRadiusMin && value <= BrushRadiusMax && value != _brushRadiusInPixel)
                {
                    _brushRadiusInPixel = value;
                }
            }
        }
        /// <summary>
        /// Brush Mode
        /// </summary>
        /// <see cref="BrushMode"/>
        public BrushMode BrushMode
        {
            get => _brushMode;
            set
            {
                // Assigning the current mode does nothing. A real change rebuilds the cache if it
                // is flagged and then raises BrushModeChanged, so handlers run after the rebuild.
                if (value != _brushMode)
                {
                    _brushMode = value;
                    UpdateCache();
                    _BrushModeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// brushmode change event
        /// </summary>
        public event EventHandler BrushModeChanged
        {
            add => _BrushModeChanged += value;
            remove => _BrushModeChanged -= value;
        }

        /// <summary>
        /// indicates whether the brush is currently paused.
        /// </summary>
        public bool IsPaused => _resumeMode.HasValue;

        /// <summary>
        /// suppresses all brushmode changes.
        /// </summary>
        public void Pause()
        {
            // A second Pause keeps the mode from before the first, for Resume to restore.
            _resumeMode ??= BrushMode;
            // Goes through the BrushMode setter, so the cache update and the event happen only if
            // the mode was not already None.
            BrushMode = BrushMode.None;
        }

        /// <summary>
        /// resumes to the previous brushmode.
        /// calling Resume() if not paused has no effect.
        /// </summary>
        public void Resume()
        {
            // The mode is assigned before _resumeMode is cleared, so IsPaused is still true while
            // BrushModeChanged handlers run during Resume.
            if (_resumeMode.HasValue)
            {
                BrushMode = _resumeMode.Value;
                _resumeMode = null;
            }
        }

        /// <summary>
        /// Swaps Add and Substract; any other mode, such as None, is left unchanged.
        /// </summary>
        public void ToogleAddSubstractMode()
        {
            if (BrushMode == BrushMode.Add)
            {
                BrushMode = BrushMode.Substract;
            }
            else if (BrushMode == BrushMode.Substract)
            {
                BrushMode = BrushMode.Add;
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Begins a stroke. It resets the flag so that StopSelection ends only an update this
        /// stroke started, and it rebuilds the cache if flagged so that SelectAt reads current
        /// data.
        /// </summary>
        public void StartSelection()
        {
            _changedPointStatus = false;
            UpdateCache();
        }

        /// <summary>
        /// Lets callers force a rebuild; like the event handlers, it only sets the flag and the
        /// work happens in UpdateCache.
        /// </summary>
        public void NotifyCacheOutdated()
        {
            this._notifyCacheOutdated = true;
        }

        /// <summary>
        /// Update Cache
        /// </summary>
        private void UpdateCache()
        {
            // Handlers are unhooked from the previous clouds before the list is replaced and then
            // hooked on the current ones, so a cloud kept across rebuilds is not subscribed twice.
            if (_notifyCacheOutdated)
            {
                transformedPointsList.Clear();
                voxels.Clear();
                foreach (PointCloud pointCloud in pointClouds)
                {
                    pointCloud.OnPropertyChanged -= PointCloudPropertyChanged;
                }
                pointClouds.Clear();
                pointClouds = SceneGraph.Instance.PointClouds;
                foreach (PointCloud pointCloud in pointClouds)
                {
                    pointCloud.OnPropertyChanged += PointCloudPropertyChanged;
                }

                // Only visible clouds with at least one non-cleaned point are cached.
                // visiblePointClouds, transformedPointsList and voxels share the same indices, and
                // SelectAt and FindByPlaneAndSphere rely on that.
                visiblePointClouds = SceneGraph.Instance.PointClouds.Where(a => a.Visible && a.NonCleanedPointCount > 0).ToList();

                foreach (PointCloud pointCloud in visiblePointClouds)
                {
                    var t = pointCloud.TransformedPoints.ToList();
                    transformedPointsList.Add(t);
                    var points = transformedPointsList.Last().Select(a => a.Item1);
                    // The grid is built from the points in snapshot order, which is why block
                    // point indices can index transformedPointsList for the same cloud.
                    voxels.Add(new VoxelGrid(points.ToArray(), 16, 16, 16));
                }

                _notifyCacheOutdated = false;
                Console.WriteLine("Cache Updated");
            }
        }

        /// <summary>
        /// Stop Selection
        /// </summary>
        public void StopSelection()
        {
            // Ends the scene graph's status update only if SelectAt started one during this
            // stroke; a stroke that hit no points calls neither start nor stop.
            if (_changedPointStatus)
            {
                SceneGraph.Instance.PointStatusUpdateStop();
                _changedPointStatus = false;
            }
        }
        /// <summary>
        /// Select Points
        /// </summary>
        public void SelectAt(float x, float y, double screenW, double screenH, Matrix4 projectionMatrix, Matrix4 viewMatrix, Vector3 glCameraPosition)
        {
            if (IsPaused)
            {
                return;
            }

            // This check runs before UpdateCache and reads the list from the last rebuild. Until
            // StartSelection or a mode change has filled the cache, SelectAt therefore does
            // nothing.
            if (visiblePointClouds.Count == 0)
            {
                return;
            }

            UpdateCache();
            // The matrices, their inverses and the camera position are stored in fields because
            // CalculateWorldCoordinates and FindByPlaneAndSphere read them from there rather than
            // as parameters.
            _glPMatrix = projectionMatrix;
            _glInvPMatrix = Matrix4.Invert(projectionMatrix);
            _glVMatrix = viewMatrix;
            _glInvVMatrix = Matrix4.Invert(viewMatrix);
            _glCameraPosition = glCameraPosition;

            //get position and direction of the ray (camera through the mouse pointer)
            var mouseRoomCoordinateList = CalculateWorldCoordinates(x, y, (float)screenW, (float)screenH, _brushRadiusInPixel);
            // Starts the scene graph update lazily on the first call of a stroke that finds any
            // point, so PointStatusUpdateStart runs at most once per stroke.
            if (!_changedPointStatus)
            {

                var sum = mouseRoomCoordinateList.Sum(list => list.Count);
                if (sum > 0)
                {
                    _changedPointStatus = true;
                    SceneGraph.Instance.PointStatusUpdateStart();
                }
            }


            // The index lists come back one per voxel grid, in the same order as
            // visiblePointClouds.
            for (int i = 0; i < visiblePointClouds.Count; i++)
            {
                if (mouseRoomCoordinateList[i].Count > 0)
                {
                    // Substract resets hits to Default; every other mode marks them
                    // Selected_Brush.
                    var selectStatus = PointStatus.Selected_Brush;
                    if (_brushMode == BrushMode.Substract)
                    {
                        selectStatus = PointStatus.Default;
                    }
                    visiblePointClouds[i].UpdatePointStatus(mouseRoomCoordinateList[i].ToArray(), selectStatus, false);
                    foreach (int index in mouseRoomCoordinateList[i])
                    {
                        // Tuples are immutable, so a new one replaces the cached entry. The cache
                        // then matches the cloud, and FindByPlaneAndSphere skips these points on
                        // later calls in the same stroke.
                        if (transformedPointsList[i][index].Item2 != selectStatus) // quick status update
                        {
                            var selectedPoint = transformedPointsList[i][index];
                            transformedPointsList[i][index] = new Tuple<Point3D, PointStatus>(selectedPoint.Item1, selectStatus);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calculates a point in world space that represents the mousepointer position
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="screenW"></param>
        /// <param name="screenH"></param>
        /// <param name="brushRadius"></param>
        /// <returns></returns>
        private List<List<int>> CalculateWorldCoordinates(float x, float y, float screenW, float screenH, float brushRadius)
        {
            //range of the raumkoordinaten should be from -1 to 1
            float glx = -1.0f + (x / screenW) * 2.0f;
            // Screen y grows downward while device y grows upward, so y is flipped: with screenH
            // 600, y 0 maps to 1 and y 600 maps to -1.
            float gly = -1.0f + (screenH - y) / screenH * 2.0f;

            //normalized device space -> view space using the inverse projection matrix
            Vector3 vNearPoint = Vector3.TransformPosition(new Vector3(glx, gly, 0f), _glInvPMatrix);

            //view space -> world space using the inverse view matrix
            Vector3 rayDirection = Vector3.TransformPosition(vNearPoint, _glInvVMatrix);
            // Subtracting the camera position turns the unprojected near-plane point into a
            // direction, so the ray starts at the camera itself.
            rayDirection -= _glCameraPosition;
            rayDirection.Normalize();

            // For a standard perspective matrix, M22 = 1/tan(fovY/2), so this recovers the
            // vertical field of view in radians.
            float FOV = (float)Math.Atan(1 / _glPMatrix.M22) * 2;
            // Passing 100 pixels and then dividing by 100 gives worldR as the world brush radius
            // per unit of distance along the ray. For example, fov 90° and screenH 1000 give
            // 2*tan(45°)*100/1000 = 0.2, and a 10 px brush gives worldR 10*0.2/100 = 0.02.
            float dictance = CalculateDistance(screenH, MathHelper.RadiansToDegrees(FOV), 100);
            double worldR = brushRadius * dictance / 100;
            // The cursor position and screen size are passed as the minX, minY, maxX and maxY
            // parameters, where they are used for the pixel-distance test.
            return FindByPlaneAndSphere(_glCameraPosition, rayDirection, worldR, x, y, screenW, screenH);
        }

        /// <summary>
        /// With a unit-length direction, this is the point's depth along the ray from the camera,
        /// and it is negative for points behind the camera.
        /// </summary>
        private float GetDistanceByPlane(Vector3 rayStart, Vector3 rayDirection, Vector3 pos)
        {
            return Vector3.Dot(pos - rayStart, rayDirection);
        }

        /// <summary>
        /// At distance 1 the screen spans 2*tan(fov/2) vertically, so the result is the world size
        /// of pixelSize pixels at unit distance.
        /// </summary>
        private float CalculateDistance(float height, double fieldOfView, float pixelSize)
        {
            double d1 = Math.Tan(MathHelper.DegreesToRadians((float)(fieldOfView / 2)));
            double d2 = d1 * pixelSize * 2;
            return (float)(d2 / height);
        }

        private List<List<int>> FindByPlaneAndSphere(Vector3 rayStart, Vector3 rayDirection, double radius, float minX, float minY, double maxX, double maxY)
        {


            // One list is added per grid, even when empty, so callers can index the result by
            // cloud.
            var list = new List<List<int>>();
            
            foreach (VoxelGrid voxel in voxels)
            {
                voxel.ClearSelections();
            }

            
            for (int pointcloudIndex = 0; pointcloudIndex < voxels.Count; pointcloudIndex++)
            {
                // Half the length of the vector formed by the grid's three resolutions, used as a
                // margin around each block center in the cone test.
                double blockRadius = Math.Sqrt(voxels[pointcloudIndex].VerticalResolution * voxels[pointcloudIndex].VerticalResolution +
                                                    voxels[pointcloudIndex].HorizontalResolution * voxels[pointcloudIndex].HorizontalResolution +
                                                    voxels[pointcloudIndex].DepthResolution * voxels[pointcloudIndex].DepthResolution) / 2;
                var indexList = new List<int>();
                foreach (var block in voxels[pointcloudIndex].AllBlocks)
                {
                    Vector3 p2O = block.Center - rayStart;
                    Vector3 dirCrossP2O = Vector3.Cross(rayDirection, p2O);
                    // Because rayDirection is unit length, the cross product's length is the
                    // center's perpendicular distance from the ray, and p2O.Length * radius is the
                    // brush radius at that range. Subtracting the margin keeps blocks whose center
                    // lies just outside the cone.
                    if (dirCrossP2O.Length - blockRadius < p2O.Length * radius)
                    {
                        foreach (int index in block.PointIndicies)
                        {
                            // Cleaned points are never brushed, and points already in the mode's
                            // target state are skipped, so the result holds only points whose
                            // status would change.
                            if (transformedPointsList[pointcloudIndex][index].Item2 == PointStatus.Cleaned)
                            {
                                continue;
                            }
                            else if (_brushMode == BrushMode.Add && transformedPointsList[pointcloudIndex][index].Item2 == PointStatus.Selected_Brush)
                            {
                                continue;
                            }
                            else if (_brushMode == BrushMode.Substract && transformedPointsList[pointcloudIndex][index].Item2 == PointStatus.Default)
                            {
                                continue;
                            }
                            else
                            {
                                Point3D tempPoint = transformedPointsList[pointcloudIndex][index].Item1;
                                // Squared perpendicular distance of the point from the ray,
                                // compared with the brush radius scaled by the point's depth;
                                // comparing squares avoids a square root.
                                dirCrossP2O = Vector3.Cross(rayDirection, rayStart - tempPoint.Position);
                                float tempLength2 = dirCrossP2O.LengthSquared;

                                float distFromCam = GetDistanceByPlane(rayStart, rayDirection, tempPoint.Position);
                                float calcRadius = (float)(radius * distFromCam);

                                if (tempLength2 <= calcRadius * calcRadius)
                                {
                                    // This is a second, pixel-exact test. The point goes through
                                    // the view and projection matrices, is divided by W into
                                    // device space, and is then mapped to 0..screen width and
                                    // 0..screen height.
                                    OpenTK.Vector4 point2D = new OpenTK.Vector4(transformedPointsList[pointcloudIndex][index].Item1.Position);
                                    point2D.W = 1.0f;
                                    OpenTK.Vector4.Transform(ref point2D, ref _glVMatrix, out point2D);
                                    OpenTK.Vector4.Transform(ref point2D, ref _glPMatrix, out point2D);
                                    point2D /= point2D.W;

                                    point2D.X += 1.0f;
                                    point2D.Y += 1.0f;

                                    point2D.X *= 0.5f * (float)maxX;
                                    point2D.Y *= 0.5f * (float)maxY;

                                    //save objects distance and index if in selectableArea which is +-R in x and y direction
                                    float distX = point2D.X - minX;
                                    // Projected Y counts from the bottom while the cursor y counts
                                    // from the top, so the cursor is converted with screenH - y;
                                    // for example, screenH 600 and y 100 compare against 500.
                                    float distY = point2D.Y - (float)(maxY - minY);
                                    //distance between selected point and worldRoomcoordinate should be smaller than desired radius
                                    if (Math.Pow(distX, 2) + Math.Pow(distY, 2) <= BrushRadiusInPixel * BrushRadiusInPixel)
                                    {
                                        indexList.Add(index);
                                    }
                                }
                            }
                        }
                    }
                }
                list.Add(indexList);
            }
            return list;
        }
        #endregion
    }
}
