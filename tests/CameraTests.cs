using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FENVOTRO.Scanner;
using Xunit;

/// <summary>
/// Each test starts and ends with no camera connected, no driver found and the stand-in settings
/// cleared; the images folder holds three frames, the driver records file is the test's.
/// </summary>
public class CameraTests : IDisposable
{
    [DllImport("BevelComponents.dll")]
    static extern int GetExposure();

    [DllImport("BevelComponents.dll")]
    static extern int CameraGrabMode();

    /// <summary>
    /// Records end with a blank line; "unnamed" has one inside too, giving a part with no
    /// DeviceName and a part with only one.
    /// </summary>
    static readonly Dictionary<string, string> Records = new Dictionary<string, string>
    {
        ["2012"] = Record("Win32USB Camera", "77ab959f-4acb-420b-b1d0-573bed7bb0df", "oem camera", "oem3.inf", "20120614"),
        ["generic2015"] = Record("Win32USB Camera", "77ab959f-4acb-420b-b1d0-573bed7bb0df", "oem camera", "oem3.inf", "20150614"),
        ["2022"] = Record("Win32USB Camera", "02710f30-2f3b-c009-ee51-8b55b4a803ba", "Logitech", "oem3.inf", "20220301"),
        ["other2022"] = Record("USB Composite Device", "02710f30-2f3b-c009-ee51-8b55b4a803ba", "Logitech", "oem3.inf", "20220301"),
        ["WebC169"] = Record("Win32USB Camera", "02710f30-2f3b-c009-ee51-8b55b4a803ba", "Logitech", "WebC169.inf", "20190101"),
        ["unnamed"] = "ClassGuid=02710f30-2f3b-c009-ee51-8b55b4a803ba\nInfName=oem3.inf\n\nDeviceName=Win32USB Hub\n\n",
    };

    readonly Camera camera = Camera.Shared;
    readonly string folder = Path.Combine(Path.GetTempPath(), "CameraTests-" + Guid.NewGuid().ToString("N"));
    readonly string images;
    readonly string records;

    static string Record(string deviceName, string classGuid, string manufacturer, string infName, string date)
    {
        return $"DeviceName={deviceName}\nClassGuid={classGuid}\nManufacturer={manufacturer}\nInfName={infName}\nVersionDate={date}000000.******+000\n\n";
    }

    /// <summary>
    /// Frame k: blue grows along x, green along y, red tells the frames apart; B, G, R a pixel.
    /// </summary>
    static Color Pixel(int k, int x, int y) => Color.FromArgb(40 + 80 * k, y / 4, x / 5);

    static byte[] FrameBytes(int k)
    {
        var bytes = new byte[1280 * 960 * 3];
        for (int y = 0; y < 960; y++)
        {
            for (int x = 0; x < 1280; x++)
            {
                // Channels stay within a byte: red is 40, 120 or 200, green at most 959 / 4 = 239,
                // blue at most 1279 / 5 = 255.
                Color c = Pixel(k, x, y);
                int i = (y * 1280 + x) * 3;
                bytes[i] = c.B;
                bytes[i + 1] = c.G;
                bytes[i + 2] = c.R;
            }
        }
        return bytes;
    }

    public CameraTests()
    {
        this.images = Path.Combine(this.folder, "images");
        this.records = Path.Combine(this.folder, "drivers.txt");
        Directory.CreateDirectory(this.images);
        // Frames are written in the order 2, 0, 1 so the in-order check in
        // ReadBufferServesTheFramesInOrderForEachPurpose cannot pass just by following creation
        // order.
        foreach (int k in new[] { 2, 0, 1 })
        {
            using (var bitmap = new Bitmap(1280, 960, PixelFormat.Format24bppRgb))
            {
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, 1280, 960), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                // A row is 1280 * 3 = 3840 bytes, a multiple of 4, so the bitmap has no row
                // padding and one copy fills it.
                Marshal.Copy(FrameBytes(k), 0, data.Scan0, 1280 * 960 * 3);
                bitmap.UnlockBits(data);
                bitmap.Save(Path.Combine(this.images, $"frame{k}.png"), ImageFormat.Png);
            }
        }
        File.WriteAllText(this.records, "");
        // With no images folder, MakeConnection leaves the camera not ready even for a supported
        // record.
        Environment.SetEnvironmentVariable("FENVOTRO_CAMERA_IMAGES", null);
        Environment.SetEnvironmentVariable("FENVOTRO_DRIVER_RECORDS", this.records);
        // Camera.Shared is one instance for every test, so any connection left behind is dropped
        // first.
        this.camera.DeleteCamera();
    }

    public void Dispose()
    {
        // A device with no driver record leaves the driver Unknown, as before any connection.
        this.Connect();
        this.camera.SetExposure(0);
        this.camera.DeleteCamera();
        Environment.SetEnvironmentVariable("FENVOTRO_CAMERA_IMAGES", null);
        Environment.SetEnvironmentVariable("FENVOTRO_DRIVER_RECORDS", null);
        Directory.Delete(this.folder, true);
    }

    void WriteRecords(params string[] names)
    {
        // Records keep the given order, which decides the first selected one; no names leaves the
        // file empty.
        File.WriteAllText(this.records, string.Concat(names.Select(n => Records[n])));
    }

    void Connect(params string[] names)
    {
        this.WriteRecords(names);
        Environment.SetEnvironmentVariable("FENVOTRO_CAMERA_IMAGES", this.images);
        this.camera.MakeConnection();
    }

    /// <summary>
    /// "2012" and "generic2015" differ only in VersionDate, so the date alone decides whether that
    /// record is selected.
    /// </summary>
    [Theory]
    [InlineData(CameraDriver.Logitech2012, "2012")]
    [InlineData(CameraDriver.Logitech2022, "generic2015", "2022")]
    [InlineData(CameraDriver.Logitech2022, "unnamed", "2022")]
    [InlineData(CameraDriver.WindowsUsb, "WebC169")]
    [InlineData(CameraDriver.Unknown, "other2022", "generic2015")]
    public void DriverIsTheFirstSelectedRecord(CameraDriver expected, params string[] names)
    {
        this.WriteRecords(names);
        Assert.Equal(expected, UsbDriverDetection.Driver());
    }

    [Fact]
    public void MakeConnectionConnectsOnlyASupportedDriver()
    {
        this.WriteRecords("2022");
        this.camera.MakeConnection();
        Assert.False(this.camera.IsReady());

        // WebC169 maps to WindowsUsb and an empty file to Unknown; neither connects.
        this.Connect("WebC169");
        Assert.False(this.camera.IsReady());
        this.Connect();
        Assert.False(this.camera.IsReady());

        this.Connect("2022");
        Assert.True(this.camera.IsReady());
        Assert.Equal(-9, this.camera.ExposureRange.Min);
        Assert.Equal(0, this.camera.ExposureRange.Max);
        Assert.Equal(1, this.camera.ExposureRange.Step);
    }

    [Fact]
    public void FeedServesFramesOnlyWhileStarted()
    {
        this.Connect("2022");
        // The frame comparisons hold only if BufferSize is 1280 * 960 * 3 = 3,686,400.
        var buffer = new byte[this.camera.BufferSize];
        Assert.Equal(0, this.camera.FramesPerSecond());
        Assert.False(this.camera.ReadBuffer(buffer, Camera.Purpose.CameraStream));

        this.camera.StartCameraFeed();
        Assert.True(this.camera.FramesPerSecond() > 0);
        Assert.True(this.camera.ReadBuffer(buffer, Camera.Purpose.CameraStream));

        this.camera.StopCameraFeed();
        Assert.Equal(0, this.camera.FramesPerSecond());
        Assert.False(this.camera.ReadBuffer(buffer, Camera.Purpose.CameraStream));

        this.camera.DeleteCamera();
        Assert.False(this.camera.IsReady());
    }

    /// <summary>
    /// Logitech2022 sends -6 for -3 while Logitech2012 sends it unchanged; ExposureGet returns the
    /// requested value either way.
    /// </summary>
    [Theory]
    [InlineData("2022", -3, -6)]
    [InlineData("2012", -3, -3)]
    public void SetExposureSendsTheDriversValue(string record, int exposure, int sent)
    {
        this.Connect(record);
        this.camera.SetExposure(exposure);
        Assert.Equal(exposure, this.camera.ExposureGet());
        Assert.Equal(sent, GetExposure());
    }

    /// <summary>
    /// The estimate depends on the connected driver: -6 gives 192 ms under WindowsUsb but 96 under
    /// Logitech2022.
    /// </summary>
    [Theory]
    [InlineData("WebC169", -5, 96)]
    [InlineData("WebC169", -6, 192)]
    [InlineData("WebC169", -9, 1500)]
    [InlineData("WebC169", -10, 150)]
    [InlineData("2022", -6, 96)]
    [InlineData("2022", -8, 150)]
    [InlineData("2022", -9, 200)]
    [InlineData("2012", -9, 150)]
    public void ExposureTimingEstimatesFollowTheDriver(string record, int exposure, int milliseconds)
    {
        this.Connect(record);
        Assert.Equal(milliseconds, Camera.ExposureTimingEstimates(exposure));
    }

    [Fact]
    public void ReadBufferServesTheFramesInOrderForEachPurpose()
    {
        this.Connect("2022");
        this.camera.StartCameraFeed();
        var frames = Enumerable.Range(0, 3).Select(FrameBytes).ToArray();
        var buffer = new byte[this.camera.BufferSize];
        // Enum.GetValues orders by underlying value, so grabModes must follow that order and have
        // one entry per purpose.
        var purposes = (Camera.Purpose[])Enum.GetValues(typeof(Camera.Purpose));
        int[] grabModes = { 3, 2, 0, 0, 1, 0 };
        // Each read moves on one frame whatever the purpose, so six reads end on frame 2, which
        // the conversions below check.
        for (int i = 0; i < purposes.Length; i++)
        {
            Assert.True(this.camera.ReadBuffer(buffer, purposes[i]));
            Assert.Equal(grabModes[i], CameraGrabMode());
            Assert.True(frames[i % 3].SequenceEqual(buffer), $"frame {i}");
        }

        using (Bitmap full = this.camera.Convert(buffer, false))
        using (Bitmap small = this.camera.Convert(buffer))
        {
            Assert.Equal(new Size(1280, 960), full.Size);
            Assert.Equal(Pixel(2, 1000, 100).ToArgb(), full.GetPixel(1000, 100).ToArgb());
            // Scaling to 800x600 is by 0.625, so (400, 300) samples (640, 480); resampling may
            // move the summed channel difference by up to 6.
            Assert.Equal(new Size(800, 600), small.Size);
            Color c = small.GetPixel(400, 300);
            Color expected = Pixel(2, 640, 480);
            Assert.True(Math.Abs(c.R - expected.R) + Math.Abs(c.G - expected.G) + Math.Abs(c.B - expected.B) <= 6, c.ToString());
        }
    }
}
