// The scanner libraries as a caller uses them: the stand (its calibration), the camera, the laser
// points of a frame triangulated, then a project meshed and the mesh exported.
// Usage: mono Example.exe <scanner port> <project folder> <output .obj>
using System;
using System.Linq;
using BrivaNix;
using FENVOTRO.Scanner;
using FENVOTRO.Util;
using FENVOTRO.Util.Bevel;
using FENVOTRO.Util.Primitives;
using OpenTK;

public static class Program
{
    public static int Main(string[] args)
    {
        // Expects the three arguments of the usage line; none is checked before it is read.
        if (!Scanner.Shared.ConnectToPort(args[0]))
        {
            Console.WriteLine("No scanner stand on " + args[0]);
            return 1;
        }

        // The stand keeps its calibration; saving one writes it to the stand and reads it back.
        var calibration = new FENVOTRO.Scanner.Calibration
        {
            BedOrigin = new Vector3(0, 50, 300),
            BedNormal = new Vector3(0, -0.98058f, -0.19612f),
            LeadScrewNormal = new Vector3(0, -0.98058f, -0.19612f),
            Laser1Origin = new Vector3(-87.05826f, 0, 0),
            Laser1Normal = new Vector3(0.95783f, 0, -0.28735f),
            Laser2Origin = new Vector3(87.05826f, 0, 0),
            Laser2Normal = new Vector3(-0.95783f, 0, -0.28735f),
        };
        // With fx and fy of 1000, the values 640 and 480 put the principal point at the centre of
        // a 1280x960 image.
        calibration.Intrinsics[0, 0] = calibration.Intrinsics[1, 1] = 1000;
        calibration.Intrinsics[0, 2] = 640;
        calibration.Intrinsics[1, 2] = 480;
        for (int i = 0; i < 8; i++)
        {
            calibration.Distortion[i] = 0;
        }
        // Waiting here lets the read-back on the next line see the saved values.
        Scanner.Shared.SaveCalibration(calibration).Wait();
        FENVOTRO.Scanner.Calibration stored = Scanner.Shared.Calibration;
        Console.WriteLine($"Calibration read from the stand: valid {stored.IsValid}, fx {stored.Fx}, laser 1 normal {stored.Laser1Normal}");

        Camera camera = Camera.Shared;
        camera.MakeConnection();
        camera.StartCameraFeed();
        byte[] frame = new byte[camera.BufferSize];
        bool read = camera.ReadBuffer(frame, Camera.Purpose.RegularScan);
        // The feed is stopped and the camera deleted before the read result is checked, so the
        // camera is released on both paths.
        camera.StopCameraFeed();
        camera.DeleteCamera();
        if (!read)
        {
            Console.WriteLine("No frame from the camera");
            return 1;
        }

        Position2D[] laser = Laser.GetLaserPointsVertical(frame, camera.Width, camera.Height);
        // Triangulate leaves null entries, which the lines below treat as points off the bed.
        Point3D[] points = Scanner.Shared.Triangulate(laser, Scanner.Shared.HeadHeight, Angle.Zero, LaserChoice.Bottom);
        Scanner.Shared.Disconnect();
        Console.WriteLine($"{laser.Length} laser points, {points.Count(p => p != null)} on the bed (x y z in mm):");
        // Every 25th point that is not null is printed: the 1st, the 26th, the 51st and so on.
        foreach (Point3D p in points.Where(p => p != null).Where((p, i) => i % 25 == 0))
        {
            Console.WriteLine($"{p.x,8:F2} {p.y,8:F2} {p.z,8:F2}");
        }

        ProjectManager.Instance.LoadProjectFromTempFolder(args[1]);
        MFTask meshing = SceneGraph.Instance.MeshVisiblePointClouds(5);
        Console.WriteLine("Meshing: " + meshing.Join());
        meshing.Dispose();
        // At least one mesh must exist after meshing, or Meshes[0] fails.
        BrivaNix.Mesh mesh = SceneGraph.Instance.Meshes[0];
        FileExporter.ExportMeshThreaded(mesh, ExportFileType.OBJ, args[2]);
        Console.WriteLine($"Wrote {args[2]}: {mesh.VerticesCount} vertices, {mesh.FacesCount} faces");
        ProjectManager.Instance.UnloadProject();
        return 0;
    }
}
