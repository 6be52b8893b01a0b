/* Stand-in for Windows' dwmapi.dll on X11, not part of the program: exactly the entry points that
 * NativeMethods declares, over Xlib. A thumbnail copies the source window's rcSource pixels, scaled,
 * into the destination window's rcDestination a few times a second from a thread of its own, until
 * it is unregistered or either window goes away. X has no cloaked windows. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { uint32_t flags; RECT destination, source; unsigned char opacity; int visible, client_only; } PROPERTIES;
typedef struct { uintptr_t id; Window destination, source; RECT dest_rect, src_rect; int has_source, visible, dead; } THUMB;

#define MAX_THUMBS 32
static THUMB thumbs[MAX_THUMBS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t worker;
static int started;
static uintptr_t next_id = 1;
static Display *dpy;
static int failed;
static int (*previous)(Display *, XErrorEvent *);

static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { failed = 1; return 0; }
    return previous ? previous(d, e) : 0;
}

static void draw(THUMB *t)
{
    XWindowAttributes sa, da;
    Window child;
    int sx, sy;
    failed = 0;
    if (!XGetWindowAttributes(dpy, t->source, &sa) || !XGetWindowAttributes(dpy, t->destination, &da) || failed) { t->dead = 1; return; }
    if (sa.map_state != IsViewable || da.map_state != IsViewable) return;
    if (sa.backing_store != Always) {   /* asks the server to keep the source's pixels while it is covered */
        XSetWindowAttributes set = { .backing_store = Always };
        XChangeWindowAttributes(dpy, t->source, CWBackingStore, &set);
    }
    XTranslateCoordinates(dpy, t->source, sa.root, 0, 0, &sx, &sy, &child);
    RECT s = t->has_source ? t->src_rect : (RECT){ 0, 0, sa.width, sa.height };
    int sw = s.right - s.left, sh = s.bottom - s.top;
    int dw = t->dest_rect.right - t->dest_rect.left, dh = t->dest_rect.bottom - t->dest_rect.top;
    /* only the part of the source that lies inside the window and on the screen can be read */
    int l = s.left < 0 ? 0 : s.left, tp = s.top < 0 ? 0 : s.top, r = s.right, b = s.bottom;
    if (r > sa.width) r = sa.width;
    if (b > sa.height) b = sa.height;
    if (l < -sx) l = -sx;
    if (tp < -sy) tp = -sy;
    if (r > WidthOfScreen(sa.screen) - sx) r = WidthOfScreen(sa.screen) - sx;
    if (b > HeightOfScreen(sa.screen) - sy) b = HeightOfScreen(sa.screen) - sy;
    if (sw <= 0 || sh <= 0 || dw <= 0 || dh <= 0 || r <= l || b <= tp) return;
    XImage *in = XGetImage(dpy, t->source, l, tp, r - l, b - tp, AllPlanes, ZPixmap);
    if (!in) return;
    XImage *out = XCreateImage(dpy, da.visual, da.depth, ZPixmap, 0, NULL, dw, dh, 32, 0);
    out->data = calloc((size_t)out->bytes_per_line, dh);
    for (int y = 0; y < dh; y++) {
        int yy = s.top + (int)((long)y * sh / dh) - tp;
        for (int x = 0; x < dw; x++) {
            int xx = s.left + (int)((long)x * sw / dw) - l;
            unsigned long pixel = xx < 0 || yy < 0 || xx >= in->width || yy >= in->height ? 0 : in->bits_per_pixel == 32 ? ((uint32_t *)(in->data + yy * in->bytes_per_line))[xx] : XGetPixel(in, xx, yy);
            if (out->bits_per_pixel == 32) ((uint32_t *)(out->data + y * out->bytes_per_line))[x] = (uint32_t)pixel;
            else XPutPixel(out, x, y, pixel);
        }
    }
    GC gc = XCreateGC(dpy, t->destination, 0, NULL);
    XPutImage(dpy, t->destination, gc, out, 0, 0, t->dest_rect.left, t->dest_rect.top, dw, dh);
    XFreeGC(dpy, gc);
    XDestroyImage(out);
    XDestroyImage(in);
    XSync(dpy, False);
}

static void *run(void *unused)
{
    THUMB local[MAX_THUMBS];
    (void)unused;
    for (;;) {
        usleep(150000);
        pthread_mutex_lock(&lock);
        for (int i = 0; i < MAX_THUMBS; i++) local[i] = thumbs[i];
        pthread_mutex_unlock(&lock);
        for (int i = 0; i < MAX_THUMBS; i++) {
            if (!local[i].id || !local[i].visible || local[i].dead) continue;
            draw(&local[i]);
            if (!local[i].dead) continue;
            pthread_mutex_lock(&lock);
            if (thumbs[i].id == local[i].id) thumbs[i].dead = 1;
            pthread_mutex_unlock(&lock);
        }
    }
    return NULL;
}

int DwmRegisterThumbnail(uintptr_t destination, uintptr_t source, uintptr_t *thumbnail)
{
    int result = (int)0x8007000E;
    pthread_mutex_lock(&lock);
    if (!started && (dpy = XOpenDisplay(NULL)) != NULL) {
        previous = XSetErrorHandler(on_error);
        started = pthread_create(&worker, NULL, run, NULL) == 0;
    }
    for (int i = 0; started && i < MAX_THUMBS; i++) {
        if (thumbs[i].id) continue;
        thumbs[i] = (THUMB){ .id = next_id++, .destination = destination, .source = source };
        *thumbnail = thumbs[i].id;
        result = 0;
        break;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int DwmUpdateThumbnailProperties(uintptr_t thumbnail, const PROPERTIES *p)
{
    int result = (int)0x80070057;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_THUMBS; i++) {
        if (!thumbnail || thumbs[i].id != thumbnail) continue;
        if (p->flags & 0x1) thumbs[i].dest_rect = p->destination;
        if (p->flags & 0x2) { thumbs[i].src_rect = p->source; thumbs[i].has_source = 1; }
        if (p->flags & 0x8) thumbs[i].visible = p->visible;
        result = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int DwmUnregisterThumbnail(uintptr_t thumbnail)
{
    int result = (int)0x80070057;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_THUMBS; i++) if (thumbnail && thumbs[i].id == thumbnail) { thumbs[i].id = 0; result = 0; }
    pthread_mutex_unlock(&lock);
    return result;
}

int DwmGetWindowAttribute(uintptr_t hwnd, int attribute, void *value, int size)
{
    (void)hwnd;
    if (attribute != 14 || size < 4) return (int)0x80070057;
    *(int *)value = 0;
    return 0;
}
