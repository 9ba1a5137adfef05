/*
 * Stand-in for a USB serial port's modem-control lines (DTR, RTS, ...), which a pseudo-terminal
 * does not have. Loaded with LD_PRELOAD, its ioctl answers TIOCMGET, TIOCMSET, TIOCMBIS and
 * TIOCMBIC itself, keeping the line bits, when the real call fails with ENOTTY or EINVAL; every
 * other call is the real one. This lets the serial port open the light's stand-in in stubs/device.
 * Build: gcc -shared -fPIC -o libmodemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, argument);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL) && argument != 0)
    {
        int *bits = (int *)argument;
        switch (request)
        {
            case TIOCMGET: *bits = modem_lines; return 0;
            case TIOCMSET: modem_lines = *bits; return 0;
            case TIOCMBIS: modem_lines |= *bits; return 0;
            case TIOCMBIC: modem_lines &= ~*bits; return 0;
        }
    }
    return result;
}
