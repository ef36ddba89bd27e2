// Stand-in for the scanner stand's firmware, the device that Scanner.cs (FENVOTRO.Scanner) talks
// to over a serial port. It answers the same line protocol on a pseudo-terminal and keeps the
// stand's state: head height (0 to 177.8 mm), bed angle (in motor degrees, as PSN commands give
// them), the lasers (one at a time), the calibration values that the set commands store, and its
// firmware version. Moves take time (10 mm/s and 6 degrees/s, times --speed) and send T: (head)
// or B: (bed) progress lines in ten-thousandths of the move; EXIT and STOP end a move unanswered.
// From the handshake on it says "ready" after 100 ms of quiet, as the host's reader gives up at
// 500 ms of silence. Standard output shows the port, each line received ("< line") and the
// stand's state after each change. SIGINT or SIGTERM end it and remove the --link symlink.
//
//   scanner-device [--link /dev/ttyUSB0] [--speed N] [--version X.Y.Z]
#include <algorithm>
#include <chrono>
#include <cmath>
#include <csignal>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <deque>
#include <fcntl.h>
#include <map>
#include <poll.h>
#include <string>
#include <termios.h>
#include <unistd.h>

namespace {

using Clock = std::chrono::steady_clock;

const double HeadTravel = 177.8;  // mm, the head's end stop (Scanner.HeadMax)
const double HeadMmPerSecond = 10;
const double BedDegreesPerSecond = 6;
const int ProgressMs = 50;
const int ReadyMs = 100;

// "set_cmd: <name><axis><value>" stores a vector component under the key the device reports it by.
const std::pair<const char *, const char *> VectorNames[] = {
    {"BedOrigin", "bed_origin"}, {"BedNormal", "bed_normal"}, {"LeadScrewNormal", "lead_screw_normal"},
    {"PointLaserSource1", "laser_1_normal"}, {"PointLaserOrigin1", "laser_1_origin"},
    {"PointLaserSource2", "laser_2_normal"}, {"PointLaserOrigin2", "laser_2_origin"}};
const std::pair<const char *, const char *> Axes[] = {{"X", "_x"}, {"Y", "_y"}, {"Z", "_z"}};
// These are set as "<key><value>" and reported under the same key; the divisor as its code.
const char *const CameraKeys[] = {
    "intrinsics_3_3_m11", "intrinsics_3_3_m22", "intrinsics_3_3_m13", "intrinsics_3_3_m23",
    "distortion_5_1_m11", "distortion_5_1_m21", "distortion_5_1_m31", "distortion_5_1_m41",
    "distortion_5_1_m51", "distortion_8_1_m11", "distortion_8_1_m21", "distortion_8_1_m31",
    "bed_motor_divisor"};

volatile sig_atomic_t stopRequested = 0;

struct Move {
    char axis = 0;  // 'T' head, 'B' bed, 0 when idle
    double from = 0, to = 0, seconds = 0;
    Clock::time_point start, lastProgress;
    std::string command;  // acknowledged when the move ends
};

struct Stand {
    int fd = -1;
    bool hostOnLine = false;
    bool talking = false;  // from the handshake until the host leaves
    Clock::time_point lastSent;
    double speed = 1;
    std::string version = "2.0.0";
    double head = 0, bed = 0;
    std::string laser = "none";
    std::map<std::string, double> calibration;
    bool handshakeStarted = false;
    Move move;
    std::deque<std::string> waiting;  // lines that came in during a move
    std::string input;
};

bool StartsWith(const std::string &s, const char *prefix) { return s.compare(0, strlen(prefix), prefix) == 0; }

// Bytes go out only while a host has the port open; a line sent to nobody is lost.
void Send(Stand &s, const std::string &line)
{
    if (!s.hostOnLine) return;
    std::string out = line + "\n";
    s.lastSent = Clock::now();
    if (write(s.fd, out.data(), out.size()) < 0) s.hostOnLine = false;
}

void PrintState(const Stand &s)
{
    printf("state head %.3f bed %.3f laser %s\n", s.head, s.bed, s.laser.c_str());
}

bool ParseNumber(const std::string &text, double &value)
{
    char *end = nullptr;
    value = strtod(text.c_str(), &end);
    return !text.empty() && *end == '\0';
}

void StartMove(Stand &s, char axis, double to, double unitsPerSecond, const std::string &command)
{
    double from = axis == 'T' ? s.head : s.bed;
    s.move.axis = axis;
    s.move.from = from;
    s.move.to = to;
    s.move.seconds = std::fabs(to - from) / unitsPerSecond / s.speed;
    s.move.start = s.move.lastProgress = Clock::now();
    s.move.command = command;
}

// Moves the motors to where they are now; at the end of the move it reports 10000 and acknowledges.
void AdvanceMove(Stand &s)
{
    if (!s.move.axis) return;
    Clock::time_point now = Clock::now();
    double elapsed = std::chrono::duration<double>(now - s.move.start).count();
    double fraction = s.move.seconds > 0 ? std::min(1.0, elapsed / s.move.seconds) : 1.0;
    bool done = fraction >= 1.0;
    (s.move.axis == 'T' ? s.head : s.bed) = done ? s.move.to : s.move.from + (s.move.to - s.move.from) * fraction;
    if (!done && now - s.move.lastProgress < std::chrono::milliseconds(ProgressMs)) return;
    s.move.lastProgress = now;
    Send(s, std::string(1, s.move.axis) + ":" + std::to_string(static_cast<int>(fraction * 10000)));
    if (!done) return;
    s.move.axis = 0;
    Send(s, "received_cmd_ack:" + s.move.command);
    PrintState(s);
}

// Stops the motors where they are; the move that was running is not acknowledged.
void StopMotors(Stand &s)
{
    AdvanceMove(s);
    s.move.axis = 0;
    s.waiting.clear();
}

// What follows "received_cmd_ack: " in a set command, e.g. "set_cmd: BedOriginX1.23456789" or
// "intrinsics_3_3_m11600.000000". It answers whether the value was stored.
bool StoreCalibrationValue(Stand &s, const std::string &setting)
{
    std::string key, rest;
    if (StartsWith(setting, "set_cmd: ")) {
        std::string named = setting.substr(9);
        for (const auto &name : VectorNames) {
            if (!StartsWith(named, name.first)) continue;
            std::string axisAndValue = named.substr(strlen(name.first));
            for (const auto &axis : Axes) {
                if (!StartsWith(axisAndValue, axis.first)) continue;
                key = std::string(name.second) + axis.second;
                rest = axisAndValue.substr(strlen(axis.first));
                break;
            }
        }
    } else {
        for (const char *cameraKey : CameraKeys) {
            if (!StartsWith(setting, cameraKey)) continue;
            key = cameraKey;
            rest = setting.substr(strlen(cameraKey));
        }
    }
    double value;
    if (key.empty() || !ParseNumber(rest, value)) return false;
    s.calibration[key] = key == "bed_motor_divisor" ? std::trunc(value) : value;
    return true;
}

void Handle(Stand &s, const std::string &line)
{
    double number;
    if (s.handshakeStarted) {
        // The line after "got_cmd: HandShake" comes back reversed.
        s.handshakeStarted = false;
        Send(s, std::string(line.rbegin(), line.rend()));
        s.talking = true;
    } else if (line == "got_cmd: HandShake") {
        s.handshakeStarted = true;
    } else if (line == "EXIT") {
        StopMotors(s);
        Send(s, "received_cmd:EXIT");
        PrintState(s);
    } else if (line == std::string("received_cmdSTOP\0", 17)) {
        StopMotors(s);
        Send(s, "received_cmdSTOP#");
        PrintState(s);
    } else if (s.move.axis) {
        s.waiting.push_back(line);  // answered when the move ends
    } else if (line == "laser_btm:on" || line == "laser_top:on" || line == "laser_btm:off" || line == "laser_top:off") {
        // One laser at a time; either "off" turns the lasers off.
        s.laser = line == "laser_btm:on" ? "bottom" : line == "laser_top:on" ? "top" : "none";
        Send(s, "received_cmd_ack:" + line);
        PrintState(s);
    } else if (line == "head_home:call") {
        StartMove(s, 'T', 0, HeadMmPerSecond, line);
    } else if (StartsWith(line, "head_move:set_ms:") && ParseNumber(line.substr(17), number)) {
        StartMove(s, 'T', std::min(HeadTravel, std::max(0.0, s.head + number)), HeadMmPerSecond, line);
    } else if (StartsWith(line, "PSN") && ParseNumber(line.substr(3), number)) {
        StartMove(s, 'B', s.bed + number, BedDegreesPerSecond, line);
    } else if (line == "get_cmd: SerialCam_Version") {
        Send(s, "SerialCam Version " + s.version);
    } else if (line == "get_cmd: Calibration") {
        char text[128];
        for (const auto &entry : s.calibration) {
            snprintf(text, sizeof text, entry.first == "bed_motor_divisor" ? "%s:%.0f" : "%s:%.9f",
                     entry.first.c_str(), entry.second);
            Send(s, text);
        }
        Send(s, "received_cmd_ack:" + line);
    } else if (StartsWith(line, "received_cmd_ack: ") && StoreCalibrationValue(s, line.substr(18))) {
        Send(s, "got_cmd: " + line.substr(18));
    } else {
        printf("unknown command\n");
    }
    AdvanceMove(s);  // a move that takes no time ends at once
}

void OnSignal(int) { stopRequested = 1; }

}  // namespace

int main(int argc, char **argv)
{
    Stand s;
    const char *link = nullptr;
    for (int i = 1; i + 1 < argc; i += 2) {
        std::string option = argv[i];
        if (option == "--link") link = argv[i + 1];
        else if (option == "--speed") s.speed = atof(argv[i + 1]);
        else if (option == "--version") s.version = argv[i + 1];
    }
    if (argc % 2 == 0 || s.speed <= 0) {
        fprintf(stderr, "usage: %s [--link PATH] [--speed N] [--version X.Y.Z]\n", argv[0]);
        return 2;
    }
    for (const auto &name : VectorNames)
        for (const auto &axis : Axes) s.calibration[std::string(name.second) + axis.second] = NAN;
    for (const char *key : CameraKeys) s.calibration[key] = NAN;
    s.calibration["bed_motor_divisor"] = 1;

    s.fd = posix_openpt(O_RDWR | O_NOCTTY);
    if (s.fd < 0 || grantpt(s.fd) != 0 || unlockpt(s.fd) != 0) {
        perror("pseudo-terminal");
        return 1;
    }
    std::string port = ptsname(s.fd);
    if (link && symlink(port.c_str(), link) != 0) {
        perror(link);
        return 1;
    }
    setvbuf(stdout, nullptr, _IOLBF, 0);
    struct sigaction action = {};
    action.sa_handler = OnSignal;
    sigaction(SIGINT, &action, nullptr);
    sigaction(SIGTERM, &action, nullptr);
    printf("port %s\n", port.c_str());
    if (link) printf("link %s\n", link);
    PrintState(s);

    while (!stopRequested) {
        AdvanceMove(s);
        while (!s.move.axis && !s.waiting.empty()) {
            std::string line = s.waiting.front();
            s.waiting.pop_front();
            Handle(s, line);
        }
        if (s.talking && !s.move.axis && Clock::now() - s.lastSent >= std::chrono::milliseconds(ReadyMs))
            Send(s, "ready");
        pollfd p = {s.fd, POLLIN, 0};
        if (poll(&p, 1, ProgressMs / 5) < 0) continue;
        if (p.revents & POLLHUP) {
            // No host has the port open: drop what the last one left unread (flushing the master
            // doesn't reach it; the slave side's input does), and wait for one.
            if (s.hostOnLine) {
                int slave = open(ptsname(s.fd), O_RDWR | O_NOCTTY | O_NONBLOCK);
                if (slave >= 0) {
                    tcflush(slave, TCIFLUSH);
                    close(slave);
                }
            }
            s.hostOnLine = s.talking = false;
            s.input.clear();
            usleep(10000);
            continue;
        }
        s.hostOnLine = true;
        char buffer[512];
        ssize_t n = (p.revents & POLLIN) ? read(s.fd, buffer, sizeof buffer) : 0;
        if (n > 0) s.input.append(buffer, n);
        size_t end;
        while ((end = s.input.find('\n')) != std::string::npos) {
            std::string line = s.input.substr(0, end);
            s.input.erase(0, end + 1);
            if (!line.empty() && line.back() == '\r') line.pop_back();
            std::string shown = line;
            for (char &c : shown) if (c == '\0') c = '@';  // the NUL that ends the STOP line
            printf("< %s\n", shown.c_str());
            Handle(s, line);
        }
    }
    if (link) unlink(link);
    return 0;
}
