/* Stand-in for Windows' user32.dll under Mono (built as libuser32.so beside the assemblies).
   FindWindow finds no window; ShowWindow has nothing to show; mouse_event presses and releases
   the button on the X display, through XTest, where the pointer stands. */
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

#define MOUSEEVENTF_LEFTDOWN 0x0002
#define MOUSEEVENTF_LEFTUP 0x0004
#define MOUSEEVENTF_RIGHTDOWN 0x0008
#define MOUSEEVENTF_RIGHTUP 0x0010

void *FindWindow(const char *className, const char *windowName)
{
    return 0;
}

int ShowWindow(void *window, int command)
{
    return 0;
}

void mouse_event(int flags, int dx, int dy, int buttons, int extra)
{
    Display *display = XOpenDisplay(0);
    if (display == 0)
        return;
    if (flags & MOUSEEVENTF_LEFTDOWN)
        XTestFakeButtonEvent(display, 1, True, CurrentTime);
    if (flags & MOUSEEVENTF_LEFTUP)
        XTestFakeButtonEvent(display, 1, False, CurrentTime);
    if (flags & MOUSEEVENTF_RIGHTDOWN)
        XTestFakeButtonEvent(display, 3, True, CurrentTime);
    if (flags & MOUSEEVENTF_RIGHTUP)
        XTestFakeButtonEvent(display, 3, False, CurrentTime);
    XCloseDisplay(display);
}
