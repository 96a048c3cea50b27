/* Stands in for dwmapi.dll's DwmGetWindowAttribute as Shots (--screenshot-all) asks it: a
 * window's extended frame bounds, on the X11 windows Mono's Windows Forms makes. X draws no
 * shadow margin around a window, so its frame bounds are the top-level window's rectangle
 * (Mono puts a Form's Handle inside a frame window of its own, the child of the root). */
#include <X11/Xlib.h>

#define DWMWA_EXTENDED_FRAME_BOUNDS 9
#define E_INVALIDARG ((int)0x80070057)

typedef struct { int left, top, right, bottom; } Rect;

static Display *display;

int DwmGetWindowAttribute(Window w, int attr, Rect *r, int size)
{
    XWindowAttributes a;
    Window root, parent, *kids;
    unsigned n;
    if (attr != DWMWA_EXTENDED_FRAME_BOUNDS) return E_INVALIDARG;
    if (!display) display = XOpenDisplay(NULL);
    while (XQueryTree(display, w, &root, &parent, &kids, &n))
    {
        if (kids) XFree(kids);
        if (parent == root) break;
        w = parent;
    }
    if (!XGetWindowAttributes(display, w, &a)) return E_INVALIDARG;
    XTranslateCoordinates(display, w, a.root, -a.border_width, -a.border_width, &r->left, &r->top, &parent);
    r->right = r->left + a.width + 2 * a.border_width;
    r->bottom = r->top + a.height + 2 * a.border_width;
    return 0;
}
