/* Stand-in for the Windows calls that DesktopCapture makes, so that it runs under Mono on Linux;
   it is not Windows. user32/kernel32 desktop calls: the desktop is the X display named by
   DISPLAY, each X screen a monitor, and a display wake resets the screen saver.
   dllmap.config points Mono here. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <stdint.h>
#include <string.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int size; RECT monitor, work; unsigned flags; } MONITORINFO;
typedef int (*MONITORENUMPROC)(void *monitor, void *dc, RECT *bounds, intptr_t data);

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
