/*
 * Drives a serial-connected scanning stand. It finds the device by handshake, runs a background
 * loop that reads the stand's text lines, and offers a one-at-a-time command channel in which each
 * sent line waits for a matching acknowledgement. ProcessLine routes every received line:
 * acknowledgements go to handlers that SendCommand registers, progress lines feed the current
 * move's sink, and keyed value lines fill the in-memory Calibration. Head, bed, laser and homing
 * methods build on SendCommand and update HeadHeight and the bed angle once acknowledged; bed
 * moves need ZeroOutBed first. Triangulate turns laser-lit image points into 3D points in the
 * bed's frame from the calibration, head height and bed angle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Collections.Generic;
using FENVOTRO.Util;
using FENVOTRO.Util.Primitives;
using OpenCvSharp;
using OpenTK;

namespace FENVOTRO.Scanner
{
    public sealed class Scanner
    {
        /// <summary>
        /// Apart from its name, this value is the serial read and write timeout set in
        /// ConnectToPort and the longest time Disconnect waits for the read loop to stop.
        /// </summary>
        public const int BedRampUpMilliseconds = 500;
        public const double BedDegreesPerSecond = 6;
        public const double BedRevolutionsPerSecond = 1.0 / 60.0;
        public static readonly Angle BedRampUpGap = Angle.FromDegrees(5);
        public static readonly Angle BedMoveMin = Angle.FromDegrees(0.125);

        public const double HeadMillimetersPerSecond = 10.0;

        /// <summary>
        /// 2.54 mm, one head step; HeadMax is 70 steps, 177.8 mm, the upper clamp used by
        /// GetPositionAtHeight.
        /// </summary>
        public const float HeadMin = 25.4f / 10;
        public const float HeadMax = HeadMin * 70;
        public const float HeadEffectiveRange = 175.26001f;

        /// <summary>
        /// The head moves in whole multiples of this 2.54 mm step; GetPositionAtHeight rounds to it
        /// and also uses it as the lower clamp.
        /// </summary>
        public const float MinimumHeadMovementFactor = 1.0f * 2.54f;

        /// <summary>
        /// The constructor is private, so this is the only instance, and all connection, queue and
        /// position state below belongs to it.
        /// </summary>
        public static readonly Scanner Shared = new Scanner();
        private string guid;
        private float headHeight;
        private Version firmwareVersion;

        public static readonly Version MinFirmwareVersion = new Version(2, 0, 0);

        public static readonly Angle MaxBacklash = Angle.FromDegrees(1);
        /// <summary>
        /// Twice the 1° backlash, so 2°: MoveBed and ZeroOutBed overshoot by this much and come
        /// back, so the drive finishes in a known direction.
        /// </summary>
        public static readonly Angle BacklashCompensation = 2.0 * MaxBacklash;

        public const string HandshakeString = "3C|40";

        /// <summary>
        /// One permit: SendCommand takes it before writing and gives it back when the
        /// acknowledgement arrives or the write fails, so at most one command is outstanding;
        /// IsBusy reads its count.
        /// </summary>
        private SemaphoreQueue availCmds = new SemaphoreQueue(1, 1);
        /// <summary>
        /// Serialises writes to the port among SendCommand, Kill and the handshake in PortAllowed.
        /// </summary>
        private readonly object portLock = new object();
        /// <summary>
        /// NaN until ZeroOutBed sets it to zero, then kept up to date by MoveBed and MoveBedTo.
        /// </summary>
        private Angle bedPosition = Angle.FromDegrees(double.NaN);
        private Calibration currentCalibration = new Calibration();
        /// <summary>
        /// Multicast delegate that ProcessLine invokes with each acknowledgement text; every
        /// pending SendCommand adds one handler and removes it once its reply matches.
        /// </summary>
        private ResponseHandler receivedCMD;
        /// <summary>
        /// 0 means backlash isn't mitigated; otherwise +1 or -1, the direction in which the bed
        /// last finished a move, and so the direction whose moves need no compensation.
        /// </summary>
        private int backlashMitigated = 0;
        /// <summary>
        /// Sink for the move in progress, fed by T:/B: lines; set by MoveHead and MoveBed and null
        /// between moves.
        /// </summary>
        private IProgress<float> progress;
        private SerialPort port;
        /// <summary>
        /// Completion of the most recently sent command, kept so Disconnect can fault it with a
        /// DisconnectionException.
        /// </summary>
        private TaskCompletionSource<bool> readinessSource;
        /// <summary>
        /// Starts set because no reader runs yet; ConnectToPort resets it before starting ReadLines
        /// and the loop sets it on exit, which is what Disconnect waits on.
        /// </summary>
        private readonly ManualResetEventSlim readerStopped = new ManualResetEventSlim(true);

        /// <summary>
        /// Decimal places used when formatting head and bed moves and when rounding a bed move's
        /// degrees.
        /// </summary>
        public const int MovementCommandPrecision = 3;

        /// <summary>
        /// Prevents a default instance of the <see cref="Scanner"/> class from being created.
        /// </summary>
        private Scanner()
        {
        }

        /// <summary>
        /// Gets a value indicating whether there is an open <see cref="SerialPort"/>.
        /// </summary>
        /// <value><c>true</c> if open is connected; otherwise, <c>false</c>.</value>
        public bool IsConnected => this.port != null ? this.port.IsOpen : false;

        /// <summary>
        /// Gets a value indicating whether any commands are executing, or have yet to finish executing.
        /// </summary>
        /// <value><c>true</c> if is busy; otherwise, <c>false</c>.</value>
        public bool IsBusy => this.availCmds.CurrentCount != 1;

        /// <summary>
        /// Gets the position of the bed as the amount it has rotated from its origin.
        /// </summary>
        /// <value>The position of the bed.</value>
        public Angle BedPosition
        {
            get
            {
                // Before ZeroOutBed, and during MoveBed's two-leg compensated moves, the flag is 0
                // and the stored angle isn't meaningful, so reading it throws.
                if (!this.BacklashMitigated)
                {
                    throw new InvalidOperationException("You must mitigate backlash.");
                }

                return this.bedPosition;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="Scanner"/> has completed its
        /// backlash zeroing procedure. This must be completed after every restart.
        /// </summary>
        /// <value><c>true</c> if backlash mitigated; otherwise, <c>false</c>.</value>
        public bool BacklashMitigated => this.backlashMitigated != 0;

        /// <summary>
        /// Filled from the text after 'AMRN:' on a received line, trailing whitespace removed; null
        /// until such a line arrives.
        /// </summary>
        public string GUID
        {
            get => guid;
            private set => guid = value;
        }

        /// <summary>
        /// Millimetres above home as last known: zero after HomeHead, moved by progress reports
        /// during MoveHead and set to the snapped target after its acknowledgement.
        /// </summary>
        public float HeadHeight
        {
            get => headHeight;
            private set => headHeight = value;
        }

        /// <summary>
        /// The in-memory calibration that ProcessLine fills field by field from received lines and
        /// that Triangulate reads; SaveCalibration copies values into it rather than replacing the
        /// object.
        /// </summary>
        public Calibration Calibration
        {
            get => currentCalibration;
            private set => currentCalibration = value;
        }

        public string CurrentPortName => port?.PortName;

        /// <summary>
        /// Set when a 'SerialCam Version' line with a parsable trailing version arrives; null
        /// before that.
        /// </summary>
        public Version FirmwareVersion
        {
            get => firmwareVersion;
            private set => firmwareVersion = value;
        }

        /// <summary>
        /// Attempts to connect to any available Kinect stand by going through each available serial
        /// port on the computer until the device validates a handshake check.
        /// </summary>
        /// <returns><c>true</c>, if a valid Kinect stand was found, <c>false</c> otherwise.</returns>
        public bool Connect()
        {
            // An already open connection is kept, and no ports are scanned.
            if (this.IsConnected) return true;

            string[] ports = SerialPort.GetPortNames();
            // The first port whose handshake succeeds wins; later ports aren't opened.
            foreach (string port in ports)
            {
                if (this.ConnectToPort(port))
                {
                    return true;
                }
            }

            Logger.Log("Could not find a Kinect stand on any of these ports: " + string.Join(", ", ports), LogLevel.Warning);
            return false;
        }

        /// <summary>
        /// Establishes a connection to a serial port located at a specific path.
        /// </summary>
        /// <param name="name">Path to port.</param>
        /// <returns>Success or failure.</returns>
        public bool ConnectToPort(string name)
        {
            // 115200 baud with DTR raised and newline-terminated ASCII lines; the 500 ms read
            // timeout bounds how long PortAllowed waits for a handshake reply.
            var port = new SerialPort(
                name,
                115200)
            {
                DtrEnable = true,
                ReadTimeout = BedRampUpMilliseconds,
                WriteTimeout = BedRampUpMilliseconds,
                Encoding = Encoding.ASCII,
                NewLine = "\n"
            };

            try
            {
                port.Open();
            }
            catch (Exception e)
            {
                Logger.Log($"Cannot open port {name}", e, LogLevel.Error);
                return false;
            }

            // The handshake runs before ReadLines starts, so its synchronous ReadLine has the port
            // to itself.
            if (PortAllowed(port))
            {
                Logger.Log("Valid device detected on port " + name, LogLevel.Debug);
                this.port = port;
                this.port.ErrorReceived += this.PortErrored;
                // Reset before the loop starts, so a Disconnect that follows waits for this
                // reader.
                this.readerStopped.Reset();
                _ = Task.Run(() => this.ReadLines());
                // Motors and lasers are stopped at once so the stand starts from a known state
                // after connecting.
                Kill();
                return true;
            }
            else
            {
                Logger.Log("Not a Kinect stand: " + name, LogLevel.Debug);
                // A port that fails the handshake is closed before the next candidate is tried.
                port.Close();
                return false;
            }
        }

        /// <summary>
        /// Any serial error reported by the port ends the connection; Disconnect then faults the
        /// pending command.
        /// </summary>
        private void PortErrored(object sender, SerialErrorReceivedEventArgs e)
        {
            Logger.LogAndReport($"Serial port received error: {e.EventType}.", LogLevel.Warning);
            this.Disconnect();
        }

        /// <summary>
        /// async void: an exception thrown here can't be awaited by the caller. The loop ends after
        /// the line that follows Disconnect's clearing of the port. Only IOException, and the
        /// ObjectDisposedException or TimeoutException that Mono's port raises once it is closed
        /// or the stand stays silent past ReadTimeout, end it quietly; an exception from
        /// ProcessLine escapes.
        /// </summary>
        private async void ReadLines()
        {
            if (this.port == null || !this.port.IsOpen)
            {
                throw new InvalidOperationException("Cannot read from a closed port.");
            }

            // leaveOpen is true, so disposing the reader in finally leaves the port for Disconnect
            // to close.
            StreamReader reader = new StreamReader(this.port.BaseStream, this.port.Encoding, false, 1024, true);

            try
            {
                string line;
                try
                {
                    // The port field is checked before each read; Disconnect clears it, so the
                    // loop exits once the read in progress returns.
                    while (this.port != null && (line = await reader.ReadLineAsync()) != null)
                    {
                        this.ProcessLine(line);
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is TimeoutException)
                {
                    Logger.LogAndReport(e, LogLevel.Warning);
                }
            }
            finally
            {
                reader?.Dispose();
                // Releases Disconnect's wait however the loop ended.
                this.readerStopped.Set();
            }
        }

        public void Disconnect()
        {
            if (this.port != null)
            {
                this.port.ErrorReceived -= this.PortErrored;
            }
            // The read loop ends at the stand's next line or at the read timeout. Under Mono a
            // read left pending by Close would take the next port's first bytes once that port
            // reuses the file descriptor.
            SerialPort closing = this.port;
            this.port = default;
            this.readerStopped.Wait(BedRampUpMilliseconds);
            closing?.Close();
            // Clears the command queue and faults the last sent command's task, so a caller
            // awaiting it gets a DisconnectionException instead of waiting for a reply that can't
            // come; a task already finished is left as it is.
            this.availCmds.Clear();
            this.readinessSource?.TrySetException(new DisconnectionException());
            Logger.Log("Disconnected.", LogLevel.Debug);
        }

        private delegate void ResponseHandler(string line);

        /// <summary>
        /// Adds a listener without a lock: it builds the combined delegate from a snapshot and
        /// swaps it in only if the field still holds that snapshot, retrying otherwise, so a
        /// concurrent hook or unhook on another thread isn't lost.
        /// </summary>
        private void HookReceivedCommand(ResponseHandler listener)
        {
            var receivedCMD = this.receivedCMD;
            ResponseHandler targetOld;
            ResponseHandler hooked;
            do
            {
                targetOld = receivedCMD;
                hooked = (ResponseHandler)Delegate.Combine(targetOld, listener);
                receivedCMD = Interlocked.CompareExchange(ref this.receivedCMD, hooked, targetOld);
            } while (receivedCMD != targetOld);
        }

        /// <summary>
        /// Same compare-and-swap retry as HookReceivedCommand, removing the listener; removing one
        /// that isn't attached leaves the delegate unchanged.
        /// </summary>
        private void UnhookReceivedCommand(ResponseHandler listener)
        {
            var receivedCMD = this.receivedCMD;
            ResponseHandler targetOld;
            ResponseHandler unhooked;
            do
            {
                targetOld = receivedCMD;
                unhooked = (ResponseHandler)Delegate.Remove(targetOld, listener);
                receivedCMD = Interlocked.CompareExchange(ref this.receivedCMD, unhooked, targetOld);
            } while (receivedCMD != targetOld);
        }

        /// <summary>
        /// Runs on the read loop for every line. Acknowledgement lines are cut down to their text
        /// and passed to the handlers; other lines update progress, firmware version, GUID or one
        /// calibration field.
        /// </summary>
        private void ProcessLine(string line)
        {
            if (line.StartsWith("kinect_backlash_handler:"))
            {
                Logger.LogAndReport(new Exception($"Received duplicate received_cmd_ack") { Data = { { "string", line } } }, LogLevel.Debug);
                // The rewritten line is then handled exactly like an acknowledgement by the branch
                // below.
                line = line.Replace("kinect_backlash_handler:", "received_cmd_ack:");
            }
            if (line.StartsWith("received_cmd_ack:"))
            {
                // 17 is the length of 'received_cmd_ack:'; handlers see only the trimmed command
                // text, e.g. 'laser_btm:on'.
                string message = line.Substring(17).Trim();
                this.receivedCMD?.Invoke(message);
                return;
            }
            else if (line.StartsWith("got_cmd:"))
            {
                // Unlike the branch above, the handler text keeps a 'received_cmd_ack: ' prefix in
                // front of the trimmed rest.
                string message = "received_cmd_ack: " + line.Substring(8).Trim();
                this.receivedCMD?.Invoke(message);
                return;
            }
            else if (line.StartsWith("T:") || line.StartsWith("B:"))
            {
                try
                {
                    // The number after the two-character prefix is scaled by 1/10000 into a move
                    // fraction: 'T:5000' reports 0.5, which MoveHead or MoveBed maps onto the
                    // position.
                    float angle = float.Parse(line.Substring(2), CultureInfo.InvariantCulture);
                    this.progress?.Report(angle / 10000f);
                }
                catch (Exception e)
                {
                    Logger.LogAndReport("Received invalid line: " + line + " caused by", e, LogLevel.Warning);
                }
            }
            else if (line.Contains("SerialCam Version"))
            {
                // The version is the text after the last space; on success, handlers also receive
                // 'got_cmd: HandShake' as if it were an acknowledgement.
                if (Version.TryParse(line.Substring(line.LastIndexOf(" ") + 1), out Version version))
                {
                    this.FirmwareVersion = version;
                    Logger.Log(string.Format("Connected to KS firmware version {0}", version), LogLevel.Debug);
                    this.receivedCMD?.Invoke("got_cmd: HandShake");
                }
                else
                {
                    Logger.LogAndReport(new Exception("Unexpected/invalid version string")
                    { Data = { { "string", line } } }, LogLevel.Warning);
                }
            }
            else if (line.StartsWith("bed_origin_x:"))
            {
                // Each calibration line sets one component; an unparsable value stores NaN rather
                // than keeping the old value.
                this.Calibration.BedOrigin.X = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("bed_origin_y:"))
            {
                this.Calibration.BedOrigin.Y = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("bed_origin_z:"))
            {
                this.Calibration.BedOrigin.Z = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("bed_normal_x:"))
            {
                this.Calibration.BedNormal.X = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("bed_normal_y:"))
            {
                this.Calibration.BedNormal.Y = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("bed_normal_z:"))
            {
                this.Calibration.BedNormal.Z = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("lead_screw_normal_x:"))
            {
                this.Calibration.LeadScrewNormal.X = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("lead_screw_normal_y:"))
            {
                this.Calibration.LeadScrewNormal.Y = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("lead_screw_normal_z:"))
            {
                this.Calibration.LeadScrewNormal.Z = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("laser_1_normal_x:"))
            {
                this.Calibration.Laser1Normal.X = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("laser_1_normal_y:"))
            {
                this.Calibration.Laser1Normal.Y = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("laser_1_normal_z:"))
            {
                this.Calibration.Laser1Normal.Z = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("laser_1_origin_x:"))
            {
                this.Calibration.Laser1Origin.X = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("laser_1_origin_y:"))
            {
                this.Calibration.Laser1Origin.Y = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("laser_1_origin_z:"))
            {
                this.Calibration.Laser1Origin.Z = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("laser_2_normal_x:"))
            {
                this.Calibration.Laser2Normal.X = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("laser_2_normal_y:"))
            {
                this.Calibration.Laser2Normal.Y = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("laser_2_normal_z:"))
            {
                this.Calibration.Laser2Normal.Z = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("laser_2_origin_x:"))
            {
                this.Calibration.Laser2Origin.X = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("laser_2_origin_y:"))
            {
                this.Calibration.Laser2Origin.Y = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("laser_2_origin_z:"))
            {
                this.Calibration.Laser2Origin.Z = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("intrinsics_3_3_m11"))
            {
                // Only the focal lengths and principal point of the 3×3 camera matrix are
                // received; other entries keep whatever Calibration.Intrinsics already holds.
                this.Calibration.Intrinsics[0, 0] = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("intrinsics_3_3_m22"))
            {
                this.Calibration.Intrinsics[1, 1] = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("intrinsics_3_3_m13"))
            {
                this.Calibration.Intrinsics[0, 2] = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("intrinsics_3_3_m23"))
            {
                this.Calibration.Intrinsics[1, 2] = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("distortion_5_1_m11"))
            {
                // The five 5×1 entries fill Distortion[0..4] and the three 8×1 entries fill
                // Distortion[5..7].
                this.Calibration.Distortion[0] = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("distortion_5_1_m21"))
            {
                this.Calibration.Distortion[1] = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("distortion_5_1_m31"))
            {
                this.Calibration.Distortion[2] = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("distortion_5_1_m41"))
            {
                this.Calibration.Distortion[3] = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("distortion_5_1_m51"))
            {
                this.Calibration.Distortion[4] = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("distortion_8_1_m11"))
            {
                this.Calibration.Distortion[5] = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("distortion_8_1_m21"))
            {
                this.Calibration.Distortion[6] = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("distortion_8_1_m31"))
            {
                this.Calibration.Distortion[7] = ParseFloatFromLine(line);
            }
            else if (line.StartsWith("bed_motor_divisor"))
            {
                // The stand sends an enumerated value: 2 selects the 1.003086419753091 ratio that
                // SendMovement divides by, and any other value selects 1. SaveCalibration sends
                // this enumeration back in the same way.
                int divisorEnum = (int)ParseFloatFromLine(line);
                this.Calibration.BedMotorDivisor = divisorEnum == 2 ? 1.003086419753091 : 1;
            }
            else if (line.StartsWith("AMRN:") && line.Length > 5)
            {
                // A line holding only 'AMRN:' leaves GUID unchanged.
                this.GUID = line.Substring(5).TrimEnd();
            }
            else if (line.StartsWith("got_cmd:"))
            {
                this.receivedCMD?.Invoke("get_cmd: Calibration");
            }
            else if (!line.StartsWith("received_cmd:") &&
                !line.StartsWith("received_cmdSTOP#") &&
                !new Regex(@"^[-\d]").IsMatch(line) &&
                !line.StartsWith("ready") &&
                !(line == "hello") &&
                !line.StartsWith("absolute:") &&
                !(line == new string("#POTS_3C|40".Reverse().ToArray())) &&
                !line.StartsWith("action:") &&
                !line.StartsWith("sa r ") &&
                !line.StartsWith("var trigString ") &&
                !line.StartsWith("ignored_4:") &&
                !line.StartsWith("ignored_5:") &&
                !line.StartsWith("ignored_6:") &&
                !line.StartsWith("ignored_7:") &&
                !line.StartsWith("ignored_8:") &&
                !line.StartsWith("ignored_9:") &&
                !string.IsNullOrEmpty(line))
            {
                // Known chatter is dropped silently, including lines starting with a digit or '-',
                // empty lines and the reversed handshake probe; anything else is reported at Debug
                // level with the line attached.
                Logger.LogAndReport(new Exception("Received unknown string: " + line)
                { Data = { { "string", line } } }, LogLevel.Debug);
            }
        }

        /// <summary>
        /// Skips the key up to its ':' and then reads the longest leading run of digits, '-'
        /// and '.'. It returns NaN, not an exception, when that run doesn't parse.
        /// </summary>
        private float ParseFloatFromLine(string line)
        {
            // Example: 'bed_origin_x:-3.25 mm' leaves '-3.25 mm', the scan stops at the space and
            // -3.25 is parsed. With no ':' in the line, IndexOf gives -1 and the scan starts at
            // index 0.
            string newSubstr = line.Substring(line.IndexOf(':') + 1);

            int strEnd = newSubstr.Length;
            for (int i = 0; i < newSubstr.Length; i++)
            {
                // Digits, '-' and '.' may appear anywhere in the run, so '1.2.3' or '3-4' is kept
                // whole and then fails to parse, giving NaN.
                if (newSubstr[i] != '-' && newSubstr[i] != '.')//valid decimal float chars
                {
                    if (newSubstr[i] < '0' || newSubstr[i] > '9')
                    {
                        strEnd = i;
                        break;
                    }
                }
            }

            newSubstr = newSubstr.Substring(0, strEnd);

            try
            {
                return float.Parse(newSubstr, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Logger.Log("Cannot parse angle value in line " + line, e, LogLevel.Warning);
                return float.NaN;
            }
        }

        /// <summary>
        /// Sends a handshake request and a probe line, then reads one reply synchronously; the port
        /// counts as the stand only if the reply is the probe reversed character by character. Any
        /// failure, including the 500 ms read timeout, returns false instead of throwing.
        /// </summary>
        private bool PortAllowed(SerialPort port)
        {
            try
            {
                lock (this.portLock)
                {
                    port.WriteLine("got_cmd: HandShake");
                    port.WriteLine("#POTS_3C|40");
                    string response = port.ReadLine().TrimEnd();
                    bool expected = response == new string("#POTS_3C|40".Reverse().ToArray());
                    if (!expected)
                    {
                        Logger.Log("Ignoring KS candidate " + port.PortName + " with response " + response, LogLevel.Debug);
                    }

                    return expected;
                }
            }
            catch (TimeoutException)
            {
                Logger.Log($"Received {nameof(TimeoutException)}", LogLevel.Info);
                return false;
            }
            catch (Exception e)
            {
                Logger.Log("Received an exception while firing get_cmd", e, LogLevel.Info);
                return false;
            }
        }

        /// <summary>
        /// Each undistorted pixel's camera ray is intersected with the chosen laser's plane,
        /// shifted by the head height along the lead screw and turned into the bed's frame. The
        /// result has the input's length; a point dropped by the bed filter leaves its slot at the
        /// element type's default. Throws if the calibration isn't valid or laser is None.
        /// </summary>
        public Point3D[] Triangulate(Position2D[] imagePoints, float headHeight, Angle bedPos, LaserChoice laser)
        {
            if (!this.Calibration.IsValid)
            {
                throw new Exception("Calibration is not valid. Please calibrate the Kinect Stand first.");
            }
            Position2D[] undistortedImagePoints = this.UndistortPoints(imagePoints);

            CvMat intrinsics = this.Calibration.Intrinsics;
            // fx and fy are the focal lengths and cx and cy the principal point, in pixels.
            float fx = (float)intrinsics[0, 0];
            float fy = (float)intrinsics[1, 1];
            float cx = (float)intrinsics[0, 2];
            float cy = (float)intrinsics[1, 2];

            Vector3 pointOnLaser;
            Vector3 laserNormal;

            switch (laser)
            {
                case LaserChoice.Bottom:
                    pointOnLaser = this.Calibration.Laser1Origin;
                    laserNormal = this.Calibration.Laser1Normal;
                    break;
                case LaserChoice.Top:
                    pointOnLaser = this.Calibration.Laser2Origin;
                    laserNormal = this.Calibration.Laser2Normal;
                    break;
                default:
                    throw new ArgumentException("Can't triangulate a None laser.");
            }

            Vector3 leadScrewNormal = this.Calibration.LeadScrewNormal;
            // Y and Z of the stored directions are negated; RotateWithBed does the same to the bed
            // normal and origin, so every vector here is in the same flipped frame.
            leadScrewNormal.Y *= -1;
            leadScrewNormal.Z *= -1;
            laserNormal.Y *= -1;
            laserNormal.Z *= -1;

            // Both ends of each point's normal are turned, so the bed origin's shifts cancel; the
            // laser's end is the same for every point.
            Vector3 pointOnLaserOnBed = RotateWithBed(pointOnLaser, bedPos);
            Point3D[] triangulated = new Point3D[undistortedImagePoints.Length];
            for (int i = 0; i < undistortedImagePoints.Length; i++)
            {
                Position2D point = undistortedImagePoints[i];

                // Pixel to normalised direction: with fx = 500 and cx = 320, X = 420 gives x =
                // 0.2. Y is taken as cy minus the pixel row, so rows growing downward map to y
                // growing upward, and the ray points along -Z.
                float x = (point.X - cx) / fx;
                float y = (cy - point.Y) / fy;
                Vector3 ray = new Vector3(x, y, -1);

                // Ray–plane intersection: the distance along the ray at which the point lies on the
                // laser plane. A ray parallel to the plane divides by zero.
                float depth = Vector3.Dot(pointOnLaser, laserNormal) / Vector3.Dot(ray, laserNormal);
                // Scaling the ray by that distance gives the lit point relative to the camera.
                Vector3 v = ray * depth;
                // The head's offset along the flipped lead-screw direction, headHeight millimetres
                // long, is added.
                v = v + leadScrewNormal * headHeight;

                v = RotateWithBed(v, bedPos);
                Vector3 normal = pointOnLaserOnBed - v;

                // Points with Y at or below zero, or more than 130 from the bed axis in the X–Z
                // plane, are dropped.
                if (v.Y <= 0 ||
                    Math.Sqrt((v.X * v.X) + (v.Z * v.Z)) > 130)
                {
                    // If the value is off the bed, card it.
                    continue;
                }

                // The stored normal points from the surface point toward the laser's origin and is
                // normalised; colours come from the undistorted point.
                Point3D point3D = new Point3D(
                    v.X, v.Y, v.Z,
                    normal.X, normal.Y, normal.Z,
                    point.Color[0], point.Color[1], point.Color[2], -1);
                point3D.NormalizeNormal();
                triangulated[i] = point3D;
            }

            return triangulated;
        }

        /// <summary>
        /// Rotates pos by bedPos about the bed's axis, the line through BedOrigin along BedNormal,
        /// then tilts everything so BedNormal lines up with +Y and moves the tilted origin to zero.
        /// The result is in a frame whose Y axis is the bed's axis and whose origin is the bed
        /// origin.
        /// </summary>
        private Vector3 RotateWithBed(Vector3 pos, Angle bedPos)
        {
            Vector3 bedNormal = this.Calibration.BedNormal;
            Vector3 bedOrigin = this.Calibration.BedOrigin;
            bedNormal.Y *= -1;
            bedNormal.Z *= -1;
            bedOrigin.Y *= -1;
            bedOrigin.Z *= -1;

            // The dot product is the tilt's cosine only when BedNormal has unit length; a normal
            // longer than 1 can push it past 1, and Acos then gives NaN.
            float fromYToBedAngle = (float)Math.Acos(Vector3.Dot(bedNormal, Vector3.UnitY));
            // Rotating about cross(normal, Y) by that angle carries the normal onto +Y.
            Matrix4 fromBedToYMat = Matrix4.CreateFromAxisAngle(Vector3.Cross(bedNormal, Vector3.UnitY), fromYToBedAngle);
            Vector3 tBedOrigin = Vector3.TransformPosition(bedOrigin, fromBedToYMat);

            Matrix4 bedRotationMat = Matrix4.CreateFromAxisAngle(bedNormal, (float)bedPos.Radians);
            // Subtracting and re-adding the origin makes the turn happen about the bed's own axis
            // rather than about the camera origin.
            pos -= bedOrigin;
            pos = Vector3.TransformPosition(pos, bedRotationMat);
            pos += bedOrigin;

            pos = Vector3.TransformPosition(pos, fromBedToYMat);
            pos -= tBedOrigin;

            return pos;
        }

        /// <summary>
        /// Removes lens distortion with OpenCV and returns pixel coordinates again. Null or empty
        /// input gives an empty array; if OpenCV throws, the failure is reported and the input
        /// positions come back as new points built from X and Y only.
        /// </summary>
        private Position2D[] UndistortPoints(Position2D[] in2dOrig)
        {
            Position2D[] out2dOrig = new Position2D[in2dOrig?.Length ?? 0];
            if (in2dOrig == null || in2dOrig.Length == 0)
            {
                return out2dOrig;
            }

            CvMat inPoints  = new CvMat(in2dOrig.Length, 1, MatrixType.F32C2);
            CvMat outPoints = new CvMat(in2dOrig.Length, 1, MatrixType.F32C2);
            for (int i = 0; i < in2dOrig.Length; i++)
            {
                Position2D point = in2dOrig[i];
                inPoints[i] = new CvScalar(point.X, point.Y);
            }

            try
            {
                // With identity rectification and projection matrices, OpenCV returns normalised
                // coordinates; the loop below multiplies by the focal lengths and adds the
                // principal point to get back to pixels.
                Cv.UndistortPoints(
                    inPoints,
                    outPoints,
                    this.Calibration.Intrinsics,
                    this.Calibration.Distortion,
                    CvMat.Identity(3, 3, MatrixType.F32C1),
                    CvMat.Identity(3, 3, MatrixType.F32C1));
            }
            catch (Exception e)
            {
                e.Data.Add("in2dOrig", string.Join(", ", in2dOrig.Select(p => string.Format("{{X = {0}, Y = {1}}}", p.X, p.Y))));
                Logger.LogAndReport(e, LogLevel.Warning);
                return in2dOrig.Select(p => new Position2D(p.X, p.Y)).ToArray();
            }

            for (int i = 0; i < out2dOrig.Length; i++)
            {
                Position2D in2d = in2dOrig[i];
                float uX = (float)(outPoints[i].Val0 * this.Calibration.Fx + this.Calibration.Cx);
                float uY = (float)(outPoints[i].Val1 * this.Calibration.Fy + this.Calibration.Cy);
                // The third argument is the undistorted Y cut to an integer; colours carry over
                // from the input point and the laser is set to None.
                out2dOrig[i] = new Position2D(uX, uY, (int)uY, in2d.Color[0], in2d.Color[1], in2d.Color[2], false, 0, 0, LaserChoice.None);
            }

            return out2dOrig;
        }

        /// <summary>
        /// Returns FirmwareVersion as it stands when the command completes; only a parsable
        /// 'SerialCam Version' line handled by ProcessLine changes it.
        /// </summary>
        public async Task<Version> ReadFirmwareVersion(CancellationToken ctok = default)
        {
            await this.SendCommand("get_cmd: SerialCam_Version", ctok);
            return this.FirmwareVersion;
        }

        /// <summary>
        /// The reply's calibration lines are applied one field at a time by ProcessLine, not by
        /// this method.
        /// </summary>
        public async Task ReadCalibration(CancellationToken ctok = default)
        {
            await this.SendCommand("get_cmd: Calibration", ctok);
        }

        /// <summary>
        /// Validates c, then sends every field one line at a time, each awaiting its
        /// acknowledgement, then copies the values into the in-memory calibration and reads the
        /// calibration back. A failure or cancellation partway leaves some fields written to the
        /// stand and the in-memory copy unchanged.
        /// </summary>
        public async Task SaveCalibration(Calibration c, CancellationToken ctok = default)
        {
            Logger.Log(string.Format("Saving calibration through Scanner.SaveCalibration:\n{0}", c), LogLevel.Debug);

            if (!c.IsValid) throw new ArgumentException("Calibration is not valid.");

            await this.SendVector3("set_cmd: BedOrigin", c.BedOrigin, ctok);
            await this.SendVector3("set_cmd: BedNormal", c.BedNormal, ctok);
            await this.SendVector3("set_cmd: LeadScrewNormal", c.LeadScrewNormal, ctok);
            await this.SendVector3("set_cmd: PointLaserSource1", c.Laser1Normal, ctok);
            await this.SendVector3("set_cmd: PointLaserOrigin1", c.Laser1Origin, ctok);
            await this.SendVector3("set_cmd: PointLaserSource2", c.Laser2Normal, ctok);
            await this.SendVector3("set_cmd: PointLaserOrigin2", c.Laser2Origin, ctok);
            await this.SendCameraMatrix("intrinsics_3_3_m11", c.Intrinsics[0, 0], ctok);
            await this.SendCameraMatrix("intrinsics_3_3_m22", c.Intrinsics[1, 1], ctok);
            await this.SendCameraMatrix("intrinsics_3_3_m13", c.Intrinsics[0, 2], ctok);
            await this.SendCameraMatrix("intrinsics_3_3_m23", c.Intrinsics[1, 2], ctok);
            await this.SendCameraMatrix("distortion_5_1_m11", (double)c.Distortion[0], ctok);
            await this.SendCameraMatrix("distortion_5_1_m21", (double)c.Distortion[1], ctok);
            await this.SendCameraMatrix("distortion_5_1_m31", (double)c.Distortion[2], ctok);
            await this.SendCameraMatrix("distortion_5_1_m41", (double)c.Distortion[3], ctok);
            await this.SendCameraMatrix("distortion_5_1_m51", (double)c.Distortion[4], ctok);
            await this.SendCameraMatrix("distortion_8_1_m11", (double)c.Distortion[5], ctok);
            await this.SendCameraMatrix("distortion_8_1_m21", (double)c.Distortion[6], ctok);
            await this.SendCameraMatrix("distortion_8_1_m31", (double)c.Distortion[7], ctok);
            // The divisor travels as an enumeration: a ratio of at most about 1.0001 sends 1 and
            // anything larger sends 2, matching how ProcessLine maps 2 back to 1.003086419753091.
            await this.SendCameraMatrix("bed_motor_divisor", c.BedMotorDivisor <= 1.0001000165939331D ? 1.0D : 2.0D, ctok);

            this.Calibration.BedNormal = c.BedNormal;
            this.Calibration.BedOrigin = c.BedOrigin;
            this.Calibration.CameraOrigin = c.CameraOrigin;
            this.Calibration.LeadScrewNormal = c.LeadScrewNormal;
            this.Calibration.Intrinsics = c.Intrinsics;
            this.Calibration.Distortion = c.Distortion;
            this.Calibration.Laser1Normal = c.Laser1Normal;
            this.Calibration.Laser1Origin = c.Laser1Origin;
            this.Calibration.Laser2Normal = c.Laser2Normal;
            this.Calibration.Laser2Origin = c.Laser2Origin;
            // Stored as one of the two ratios ProcessLine can produce, so the local value matches
            // what the stand will report.
            this.Calibration.BedMotorDivisor = c.BedMotorDivisor <= 1.0001000165939331D ? 1.0D : 1.003086419753091D;

            Logger.Log("Saved calibration.", LogLevel.Debug);
            // Reading back replaces the copied values with whatever the stand now reports.
            await this.ReadCalibration(ctok);
        }

        /// <summary>
        /// Both write their values as 10-character numbers; a vector goes out as three lines, with
        /// X, Y and Z appended to the name.
        /// </summary>
        private Task SendVector3(string cmdName, Vector3 v, CancellationToken ctok) => this.Send(cmdName, v, 10, ctok);
        private Task SendCameraMatrix(string cmdName, double x, CancellationToken ctok) => this.Send(cmdName, x, 10, ctok);

        private async Task Send(string cmdName, Vector3 v, int strLength, CancellationToken ctok)
        {
            await this.Send(cmdName + "X", v.X, strLength, ctok);
            await this.Send(cmdName + "Y", v.Y, strLength, ctok);
            await this.Send(cmdName + "Z", v.Z, strLength, ctok);
        }

        /// <summary>
        /// Formats x into exactly 10 characters where it can, with the integer part's width
        /// deciding how many decimals fit. For 123.456789 the width is 3, so 6 decimals give
        /// '123.456789'; for -12.5 the '-' counts, giving '-12.500000'. A rounding carry such as
        /// 9.9999999999 → '10.00000000' is cut back to '10.0000000'. An integer part 10 or more
        /// characters wide is sent whole, without decimals.
        /// </summary>
        private Task Send(string cmdName, double x, int strLength, CancellationToken ctok)
        {
            string xS;
            int unfittedDecimalLength = Math.Truncate(x).ToString("f0", CultureInfo.InvariantCulture).Length;

            if (unfittedDecimalLength >= strLength)
            {
                xS = Math.Truncate(x).ToString("f0", CultureInfo.InvariantCulture);
            }
            else
            {
                int delta = strLength - 1;
                delta -= unfittedDecimalLength;
                xS = x.ToString($"f{delta}", CultureInfo.InvariantCulture).Substring(0, strLength);
            }

            // The line carries an acknowledgement-style prefix, e.g. 'received_cmd_ack: set_cmd:
            // BedOriginX123.456789'.
            return this.SendCommand("received_cmd_ack: " + cmdName + xS, ctok);
        }

        /// <summary>
        /// Kills all motors and turns off the lasers.
        /// </summary>
        public void Kill()
        {
            // Only checks that the port is open; Kill doesn't take the command queue or wait for
            // any reply.
            if (!this.IsConnected)
            {
                Logger.Log("Could not kill motors as currently disconnected.", LogLevel.Error);
                return;
            }

            try
            {
                // Writing directly under portLock, rather than through SendCommand, lets Kill run
                // while another command holds the queue, as SendCommand's cancellation callback
                // does.
                lock (this.portLock)
                {
                    this.port.WriteLine("EXIT");
                    this.port.WriteLine("received_cmdSTOP\x00");
                    this.port.WriteLine("laser_btm:off");
                }
            }
            catch (Exception e)
            {
                Logger.Log("Could not kill motors.", e, LogLevel.Warning);
            }
        }

        /// <summary>
        /// The steps run in order and each waits for its acknowledgement; a failure stops the rest.
        /// </summary>
        public async Task Reset(CancellationToken ctok = default)
        {
            await this.HomeHead(ctok);
            await this.ZeroOutBed(ctok);
            await this.SetLaser(LaserChoice.None, ctok);
            await this.ReadCalibration(ctok);
        }

        /// <summary>
        /// Turns a laser on or off.
        /// </summary>
        /// <param name="laser">Which laser to switch. Must be BottomLaser or TopLaser.</param>
        public async Task SetLaser(LaserChoice laser, CancellationToken ctok = default)
        {
            // Each choice sends one line and waits for its reply; values other than the three
            // listed send nothing.
            switch (laser)
            {
                case LaserChoice.Bottom:
                    await this.SendCommand("laser_btm:on", ctok);
                    break;
                case LaserChoice.Top:
                    await this.SendCommand("laser_top:on", ctok);
                    break;
                case LaserChoice.None:
                    await this.SendCommand("laser_btm:off", ctok);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sends the same lines as SetLaser but returns without waiting for the acknowledgement; an
        /// unconnected port still throws here, and the call blocks while an earlier command holds
        /// the queue.
        /// </summary>
        public void SL(LaserChoice laser, CancellationToken ctok = default)
        {
            switch (laser)
            {
                case LaserChoice.Bottom:
                    this.SendCommand("laser_btm:on", ctok);
                    break;
                case LaserChoice.Top:
                    this.SendCommand("laser_top:on", ctok);
                    break;
                case LaserChoice.None:
                    this.SendCommand("laser_btm:off", ctok);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The height becomes zero only after the stand acknowledges homing; a following MoveHead
        /// clamps its target to at least 2.54.
        /// </summary>
        public async Task HomeHead(CancellationToken ctok = default)
        {
            await this.SendCommand("head_home:call", ctok);
            this.HeadHeight = 0f;
        }

        /// <summary>
        /// Rounds the height down to a whole multiple of 2.54 mm, within a thousandth of a step, and
        /// clamps it to between 2.54 and HeadMax (177.8). For example, 10 gives 7.62, and 1 clamps
        /// up to 2.54.
        /// </summary>
        public float GetPositionAtHeight(float millimeters)
        {
            // The added 0.001 keeps a whole number of steps that lands just under it in float,
            // such as 7.6199999, from losing a step.
            return FENVOTRO.Util.MathHelper.Clamp(((float)Math.Floor(millimeters / MinimumHeadMovementFactor + 0.001f)) * MinimumHeadMovementFactor,
                    MinimumHeadMovementFactor,
                    HeadMax);
        }

        /// <summary>
        /// Moves relative to the current height: the target is HeadHeight plus millimeters, snapped
        /// and clamped. From 2.54 with 5 mm the target is 5.08, so the stand gets
        /// 'head_move:set_ms:2.540'.
        /// </summary>
        public async Task MoveHead(float millimeters, CancellationToken ctok = default)
        {
            float nextHeight = this.GetPositionAtHeight(millimeters + this.HeadHeight);
            if (nextHeight == this.HeadHeight)
            {
                // Not moving anywhere
                return;
            }

            // Send position to MCU BEFORE changing C# value
            float deltaHeight = nextHeight - this.HeadHeight;
            float startHeight = this.HeadHeight;
            // While the move runs, each progress fraction places HeadHeight linearly between the
            // start and the target.
            this.progress = this.MoveProgress((fraction) => this.HeadHeight = (startHeight + (fraction * deltaHeight)));

            try
            {
                string ms = deltaHeight.ToString("f" + MovementCommandPrecision, CultureInfo.InvariantCulture);
                await this.SendCommand("head_move:set_ms:" + ms, ctok);
                // If the send fails or is cancelled, HeadHeight keeps the last reported
                // intermediate value.
                this.HeadHeight = nextHeight;
            }
            finally
            {
                this.progress = null;
            }
        }

        /// <summary>
        /// The progress sink of one move. Reports are posted, so one can run after the move has
        /// ended; it is dropped then, and can't undo the final position.
        /// </summary>
        private IProgress<float> MoveProgress(Action<float> report)
        {
            // The lambda compares itself against the sink stored in progress, so it needs its own
            // reference; the variable is declared first so the lambda can capture it.
            Progress<float> moveProgress = null;
            moveProgress = new Progress<float>((fraction) => { if (this.progress == moveProgress) report(fraction); });
            return moveProgress;
        }

        /// <summary>
        /// Decides whether a received line answers a sent command. Both lines are upper-cased and
        /// trimmed first, as the cases are written. Any unrecognised pair is reported and then
        /// accepted when the first characters agree.
        /// </summary>
        private bool LinesMatch(string a, string b)
        {
            a = a.ToUpper().Trim();
            b = b.ToUpper().Trim();

            // A sent EXIT is satisfied by any reply that begins with EXIT.
            if (a.StartsWith("EXIT"))
            {
                return b.StartsWith("EXIT");
            }
            var cmdRegex = new Regex($@"^[\SLS|\SLR|\SLC]{{{3}}}:");
            if (cmdRegex.IsMatch(a))
            {
                return new Regex(@"^[\SLSruc|\SLS]{3}([D])").IsMatch(b) && a[0] == b[0];
            }
            else if (new Regex(@"^LASER_[A-Z]{3}").IsMatch(a))
            {
                // Laser commands need the reply to echo the command exactly, ignoring case.
                return a == b;
            }
            else
            {
                // HEAD_HOME:CALL and GET_CMD: CALIBRATION need an exact echo, while the two stop
                // commands are compared against the reply reversed.
                switch (a)
                {
                    case "LASER_BTM:ON":
                        return a == b;
                    case "LASER_BTM:OFF":
                        return a == b;
                    case "LASER_TOP:ON":
                        return a == b;
                    case "HEAD_HOME:CALL":
                        return a == b;
                    case "GET_CMD: CALIBRATION":
                        return a == b;
                    case "RECEIVED_CMDSTOP\x00":
                        return a == new string(b.Reverse().ToArray());
                    case "EXIT":
                        return a == new string(b.Reverse().ToArray());

                    default:
                        Exception receiveException = new Exception("Received a response from the sent command " + a + " that looked like " + b + ", which didn't look right.");
                        receiveException.Data.Add("sentLine", a);
                        receiveException.Data.Add("receivedString", b);
                        Logger.LogAndReport(receiveException, LogLevel.Error);
                        return a[0] == b[0];
                }
            }
        }

        /// <summary>
        /// Moves relative to the current angle, rounded to 3 decimal places of a degree. Throws
        /// until ZeroOutBed has run; a zero move returns before anything is sent.
        /// </summary>
        public async Task MoveBed(Angle movement, CancellationToken ctok = default)
        {
            if (this.backlashMitigated == 0)
            {
                throw new InvalidOperationException("Cannot move the bed if backlash hasn't been mitigated.");
            }

            if (movement == Angle.Zero)
            {
                return;
            }

            Angle startAngle = this.bedPosition;
            Angle delta = Angle.FromDegrees(Math.Round(movement.Degrees, MovementCommandPrecision));

            // A move in the same direction as the last loaded direction goes straight. Progress
            // lines (T:/B:) scale the fraction from 0 to 1 into bedPosition while the move
            // runs.
            if (delta.Sign == this.backlashMitigated)
            {
                this.progress = this.MoveProgress((fraction) => this.bedPosition = startAngle + fraction * delta);
                try
                {
                    await this.SendMovement(delta, ctok);
                }
                finally
                {
                    this.progress = null;
                }
            }
            else
            {
                // Against the loaded direction the bed overshoots by 2° and comes back, so it
                // again finishes moving in the stored direction. With polarity +1 and -10°,
                // compensation is -2°: it sends -12° and then +2°. The flag is 0 meanwhile, so
                // BedPosition throws; if either leg fails it stays 0 until ZeroOutBed runs again.
                int previousPolarity = this.backlashMitigated;
                this.backlashMitigated = 0;
                Angle compensation = delta.Sign * BacklashCompensation;
                await this.SendMovement(delta + compensation, ctok);
                await this.SendMovement(-compensation, ctok);
                this.backlashMitigated = previousPolarity;
            }

            // Set to the exact sum after the acknowledgement, replacing any interpolated value;
            // the compensated path reports no progress.
            this.bedPosition = startAngle + delta;
        }

        /// <summary>
        /// Moves the bed to desired location.
        /// </summary>
        /// <param name="position">Angle between -ɑ and 360-ɑ, inclusive.</param>
        public async Task MoveBedTo(Angle position, CancellationToken ctok = default)
        {
            // Goes through BedPosition, so it also throws before ZeroOutBed.
            Angle movement = position - this.BedPosition;
            Angle wrapped = movement.Wrapped;
            // Wrapped values above Angle.Half have Angle.Full taken off, so the bed turns the
            // other way round instead of the long way.
            if (wrapped > Angle.Half) wrapped -= Angle.Full;
            await this.MoveBed(wrapped, ctok);
            // The stored angle is set to the requested position itself rather than the accumulated
            // sum, so it stays in the caller's range.
            this.bedPosition = position;
        }

        /// <summary>
        /// Bed degrees are divided by BedMotorDivisor and given 3 decimals: with the
        /// 1.003086419753091 ratio, 10° goes out as 'PSN9.969'; with ratio 1, -12° goes out as
        /// 'PSN-12.000'.
        /// </summary>
        private Task SendMovement(Angle movement, CancellationToken ctok)
        {
            double motorDegrees = movement.Degrees / this.Calibration.BedMotorDivisor;
            string str = motorDegrees.ToString($"f{MovementCommandPrecision}", CultureInfo.InvariantCulture);
            return this.SendCommand("PSN" + str, ctok);
        }

        /// <summary>
        /// Sends one line and returns a task that completes when a received acknowledgement matches
        /// it by LinesMatch. Throws at once if not connected, and blocks the calling thread until
        /// the previous command releases the queue.
        /// </summary>
        private Task SendCommand(string cmd, CancellationToken ctok)
        {
            if (!this.IsConnected)
            {
                throw new InvalidOperationException("Kinect stand isn't connected.");
            }

            this.availCmds.Wait();
            // Stored so Disconnect can fault this command; only the latest command is kept.
            TaskCompletionSource<bool> completion = this.readinessSource = new TaskCompletionSource<bool>();
            ResponseHandler handler = null;
            CancellationTokenRegistration? cancellationTokenRegistration = null;

            // Runs on the read loop through ProcessLine. Non-matching lines are ignored, so an
            // unrelated acknowledgement arriving first doesn't complete this command.
            handler = (line) =>
            {
                if (!this.LinesMatch(cmd, line))
                {
                    return;
                }

                this.UnhookReceivedCommand(handler);
                cancellationTokenRegistration?.Dispose();
                // A command already cancelled or faulted has given up the queue another way, so
                // the permit isn't released twice.
                if (completion.Task.IsCompleted) return;
                this.availCmds.Release();
                // SetResult may run awaiting continuations inline, so code after an awaited
                // command can run on the read loop's thread before the next line is read.
                completion.SetResult(true);
            };
            this.HookReceivedCommand(handler);

            try
            {
                lock (this.portLock)
                {
                    this.port.WriteLine(cmd);
                }
            }
            catch (Exception e)
            {
                Logger.LogAndReport(new Exception("Could not write the line to the Kinect stand. Failing line: " + cmd, e), LogLevel.Warning);
                // On a failed write the queue is released and the handler removed at once, and the
                // task is faulted with the write's exception.
                this.availCmds.Release();
                this.UnhookReceivedCommand(handler);
                cancellationTokenRegistration?.Dispose();
                completion.SetException(e);
            }

            // Registered after the write, so a token that is already cancelled runs this callback
            // at once. Cancelling stops the motors with Kill and clears the queue rather than
            // releasing one permit.
            cancellationTokenRegistration = ctok.Register(() =>
            {
                if (completion.Task.IsCompleted) return;
                this.UnhookReceivedCommand(handler);
                this.availCmds.Clear();
                this.Kill();
                completion.SetCanceled();
            });

            return completion.Task;
        }

        /// <summary>
        /// Moves -2° and then +2°, so the bed finishes moving in the positive direction, then
        /// records +1 as the polarity. Because the stored polarity then equals the loop's 1, the
        /// loop body runs once.
        /// </summary>
        public async Task ZeroOutBed(CancellationToken ctok = default)
        {
            int backlashMitigatedPolarity = 1;
            do
            {
                Angle movement = BacklashCompensation * backlashMitigatedPolarity;
                await this.SendMovement(-movement, ctok);
                await this.SendMovement(movement, ctok);
                this.backlashMitigated = backlashMitigatedPolarity;
            }
            while (backlashMitigatedPolarity != this.backlashMitigated);

            // The net motion is zero, so wherever the bed stands becomes its origin.
            this.bedPosition = Angle.Zero;
        }
    }
}
