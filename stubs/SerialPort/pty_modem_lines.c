/* Stands in for the modem-control lines and serial-driver settings that a pseudo-terminal lacks,
 * so that Mono's System.IO.Ports.SerialPort can open the pty of a serial device stand-in
 * (PtySerialDevice): Mono's SerialPort.Open fails on a pty with "Inappropriate ioctl for device".
 * Preloaded into the process: gcc -shared -fPIC -o pty_modem_lines.so pty_modem_lines.c -ldl;
 * LD_PRELOAD=$PWD/pty_modem_lines.so mono ... Only these requests change, and only where the
 * driver answers ENOTTY: the lines read as all off, and settings are taken without effect. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <string.h>
#include <asm/ioctls.h>
#include <linux/serial.h>

int ioctl(int fd, unsigned long request, void *arg)
{
    static int (*real)(int, unsigned long, void *);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS
        || request == TIOCMBIC || request == TIOCGSERIAL || request == TIOCSSERIAL))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        if (request == TIOCGSERIAL)
            memset(arg, 0, sizeof(struct serial_struct));
        return 0;
    }
    return result;
}
