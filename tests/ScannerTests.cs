using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FENVOTRO.Scanner;
using FENVOTRO.Util;
using OpenCvSharp;
using OpenTK;
using Xunit;

/// <summary>
/// Scanner.Shared against the stand-in firmware (stubs/ScannerDevice), one stand-in a test on its
/// own pseudo-terminal. The test host has libptyserial.so preloaded (tests/Tests.csproj). Each test
/// starts from a fresh Scanner's state and puts the singleton's fields back as it found them.
/// </summary>
public class ScannerTests : IDisposable
{
    /// <summary>
    /// Every private instance field, so restoring them undoes whatever a connection or command
    /// changed.
    /// </summary>
    private static readonly FieldInfo[] ScannerFields = typeof(Scanner).GetFields(BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Field initialisers run before the constructor, so these are the values from before
    /// currentCalibration is replaced below; xUnit makes a new instance per test.
    /// </summary>
    private readonly object[] savedFields = ScannerFields.Select(f => f.GetValue(Scanner.Shared)).ToArray();
    private readonly BlockingCollection<string> deviceLines = new BlockingCollection<string>();
    private Process device;

    public ScannerTests()
    {
        // Every test starts from an empty Calibration rather than whatever the singleton held.
        typeof(Scanner).GetField("currentCalibration", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Scanner.Shared, new Calibration());
    }

    public void Dispose()
    {
        // Disconnecting comes before the fields are put back, so the connection that is closed is
        // this test's.
        Scanner.Shared.Disconnect();
        for (int i = 0; i < ScannerFields.Length; i++)
        {
            ScannerFields[i].SetValue(Scanner.Shared, savedFields[i]);
        }
        this.StopDevice();
    }

    [Fact]
    public void ConnectToPortShakesHandsAndReadsTheFirmwareVersion() => OnOneThread(async () =>
    {
        // The device process reports this version.
        string port = this.StartDevice("--version 2.4.1");

        Assert.True(Scanner.Shared.ConnectToPort(port));
        Assert.Equal(port, Scanner.Shared.CurrentPortName);
        // Kill follows the handshake: motors stopped, lasers off.
        Assert.Equal("state head 0.000 bed 0.000 laser none", this.StateAfter("laser_btm:off"));
        Assert.Equal(new Version(2, 4, 1), await Scanner.Shared.ReadFirmwareVersion());
        Assert.Equal(new Version(2, 4, 1), Scanner.Shared.FirmwareVersion);
    });

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ConnectToPortRefusesAPortThatIsSilentOrAnswersWrongly(bool echoes) => OnOneThread(async () =>
    {
        int master = OpenPty(out string port);
        try
        {
            // ConnectToPort blocks, so it runs on another thread while this one plays the device
            // or stays silent.
            Task<bool> connecting = Task.Run(() => Scanner.Shared.ConnectToPort(port));
            if (echoes)
            {
                // A device that echoes what it is sent, as a modem does.
                Write(master, ReadUntil(master, "#POTS_3C|40\n"));
            }

            // Neither silence nor an echo of its own line counts as an answer.
            Assert.False(await connecting);
            Assert.False(Scanner.Shared.IsConnected);
            Assert.Equal(PollHangUp, Poll(master, 0) & PollHangUp); // the port was closed
        }
        finally
        {
            close(master);
        }
    });

    [Fact]
    public void ConnectFindsTheStandAmongTheSerialPorts()
    {
        // The first of /dev/ttyUSB90 to 99 that does not exist, so the link does not hide a real
        // port; First throws if all ten exist.
        string link = Enumerable.Range(90, 10).Select(n => "/dev/ttyUSB" + n).First(p => !File.Exists(p));
        this.StartDevice("--link " + link);

        Assert.True(Scanner.Shared.Connect());
        Assert.Equal(link, Scanner.Shared.CurrentPortName);
        Scanner.Shared.Disconnect();
        this.StopDevice();
        // SIGTERM made the device process remove its link.
        Assert.False(File.Exists(link));
    }

    [Fact]
    public void ReconnectingToTheSameStandSucceedsAtOnce()
    {
        // One device process serves all three connections.
        string port = this.StartDevice("");
        for (int i = 0; i < 3; i++)
        {
            Assert.True(Scanner.Shared.ConnectToPort(port));
            this.StateAfter("laser_btm:off");
            Thread.Sleep(300); // the read loop is left waiting for the stand's next line
            Scanner.Shared.Disconnect();
        }
    }

    [Fact]
    public void CommandsWithTheirOwnCaseCompleteOnlyOnTheirOwnAnswer() => OnOneThread(async () =>
    {
        // The test answers as the stand, and answers ConnectToPort's Kill only once SetLaser waits.
        int master = OpenPty(out string port);
        try
        {
            Task<bool> connecting = Task.Run(() => Scanner.Shared.ConnectToPort(port));
            // Waits for ConnectToPort's first line, then gives the reply that lets it succeed.
            ReadUntil(master, "#POTS_3C|40\n");
            Write(master, "04|C3_STOP#\n");
            Assert.True(await connecting);
            // The Kill that follows the handshake ends with this line.
            ReadUntil(master, "laser_btm:off\n");

            // Each first text holds answers meant for other commands; only the second, the waiting
            // command's own, may complete it.
            await AnsweredOnlyBy(Scanner.Shared.SetLaser(LaserChoice.Top), master,
                "received_cmd:EXIT\nreceived_cmdSTOP#\nreceived_cmd_ack:laser_btm:off\n", "received_cmd_ack:laser_top:on\n");
            await AnsweredOnlyBy(Scanner.Shared.HomeHead(), master, "received_cmd_ack:head_move:set_ms:2.540\ngot_cmd: ok\n", "received_cmd_ack:head_home:call\n");
            await AnsweredOnlyBy(Scanner.Shared.ReadCalibration(), master, "SerialCam Version 2.0.0\n", "received_cmd_ack:get_cmd: Calibration\n");
        }
        finally
        {
            close(master);
        }
    });

    [Fact]
    public void KillStopsTheStandAndDisconnectFaultsTheWaitingCommand() => OnOneThread(async () =>
    {
        await this.Connect();
        await Scanner.Shared.SetLaser(LaserChoice.Top);
        // A long move; the loop waits until progress lines have moved HeadHeight.
        Task move = Scanner.Shared.MoveHead(170);
        while (Scanner.Shared.HeadHeight == 0)
        {
            await Task.Delay(5);
        }

        Scanner.Shared.Kill();
        // The device received EXIT and the head stopped short of 170.
        Assert.InRange(Head(this.StateAfter("EXIT")), 0.1, 160);
        Assert.EndsWith("laser none", this.StateAfter("laser_btm:off"));
        // Kill does not complete the waiting command; Disconnect faults it.
        Assert.False(move.IsCompleted);

        Scanner.Shared.Disconnect();
        Assert.False(Scanner.Shared.IsConnected);
        await Assert.ThrowsAsync<DisconnectionException>(() => move);
        // Commands after Disconnect throw at once.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Scanner.Shared.HomeHead());
        Scanner.Shared.Kill(); // logged, not thrown
    });

    [Fact]
    public void GetPositionAtHeightKeepsEveryWholeStep()
    {
        // Steps are 2.54 mm; 70 steps, 177.8, is the top, and every whole step maps to itself.
        for (int k = 1; k <= 70; k++)
        {
            Assert.Equal(k * 2.54, Scanner.Shared.GetPositionAtHeight(k * 2.54f), 4);
        }
    }

    [Theory]
    [InlineData(10, 7.62)]
    [InlineData(1, 2.54)]
    [InlineData(500, 177.8)]
    public void GetPositionAtHeightSnapsToStepsWithinTheHeadsRange(float millimeters, double expected)
    {
        // 10 mm is 3.94 steps and gives 3, 7.62; 1 mm still gives one step; 500 mm stops at 70
        // steps, 177.8.
        Assert.Equal(expected, Scanner.Shared.GetPositionAtHeight(millimeters), 4);
    }

    [Fact]
    public void MoveHeadSnapsToStepsAndHomeHeadReturnsToZero() => OnOneThread(async () =>
    {
        await this.Connect();

        // 10 snaps to 7.62, and the device receives that distance.
        await Scanner.Shared.MoveHead(10);
        Assert.Equal(7.62, Scanner.Shared.HeadHeight, 4);
        Assert.Equal("state head 7.620 bed 0.000 laser none", this.StateAfter("head_move:set_ms:7.620"));

        // Past HeadMax: stops at 177.8, and progress lines move HeadHeight on the way.
        List<double> heights = await Watch(Scanner.Shared.MoveHead(1000), () => Scanner.Shared.HeadHeight);
        Assert.Contains(heights, h => h > 10 && h < 175);
        Assert.Equal(177.8, Scanner.Shared.HeadHeight, 4);
        // The distance sent is 177.8 − 7.62 = 170.18, measured from where the head was.
        Assert.Equal("state head 177.800 bed 0.000 laser none", this.StateAfter("head_move:set_ms:170.180"));

        await Scanner.Shared.HomeHead();
        Assert.Equal(0, Scanner.Shared.HeadHeight);
        Assert.Equal("state head 0.000 bed 0.000 laser none", this.StateAfter("head_home:call"));

        // Single steps from home climb a step each.
        string state = null;
        for (int i = 0; i < 12; i++)
        {
            // Each call sends 2.540; twelve make 30.48.
            await Scanner.Shared.MoveHead(Scanner.MinimumHeadMovementFactor);
            state = this.StateAfter("head_move:set_ms:2.540");
        }
        Assert.Equal(30.48, Scanner.Shared.HeadHeight, 4);
        Assert.Equal("state head 30.480 bed 0.000 laser none", state);
    });

    [Fact]
    public void TheBedMovesOnlyAfterZeroOutBedAndTakesUpBacklash() => OnOneThread(async () =>
    {
        await this.Connect();
        // The bed position is unknown until ZeroOutBed.
        Assert.Throws<InvalidOperationException>(() => Scanner.Shared.BedPosition);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Scanner.Shared.MoveBed(Angle.Quarter));

        // ZeroOutBed moves −2° then +2°, ending at motor 0.
        await Scanner.Shared.ZeroOutBed();
        Assert.Equal("state head 0.000 bed -2.000 laser none", this.StateAfter("PSN-2.000"));
        Assert.Equal("state head 0.000 bed 0.000 laser none", this.StateAfter("PSN2.000"));
        Assert.Equal(Angle.Zero, Scanner.Shared.BedPosition);

        // Straight on, in motor degrees: 90° divided by the divisor of code 2.
        Scanner.Shared.Calibration.BedMotorDivisor = 1.003086419753091;
        // 90 / 1.003086419753091 = 89.723 motor degrees are sent, while BedPosition reports the 90
        // asked for.
        List<double> angles = await Watch(Scanner.Shared.MoveBed(Angle.Quarter), () => Scanner.Shared.BedPosition.Degrees);
        Assert.Contains(angles, a => a > 1 && a < 89);
        Assert.Equal(90, Scanner.Shared.BedPosition.Degrees, 9);
        Assert.Equal("state head 0.000 bed 89.723 laser none", this.StateAfter("PSN89.723"));

        // The other way, 2° past and back, so the gears stay loaded the same way.
        Scanner.Shared.Calibration.BedMotorDivisor = 1;
        // With divisor 1, −30 is sent as −32 and +2, taking the motor from 89.723 to 57.723 and
        // back to 59.723.
        await Scanner.Shared.MoveBed(Angle.FromDegrees(-30));
        Assert.Equal(60, Scanner.Shared.BedPosition.Degrees, 9);
        Assert.Equal("state head 0.000 bed 57.723 laser none", this.StateAfter("PSN-32.000"));
        Assert.Equal("state head 0.000 bed 59.723 laser none", this.StateAfter("PSN2.000"));

        // 350° is reached by going 70° back, and kept as given.
        await Scanner.Shared.MoveBedTo(Angle.FromDegrees(350));
        Assert.Equal(350, Scanner.Shared.BedPosition.Degrees, 9);
        Assert.Equal("state head 0.000 bed -12.277 laser none", this.StateAfter("PSN-72.000"));
        Assert.Equal("state head 0.000 bed -10.277 laser none", this.StateAfter("PSN2.000"));
    });

    [Fact]
    public void SetLaserAndSLSwitchOneLaserAtATime() => OnOneThread(async () =>
    {
        await this.Connect();

        await Scanner.Shared.SetLaser(LaserChoice.Bottom);
        Assert.EndsWith("laser bottom", this.StateAfter("laser_btm:on"));
        await Scanner.Shared.SetLaser(LaserChoice.Top);
        Assert.EndsWith("laser top", this.StateAfter("laser_top:on"));
        await Scanner.Shared.SetLaser(LaserChoice.None);
        Assert.EndsWith("laser none", this.StateAfter("laser_btm:off"));

        // The second SL waits at the gate until the first is answered.
        Scanner.Shared.SL(LaserChoice.Bottom);
        Scanner.Shared.SL(LaserChoice.None);
        Assert.EndsWith("laser bottom", this.StateAfter("laser_btm:on"));
        Assert.EndsWith("laser none", this.StateAfter("laser_btm:off"));
    });

    [Fact]
    public void ResetHomesZeroesTheBedTurnsTheLasersOffAndReadsTheCalibration() => OnOneThread(async () =>
    {
        await this.Connect();
        await Scanner.Shared.MoveHead(20);
        await Scanner.Shared.SetLaser(LaserChoice.Top);
        // A value the calibration read during Reset has to replace.
        Scanner.Shared.Calibration.BedOrigin = Vector3.One;

        await Scanner.Shared.Reset();

        Assert.Equal(0, Scanner.Shared.HeadHeight);
        Assert.Equal(Angle.Zero, Scanner.Shared.BedPosition);
        Assert.Equal("state head 0.000 bed 0.000 laser none", this.StateAfter("laser_btm:off"));
        this.NextDeviceLine("< get_cmd: Calibration");
        Assert.True(float.IsNaN(Scanner.Shared.Calibration.BedOrigin.X)); // the stand holds none yet
    });

    [Theory]
    [InlineData(1.0)]
    [InlineData(1.003086419753091)]
    public void SaveCalibrationStoresEveryValueOnTheStand(double divisor) => OnOneThread(async () =>
    {
        await this.Connect();
        // An empty Calibration is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => Scanner.Shared.SaveCalibration(new Calibration()));

        // Saving gets 20 seconds before the token cancels it.
        await Scanner.Shared.SaveCalibration(MakeCalibration(divisor), new CancellationTokenSource(20000).Token);
        Calibration read = Scanner.Shared.Calibration;
        // Every value in memory is overwritten, the divisor with 1.5 that neither case uses, so
        // the check below shows only what ReadCalibration brought back from the device.
        read.BedOrigin = read.BedNormal = read.LeadScrewNormal = Vector3.Zero;
        read.Laser1Origin = read.Laser1Normal = read.Laser2Origin = read.Laser2Normal = Vector3.Zero;
        read.Intrinsics = new CvMat(3, 3, MatrixType.F32C1, 0);
        read.Distortion = new CvMat(1, 8, MatrixType.F32C1, 0);
        read.BedMotorDivisor = 1.5;
        await Scanner.Shared.ReadCalibration();

        Calibration expected = MakeCalibration(divisor);
        // All 34 values compared exactly, in the order Values gives.
        Assert.Equal(Values(expected), Values(read));
        Assert.True(read.IsValid);
    });

    [Fact]
    public void ACancelledCommandClearsTheQueueAndKillsTheMotors() => OnOneThread(async () =>
    {
        await this.Connect();
        var cancellation = new CancellationTokenSource();
        Task move = Scanner.Shared.MoveHead(170, cancellation.Token);
        while (Scanner.Shared.HeadHeight == 0)
        {
            await Task.Delay(5);
        }

        // Cancelling mid-move must fault the task, clear IsBusy and send EXIT.
        cancellation.Cancel();
        // ThrowsAny also accepts TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => move);
        Assert.False(Scanner.Shared.IsBusy);
        Assert.InRange(Head(this.StateAfter("EXIT")), 0.1, 160);

        // A new command after the cancel still gets through, so nothing was left queued.
        await Scanner.Shared.HomeHead();
        Assert.Equal("state head 0.000 bed 0.000 laser none", this.StateAfter("head_home:call"));
    });

    private static Calibration MakeCalibration(double divisor)
    {
        var c = new Calibration
        {
            BedOrigin = new Vector3(1.5f, 95.25f, -412.125f),
            BedNormal = new Vector3(0.0625f, 0.9375f, 0.34375f),
            LeadScrewNormal = new Vector3(0.03125f, 0.96875f, 0.25f),
            Laser1Origin = new Vector3(-120.5f, 180.75f, -330.5f),
            Laser1Normal = new Vector3(0.875f, -0.015625f, 0.484375f),
            Laser2Origin = new Vector3(120.5f, 180.75f, -330.5f),
            Laser2Normal = new Vector3(-0.875f, -0.015625f, 0.484375f),
            BedMotorDivisor = divisor,
        };
        // OpenCV's camera matrix layout: fx and fy on the diagonal, cx and cy in the last column.
        c.Intrinsics[0, 0] = 1402.375;
        c.Intrinsics[1, 1] = 1401.8125;
        c.Intrinsics[0, 2] = 640.0625;
        c.Intrinsics[1, 2] = 360.75;
        // OpenCV's eight-coefficient order k1, k2, p1, p2, k3, k4, k5, k6, matching Values.
        double[] distortion = { 0.1025, -0.2375, 0.0015, -0.00125, 0.03125, 0.5, -0.0625, 0.0078125 };
        for (int i = 0; i < 8; i++)
        {
            c.Distortion[i] = distortion[i];
        }
        return c;
    }

    private static double[] Values(Calibration c)
    {
        var vectors = new[] { c.BedOrigin, c.BedNormal, c.LeadScrewNormal, c.Laser1Origin, c.Laser1Normal, c.Laser2Origin, c.Laser2Normal };
        // 7 vectors of 3, 12 camera values and the divisor: 34 numbers.
        return vectors.SelectMany(v => new double[] { v.X, v.Y, v.Z })
            .Concat(new[] { c.Fx, c.Fy, c.Cx, c.Cy, c.K1, c.K2, c.P1, c.P2, c.K3, c.K4, c.K5, c.K6 }.Select(f => (double)f))
            .Concat(new[] { c.BedMotorDivisor }).ToArray();
    }

    /// <summary>
    /// The values a getter takes while the task runs.
    /// </summary>
    private static async Task<List<double>> Watch(Task task, Func<double> value)
    {
        var seen = new List<double>();
        // Sampled every 5 ms; a task finished before the first check gives an empty list.
        while (!task.IsCompleted)
        {
            seen.Add(value());
            await Task.Delay(5);
        }
        // Awaiting the finished task rethrows its exception.
        await task;
        return seen;
    }

    /// <summary>
    /// Runs a test on one thread with a SynchronizationContext, as the program runs commands on its
    /// UI thread: awaits come back to it, never to the thread that reads the port (SL blocks its
    /// caller until that thread has read the answer).
    /// </summary>
    private static void OnOneThread(Func<Task> test)
    {
        var context = new QueueContext();
        SynchronizationContext previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            // The test runs here until its first await; every continuation after that comes
            // through the queue.
            Task task = test();
            while (!task.IsCompleted)
            {
                // The 10 ms wait lets the loop see the task complete even when nothing is posted.
                if (context.Queue.TryTake(out Tuple<SendOrPostCallback, object> post, 10)) post.Item1(post.Item2);
            }
            // GetResult rethrows the test's own exception, not an AggregateException.
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    private sealed class QueueContext : SynchronizationContext
    {
        public readonly BlockingCollection<Tuple<SendOrPostCallback, object>> Queue = new BlockingCollection<Tuple<SendOrPostCallback, object>>();

        /// <summary>
        /// Only Post queues; Send keeps the base behaviour of running at once.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => this.Queue.Add(Tuple.Create(d, state));
    }

    /// <summary>
    /// The other answer must leave the waiting command waiting; its own answer completes it.
    /// </summary>
    private static async Task AnsweredOnlyBy(Task command, int master, string other, string own)
    {
        Write(master, other);
        // 100 ms for a wrong completion to show.
        await Task.Delay(100);
        Assert.False(command.IsCompleted);
        Write(master, own);
        // A command that never completes fails the assertion after 5 s instead of hanging.
        Assert.Same(command, await Task.WhenAny(command, Task.Delay(5000)));
        await command;
    }

    /// <summary>
    /// A pseudo-terminal's master side, for the test to play a device on; port is its slave.
    /// </summary>
    private static int OpenPty(out string port)
    {
        int master = posix_openpt(2 | 256); // O_RDWR | O_NOCTTY
        // The slave side can be opened only after grantpt and unlockpt succeed.
        Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
        // ptsname's buffer is static, so the name is copied at once.
        port = Marshal.PtrToStringAnsi(ptsname(master));
        return master;
    }

    private static string ReadUntil(int master, string text)
    {
        var received = new StringBuilder();
        var buffer = new byte[256];
        // Reading stops when the text has arrived or after 2 s of silence; what arrived is
        // returned either way.
        while (!received.ToString().Contains(text) && Poll(master, 2000) != 0)
        {
            received.Append(Encoding.ASCII.GetString(buffer, 0, read(master, buffer, (IntPtr)buffer.Length)));
        }
        return received.ToString();
    }

    private static void Write(int master, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        write(master, bytes, (IntPtr)bytes.Length);
    }

    /// <summary>
    /// "state head 7.620 bed …" gives 7.62.
    /// </summary>
    private static double Head(string state) => double.Parse(state.Split(' ')[2], CultureInfo.InvariantCulture);

    private async Task Connect()
    {
        Assert.True(Scanner.Shared.ConnectToPort(this.StartDevice("")));
        this.StateAfter("laser_btm:off");
        // Its answer comes after the ones to ConnectToPort's Kill, so none of those is left to
        // complete a later command.
        await Scanner.Shared.ReadFirmwareVersion();
    }

    private string StartDevice(string options)
    {
        var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scanner-device"), "--speed 20 " + options)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        this.device = Process.Start(start);
        this.device.OutputDataReceived += (sender, e) =>
        {
            if (e.Data != null) this.deviceLines.Add(e.Data);
        };
        this.device.BeginOutputReadLine();
        // The device announces its port as "port " and the path; lines before it are dropped.
        return this.NextDeviceLine("port ").Substring(5);
    }

    private void StopDevice()
    {
        if (this.device == null) return;
        kill(this.device.Id, 15); // SIGTERM: the stand-in removes its link
        this.device.WaitForExit(5000);
        this.device = null;
    }

    private string NextDeviceLine(string prefix)
    {
        while (this.deviceLines.TryTake(out string line, 5000))
        {
            // Lines without the prefix are dropped; each wait allows 5 s.
            if (line.StartsWith(prefix)) return line;
        }
        throw new TimeoutException("The stand-in printed no line starting with " + prefix);
    }

    /// <summary>
    /// The stand's state that the stand-in printed after it received the line (a NUL shows as @).
    /// </summary>
    private string StateAfter(string received)
    {
        this.NextDeviceLine("< " + received);
        return this.NextDeviceLine("state ");
    }

    /// <summary>
    /// POLLHUP on Linux; it shows in Revents even though only input is asked for.
    /// </summary>
    private const short PollHangUp = 0x10;

    private static short Poll(int fd, int milliseconds)
    {
        // Events 1 is POLLIN.
        var p = new PollFd { Fd = fd, Events = 1 };
        poll(ref p, 1, milliseconds);
        return p.Revents;
    }

    /// <summary>
    /// Matches C's struct pollfd: an int and two shorts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern int read(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc")] private static extern int write(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc")] private static extern int poll(ref PollFd fd, uint count, int milliseconds);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern int kill(int pid, int signal);
}
