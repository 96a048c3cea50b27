/* Stands in for dwmapi.dll's DwmGetWindowAttribute as Shots (--screenshot-all) asks it: a
 * window's extended frame bounds, on the X11 windows Mono's Windows Forms makes. X draws no
 * shadow margin around a window, so its frame bounds are the window's own rectangle. */
#include <X11/Xlib.h>

#define DWMWA_EXTENDED_FRAME_BOUNDS 9
#define E_INVALIDARG ((int)0x80070057)

typedef struct { int left, top, right, bottom; } Rect;

static Display *display;

int DwmGetWindowAttribute(Window w, int attr, Rect *r, int size)
{
    XWindowAttributes a;
    Window child;
    if (attr != DWMWA_EXTENDED_FRAME_BOUNDS || size != sizeof *r) return E_INVALIDARG;
    if (!display) display = XOpenDisplay(NULL);
    if (!XGetWindowAttributes(display, w, &a)) return E_INVALIDARG;
    XTranslateCoordinates(display, w, a.root, -a.border_width, -a.border_width, &r->left, &r->top, &child);
    r->right = r->left + a.width + 2 * a.border_width;
    r->bottom = r->top + a.height + 2 * a.border_width;
    return 0;
}
