/* Stand-in for the Windows calls that DesktopCapture and TransferFolderTool make, so that both
   run under Mono on Linux; it is not Windows. user32/kernel32 desktop calls: the desktop is the
   X display named by DISPLAY, each X screen a monitor, and a display wake resets the screen
   saver. kernel32/advapi32 file calls: a handle is a file descriptor opened without following a
   final link, and a DACL set on a file is recorded, as a self-relative security descriptor, in
   its extended attribute user.security. dllmap.config points Mono here. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/xattr.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int size; RECT monitor, work; unsigned flags; } MONITORINFO;
typedef int (*MONITORENUMPROC)(void *monitor, void *dc, RECT *bounds, intptr_t data);
typedef struct { unsigned attributes, times[6], volume, sizeHigh, sizeLow, links, indexHigh, indexLow; } FILEINFO;

static Display *shared(void) {
  static Display *display;
  if (!display) display = XOpenDisplay(NULL);
  return display;
}

int SetProcessDpiAwarenessContext(void *context) { return 1; }
int SetProcessDPIAware(void) { return 1; }

int GetSystemMetrics(int index) {
  Display *d = shared();
  if (!d) return 0;
  if (index == 78) return DisplayWidth(d, DefaultScreen(d));
  if (index == 79) return DisplayHeight(d, DefaultScreen(d));
  return 0;
}

int EnumDisplayMonitors(void *dc, void *clip, MONITORENUMPROC callback, intptr_t data) {
  Display *d = shared();
  if (!d) return 0;
  for (int screen = 0; screen < ScreenCount(d); screen++) {
    RECT bounds = { 0, 0, DisplayWidth(d, screen), DisplayHeight(d, screen) };
    if (!callback((void *)(intptr_t)(screen + 1), dc, &bounds, data)) break;
  }
  return 1;
}

int GetMonitorInfo(void *monitor, MONITORINFO *info) {
  Display *d = shared();
  int screen = (int)(intptr_t)monitor - 1;
  if (!d || screen < 0 || screen >= ScreenCount(d)) return 0;
  info->monitor = (RECT){ 0, 0, DisplayWidth(d, screen), DisplayHeight(d, screen) };
  info->work = info->monitor;
  info->flags = screen == DefaultScreen(d);
  return 1;
}

void *OpenInputDesktop(unsigned flags, int inherit, unsigned access) { return XOpenDisplay(NULL); }
int SetThreadDesktop(void *desktop) { return desktop != NULL; }
int CloseDesktop(void *desktop) { return XCloseDisplay(desktop) == 0; }

int GetUserObjectInformation(void *desktop, int index, uint16_t *name, int length, int *needed) {
  const char *text = DisplayString((Display *)desktop);
  int count = strlen(text) + 1;
  *needed = count * 2;
  if (index != 2 || *needed > length) return 0;
  for (int i = 0; i < count; i++) name[i] = (unsigned char)text[i];
  return 1;
}

static void wake(void) {
  Display *d = shared();
  if (d) { XForceScreenSaver(d, ScreenSaverReset); XFlush(d); }
}

unsigned SetThreadExecutionState(unsigned flags) {
  static unsigned previous = 0x80000000;
  unsigned result = previous;
  if (flags & 2) wake();
  previous = flags;
  return result;
}

int PostMessage(void *window, unsigned message, intptr_t command, intptr_t value) {
  if (message != 0x112 || command != 0xf170 || value != -1) return 0;
  wake();
  return 1;
}

static unsigned win32_error(int code) {
  switch (code) {
  case ENOENT: return 2;
  case ENOTDIR: return 3;
  case EACCES: case EPERM: return 5;
  case ENAMETOOLONG: return 206;
  case ENOTSUP: return 50;
  default: return 31;
  }
}

intptr_t CreateFile(const uint16_t *name, unsigned access, unsigned share, void *security,
                    unsigned creation, unsigned flags, void *template) {
  char path[4096], *in = (char *)name, *out = path;
  size_t length = 0, left = sizeof path - 1;
  while (name[length]) length++;
  length *= 2;
  iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
  size_t converted = iconv(utf8, &in, &length, &out, &left);
  iconv_close(utf8);
  if (converted == (size_t)-1) { errno = 123; return -1; }
  *out = 0;
  int fd = open(path, O_PATH | O_NOFOLLOW | O_CLOEXEC);
  /* Mono reads errno as the last Win32 error. */
  if (fd < 0) errno = win32_error(errno);
  return fd;
}

int GetFileInformationByHandle(intptr_t handle, FILEINFO *info) {
  struct stat status;
  if (fstat((int)handle, &status)) { errno = 6; return 0; }
  memset(info, 0, sizeof *info);
  info->attributes = S_ISDIR(status.st_mode) ? 0x10 : S_ISLNK(status.st_mode) ? 0x400 : 0x80;
  info->links = status.st_nlink;
  return 1;
}

int GetSecurityDescriptorDacl(const unsigned char *descriptor, int *present, const unsigned char **acl, int *defaulted) {
  uint16_t control;
  uint32_t offset;
  memcpy(&control, descriptor + 2, 2);
  memcpy(&offset, descriptor + 16, 4);
  if (descriptor[0] != 1 || !(control & 0x8000)) { errno = 1338; return 0; }
  *present = (control & 4) != 0;
  *acl = *present && offset ? descriptor + offset : NULL;
  *defaulted = (control & 8) != 0;
  return 1;
}

unsigned SetSecurityInfo(intptr_t handle, int type, unsigned information, void *owner, void *group,
                         const unsigned char *dacl, void *sacl) {
  uint16_t size, control = 0x8000 | 4 | (information & 0x80000000 ? 0x1000 : 0);
  uint32_t offset = 20;
  if (type != 1 || !(information & 4) || !dacl) return 87;
  memcpy(&size, dacl + 2, 2);
  unsigned char record[20 + size];
  memset(record, 0, 20);
  record[0] = 1;
  memcpy(record + 2, &control, 2);
  memcpy(record + 16, &offset, 4);
  memcpy(record + 20, dacl, size);
  char path[32];
  snprintf(path, sizeof path, "/proc/self/fd/%d", (int)handle);
  return setxattr(path, "user.security", record, sizeof record, 0) ? win32_error(errno) : 0;
}
