/*
 * STAND-IN for the modem lines of a real serial cable.
 *
 * A socat pty pair stands in for the RS232 cable between SenderRs232 and the reader stand-in
 * (stubs/ReaderSimulator). A pty has no modem lines, so .NET's SerialPort.DtrEnable / RtsEnable
 * fail with "Inappropriate ioctl for device". Preloaded into the process that opens the pty,
 * this library makes the modem-line ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) succeed on
 * ptys (and wherever the real ioctl refuses them with ENOTTY/EINVAL); TIOCMGET answers
 * DTR|RTS|CTS|DSR|CD. Every other request goes to the real ioctl.
 *
 * Build:  gcc -shared -fPIC -O2 -o libptymodem.so ptymodem.c -ldl   (or: make)
 * Use:    LD_PRELOAD=/path/to/libptymodem.so dotnet test ...
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

typedef int (*ioctl_fn)(int, unsigned long, ...);

/* Unix98 pty slaves are char devices with majors 136..143; the master is /dev/ptmx (5,2). */
static int is_pty(int fd)
{
    struct stat st;
    if (fstat(fd, &st) != 0 || !S_ISCHR(st.st_mode))
        return 0;
    unsigned int maj = major(st.st_rdev), min = minor(st.st_rdev);
    return (maj >= 136 && maj <= 143) || (maj == 5 && min == 2);
}

int ioctl(int fd, unsigned long request, ...)
{
    static ioctl_fn real_ioctl;
    if (!real_ioctl)
        real_ioctl = (ioctl_fn)dlsym(RTLD_NEXT, "ioctl");

    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    int modem = request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;
    if (!modem)
        return real_ioctl(fd, request, arg);

    if (!is_pty(fd)) {
        int saved = errno;
        int r = real_ioctl(fd, request, arg);
        if (r == 0 || (errno != ENOTTY && errno != EINVAL))
            return r;
        errno = saved;
    }
    if (request == TIOCMGET && arg)
        *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
    return 0;
}
