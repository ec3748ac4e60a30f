/*
 * LD_PRELOAD shim for running against the reader stand-in: Mono's SerialPort reads and sets
 * the modem lines (DTR, RTS) when it opens a port, and a pseudo-terminal has none, so those
 * ioctls fail with ENOTTY and Open throws. This lets TIOCMGET, TIOCMBIS and TIOCMBIC succeed
 * (no line set) when the real call fails with ENOTTY or EINVAL; every other call is untouched.
 * Build: gcc -shared -fPIC -o stubs/libptymodem.so stubs/pty_modem_shim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMGET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
