/* Stand-in for Windows' user32.dll on X11, not part of the program: exactly the entry points that
 * NativeMethods declares, over Xlib. An HWND is an X window id: a top-level window of the X server,
 * or its one full-size child when it has one (under Mono that child is a Form's Handle), and its
 * title, class and pid come from the top-level window. Click-through (WS_EX_TRANSPARENT) empties the
 * top-level window's input shape. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/shape.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int (*EnumProc)(uintptr_t hwnd, intptr_t lparam);
typedef struct { int left, top, right, bottom; } RECT;

static Display *dpy;
static int failed;
static int (*previous)(Display *, XErrorEvent *);
static struct { Window w; int exstyle; } styles[64];

static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { failed = 1; return 0; }
    return previous ? previous(d, e) : 0;
}

static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL)) != NULL) previous = XSetErrorHandler(on_error);
    return dpy;
}

static int attributes(Window w, XWindowAttributes *a)
{
    failed = 0;
    return display() && XGetWindowAttributes(dpy, w, a) && !failed;
}

static Window top_level(Window w)
{
    Window root, parent, *kids;
    unsigned int n;
    while (display() && XQueryTree(dpy, w, &root, &parent, &kids, &n)) {
        if (kids) XFree(kids);
        if (parent == root || parent == None) break;
        w = parent;
    }
    return w;
}

/* The window title as UTF-16 (no terminator); returns its length, writing at most max units. */
static int title(uintptr_t hwnd, uint16_t *out, int max)
{
    Window w = top_level(hwnd);
    Atom type;
    int format, n = 0;
    unsigned long count, after;
    unsigned char *text = NULL;
    if (!display()) return 0;
    failed = 0;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False, XInternAtom(dpy, "UTF8_STRING", False), &type, &format, &count, &after, &text) != Success || !text) {
        char *name = NULL;
        if (XFetchName(dpy, w, &name) && name) { text = (unsigned char *)strdup(name); XFree(name); }
        if (!text) return 0;
        for (unsigned char *p = text; *p; p++) if (out && n < max) out[n++] = *p; else if (!out) n++;
        free(text);
        return n;
    }
    for (unsigned char *p = text; *p;) {
        unsigned int c = *p++, extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (out && n + 1 < max) { out[n] = 0xD800 | ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 | (c & 0x3FF); }
            n += 2;
        } else {
            if (out && n < max) out[n] = c;
            n++;
        }
    }
    XFree(text);
    return out && n > max ? max : n;
}

static int copy_out(const char *s, uint16_t *out, int max)
{
    int n = 0;
    if (max <= 0) return 0;
    while (s && s[n] && n < max - 1) { out[n] = (unsigned char)s[n]; n++; }
    out[n] = 0;
    return n;
}

int EnumWindows(EnumProc callback, intptr_t lparam)
{
    Window root, parent, *kids = NULL, *inner;
    unsigned int n, m;
    if (!display() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n)) return 0;
    for (unsigned int i = n; i-- > 0;) {   /* topmost first, as on Windows */
        Window w = kids[i];
        XWindowAttributes a, c;
        if (attributes(w, &a) && XQueryTree(dpy, w, &root, &parent, &inner, &m)) {
            if (m == 1 && attributes(inner[0], &c) && c.x == 0 && c.y == 0 && c.width == a.width && c.height == a.height) w = inner[0];
            if (inner) XFree(inner);
        }
        if (!callback(w, lparam)) break;
    }
    if (kids) XFree(kids);
    return 1;
}

int IsWindow(uintptr_t hwnd) { XWindowAttributes a; return attributes(hwnd, &a); }

int IsWindowVisible(uintptr_t hwnd) { XWindowAttributes a; return attributes(hwnd, &a) && a.map_state == IsViewable; }

int GetWindowTextLengthW(uintptr_t hwnd) { return title(hwnd, NULL, 0); }

int GetWindowTextW(uintptr_t hwnd, uint16_t *text, int max)
{
    if (max <= 0) return 0;
    int n = title(hwnd, text, max - 1);
    text[n] = 0;
    return n;
}

int GetClassNameW(uintptr_t hwnd, uint16_t *name, int max)
{
    XClassHint hint = { NULL, NULL };
    if (!display() || !XGetClassHint(dpy, top_level(hwnd), &hint)) return copy_out("", name, max);
    int n = copy_out(hint.res_class, name, max);
    XFree(hint.res_name);
    XFree(hint.res_class);
    return n;
}

uint32_t GetWindowThreadProcessId(uintptr_t hwnd, uint32_t *pid)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    uint32_t value = 0;
    if (display() && XGetWindowProperty(dpy, top_level(hwnd), XInternAtom(dpy, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data) {
        if (count == 1) value = (uint32_t)*(unsigned long *)data;
        XFree(data);
    }
    if (pid) *pid = value;
    return value;
}

int GetClientRect(uintptr_t hwnd, RECT *rect)
{
    XWindowAttributes a;
    if (!attributes(hwnd, &a)) return 0;
    rect->left = rect->top = 0;
    rect->right = a.width;
    rect->bottom = a.height;
    return 1;
}

static int find_style(Window w)
{
    for (int i = 0; i < 64; i++) if (styles[i].w == w) return i;
    return -1;
}

int GetWindowLongW(uintptr_t hwnd, int index)
{
    int i = index == -20 ? find_style(hwnd) : -1;
    return i < 0 ? 0 : styles[i].exstyle;
}

int SetWindowLongW(uintptr_t hwnd, int index, int value)
{
    int old = GetWindowLongW(hwnd, index), i = find_style(hwnd);
    if (index != -20 || !display()) return old;
    if (i < 0) i = find_style(None);
    if (i < 0) return 0;
    styles[i].w = hwnd;
    styles[i].exstyle = value;
    if (value & 0x20) XShapeCombineRectangles(dpy, top_level(hwnd), ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
    else XShapeCombineMask(dpy, top_level(hwnd), ShapeInput, 0, 0, None, ShapeSet);
    XFlush(dpy);
    return old;
}
