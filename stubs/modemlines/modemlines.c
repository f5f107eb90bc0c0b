/*
 * Stand-in for a serial port's modem lines (DTR, RTS, ...). A pseudo-terminal has none, so the
 * modem-line ioctls fail there and SerialPort.Open throws. Preloaded with LD_PRELOAD, this ioctl
 * calls the real one and, only when that fails for TIOCMBIS, TIOCMBIC, TIOCMSET or TIOCMGET,
 * reports success (TIOCMGET with no lines set). Every other call is passed through untouched.
 * Build: gcc -shared -fPIC -o libmodemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *argument;
    int result;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, argument);
    if (result == -1 && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET)) {
        if (request == TIOCMGET && argument != NULL)
            *(int *)argument = 0;
        return 0;
    }
    return result;
}
