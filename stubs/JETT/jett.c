/*
 * Stand-in for the JETT handheld's native side: coredll.dll (CreateFile, DeviceIoControl,
 * CloseHandle) and Jettce.dll (GetNkBinVersion). The build compiles this file as libcoredll.so and
 * libJettce.so.
 * The device "JET1:" is the file that JETT_DEVICE names: the image lock ioctls write "locked" or
 * "unlocked" into it. GetNkBinVersion returns the number in JETT_NKBIN_VERSION (such as 0x5010203),
 * 0 when it is unset.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define IOCTL_LOCK_IMAGEFILE 7
#define IOCTL_UNLOCK_IMAGEFILE 8

intptr_t CreateFile(const char *name, unsigned access, unsigned share, void *security,
	unsigned disposition, unsigned flags, void *template_file)
{
	const char *device = getenv("JETT_DEVICE");
	if (device == NULL || strcmp(name, "JET1:") != 0)
		return -1; /* INVALID_HANDLE_VALUE */
	return open(device, O_RDWR);
}

int DeviceIoControl(intptr_t device, unsigned code, void *in, unsigned in_size, void **out,
	unsigned out_size, unsigned *returned, void *overlapped)
{
	const char *state;
	if (code == IOCTL_LOCK_IMAGEFILE)
		state = "locked";
	else if (code == IOCTL_UNLOCK_IMAGEFILE)
		state = "unlocked";
	else
		return 0;
	if (device < 0 || ftruncate(device, 0) != 0)
		return 0;
	return pwrite(device, state, strlen(state), 0) == (ssize_t)strlen(state);
}

int CloseHandle(intptr_t device)
{
	return close(device) == 0;
}

int GetNkBinVersion(void)
{
	const char *version = getenv("JETT_NKBIN_VERSION");
	return version == NULL ? 0 : (int)strtol(version, NULL, 0);
}
