/* LD_PRELOAD stand-in for a serial driver's modem lines: a pseudo-terminal has no DTR/RTS, so
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC fail on it with ENOTTY and Mono's SerialPort (DtrEnable)
 * can't open it. On a pty this library keeps the modem bits in memory and lets those calls
 * succeed; every other call goes to the C library unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int modem_bits = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

/* Unix98 pty slaves have the majors 136 to 143. */
static int is_pty(int fd)
{
    struct stat st;
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result == 0 || errno != ENOTTY || !is_pty(fd))
        return result;
    switch (request) {
    case TIOCMGET: *(int *)arg = modem_bits; return 0;
    case TIOCMSET: modem_bits = *(int *)arg; return 0;
    case TIOCMBIS: modem_bits |= *(int *)arg; return 0;
    case TIOCMBIC: modem_bits &= ~*(int *)arg; return 0;
    default: return result;
    }
}
