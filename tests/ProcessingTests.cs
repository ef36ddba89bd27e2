using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BrivaNix;
using FENVOTRO.Util.Primitives;
using OpenTK;
using Xunit;

/// <summary>
/// Every test goes through the shared ProjectManager, SceneGraph and CommandManager instances, so
/// each relies on TestProject.Dispose having unloaded the project before it.
/// </summary>
public class ProcessingTests
{
    /// <summary>
    /// A project folder in the scene's format (project.txt, ASCII PLY, PNG images), loaded as the
    /// current project and unloaded and deleted on Dispose.
    /// </summary>
    private sealed class TestProject : IDisposable
    {
        /// <summary>
        /// A fresh folder per project keeps runs apart; Dispose deletes it with everything written
        /// into it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "processing-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder text = new StringBuilder("name Test\n");
        /// <summary>
        /// One counter serves clouds, meshes and images, so names never repeat: cloud1.ply,
        /// image2.png, cloud3.ply.
        /// </summary>
        private int files;

        public TestProject()
        {
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// Round-trip format in the invariant culture, so every float reads back as the same value
        /// and no decimal comma reaches the files.
        /// </summary>
        private static string Numbers(IEnumerable<float> values) =>
            string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

        /// <summary>Points are x, y, z, nx, ny, nz.</summary>
        public TestProject Cloud(IEnumerable<float[]> points, bool visible = true) =>
            Ply("cloud", points.ToList(), new int[0][], visible);

        /// <summary>
        /// Each face is three indices into vertices.
        /// </summary>
        public TestProject Mesh(List<float[]> vertices, int[][] faces) => Ply("mesh", vertices, faces, true);

        private TestProject Ply(string kind, List<float[]> points, int[][] faces, bool visible)
        {
            string name = kind + ++files + ".ply";
            // The header declares six floats per vertex, and a face element even for clouds, where
            // it counts zero; every point must carry exactly six values in this order.
            var ply = new StringBuilder("ply\nformat ascii 1.0\nelement vertex " + points.Count +
                "\nproperty float x\nproperty float y\nproperty float z\nproperty float nx\nproperty float ny\nproperty float nz\n" +
                "element face " + faces.Length + "\nproperty list uchar int vertex_indices\nend_header\n");
            points.ForEach(p => ply.Append(Numbers(p)).Append('\n'));
            foreach (int[] f in faces)
            {
                // The count is written as 3, so every face must have exactly three indices.
                ply.Append("3 " + string.Join(" ", f) + "\n");
            }
            File.WriteAllText(Path.Combine(Folder, name), ply.ToString());
            // The indented lines belong to this entry, and any Image called next is attached to
            // it.
            text.Append(kind + " " + name + "\n  visible " + (visible ? 1 : 0) + "\n");
            return this;
        }

        /// <summary>An image of the cloud last added, with position, normal, up, fx, fy, cx, cy.</summary>
        public TestProject Image(Bitmap image, params float[] camera)
        {
            string name = "image" + ++files + ".png";
            image.Save(Path.Combine(Folder, name), System.Drawing.Imaging.ImageFormat.Png);
            // Eight zeros follow the given values, so the 13 that TexturedSquare passes are
            // written as 21.
            text.Append("  image " + name + "\n  camera " + Numbers(camera.Concat(new float[8])) + "\n");
            return this;
        }

        public SceneGraph Load()
        {
            // project.txt is written only here, so anything added after Load is not in the loaded
            // project.
            File.WriteAllText(Path.Combine(Folder, "project.txt"), text.ToString());
            // A failed load stops the test here rather than showing up later as a wrong count.
            Assert.Equal(BrivaNixErrorCode.No_Error, ProjectManager.Instance.LoadProjectFromTempFolder(Folder));
            return SceneGraph.Instance;
        }

        public void Dispose()
        {
            // Unloading comes first, so the next test finds no project even if deleting the folder
            // throws.
            ProjectManager.Instance.UnloadProject();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>Points of a grid in the z = 0 plane, from -1 to 1 in steps of 0.1, facing +z.</summary>
    private static List<float[]> Plane() =>
        (from i in Enumerable.Range(-10, 21) from j in Enumerable.Range(-10, 21) select new[] { i / 10f, j / 10f, 0, 0, 0, 1f }).ToList();

    /// <summary>Points of a sphere of radius 1 around (0, 1, 0), with outward normals.</summary>
    private static List<float[]> Sphere(int count)
    {
        var points = new List<float[]>();
        // The height y runs from 1 − 1/count down to −1 + 1/count in even steps.
        for (int i = 0; i < count; i++)
        {
            // A spiral keeps the points evenly spread.
            double y = 1 - 2 * (i + 0.5) / count, r = Math.Sqrt(1 - y * y), a = i * Math.PI * (3 - Math.Sqrt(5));
            // r is the radius of the circle at height y, and the angle grows by π(3 − √5), about
            // 2.40 radians, per point.
            float x = (float)(r * Math.Cos(a)), z = (float)(r * Math.Sin(a));
            // The normal is the point before it is moved up by 1; r² + y² = 1 makes it a unit
            // vector.
            points.Add(new[] { x, (float)y + 1, z, x, (float)y, z });
        }
        return points;
    }

    /// <summary>
    /// The statuses come in the order the points were written, which the tests index into.
    /// </summary>
    private static PointStatus[] Statuses(PointCloud cloud) => cloud.TransformedPoints.Select(t => t.Item2).ToArray();

    [Theory]
    [InlineData(0f, 0)]
    [InlineData(300f / 444, 3)]
    [InlineData(100f, 444)]
    public void NoiseMarkingMarksTheShareFurthestFromItsNeighbours(float percent, int marked)
    {
        // 21 by 21 = 441 plane points plus these 3 far ones make 444, so 300/444 percent is
        // exactly the three.
        var points = Plane();
        points.AddRange(new[] { new[] { 5f, 5, 5, 0, 0, 1 }, new[] { -4f, 3, 1, 0, 0, 1 }, new[] { 0f, -6, 2, 0, 0, 1 } });
        using (var project = new TestProject().Cloud(points))
        {
            SceneGraph scene = project.Load();
            // Marking everything first shows that the second call replaces the earlier marks; at 0
            // percent nothing may stay marked.
            scene.MarkNoisyPointsThreaded(100);
            scene.MarkNoisyPointsThreaded(percent);

            Assert.Equal(marked, scene.CountVisibleSelectedPoints());
            PointStatus[] statuses = Statuses(scene.PointClouds[0]);
            Assert.Equal(marked, statuses.Count(s => s == PointStatus.Selected_Noisy));
            if (marked == 3)
            {
                // The far points are the last three, indices 441 to 443.
                Assert.All(statuses.Skip(441), s => Assert.Equal(PointStatus.Selected_Noisy, s));
            }
        }
    }

    /// <summary>
    /// Points at heights 0 to 10 on circles of radius 1 and 0.5 around the vertical axis; a hidden
    /// cloud is never marked.
    /// </summary>
    [Theory]
    [InlineData(0f, 0f, 0f, 0)]
    [InlineData(0.25f, 0f, 0f, 6)]
    [InlineData(0f, 0.25f, 0f, 6)]
    [InlineData(0f, 0f, 0.4f, 11)]
    public void CropMarksThePointsOutsideTheKeptRange(float top, float bottom, float radius, int cropped)
    {
        // 22 points, one on each circle at every whole height.
        var points = (from y in Enumerable.Range(0, 11) from r in new[] { 1f, 0.5f } select new[] { r, (float)y, 0, 1, 0, 0 }).ToList();
        // The hidden cloud sits far above at y = 20; the counts below hold only if it is left out
        // of the bounding box as well as left unmarked.
        using (var project = new TestProject().Cloud(points).Cloud(new[] { new[] { 9f, 20, 9, 1, 0, 0 } }, false))
        {
            SceneGraph scene = project.Load();
            // Cropping first with other values shows that the second call replaces the earlier
            // marks.
            scene.MarkSelectedOutsideRelativeBBRangeInVisiblePointCloud(0.5f, 0.5f, 0.9f);
            scene.MarkSelectedOutsideRelativeBBRangeInVisiblePointCloud(top, bottom, radius);

            // With heights 0 to 10, a top or bottom share of 0.25 crops the heights above 7.5 or
            // below 2.5, three heights of two points each; 11 is one point per height.
            Assert.Equal(cropped, Statuses(scene.PointClouds[0]).Count(s => s == PointStatus.Selected_Cropped));
            Assert.Equal(0, scene.PointClouds[1].SelectedPointCount);
        }
    }

    [Fact]
    public void CleaningMakesTheVisibleSelectionsCleaned()
    {
        using (var project = new TestProject().Cloud(Plane()).Cloud(Plane(), false))
        {
            SceneGraph scene = project.Load();
            // The hidden cloud's brushed points must stay selected through cleaning.
            scene.PointClouds[1].UpdatePointStatus(new[] { 0, 1 }, PointStatus.Selected_Brush, false);
            // Points 0 and 1 are at y = −1 and −0.9, outside the cropped rows, so they add to the
            // 126 rather than overlap them.
            scene.PointClouds[0].UpdatePointStatus(new[] { 0, 1 }, PointStatus.Selected_Brush, false);
            scene.MarkSelectedOutsideRelativeBBRangeInVisiblePointCloud(0.27f, 0, 0);
            int triggered = 0;
            EventHandler count = (s, e) => triggered++;
            // The event is static; the handler comes off at once so it does not outlive the test.
            SceneGraph.CleanVisiblePointTriggered += count;
            scene.MarkSelectedPointsInVisiblePointCloudsAsCleaned();
            SceneGraph.CleanVisiblePointTriggered -= count;

            // The top 27% of the plane are rows 15 to 20, 126 points, and two more were brushed.
            Assert.Equal(1, triggered);
            Assert.Equal(441 - 128, scene.PointClouds[0].NonCleanedPointCount);
            Assert.Equal(0, scene.CountVisibleSelectedPoints());
            Assert.Equal(2, scene.PointClouds[1].SelectedPointCount);
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StatusChangesBetweenStartAndStopUndoAsOneCommand(bool withUI)
    {
        // Both planes are visible, so the crop takes 126 points of each and the brush one more:
        // 253.
        using (var project = new TestProject().Cloud(Plane()).Cloud(Plane()))
        {
            SceneGraph scene = project.Load();
            // The start and stop values are what undo and redo hand back, in the order AutoClean,
            // CropTop, CropBottom, CropRadius.
            if (withUI)
                scene.PointStatusUpdateStart(0, 0, 0, 0);
            else
                scene.PointStatusUpdateStart();
            scene.MarkSelectedOutsideRelativeBBRangeInVisiblePointCloud(0.27f, 0, 0);
            scene.PointClouds[1].UpdatePointStatus(new[] { 0 }, PointStatus.Selected_Brush, false);
            if (withUI)
                scene.PointStatusUpdateStop(0.1f, 0.27f, 0, 0);
            else
                scene.PointStatusUpdateStop();
            Assert.Equal(253, scene.CountVisibleSelectedPoints());

            using (CommandResult undone = CommandManager.Instance.Undo())
            {
                Assert.Equal(0, scene.CountVisibleSelectedPoints());
                // One undo leaves nothing to undo, so the crop and the brush were recorded as a
                // single command.
                Assert.False(CommandManager.Instance.CanUndo);
                Assert.Equal(withUI, undone is CommandResultWithUIValues);
                if (undone is CommandResultWithUIValues ui)
                {
                    Assert.Equal(new[] { 0f, 0, 0, 0 }, new[] { ui.AutoClean, ui.CropTop, ui.CropBottom, ui.CropRadius });
                }
            }
            using (CommandResult redone = CommandManager.Instance.Redo())
            {
                Assert.Equal(253, scene.CountVisibleSelectedPoints());
                if (redone is CommandResultWithUIValues ui)
                {
                    Assert.Equal(new[] { 0.1f, 0.27f, 0, 0 }, new[] { ui.AutoClean, ui.CropTop, ui.CropBottom, ui.CropRadius });
                }
            }
        }
    }

    [Fact]
    public void BrushSelectsAndDeselectsThePointsUnderIt()
    {
        // The brush's voxel grid skips a point at the origin, so the plane is at z = 1.
        using (var project = new TestProject().Cloud(Plane().Select(p => new[] { p[0], p[1], 1, 0, 0, 1 })))
        {
            SceneGraph scene = project.Load();
            // The camera looks at the plane from 5 units; 0.1 units are about 19 pixels.
            var eye = new Vector3(0, 0, 6);
            Matrix4 view = Matrix4.LookAt(eye, Vector3.UnitZ, Vector3.UnitY);
            // With a 45° field over 800 pixels, the view at 5 units is 2 × 5 × tan 22.5° ≈ 4.14
            // units tall, about 193 pixels per unit.
            Matrix4 projection = Matrix4.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 1, 0.1f, 100);
            var brush = new BrushSelector { BrushMode = BrushMode.Add };
            brush.BrushRadiusInPixel = 50;
            // 50 reads back as 10, so the radius does not keep every value it is given.
            Assert.Equal(10, brush.BrushRadiusInPixel);
            // 40 pixels reach about 0.207 units: points at 0.2 are inside, (0.2, 0.1) at 0.224 is
            // not.
            brush.BrushRadiusInPixel = 40;

            brush.StartSelection();
            brush.SelectAt(400, 400, 800, 800, projection, view, eye);
            // Within 40 pixels of the centre: the centre, 4 points at 0.1, 4 at 0.14 and 4 at 0.2.
            Assert.Equal(13, scene.CountVisibleSelectedPoints());
            brush.Pause();
            // A paused brush must not change the selection.
            brush.SelectAt(600, 400, 800, 800, projection, view, eye);
            Assert.Equal(13, scene.CountVisibleSelectedPoints());
            brush.Resume();
            brush.ToogleAddSubstractMode();
            // 10 pixels reach about 0.05 units, so only the centre point is taken off.
            brush.BrushRadiusInPixel = 10;
            brush.SelectAt(400, 400, 800, 800, projection, view, eye);
            Assert.Equal(BrushMode.Substract, brush.BrushMode);
            Assert.Equal(12, scene.CountVisibleSelectedPoints());
            // Nothing is recorded until StopSelection, so a whole stroke undoes as one command.
            Assert.False(CommandManager.Instance.CanUndo);
            brush.StopSelection();

            Assert.True(CommandManager.Instance.CanUndo);
            // A plane point's index is 21 × (i + 10) + (j + 10): 220 is the centre, 221 is (0,
            // 0.1).
            Assert.Equal(PointStatus.Default, Statuses(scene.PointClouds[0])[220]);
            Assert.Equal(PointStatus.Selected_Brush, Statuses(scene.PointClouds[0])[221]);
        }
    }

    /// <summary>0.1 units are about 14 pixels in the wide view and 22 in the tall one.</summary>
    [Theory]
    [InlineData(900, 600, 21)]
    [InlineData(600, 900, 9)]
    public void BrushSelectsThePointsUnderItInWideAndTallViews(int width, int height, int selected)
    {
        using (var project = new TestProject().Cloud(Plane().Select(p => new[] { p[0], p[1], 1, 0, 0, 1 })))
        {
            SceneGraph scene = project.Load();
            var eye = new Vector3(0, 0, 6);
            // The 45° field is vertical. At 900 by 600, 300 pixels cover 2.07 units, so 40 pixels
            // reach 0.276: offsets of (i, j) tenths with i² + j² ≤ 5, 21 points. At 600 by 900
            // they reach 0.184: i² + j² ≤ 2, 9 points.
            Matrix4 projection = Matrix4.CreatePerspectiveFieldOfView(MathHelper.PiOver4, width / (float)height, 0.1f, 100);
            var brush = new BrushSelector { BrushMode = BrushMode.Add };
            brush.BrushRadiusInPixel = 40;
            brush.SelectAt(width / 2, height / 2, width, height, projection, Matrix4.LookAt(eye, Vector3.UnitZ, Vector3.UnitY), eye);
            brush.StopSelection();
            Assert.Equal(selected, scene.CountVisibleSelectedPoints());
        }
    }

    [Fact]
    public void BrushTakesPointsOnARoundedLattice()
    {
        // The grid starts at x = -3.05 in blocks 0.25 wide, so x = -0.05 is just below a block edge.
        using (var project = new TestProject().Cloud(new[] { new[] { -2.05f, 1, 1, 0, 0, 1 }, new[] { -0.05f, 1, 1, 0, 0, 1 } }))
        {
            SceneGraph scene = project.Load();
            // The eye is straight above the second point; the first, 2 units to the side, is
            // outside the brush.
            var eye = new Vector3(-0.05f, 1, 6);
            var brush = new BrushSelector { BrushMode = BrushMode.Add };
            brush.SelectAt(400, 400, 800, 800, Matrix4.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 1, 0.1f, 100),
                Matrix4.LookAt(eye, new Vector3(-0.05f, 1, 1), Vector3.UnitY), eye);
            brush.StopSelection();
            Assert.Equal(1, scene.CountVisibleSelectedPoints());
        }
    }

    [Fact]
    public void MeshingMakesASurfaceOfTheVisiblePoints()
    {
        using (var project = new TestProject().Cloud(Sphere(3000)).Cloud(new[] { new[] { 9f, 9, 9, 0, 0, 1 } }, false))
        {
            SceneGraph scene = project.Load();
            MFTask task = scene.MeshVisiblePointClouds(4);
            Assert.Equal(BrivaNixErrorCode.No_Error, task.Join());

            // A single mesh, with every vertex near the sphere below, shows the hidden cloud's
            // point at (9, 9, 9) was left out.
            Mesh mesh = Assert.Single(scene.Meshes);
            Point3D[] vertices = mesh.Vertices;
            Assert.True(mesh.FacesCount > 500);
            // Within 5% of the radius.
            Assert.All(vertices, v => Assert.InRange((v.Position - new Vector3(0, 1, 0)).Length, 0.95f, 1.05f));
            // Each face turns outward.
            Assert.All(mesh.Faces, f =>
            {
                Vector3 a = vertices[f.A.Index].Position, b = vertices[f.B.Index].Position, c = vertices[f.C.Index].Position;
                // The edges' cross product points away from the centre, so the corners run
                // anticlockwise seen from outside.
                Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), a - new Vector3(0, 1, 0)) >= 0);
            });
        }
    }

    [Theory]
    [InlineData(true, BrivaNixErrorCode.Pointcloud_Has_No_Points)]
    [InlineData(false, BrivaNixErrorCode.MFTask_TaskCancelled)]
    public void MeshingFailsWithoutPointsAndStops(bool hidden, BrivaNixErrorCode code)
    {
        using (var project = new TestProject().Cloud(Sphere(3000), !hidden))
        {
            SceneGraph scene = project.Load();
            MFTask task = scene.MeshVisiblePointClouds(9);
            // Stop comes before Join. With the only cloud hidden the task reports no points rather
            // than the stop; with it visible it reports the stop.
            task.Stop();
            Assert.Equal(code, task.Join());
            // Neither a failed nor a stopped task leaves a mesh behind.
            Assert.Empty(scene.Meshes);
        }
    }

    /// <summary>A curved surface z = f(x, y), and the same surface turned and moved.</summary>
    [Fact]
    public void AlignmentFitsACloudToTheOthersAndTogglesBack()
    {
        Func<float, float, float> f = (x, y) => 0.3f * x * x - 0.2f * y * y + 0.1f * x * x * x;
        var surface = new List<float[]>();
        var moved = new List<float[]>();
        // OpenTK composes row vectors, so a point is turned about X, then about Z, then moved.
        Matrix4 motion = Matrix4.CreateRotationX(0.1f) * Matrix4.CreateRotationZ(0.08f) * Matrix4.CreateTranslation(0.05f, -0.03f, 0.02f);
        for (int i = 0; i < 30; i++)
        {
            for (int j = 0; j < 30; j++)
            {
                // 30 steps of 1/14.5 span −1 to exactly 1.
                float x = -1 + i / 14.5f, y = -1 + j / 14.5f;
                // The normal is (−∂f/∂x, −∂f/∂y, 1) normalised, with ∂f/∂x = 0.6x + 0.3x² and
                // ∂f/∂y = −0.4y.
                var n = Vector3.Normalize(new Vector3(-(0.6f * x + 0.3f * x * x), 0.4f * y, 1));
                surface.Add(new[] { x, y, f(x, y), n.X, n.Y, n.Z });
                // The moved cloud samples the surface between the first cloud's points, so
                // alignment has to fit the surface, not pair up points.
                x += 0.03f;
                y += 0.02f;
                Vector3 p = Vector3.TransformPosition(new Vector3(x, y, f(x, y)), motion);
                // These normals are all +z, not the moved surface's.
                moved.Add(new[] { p.X, p.Y, p.Z, 0, 0, 1 });
            }
        }
        using (var project = new TestProject().Cloud(surface).Cloud(moved))
        {
            SceneGraph scene = project.Load();
            PointCloud cloud = scene.PointClouds[1];
            Assert.Equal(BrivaNixErrorCode.No_Error, scene.ToggleAlignCloudByUID(cloud.UID).Join());

            Assert.True(cloud.IsAligned);
            // After alignment every point lies within 0.005 of the surface in z.
            Assert.All(cloud.TransformedPoints, t => Assert.InRange(t.Item1.z - f(t.Item1.x, t.Item1.y), -0.005f, 0.005f));
            Assert.Equal(BrivaNixErrorCode.No_Error, scene.ToggleAlignCloudByUID(cloud.UID).Join());
            Assert.False(cloud.IsAligned);
            // Toggling again restores the identity transform.
            Assert.Equal(Matrix4.Identity, cloud.Transform);

            // With the only other cloud hidden there is nothing to align to; the failure leaves
            // the cloud unaligned.
            scene.PointClouds[0].SetVisible(false, false);
            Assert.Equal(BrivaNixErrorCode.MFTask_AlignmentFailed, scene.ToggleAlignCloudByUID(cloud.UID).Join());
            Assert.False(cloud.IsAligned);
        }
    }

    /// <summary>
    /// A square of 8 by 8 quads at z = 0 seen from 5 units by a camera whose image has four
    /// coloured quarters, and from 10 units by one whose image is black (it sees every face
    /// smaller). The texture shows each face in the colour of its quarter.
    /// </summary>
    private static TestProject TexturedSquare()
    {
        // 9 by 9 vertices 0.25 apart from −1 to 1; vertex (i, j) has index 9j + i.
        var vertices = (from j in Enumerable.Range(0, 9) from i in Enumerable.Range(0, 9) select new[] { i / 4f - 1, j / 4f - 1, 0, 0, 0, 1f }).ToList();
        var faces = new List<int[]>();
        for (int j = 0; j < 8; j++)
        {
            for (int i = 0; i < 8; i++)
            {
                int v = 9 * j + i;
                // Two triangles per quad: +1 is the next column, +9 the next row, +10 the corner
                // across; 64 quads make 128 faces.
                faces.Add(new[] { v, v + 1, v + 10 });
                faces.Add(new[] { v, v + 10, v + 9 });
            }
        }
        // Quarters of 80 by 60 pixels: red and blue at the top, lime and yellow below.
        var quarters = new Bitmap(160, 120);
        using (var g = Graphics.FromImage(quarters))
        {
            g.FillRectangle(Brushes.Red, 0, 0, 80, 60);
            g.FillRectangle(Brushes.Blue, 80, 0, 80, 60);
            g.FillRectangle(Brushes.Lime, 0, 60, 80, 60);
            g.FillRectangle(Brushes.Yellow, 80, 60, 80, 60);
        }
        // Images attach to the entry added last, so the one-point cloud holds both cameras. cx, cy
        // = 79.5, 59.5 is the centre of a 160 by 120 pixel grid, and at 5 units with fx = 200 the
        // square's half width of 1 spans 40 pixels, so its centre falls on the quarters' corner.
        return new TestProject().Mesh(vertices, faces.ToArray())
            .Cloud(new[] { new[] { 0f, 0, 0, 0, 0, 1 } })
            .Image(quarters, 0, 0, 5, 0, 0, -1, 0, 1, 0, 200, 200, 79.5f, 59.5f)
            .Image(new Bitmap(160, 120), 0, 0, 10, 0, 0, -1, 0, 1, 0, 200, 200, 79.5f, 59.5f);
    }

    private static void AssertTexturedByQuarter(Mesh mesh)
    {
        Assert.True(mesh.HasTexture);
        mesh.GetTexture(out Bitmap texture);
        // At most eight times the 160 by 120 images in each direction.
        Assert.True(texture.Width <= 1280 && texture.Height <= 960);
        Point3D[] vertices = mesh.Vertices;
        Position2D[] uvs = mesh.UVs;
        foreach (Triangle t in mesh.Faces)
        {
            int[] corners = { t.A.Index, t.B.Index, t.C.Index };
            // Vertices lie on a 0.25 grid with the axes on grid lines, so no face straddles an
            // axis and the centroid's signs give its quarter.
            float x = corners.Average(c => vertices[c].x), y = corners.Average(c => vertices[c].y);
            float u = corners.Average(c => uvs[c].X), v = corners.Average(c => uvs[c].Y);
            Color expected = y > 0 ? (x < 0 ? Color.Red : Color.Blue) : (x < 0 ? Color.Lime : Color.Yellow);
            // v counts from the bottom edge, bitmap rows from the top.
            Color pixel = texture.GetPixel((int)(u * texture.Width), (int)((1 - v) * texture.Height));
            // The images may have gone through JPEG.
            Assert.InRange(Math.Abs(pixel.R - expected.R) + Math.Abs(pixel.G - expected.G) + Math.Abs(pixel.B - expected.B), 0, 60);
        }
    }

    [Fact]
    public void TexturingTaskTexturesTheMeshFromTheBestImages()
    {
        using (var project = TexturedSquare())
        {
            SceneGraph scene = project.Load();
            var task = new TexturingTask();
            task.SetData(scene.Meshes[0], scene.PointClouds);
            Assert.Equal(BrivaNixErrorCode.No_Error, task.Join());

            AssertTexturedByQuarter(scene.Meshes[0]);
            // No working folder is left in the project folder.
            Assert.False(Directory.Exists(Path.Combine(project.Folder, "texturing")));
            // A joined task is no longer listed.
            Assert.DoesNotContain(task, MFTaskManager.CurrentTasks);
        }
    }

    [Fact]
    public void SceneTexturingTexturesTheMeshFromTheBestImages()
    {
        using (var project = TexturedSquare())
        {
            SceneGraph scene = project.Load();
            Assert.Equal(BrivaNixErrorCode.No_Error, scene.TexturizeMesh().Join());

            AssertTexturedByQuarter(scene.Meshes[0]);
        }
    }

    [Fact]
    public void TexturingStops()
    {
        using (var project = TexturedSquare())
        {
            SceneGraph scene = project.Load();
            var task = new TexturingTask();
            task.SetData(scene.Meshes[0], scene.PointClouds);
            // Stopping before Join must cancel and leave the mesh untextured.
            task.Stop();
            Assert.Equal(BrivaNixErrorCode.MFTask_TaskCancelled, task.Join());
            Assert.False(scene.Meshes[0].HasTexture);
        }
    }

    [Fact]
    public void MeshExportWritesEveryFormatWithItsTexture()
    {
        using (var project = TexturedSquare())
        {
            SceneGraph scene = project.Load();
            Assert.Equal(BrivaNixErrorCode.No_Error, scene.TexturizeMesh().Join());
            Mesh mesh = scene.Meshes[0];
            string folder = Path.Combine(project.Folder, "export");
            Directory.CreateDirectory(folder);

            foreach (ExportFileType type in new[] { ExportFileType.OBJ, ExportFileType.GLTF2, ExportFileType.PLY, ExportFileType.STL, ExportFileType.DAE })
            {
                // The type's name with its lower case as extension: OBJ.obj, GLTF2.gltf2.
                string file = Path.Combine(folder, type + "." + type.ToString().ToLowerInvariant());
                FileExporter.ExportMeshThreaded(mesh, type, file);
                Assert.True(new FileInfo(file).Length > 0);
            }
            string[] obj = File.ReadAllLines(Path.Combine(folder, "OBJ.obj"));
            // One texture coordinate line per vertex line.
            Assert.Equal(obj.Count(l => l.StartsWith("v ")), obj.Count(l => l.StartsWith("vt ")));
            // The 128 faces of the square.
            Assert.Equal(128, obj.Count(l => l.StartsWith("f ")));
            mesh.GetTexture(out Bitmap texture);
            // The OBJ's texture is written beside it as OBJ.jpg, at the mesh texture's size.
            using (var jpeg = new Bitmap(Path.Combine(folder, "OBJ.jpg")))
            {
                Assert.Equal(texture.Size, jpeg.Size);
            }
            Assert.Contains("TEXCOORD_0", File.ReadAllText(Path.Combine(folder, "GLTF2.gltf2")));
            // Assert.Throws matches the exact type, so these calls must throw Exception itself,
            // not a subclass.
            Assert.Throws<Exception>(() => FileExporter.ExportMeshThreaded(mesh, ExportFileType.XYZ, Path.Combine(folder, "a.xyz")));
        }
        using (var project = new TestProject().Cloud(Plane()))
        {
            project.Load();
            // A null mesh must throw even with a project loaded.
            Assert.Throws<Exception>(() => FileExporter.ExportMeshThreaded(null, ExportFileType.OBJ, Path.Combine(project.Folder, "a.obj")));
        }
    }

    private static Bitmap Filled(Color colour)
    {
        var bitmap = new Bitmap(40, 30);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(colour);
        }
        return bitmap;
    }

    /// <summary>
    /// Laser 1's points at (10, 10), laser 2's at (30, 20); which lasers show, and in which colour,
    /// follows the images given.
    /// </summary>
    [Theory]
    [InlineData(false, true, false, "FF0000", "808080")]
    [InlineData(true, false, false, "FF0000", "00FF00")]
    [InlineData(true, true, false, "FF00C8", "00FF00")]
    [InlineData(true, true, true, "FF00C8", "00FFC8")]
    public void LaserOverlayDrawsEachLaserFromItsImages(bool laserB, bool alternateA, bool alternateB, string atA, string atB)
    {
        Bitmap image = Filled(Color.Gray);
        // The null entry and the point off the left edge are skipped; (0, 3) stays grey.
        var pointsA = new[] { new Position2D(10, 10), null, new Position2D(-5, 3) };
        // Rounds to (30, 20).
        var pointsB = new[] { new Position2D(30.2f, 19.8f) };
        // With no image for laser 2, laser 1 shows plain red even when given an alternate image;
        // with both, the alternate's blue 200 joins the red as FF00C8.
        LaserVisualizer.DrawPoints(image, pointsA, Filled(Color.Red), pointsB,
            laserB ? Filled(Color.Lime) : null, alternateA ? Filled(Color.FromArgb(0, 0, 200)) : null,
            alternateB ? Filled(Color.FromArgb(0, 0, 200)) : null);

        Func<int, int, string> at = (x, y) => (image.GetPixel(x, y).ToArgb() & 0xFFFFFF).ToString("X6");
        Assert.Equal(atA, at(10, 10));
        // A dot covers its diagonal neighbour (11, 9) but not (12, 10), two pixels off.
        Assert.Equal(atA, at(11, 9));
        Assert.Equal(atB, at(30, 20));
        Assert.Equal("808080", at(12, 10));
        Assert.Equal("808080", at(0, 3));
    }

    [Fact]
    public void LaserOverlayKeepsA24BitPictureAwayFromTheDots()
    {
        // A 24-bit image has no alpha; pixels away from the dot must keep their exact grey.
        var image = new Bitmap(40, 30, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(image))
        {
            g.Clear(Color.Gray);
        }
        LaserVisualizer.DrawPoints(image, new[] { new Position2D(10, 10) }, Filled(Color.Red));
        Assert.Equal(Color.Red.ToArgb(), image.GetPixel(10, 10).ToArgb());
        Assert.Equal(Color.Gray.ToArgb(), image.GetPixel(30, 20).ToArgb());
    }
}
