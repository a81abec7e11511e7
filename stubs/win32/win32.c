/*
 * win32.c - stand-in for Windows' user32.dll / gdi32.dll / kernel32.dll / dwmapi.dll on X11,
 * for this project (CalleVio running under Mono's X11 Windows Forms driver).
 * Only the handful of functions CalleVio P/Invokes are here; CalleVio.exe.config
 * dllmaps user32.dll, gdi32.dll, kernel32.dll and dwmapi.dll to this one library.
 *
 * Build: gcc -shared -fPIC -O2 -o libcallevio-win32.so win32.c -lX11 -lpthread
 *
 * Hotkeys: XGrabKey on the root window from a private Display; a background thread
 * reads the KeyPress events and posts WM_HOTKEY to the registered window through
 * Mono's "_SWF_PostMessageAtom" ClientMessage, which Mono's X11 driver turns into a
 * message for that window's WndProc.
 * Regions: gdi32 regions are libgdiplus GpRegion* (Mono's Region.FromHrgn clones one;
 * DeleteObject frees it).
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <dlfcn.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
typedef int BOOL;

#define WM_HOTKEY 0x0312

/* ------------------------------------------------------------------ X state */

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER; /* guards everything below */
static Display *dpy;                                    /* our own X connection */
static Window root;
static Atom post_atom;
static int (*prev_handler)(Display *, XErrorEvent *);
static int x_error;                                     /* last error seen on dpy */
static int wake_pipe[2] = {-1, -1};
static pthread_t thread;
static int thread_started;
static volatile int stop_thread;

#define MAX_HOTKEYS 64
static struct hotkey {
    int used;
    intptr_t hwnd;
    int id;
    unsigned vk, mods;   /* Windows values */
    KeyCode kc;
    unsigned xmods;      /* X modifier mask, without Lock/NumLock */
} hotkeys[MAX_HOTKEYS];

static const unsigned lock_variants[4] = {0, LockMask, Mod2Mask, LockMask | Mod2Mask};

static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d == dpy && dpy) {
        x_error = e->error_code ? e->error_code : 1;
        return 0;
    }
    return prev_handler ? prev_handler(d, e) : 0;
}

static void wake(void)
{
    char c = 1;
    if (wake_pipe[1] >= 0 && write(wake_pipe[1], &c, 1) < 0) { /* pipe full: already awake */ }
}

static void post_message(Window w, long msg, long wparam, long lparam)
{
    XEvent ev;
    if (!w) return;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.display = dpy;
    ev.xclient.window = w;
    ev.xclient.message_type = post_atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)w;
    ev.xclient.data.l[1] = msg;
    ev.xclient.data.l[2] = wparam;
    ev.xclient.data.l[3] = lparam;
    XSendEvent(dpy, w, False, NoEventMask, &ev);
}

static void handle_event(XEvent *ev)
{
    if (ev->type == KeyPress) {
        unsigned st = ev->xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
        for (int i = 0; i < MAX_HOTKEYS; i++) {
            struct hotkey *h = &hotkeys[i];
            if (h->used && h->kc == ev->xkey.keycode && h->xmods == st) {
                post_message((Window)h->hwnd, WM_HOTKEY, h->id, (long)((h->vk << 16) | (h->mods & 0xF)));
                break;
            }
        }
    } else if (ev->type == MappingNotify) {
        XRefreshKeyboardMapping(&ev->xmapping);
    }
}

static void *event_thread(void *arg)
{
    struct pollfd p[2];
    (void)arg;
    p[0].fd = ConnectionNumber(dpy);
    p[0].events = POLLIN;
    p[1].fd = wake_pipe[0];
    p[1].events = POLLIN;
    while (!stop_thread) {
        pthread_mutex_lock(&mu);
        while (XPending(dpy)) {
            XEvent ev;
            XNextEvent(dpy, &ev);
            handle_event(&ev);
        }
        XFlush(dpy);
        pthread_mutex_unlock(&mu);
        if (poll(p, 2, -1) > 0 && (p[1].revents & POLLIN)) {
            char buf[64];
            if (read(wake_pipe[0], buf, sizeof buf) < 0) { /* nothing */ }
        }
    }
    return NULL;
}

/* Opens our Display and starts the event thread on first use. Call with mu held. */
static int ensure_display(void)
{
    if (dpy) return 1;
    if (pipe(wake_pipe) < 0) return 0;
    dpy = XOpenDisplay(NULL);
    if (!dpy) {
        close(wake_pipe[0]);
        close(wake_pipe[1]);
        wake_pipe[0] = wake_pipe[1] = -1;
        return 0;
    }
    root = DefaultRootWindow(dpy);
    post_atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    prev_handler = XSetErrorHandler(on_x_error);

    /* The thread takes no signals: those belong to Mono's threads. */
    sigset_t all, old;
    sigfillset(&all);
    pthread_sigmask(SIG_SETMASK, &all, &old);
    thread_started = pthread_create(&thread, NULL, event_thread, NULL) == 0;
    pthread_sigmask(SIG_SETMASK, &old, NULL);
    return 1;
}

/* Mono dlcloses native libraries at exit: the thread must be gone by then. */
__attribute__((destructor)) static void win32_fini(void)
{
    if (thread_started) {
        stop_thread = 1;
        wake();
        pthread_join(thread, NULL);
        thread_started = 0;
    }
    pthread_mutex_lock(&mu);
    if (dpy) {
        XCloseDisplay(dpy); /* also drops our key grabs */
        dpy = NULL;
        int (*cur)(Display *, XErrorEvent *) = XSetErrorHandler(prev_handler);
        if (cur != on_x_error) XSetErrorHandler(cur); /* someone replaced ours: keep theirs */
        close(wake_pipe[0]);
        close(wake_pipe[1]);
        wake_pipe[0] = wake_pipe[1] = -1;
    }
    pthread_mutex_unlock(&mu);
}

/* ------------------------------------------------------------------ user32 */

static KeySym vk_to_keysym(unsigned vk)
{
    if (vk >= 0x30 && vk <= 0x39) return XK_0 + (vk - 0x30);
    if (vk >= 0x41 && vk <= 0x5A) return XK_a + (vk - 0x41);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0C: return XK_Clear;
    case 0x0D: return XK_Return;
    case 0x13: return XK_Pause;
    case 0x14: return XK_Caps_Lock;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x21: return XK_Prior;
    case 0x22: return XK_Next;
    case 0x23: return XK_End;
    case 0x24: return XK_Home;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2C: return XK_Print;
    case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;
    case 0x6A: return XK_KP_Multiply;
    case 0x6B: return XK_KP_Add;
    case 0x6C: return XK_KP_Separator;
    case 0x6D: return XK_KP_Subtract;
    case 0x6E: return XK_KP_Decimal;
    case 0x6F: return XK_KP_Divide;
    case 0x90: return XK_Num_Lock;
    case 0x91: return XK_Scroll_Lock;
    case 0xBA: return XK_semicolon;
    case 0xBB: return XK_equal;
    case 0xBC: return XK_comma;
    case 0xBD: return XK_minus;
    case 0xBE: return XK_period;
    case 0xBF: return XK_slash;
    case 0xC0: return XK_grave;
    case 0xDB: return XK_bracketleft;
    case 0xDC: return XK_backslash;
    case 0xDD: return XK_bracketright;
    case 0xDE: return XK_apostrophe;
    case 0xE2: return XK_less; /* VK_OEM_102, the extra key on ISO keyboards */
    }
    return NoSymbol;
}

static void grab_all(KeyCode kc, unsigned xmods, int grab)
{
    for (int i = 0; i < 4; i++) {
        if (grab)
            XGrabKey(dpy, kc, xmods | lock_variants[i], root, False, GrabModeAsync, GrabModeAsync);
        else
            XUngrabKey(dpy, kc, xmods | lock_variants[i], root);
    }
}

EXPORT BOOL RegisterHotKey(intptr_t hWnd, int id, unsigned fsModifiers, unsigned vk)
{
    KeySym ks = vk_to_keysym(vk);
    unsigned xmods = 0;
    BOOL ok = 0;
    if (ks == NoSymbol) return 0;
    if (fsModifiers & 1) xmods |= Mod1Mask;    /* MOD_ALT */
    if (fsModifiers & 2) xmods |= ControlMask; /* MOD_CONTROL */
    if (fsModifiers & 4) xmods |= ShiftMask;   /* MOD_SHIFT */
    if (fsModifiers & 8) xmods |= Mod4Mask;    /* MOD_WIN; MOD_NOREPEAT 0x4000 ignored */

    pthread_mutex_lock(&mu);
    if (!ensure_display()) goto out;
    KeyCode kc = XKeysymToKeycode(dpy, ks);
    if (!kc) goto out;
    int free_slot = -1;
    for (int i = 0; i < MAX_HOTKEYS; i++) {
        struct hotkey *h = &hotkeys[i];
        if (!h->used) {
            if (free_slot < 0) free_slot = i;
        } else if ((h->hwnd == hWnd && h->id == id) || (h->kc == kc && h->xmods == xmods)) {
            goto out;
        }
    }
    if (free_slot < 0) goto out;

    /* A combo grabbed by another client fails with BadAccess, reported asynchronously. */
    x_error = 0;
    grab_all(kc, xmods, 1);
    XSync(dpy, False);
    if (x_error) {
        grab_all(kc, xmods, 0);
        XSync(dpy, False);
        goto out;
    }
    struct hotkey *h = &hotkeys[free_slot];
    h->used = 1;
    h->hwnd = hWnd;
    h->id = id;
    h->vk = vk;
    h->mods = fsModifiers;
    h->kc = kc;
    h->xmods = xmods;
    ok = 1;
out:
    pthread_mutex_unlock(&mu);
    wake(); /* XSync may have queued events the thread has not seen */
    return ok;
}

EXPORT BOOL UnregisterHotKey(intptr_t hWnd, int id)
{
    BOOL ok = 0;
    pthread_mutex_lock(&mu);
    if (dpy) {
        for (int i = 0; i < MAX_HOTKEYS; i++) {
            struct hotkey *h = &hotkeys[i];
            if (h->used && h->hwnd == hWnd && h->id == id) {
                grab_all(h->kc, h->xmods, 0);
                XSync(dpy, False);
                h->used = 0;
                ok = 1;
                break;
            }
        }
    }
    pthread_mutex_unlock(&mu);
    if (ok) wake();
    return ok;
}

/* No low-level hooks on X11: returning 0 makes CalleVio use its own overlay mouse handling. */
EXPORT intptr_t SetWindowsHookEx(int idHook, void *lpfn, intptr_t hMod, unsigned dwThreadId)
{
    (void)idHook; (void)lpfn; (void)hMod; (void)dwThreadId;
    return 0;
}

EXPORT BOOL UnhookWindowsHookEx(intptr_t hhk) { (void)hhk; return 0; }

EXPORT intptr_t CallNextHookEx(intptr_t hhk, int nCode, intptr_t wParam, intptr_t lParam)
{
    (void)hhk; (void)nCode; (void)wParam; (void)lParam;
    return 0;
}

/* Capture exclusion does not exist on X11. */
EXPORT BOOL SetWindowDisplayAffinity(intptr_t hWnd, unsigned affinity)
{
    (void)hWnd; (void)affinity;
    return 0;
}

/* Avalonia's message pump helpers: there is no Win32 message queue here. */
EXPORT BOOL TranslateMessage(void *msg) { (void)msg; return 0; }
EXPORT intptr_t DispatchMessage(void *msg) { (void)msg; return 0; }

/* No Win32 class names on X11 (CharSet.Unicode: UTF-16 buffer). */
EXPORT int GetClassName(intptr_t hWnd, uint16_t *buf, int max)
{
    (void)hWnd;
    if (buf && max > 0) buf[0] = 0;
    return 0;
}

/* ------------------------------------------------------------------ kernel32 */

/* Only passed to SetWindowsHookEx; any non-zero handle will do. */
EXPORT intptr_t GetModuleHandle(const uint16_t *name)
{
    (void)name;
    return 0x400000;
}

/* ------------------------------------------------------------------ gdi32 */

/* dwmapi: there is no desktop window manager here to round or recolour frames. */
EXPORT int DwmSetWindowAttribute(intptr_t hWnd, unsigned attr, const void *value, unsigned size)
{
    (void)hWnd; (void)attr; (void)value; (void)size;
    return (int)0x80004001; /* E_NOTIMPL */
}

/* EnumDisplayDevicesW: one adapter entry per X screen, named as Mono names its screens ("Display N"),
 * described by the X server's vendor string. Monitors of an adapter (device != NULL) are not listed. */
typedef struct {
    uint32_t cb;
    uint16_t name[32], string[128];
    uint32_t flags;
    uint16_t id[128], key[128];
} DisplayDeviceW;

static void to_utf16(uint16_t *dst, int max, const char *src)
{
    int i = 0;
    for (; src[i] && i < max - 1; i++) dst[i] = (unsigned char)src[i];
    dst[i] = 0;
}

EXPORT BOOL EnumDisplayDevicesW(const uint16_t *device, unsigned index, DisplayDeviceW *dd, unsigned flags)
{
    (void)flags;
    if (device) return 0;
    char vendor[128] = "", name[32];
    pthread_mutex_lock(&mu);
    int ok = ensure_display() && index < (unsigned)ScreenCount(dpy);
    if (ok) snprintf(vendor, sizeof vendor, "%s", ServerVendor(dpy));
    pthread_mutex_unlock(&mu);
    if (!ok) return 0;
    snprintf(name, sizeof name, "Display %u", index);
    to_utf16(dd->name, 32, name);
    to_utf16(dd->string, 128, vendor);
    dd->flags = 0x1 | (index == 0 ? 0x4 : 0); /* ATTACHED_TO_DESKTOP, PRIMARY_DEVICE */
    dd->id[0] = dd->key[0] = 0;
    return 1;
}

/* libgdiplus flat API, looked up in the copy Mono's System.Drawing already loaded. */
static pthread_once_t gp_once = PTHREAD_ONCE_INIT;
static int (*gp_CreatePath)(int fill_mode, void **path);
static int (*gp_DeletePath)(void *path);
static int (*gp_AddPathArc)(void *path, float x, float y, float w, float h, float start, float sweep);
static int (*gp_AddPathEllipse)(void *path, float x, float y, float w, float h);
static int (*gp_AddPathRectangle)(void *path, float x, float y, float w, float h);
static int (*gp_ClosePathFigure)(void *path);
static int (*gp_CreateRegionPath)(void *path, void **region);
static int (*gp_DeleteRegion)(void *region);

static void gp_load(void)
{
    void *lib = dlopen("libgdiplus.so.0", RTLD_NOW);
    if (!lib) lib = dlopen("libgdiplus.so", RTLD_NOW);
    if (!lib) return;
    *(void **)&gp_DeletePath = dlsym(lib, "GdipDeletePath");
    *(void **)&gp_AddPathArc = dlsym(lib, "GdipAddPathArc");
    *(void **)&gp_AddPathEllipse = dlsym(lib, "GdipAddPathEllipse");
    *(void **)&gp_AddPathRectangle = dlsym(lib, "GdipAddPathRectangle");
    *(void **)&gp_ClosePathFigure = dlsym(lib, "GdipClosePathFigure");
    *(void **)&gp_CreateRegionPath = dlsym(lib, "GdipCreateRegionPath");
    *(void **)&gp_DeleteRegion = dlsym(lib, "GdipDeleteRegion");
    if (gp_DeletePath && gp_AddPathArc && gp_AddPathEllipse && gp_AddPathRectangle &&
        gp_ClosePathFigure && gp_CreateRegionPath && gp_DeleteRegion)
        *(void **)&gp_CreatePath = dlsym(lib, "GdipCreatePath"); /* set last: marks success */
}

/* Builds a GpRegion* from a path filled by 'add'; returns 0 on failure. */
static intptr_t region_from(void (*add)(void *path, const int *a), const int *a)
{
    void *path = NULL, *region = NULL;
    pthread_once(&gp_once, gp_load);
    if (!gp_CreatePath || gp_CreatePath(0 /* FillModeAlternate */, &path) != 0 || !path) return 0;
    add(path, a);
    if (gp_CreateRegionPath(path, &region) != 0) region = NULL;
    gp_DeletePath(path);
    return (intptr_t)region;
}

static void normalize(int *a)
{
    int t;
    if (a[2] < a[0]) { t = a[0]; a[0] = a[2]; a[2] = t; }
    if (a[3] < a[1]) { t = a[1]; a[1] = a[3]; a[3] = t; }
}

static void add_round_rect(void *path, const int *a)
{
    float l = a[0], t = a[1], w = a[2] - a[0], h = a[3] - a[1];
    float ew = a[4] < w ? a[4] : w, eh = a[5] < h ? a[5] : h;
    if (ew <= 0 || eh <= 0) {
        gp_AddPathRectangle(path, l, t, w, h);
        return;
    }
    gp_AddPathArc(path, l, t, ew, eh, 180, 90);
    gp_AddPathArc(path, l + w - ew, t, ew, eh, 270, 90);
    gp_AddPathArc(path, l + w - ew, t + h - eh, ew, eh, 0, 90);
    gp_AddPathArc(path, l, t + h - eh, ew, eh, 90, 90);
    gp_ClosePathFigure(path);
}

static void add_ellipse(void *path, const int *a)
{
    gp_AddPathEllipse(path, a[0], a[1], a[2] - a[0], a[3] - a[1]);
}

EXPORT intptr_t CreateRoundRectRgn(int left, int top, int right, int bottom, int w, int h)
{
    int a[6] = {left, top, right, bottom, w, h};
    normalize(a);
    return region_from(add_round_rect, a);
}

EXPORT intptr_t CreateEllipticRgn(int left, int top, int right, int bottom)
{
    int a[4] = {left, top, right, bottom};
    normalize(a);
    return region_from(add_ellipse, a);
}

/* The only GDI objects handed out here are regions. */
EXPORT BOOL DeleteObject(intptr_t obj)
{
    pthread_once(&gp_once, gp_load);
    return obj && gp_CreatePath && gp_DeleteRegion((void *)obj) == 0;
}
