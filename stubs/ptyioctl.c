/* Stand-in for a serial device's modem lines (see README.md), loaded with LD_PRELOAD.
 * This kernel refuses the modem-line ioctls on a pty with ENOTTY, and Mono's SerialPort.Open
 * then fails with "Inappropriate ioctl for device". Where the kernel says so on a terminal,
 * this library keeps that terminal's modem lines itself. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modem_lines[1024];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result != -1 || errno != ENOTTY || fd < 0 || fd >= 1024 || !isatty(fd))
        return result;

    int *lines = arg;
    switch (request) {
    case TIOCMGET: *lines = modem_lines[fd]; return 0;
    case TIOCMSET: modem_lines[fd] = *lines; return 0;
    case TIOCMBIS: modem_lines[fd] |= *lines; return 0;
    case TIOCMBIC: modem_lines[fd] &= ~*lines; return 0;
    }
    errno = ENOTTY;
    return result;
}
