using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BrivaNix;
using Xunit;

public class SceneTests : IDisposable
{
    [DllImport("BevelComponents.dll")]
    private static extern void Graphic_Translate(IntPtr graphic, float x, float y, float z);

    [DllImport("BevelComponents.dll")]
    private static extern IntPtr Graphic_GetGraphicObserver(IntPtr graphic);

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder and tests cannot see
    /// each other's files.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "SceneTests-" + Guid.NewGuid().ToString("N"));

    public SceneTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        // ProjectManager is a singleton that outlives the test, so the project is unloaded first;
        // the next test then starts with nothing open, and nothing in the folder is still held
        // when it is deleted.
        ProjectManager.Instance.UnloadProject();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// GetPointer is non-public, so it is reached by reflection; the pointer it returns is what the
    /// native Graphic_ calls take.
    /// </summary>
    private static IntPtr Ptr(SharedObject o) =>
        (IntPtr)typeof(SharedObject).GetMethod("GetPointer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, null);

    /// <summary>
    /// An ASCII PLY of points i = 0..count-1 at (i, 2i, 3i), normal +z, colour (i, 100, 200).
    /// </summary>
    private static string Ply(int count)
    {
        var lines = new List<string> { "ply", "format ascii 1.0", "element vertex " + count,
            "property float x", "property float y", "property float z", "property float nx", "property float ny",
            "property float nz", "property uchar red", "property uchar green", "property uchar blue", "end_header" };
        for (int i = 0; i < count; i++)
            lines.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} 0 0 1 {3} 100 200", i, 2 * i, 3 * i, i % 256));
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// A project folder as README describes it: two clouds (Front moved by +10 in x with point 1
    /// cleaned and an image, Back hidden) and a textured square of two triangles.
    /// </summary>
    private string WriteProject(string name = "project", int frontPoints = 4)
    {
        string folder = Path.Combine(dir, name);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "front.ply"), Ply(frontPoints));
        File.WriteAllText(Path.Combine(folder, "back.ply"), Ply(3));
        // Four corners with s,t texture coordinates, and faces (0,1,2) and (1,3,2) that share
        // vertices 1 and 2.
        File.WriteAllText(Path.Combine(folder, "tri.ply"), "ply\nformat ascii 1.0\nelement vertex 4\nproperty float x\n" +
            "property float y\nproperty float z\nproperty float s\nproperty float t\nelement face 2\n" +
            "property list uchar int vertex_indices\nend_header\n0 0 0 0 0\n1 0 0 1 0\n0 1 0 0 1\n1 1 0 1 1\n3 0 1 2\n3 1 3 2\n");
        using (var image = new Bitmap(8, 6, PixelFormat.Format24bppRgb))
        {
            using (var g = Graphics.FromImage(image)) g.Clear(Color.FromArgb(10, 20, 30));
            image.Save(Path.Combine(folder, "front_0.png"), ImageFormat.Png);
            image.Save(Path.Combine(folder, "tri.jpg"), ImageFormat.Jpeg);
        }
        File.WriteAllText(Path.Combine(folder, "project.txt"), "name Two scans\n" +
            "cloud front.ply\n  name Front\n  transform 1 0 0 0 0 1 0 0 0 0 1 0 10 0 0 1\n  status Cleaned 1\n" +
            "  image front_0.png\n  camera 0 0 -300 0 0 1 0 -1 0 800 810 4 3 0 0 0 0 0 0 0 0\n" +
            "cloud back.ply\n  name Back\n  visible 0\nmesh tri.ply\n  name Tri\n  texture tri.jpg\n");
        return folder;
    }

    private static void Load(string folder)
    {
        Assert.Equal(BrivaNixErrorCode.No_Error, ProjectManager.Instance.LoadProjectFromTempFolder(folder));
    }

    [Fact]
    public void ProjectFolderLoadsAsWritten()
    {
        Load(WriteProject());
        SceneGraph scene = SceneGraph.Instance;
        Assert.Equal("Two scans", scene.Name);
        Assert.Equal(new[] { "Front", "Back" }, scene.PointClouds.Select(c => c.Name));
        PointCloud front = scene.GetPointCloud(0);
        Assert.True(front.Visible);
        Assert.False(scene.GetPointCloud(1).Visible);
        // The transform's sixteen values carry 10 in the thirteenth place, and it is read as M14,
        // the x translation.
        Assert.Equal(10f, front.Transform.M14);
        var points = front.TransformedPoints.ToList();
        // Point 2 is written at (2,4,6); the +10 in x gives (12,4,6), and the normal stays +z.
        Assert.Equal(new[] { 12f, 4f, 6f, 0f, 0f, 1f }, new[] { points[2].Item1.x, points[2].Item1.y, points[2].Item1.z,
            points[2].Item1.nx, points[2].Item1.ny, points[2].Item1.nz });
        Assert.Equal(PointStatus.Cleaned, points[1].Item2);
        // Four points with point 1 cleaned leaves 3.
        Assert.Equal(3, front.NonCleanedPointCount);
        var image = front.AcquiredImages.Single();
        // Of the camera values, 810 is read as Fy and 4 as Cx, and the up vector is (0,-1,0).
        Assert.Equal(new object[] { 8, 6, 810f, 4f }, new object[] { image.Width, image.Height, image.Fy, image.Cx });
        // The image was cleared to RGB (10,20,30), so the raw bytes are in BGR order.
        Assert.Equal(new byte[] { 30, 20, 10 }, image.Image.Take(3));
        Assert.Equal(-1f, image.CameraUp.Y);

        Mesh tri = scene.Meshes.Single();
        Assert.Equal("Tri", tri.Name);
        Assert.Equal(new[] { 0, 1, 2 }, new[] { tri.Faces[0].A.Index, tri.Faces[0].B.Index, tri.Faces[0].C.Index });
        Assert.Equal(1f, tri.Vertices[1].x);
        Assert.Equal(1f, tri.UVs[2].Y);
        tri.GetTexture(out Bitmap texture);
        Assert.Equal(8, texture.Width);
        // The texture is a JPEG, so blue 30 is only checked within a lossy range.
        Assert.InRange(texture.GetPixel(4, 3).B, 25, 35);
        Assert.False(ProjectManager.Instance.HasArchivePath);
        Assert.False(ProjectManager.Instance.ProjectNeedSaving);
    }

    [Fact]
    public void MeshUVsGivenPerFaceSplitSharedVertices()
    {
        Load(WriteProject());
        Mesh mesh = SceneGraph.Instance.Meshes.Single();
        // Vertex 1 gets u = 1 in the first face and u = 0.5 in the second.
        mesh.UpdateUVs(new float[] { 0, 0, 1, 0, 0, 1, 0.5f, 0, 1, 1, 0, 1 });
        // Vertices are numbered by first use across the faces. Face 0 keeps 0,1,2, the copy of
        // vertex 1 with u = 0.5 becomes 3, and the old vertex 3 becomes 4, giving 5.
        Assert.Equal(5, mesh.VerticesCount);
        var second = mesh.Faces[1];
        Assert.Equal(new[] { 3, 4, 2 }, new[] { second.A.Index, second.B.Index, second.C.Index });
        Assert.Equal(new[] { 1f, 0.5f }, new[] { mesh.Vertices[3].x, mesh.UVs[3].X });
        using (var texture = new Bitmap(3, 2, PixelFormat.Format24bppRgb))
        {
            texture.SetPixel(2, 1, Color.Blue);
            mesh.UpdateTexture(texture);
        }
        mesh.GetTexture(out Bitmap copy);
        Assert.Equal(Color.Blue.ToArgb(), copy.GetPixel(2, 1).ToArgb());
    }

    [Fact]
    public void ProjectSavesToNewPathAndReloads()
    {
        string folder = WriteProject();
        Load(folder);
        string archive = Path.Combine(dir, "saved.bvp");
        Assert.Equal(BrivaNixErrorCode.No_Error, ProjectManager.Instance.SaveProject(archive));
        Assert.Equal(archive, ProjectManager.Instance.CurrentFilePath);
        SceneGraph.Instance.GetPointCloud(1).Name = "Rear";
        Assert.True(ProjectManager.Instance.ProjectNeedSaving);
        Assert.Equal(BrivaNixErrorCode.No_Error, ProjectManager.Instance.SaveProject());
        Assert.False(ProjectManager.Instance.ProjectNeedSaving);
        ProjectManager.Instance.UnloadProject();
        // Saving to an archive leaves the source folder in place.
        Assert.True(File.Exists(Path.Combine(folder, "project.txt")));

        string name = null;
        // The name is read from the archive without loading it.
        Assert.Equal(BrivaNixErrorCode.No_Error, ProjectManager.Instance.GetProjectNameFromProjectPath(archive, ref name));
        Assert.Equal("Two scans", name);
        Assert.Equal(BrivaNixErrorCode.No_Error, ProjectManager.Instance.LoadProject(archive));
        string temp = ProjectManager.Instance.TempFolderPath;
        Assert.True(ProjectManager.Instance.HasArchivePath);
        Assert.Equal(new[] { "Front", "Rear" }, SceneGraph.Instance.PointClouds.Select(c => c.Name));
        PointCloud front = SceneGraph.Instance.GetPointCloud(0);
        Assert.Equal(new[] { 3, 1 }, new[] { front.NonCleanedPointCount, front.AcquiredImagesCount });
        Assert.Equal(10f, front.Transform.M14);
        Assert.False(SceneGraph.Instance.GetPointCloud(1).Visible);
        Assert.True(SceneGraph.Instance.Meshes.Single().HasTexture);
        ProjectManager.Instance.UnloadProject();
        // Unloading an archive deletes the folder it was extracted to.
        Assert.False(Directory.Exists(temp));
    }

    [Fact]
    public void CreatedProjectIsSavedWithPlaceholderThumbnail()
    {
        string archive = Path.Combine(dir, "new.bvp");
        Assert.Equal(BrivaNixErrorCode.No_Error, ProjectManager.Instance.CreateProject(archive, "Fresh"));
        Assert.True(File.Exists(archive));
        Assert.True(Directory.Exists(ProjectManager.Instance.TempFolderPath));
        Assert.False(ProjectManager.Instance.ProjectNeedSaving);
        Assert.Equal("Fresh", SceneGraph.Instance.Name);
        Assert.Equal(BrivaNixErrorCode.No_Error, ProjectManager.Instance.GetThumbnailOnlyFromProjectFile(archive, out Bitmap thumbnail));
        // A new project's thumbnail is a plain grey of 200.
        Assert.Equal(Color.FromArgb(255, 200, 200, 200), thumbnail.GetPixel(100, 100));
    }

    [Theory]
    [InlineData("missing archive", BrivaNixErrorCode.File_Read_Error)]
    [InlineData("not an archive", BrivaNixErrorCode.SceneGraph_Inconsistent_Data)]
    [InlineData("folder without project.txt", BrivaNixErrorCode.SceneGraph_Inconsistent_Data)]
    [InlineData("unknown key", BrivaNixErrorCode.SceneGraph_Inconsistent_Data)]
    [InlineData("missing ply", BrivaNixErrorCode.File_Read_Error)]
    [InlineData("status past the points", BrivaNixErrorCode.Pointcloud_Inconsistent_Data)]
    [InlineData("short ply", BrivaNixErrorCode.Pointcloud_Inconsistent_Data)]
    [InlineData("invalid name", BrivaNixErrorCode.Pointcloud_Invalid_Name)]
    [InlineData("create in missing folder", BrivaNixErrorCode.File_Creation_Error)]
    [InlineData("name of missing archive", BrivaNixErrorCode.File_Read_Error)]
    public void ProjectFailuresReportCodesAndKeepTheOpenProject(string input, BrivaNixErrorCode expected)
    {
        Load(WriteProject("open"));
        SceneGraph open = SceneGraph.Instance;
        // This rename is the open project's one undo entry. After each failure, the undo below
        // must still revert it.
        open.GetPointCloud(1).Name = "Rear";
        string folder = Path.Combine(dir, "bad");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "c.ply"), Ply(2));
        // The header claims 5 vertices but only 3 rows follow.
        File.WriteAllText(Path.Combine(folder, "short.ply"), Ply(3).Replace("element vertex 3", "element vertex 5"));
        string cloud = "cloud c.ply\n";
        string file = Path.Combine(dir, "bad.bvp");
        File.WriteAllText(file, "not a project");
        string name = null;
        BrivaNixErrorCode result;
        switch (input)
        {
            case "missing archive": result = ProjectManager.Instance.LoadProject(Path.Combine(dir, "none.bvp")); break;
            case "not an archive": result = ProjectManager.Instance.LoadProject(file); break;
            case "create in missing folder": result = ProjectManager.Instance.CreateProject(Path.Combine(dir, "no", "x.bvp"), "x"); break;
            case "name of missing archive": result = ProjectManager.Instance.GetProjectNameFromProjectPath(Path.Combine(dir, "none.bvp"), ref name); break;
            default:
                // c.ply has points 0 and 1, so the range 1-2 runs one past the end. "folder
                // without project.txt" yields null, and no file is written.
                string text = input == "unknown key" ? cloud + "colour red\n" : input == "missing ply" ? "cloud none.ply\n"
                    : input == "status past the points" ? cloud + "status Selected_Brush 1-2\n" : input == "short ply" ? "cloud short.ply\n"
                    : input == "invalid name" ? cloud + "name a/b\n" : null;
                if (text != null) File.WriteAllText(Path.Combine(folder, "project.txt"), text);
                result = ProjectManager.Instance.LoadProjectFromTempFolder(folder);
                break;
        }
        Assert.Equal(expected, result);
        // A failed load keeps the same scene instance rather than a new empty one.
        Assert.Same(open, SceneGraph.Instance);
        Assert.Equal("Front", SceneGraph.Instance.GetPointCloud(0).Name);
        // The open project's history is kept.
        using (CommandResult undo = CommandManager.Instance.Undo())
            Assert.Equal(BrivaNixCommandReturnCode.CommandChangeGraphicName, undo.Code);
        Assert.Equal("Back", open.GetPointCloud(1).Name);
    }

    [Theory]
    [InlineData(PixelFormat.Format24bppRgb)]
    [InlineData(PixelFormat.Format32bppArgb)]
    public void ThumbnailIsScaledToProjectSize(PixelFormat format)
    {
        Load(WriteProject());
        // 101 pixels: a 24-bit row is padded from 303 to 304 bytes.
        using (var image = new Bitmap(101, 50, format))
        {
            using (var g = Graphics.FromImage(image)) g.Clear(Color.FromArgb(255, 200, 40, 10));
            SceneGraph.Instance.UpdateThumbnail(image);
        }
        Bitmap thumbnail = SceneGraph.Instance.GetThumbnail();
        Assert.Equal(new[] { 256, 256 }, new[] { thumbnail.Width, thumbnail.Height });
        // The pixel lies well inside the image, so edge blending cannot change its colour.
        Assert.Equal(Color.FromArgb(255, 200, 40, 10), thumbnail.GetPixel(130, 200));
    }

    [Fact]
    public void SceneAddsAndRemovesGraphicsAndUndoPutsThemBack()
    {
        Load(WriteProject());
        SceneGraph scene = SceneGraph.Instance;
        var events = new List<string>();
        scene.PointCloudAdded += (s, e) => events.Add("cloud+");
        scene.PointCloudRemoved += (s, e) => events.Add("cloud-");
        scene.MeshAdded += (s, e) => events.Add("mesh+");
        scene.MeshRemoved += (s, e) => events.Add("mesh-");

        PointCloud added = scene.AddPointCloud("Front");
        // A name already taken gets the suffix " 1".
        Assert.Equal("Front 1", added.Name);
        Assert.Equal(added, scene.GetPointCloud(2));
        Assert.NotEqual(added.UID, scene.GetPointCloud(0).UID);
        Mesh mesh = scene.AddMesh("Tri");
        Assert.Equal(2, scene.Meshes.Count);

        PointCloud front = scene.GetPointCloud(0);
        scene.RemovePointCloud(front);
        Assert.Equal(new[] { "Back", "Front 1" }, scene.PointClouds.Select(c => c.Name));
        scene.RemoveMesh(mesh, false);
        Assert.Equal(new[] { "Tri" }, scene.Meshes.Select(m => m.Name));
        Assert.Equal(new[] { "cloud+", "mesh+", "cloud-", "mesh-" }, events);

        using (CommandResult undo = CommandManager.Instance.Undo())
            Assert.Equal(BrivaNixCommandReturnCode.CommandChangeGraphicDelete, undo.Code);
        // Undo puts Front back at its old index with its cleaned point.
        Assert.Equal(front, scene.GetPointCloud(0));
        Assert.Equal(3, front.NonCleanedPointCount);
        using (CommandResult redo = CommandManager.Instance.Redo())
            Assert.Equal(BrivaNixCommandReturnCode.CommandChangeGraphicDelete, redo.Code);
        Assert.Equal(2, scene.PointClouds.Count);
        scene.ToConsole();
    }

    [Fact]
    public void GraphicsAddedWithInvalidNamesTakeDefaultNamesAndTheProjectReopens()
    {
        string folder = WriteProject();
        Load(folder);
        SceneGraph scene = SceneGraph.Instance;
        // Invalid or empty names fall back to "PointCloud" and "Mesh", numbered like duplicates.
        scene.AddPointCloud("x/y");
        scene.AddPointCloud("");
        scene.AddMesh("a:b");
        scene.GetPointCloud(1).Name = "Rear";
        Assert.Equal(BrivaNixErrorCode.No_Error, ProjectManager.Instance.SaveProject());

        // The project was saved into the folder it came from, so loading that folder again shows
        // the added graphics.
        Load(folder);
        Assert.Equal(new[] { "Front", "Rear", "PointCloud", "PointCloud 1" }, SceneGraph.Instance.PointClouds.Select(c => c.Name));
        Assert.Equal(new[] { "Tri", "Mesh" }, SceneGraph.Instance.Meshes.Select(m => m.Name));
        Assert.False(CommandManager.Instance.CanUndo); // a new project starts without history
    }

    [Theory]
    [InlineData("Scan 2", true)]
    [InlineData("", false)]
    [InlineData("   ", false)]
    [InlineData("a/b", false)]
    [InlineData("a:b", false)]
    [InlineData("line\nbreak", false)]
    public void GraphicNamesAreValidatedAsFileNames(string name, bool valid)
    {
        Assert.Equal(valid, Graphic.IsNameValid(name));
    }

    [Fact]
    public void NameAndVisibilityChangesUndoAndRedo()
    {
        Load(WriteProject());
        PointCloud front = SceneGraph.Instance.GetPointCloud(0);
        CommandManager commands = CommandManager.Instance;
        using (CommandResult none = commands.Undo())
            Assert.Equal(BrivaNixCommandReturnCode.NoUndoPossible, none.Code);
        var codes = new List<BrivaNixCommandReturnCode>();
        EventHandler<UndoRedoEventArgs> record = (s, e) => codes.Add(e.Code);
        commands.UndoExecuted += record;
        commands.RedoExecuted += record;
        try
        {
            // An invalid name is refused and leaves no undo entry.
            front.Name = "bad/name";
            front.Name = "Left";
            // Only this visibility change passes true and is recorded. The next two are not, so
            // the first undo goes back to visible.
            front.SetVisible(false, true);
            front.SetVisible(true, false);
            front.SetVisible(false, false);
            Assert.Equal("Left", front.Name);
            commands.Undo().Dispose();
            Assert.True(front.Visible);
            commands.Undo().Dispose();
            Assert.Equal("Front", front.Name);
            // The refused name added nothing, so after two undos the history is empty.
            Assert.False(commands.CanUndo);
            commands.Redo().Dispose();
            Assert.Equal("Left", front.Name);
            Assert.True(commands.CanRedo);
            // A new change after an undo clears the redo history.
            front.Name = "Right";
            Assert.False(commands.CanRedo);
            using (CommandResult none = commands.Redo())
                Assert.Equal(BrivaNixCommandReturnCode.NoRedoPossible, none.Code);
            // The undo at the start ran before the handler was added. The failed redo still raises
            // RedoExecuted, with NoRedoPossible.
            Assert.Equal(new[] { BrivaNixCommandReturnCode.CommandChangeGraphicVisibility, BrivaNixCommandReturnCode.CommandChangeGraphicName,
                BrivaNixCommandReturnCode.CommandChangeGraphicName, BrivaNixCommandReturnCode.NoRedoPossible }, codes.ToArray());
        }
        finally
        {
            commands.UndoExecuted -= record;
            commands.RedoExecuted -= record;
        }
    }

    [Fact]
    public void TransformChangeBetweenStartAndStopIsOneUndo()
    {
        Load(WriteProject());
        PointCloud back = SceneGraph.Instance.GetPointCloud(1);
        back.TransformChangeStart();
        // Two translations between Start and Stop: x by 1, then y by 5.
        Graphic_Translate(Ptr(back), 1, 0, 0);
        Graphic_Translate(Ptr(back), 0, 5, 0);
        back.TransformChangeStop();
        Assert.Equal(5f, back.Transform.M24);
        // Back's point 1 is at y = 2, moved by 5 to 7.
        Assert.Equal(7f, back.TransformedPoints.ElementAt(1).Item1.y);
        using (CommandResult undo = CommandManager.Instance.Undo())
            Assert.Equal(BrivaNixCommandReturnCode.CommandChangeGraphicTransform, undo.Code);
        Assert.Equal(OpenTK.Matrix4.Identity, back.Transform);
        Assert.False(CommandManager.Instance.CanUndo);
    }

    [Fact]
    public void PointStatusUpdateIsUndoableOnlyWithCanUndo()
    {
        Load(WriteProject());
        PointCloud front = SceneGraph.Instance.GetPointCloud(0);
        // Index 99 is past the 4 points and is skipped. Points 0, 2 and 3 make the 3 selected.
        front.UpdatePointStatus(new[] { 0, 2, 99 }, PointStatus.Selected_Brush, true);
        front.UpdatePointStatus(new[] { 3 }, PointStatus.Selected_Noisy, false);
        Assert.Equal(3, front.SelectedPointCount);
        using (CommandResult undo = CommandManager.Instance.Undo())
            Assert.Equal(BrivaNixCommandReturnCode.CommandChangePointStatus, undo.Code);
        // Undoing the recorded call restores the statuses from before it, so point 3 is Default
        // again although its change was not recorded. Point 1 stays Cleaned.
        Assert.Equal(new[] { PointStatus.Default, PointStatus.Cleaned, PointStatus.Default, PointStatus.Default },
            front.TransformedPoints.Select(p => p.Item2).ToArray());
        Assert.False(CommandManager.Instance.CanUndo);
    }

    [Fact]
    public void ObserverNotifiesEachChangeAndCallbacksMayUnsubscribe()
    {
        Load(WriteProject());
        SceneGraph scene = SceneGraph.Instance;
        PointCloud back = scene.GetPointCloud(1);
        var observer = new GraphicObserver(Graphic_GetGraphicObserver(Ptr(back)));
        var seen = new List<ObservableProperty>();
        Guid once = Guid.NewGuid(), all = Guid.NewGuid();
        // This callback removes itself during its first notification, so it sees only the Name
        // change.
        GraphicObserver.ObserverCallback first = p => { seen.Add(p); observer.Unsubscribe(once); };
        GraphicObserver.ObserverCallback every = p => seen.Add(p);
        observer.Subscribe(once, first);
        observer.Subscribe(all, every);
        back.Name = "Rear";
        back.SetVisible(true, true);
        Graphic_Translate(Ptr(back), 1, 0, 0);
        back.TransformChangeStart();
        back.TransformChangeStop();
        scene.RemovePointCloud(back);
        // Sorting by enum value makes the order of the two callbacks irrelevant. Name appears
        // twice: once from each callback. The translation and the empty Start/Stop pair give a
        // single TransformMat.
        Assert.Equal(new[] { ObservableProperty.Visibility, ObservableProperty.Name, ObservableProperty.Name,
            ObservableProperty.TransformMat, ObservableProperty.Deletion }, seen.OrderBy(p => p).ToArray());
        observer.Unsubscribe(all);

        // Graphic.Observer hands changes to WPF's Dispatcher, which Mono lacks: Mono
        // cannot compile it, and its MissingMethodException shows the notification reached it.
        PointCloud front = scene.GetPointCloud(0);
        EventHandler<ObservablePropertyEventArgs> handler = (s, e) => { };
        front.OnPropertyChanged += handler;
        Assert.Throws<MissingMethodException>(() => front.SetVisible(false, false));
        front.OnPropertyChanged -= handler;
        // The change is applied even though the notification throws.
        Assert.False(front.Visible);
    }

    [Theory]
    [InlineData(ExportFileType.XYZ)]
    [InlineData(ExportFileType.PLY)]
    public void ExportWritesVisibleNonCleanedPointsMoved(ExportFileType type)
    {
        Load(WriteProject());
        string file = Path.Combine(dir, "export." + type.ToString().ToLowerInvariant());
        var console = new StringWriter();
        TextWriter stdout = Console.Out;
        // Progress is written to the console, so it is captured to check the final count.
        Console.SetOut(console);
        BrivaNixErrorCode result;
        MFTask task = FileExporter.ExportVisiblePointCloudsThreaded(SceneGraph.Instance, type, file);
        result = task.Join();
        task.Dispose();
        Console.SetOut(stdout);
        Assert.Equal(BrivaNixErrorCode.No_Error, result);
        Assert.Contains("Progress: 100%, Exported 3 points", console.ToString());
        string[] lines = File.ReadAllLines(file);
        if (type == ExportFileType.PLY)
        {
            // The count is on the third line, after "ply" and the format line.
            Assert.Equal("element vertex 3", lines[2]);
            lines = lines.SkipWhile(l => l != "end_header").Skip(1).ToArray();
        }
        // Only Front is written, since Back is hidden. Its cleaned point 1 is left out, x is moved
        // by 10, and red is the point index.
        Assert.Equal(new[] { "10 0 0 0 0 1 0 100 200", "12 4 6 0 0 1 2 100 200", "13 6 9 0 0 1 3 100 200" }, lines);
        // STL is refused when the call is made, not by the task.
        Assert.Throws<Exception>(() => FileExporter.ExportVisiblePointCloudsThreaded(SceneGraph.Instance, ExportFileType.STL, file));
    }

    [Fact]
    public void StoppedExportIsCancelled()
    {
        // 200000 points keep the export running when Stop is called.
        Load(WriteProject("big", 200000));
        string file = Path.Combine(dir, "big.xyz");
        MFTask task = FileExporter.ExportVisiblePointCloudsThreaded(SceneGraph.Instance, ExportFileType.XYZ, file);
        task.Stop();
        Assert.Equal(BrivaNixErrorCode.MFTask_TaskCancelled, task.Join());
        task.Dispose();
        // A cancelled export leaves no file behind.
        Assert.False(File.Exists(file));
    }
}
