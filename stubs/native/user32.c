/* Stands in for user32.dll's window capture as Shots (--screenshot-all) uses it: PrintWindow,
 * GetWindowRect, ShowWindow and RedrawWindow, on the X11 windows that Mono's Windows Forms
 * makes (a Form's Handle is an X window id).
 * A window Shots draws lies off-screen, where X keeps none of its pixels; the Composite
 * extension redirects it into a pixmap of its own, whose pixels PrintWindow then reads.
 * ShowWindow goes through Mono's Windows Forms itself (the embedding API of the mono process
 * that loads this library), as only it can mark a window shown. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/Xcomposite.h>
#include <dlfcn.h>

typedef struct { int left, top, right, bottom; } Rect;

static Display *display;
static Window redirected[64];
static int redirected_count;

/* The window's parent below the root, or 0 for a top-level one. Mono gives a Form two X
 * windows, the Handle's inside a frame window; the frame is what Windows calls the window. */
static Window up(Display *d, Window w)
{
    Window root, parent, *kids;
    unsigned n;
    if (!XQueryTree(d, w, &root, &parent, &kids, &n)) return 0;
    if (kids) XFree(kids);
    return parent == root ? 0 : parent;
}

/* Our own connection, kept open: a redirect ends when the client that made it goes. Drawing
 * goes into a window's pixmap only from its redirect on, so each top-level window is
 * redirected at first sight, and the callers paint it again before they capture it. */
static Window take(Window w)
{
    if (!display) display = XOpenDisplay(NULL);
    for (Window p; (p = up(display, w)); ) w = p;
    for (int i = 0; i < redirected_count; i++)
        if (redirected[i] == w) return w;
    XCompositeRedirectWindow(display, w, CompositeRedirectAutomatic);
    if (redirected_count < 64) redirected[redirected_count++] = w;
    return w;
}

int GetWindowRect(Window w, Rect *r)
{
    XWindowAttributes a;
    Window child;
    w = take(w);
    if (!XGetWindowAttributes(display, w, &a)) return 0;
    XTranslateCoordinates(display, w, a.root, -a.border_width, -a.border_width, &r->left, &r->top, &child);
    r->right = r->left + a.width + 2 * a.border_width;
    r->bottom = r->top + a.height + 2 * a.border_width;
    return 1;
}

/* Mono's embedding API, in the mono process that loads this library. */
extern void *mono_image_loaded(const char *name);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
extern void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

/* Mono's Windows Forms paints only the windows it has shown itself, and a window mapped
 * behind its back stays blank; so the window is shown the way Windows Forms takes a
 * ShowWindow on Windows (its WM_SHOWWINDOW): its Control becomes Visible. */
int ShowWindow(Window w, int cmd)
{
    XWindowAttributes a;
    Window top = take(w);
    XGetWindowAttributes(display, top, &a);
    void *control = mono_class_from_name(mono_image_loaded("System.Windows.Forms"), "System.Windows.Forms", "Control");
    void *handle[] = { &w };
    void *target = mono_runtime_invoke(mono_class_get_method_from_name(control, "FromHandle", 1), NULL, handle, NULL);
    unsigned char visible = cmd != 0;   /* SW_HIDE */
    void *args[] = { &visible };
    if (target) mono_runtime_invoke(mono_class_get_method_from_name(control, "set_Visible", 1), target, args, NULL);
    return a.map_state != IsUnmapped;
}

/* Mono paints when the caller's own Invalidate/Update run; here the redirect is made sure of
 * and the server has taken in all asked of it so far. */
int RedrawWindow(Window w, void *rect, void *region, unsigned flags)
{
    take(w);
    XSync(display, False);
    return 1;
}

typedef int (*GdipBitmapFn)(int, int, int, int, void *, void **);
typedef int (*GdipDcFn)(void *, void *);
typedef int (*GdipDrawFn)(void *, void *, int, int);
typedef int (*GdipDisposeFn)(void *);

/* hdc is libgdiplus's GpGraphics (Graphics.GetHdc), which draws nothing while its DC is out:
 * the window's pixels go in between a release and a GetDC that leaves it out again, as the
 * caller's ReleaseHdc expects. */
int PrintWindow(Window w, void *hdc, unsigned flags)
{
    XWindowAttributes a;
    w = take(w);
    XSync(display, False);
    if (!XGetWindowAttributes(display, w, &a) || a.map_state != IsViewable) return 0;
    Pixmap p = XCompositeNameWindowPixmap(display, w);
    XImage *img = XGetImage(display, p, 0, 0, a.width + 2 * a.border_width, a.height + 2 * a.border_width, AllPlanes, ZPixmap);
    XFreePixmap(display, p);
    if (!img) return 0;
    /* A 24-bit window's pixels, 32 bits each: the unused fourth byte becomes an opaque alpha. */
    for (int y = 0; y < img->height; y++)
        for (int x = 0; x < img->width; x++) img->data[y * img->bytes_per_line + 4 * x + 3] = (char)0xFF;

    void *gdip = dlopen("libgdiplus.so.0", RTLD_LAZY);
    void *bitmap, *out;
    const int Format32bppArgb = 0x0026200A;
    ((GdipBitmapFn)dlsym(gdip, "GdipCreateBitmapFromScan0"))(img->width, img->height, img->bytes_per_line,
        Format32bppArgb, img->data, &bitmap);
    ((GdipDcFn)dlsym(gdip, "GdipReleaseDC"))(hdc, hdc);
    ((GdipDrawFn)dlsym(gdip, "GdipDrawImageI"))(hdc, bitmap, 0, 0);
    ((GdipDcFn)dlsym(gdip, "GdipGetDC"))(hdc, &out);
    ((GdipDisposeFn)dlsym(gdip, "GdipDisposeImage"))(bitmap);
    XDestroyImage(img);
    dlclose(gdip);
    return 1;
}
