/*
 * STAND-IN for the modem lines of a serial cable. A pty (the socat link that stands in for the
 * cable to the charger) has no modem lines, so the modem-line ioctls fail there with ENOTTY and
 * SerialPort.Open ends in "Inappropriate ioctl for device". Loaded with LD_PRELOAD, this answers
 * TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC where they fail that way, with the lines of a cable
 * whose other end is ready (CTS, DSR, CD); every other call goes to the C library untouched.
 *
 *   gcc -shared -fPIC -o modemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list args;
	void *arg;
	int result;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	result = real_ioctl(fd, request, arg);
	if (result < 0 && errno == ENOTTY &&
	    (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)arg = TIOCM_CTS | TIOCM_DSR | TIOCM_CD | TIOCM_RTS | TIOCM_DTR;
		errno = 0;
		return 0;
	}
	return result;
}
