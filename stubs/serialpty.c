/*
 * Stand-in for what Mono 6.8's serial layer lacks on a pseudo-terminal; loaded with LD_PRELOAD.
 * - SerialPort.Open() sets DTR with TIOCMGET/TIOCMSET, which a pty refuses with ENOTTY: here
 *   TIOCMGET then reports no modem lines and TIOCMSET succeeds.
 * - A speed outside the standard termios list (28800) is set with TIOCGSERIAL/TIOCSSERIAL, a
 *   custom divisor, which a pty refuses with ENOTTY as well: here TIOCGSERIAL reports a zeroed
 *   serial_struct and TIOCSSERIAL succeeds.
 * - SerialPort.Read(buf, off, 0) polls for the whole ReadTimeout and throws, where .NET Framework
 *   returns 0 at once: here a one-fd POLLIN poll on a pty slave returns readable at once.
 * Build: gcc -shared -fPIC -o serialpty.so serialpty.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <linux/serial.h>
#include <poll.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY) {
        if (request == TIOCMGET) {
            *(int *)arg = 0;
            return 0;
        }
        if (request == TIOCGSERIAL) {
            memset(arg, 0, sizeof(struct serial_struct));
            return 0;
        }
        if (request == TIOCMSET || request == TIOCSSERIAL)
            return 0;
    }
    return result;
}

int poll(struct pollfd *fds, nfds_t nfds, int timeout)
{
    static int (*real_poll)(struct pollfd *, nfds_t, int);
    struct stat st;

    if (nfds == 1 && (fds[0].events & POLLIN) && fstat(fds[0].fd, &st) == 0
        && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143) {
        fds[0].revents = POLLIN;
        return 1;
    }
    if (!real_poll)
        real_poll = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");
    return real_poll(fds, nfds, timeout);
}
