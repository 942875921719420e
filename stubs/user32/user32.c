/*
 * A stand-in for Windows' user32, for running Cafeina on Linux (Mono + X11). It is not part of
 * the program. Mono loads it for [DllImport("user32.dll")] as libuser32.so from LD_LIBRARY_PATH.
 *
 * Only the functions declared in src/Native/User32.cs are here, with the Windows calling shapes:
 * BOOL = int, HWND = the X Window id cast to a pointer, WCHAR = 16-bit UTF-16.
 * Windows are the mapped children of the root window of the display in $DISPLAY; the one
 * "monitor" is the whole screen. LockWorkStation only reports on standard error.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef int (*WNDENUMPROC)(void *hwnd, intptr_t lparam);

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t cbSize; RECT rcMonitor; RECT rcWork; uint32_t dwFlags; } MONITORINFO;
_Static_assert(sizeof(RECT) == 16, "RECT is four ints");
_Static_assert(sizeof(MONITORINFO) == 40, "MONITORINFO is 40 bytes");

#define SW_MAXIMIZE 3
#define SW_RESTORE 9
#define MONITORINFOF_PRIMARY 1
#define THE_MONITOR ((void *)1)

static Display *dpy;
static int (*saved_handler)(Display *, XErrorEvent *);

/* X errors (e.g. a window closed meanwhile) must not end the process; the host's own handler
   is put back after each call. */
static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static int begin(void)
{
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    if (!dpy)
        return 0;
    saved_handler = XSetErrorHandler(ignore_error);
    return 1;
}

static void end(void)
{
    XSync(dpy, False);
    XSetErrorHandler(saved_handler);
}

static Window win(void *hwnd) { return (Window)(uintptr_t)hwnd; }

static int viewable(Window w)
{
    XWindowAttributes a;
    return XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable;
}

static int screen_w(void) { return DisplayWidth(dpy, DefaultScreen(dpy)); }
static int screen_h(void) { return DisplayHeight(dpy, DefaultScreen(dpy)); }

/* Decodes UTF-8 (or Latin-1 when latin1 is set) into UTF-16; out may be NULL to count only.
   Returns the number of UTF-16 units, writing at most max of them. */
static int to_utf16(const unsigned char *s, int len, int latin1, WCHAR *out, int max)
{
    int n = 0;
    for (int i = 0; i < len;) {
        uint32_t c = s[i], need = 0;
        if (latin1 || c < 0x80) need = 0;
        else if ((c & 0xE0) == 0xC0) { need = 1; c &= 0x1F; }
        else if ((c & 0xF0) == 0xE0) { need = 2; c &= 0x0F; }
        else if ((c & 0xF8) == 0xF0) { need = 3; c &= 0x07; }
        else need = 99;
        i++;
        if (need == 99 || i + (int)need > len) {
            c = 0xFFFD;
            need = 0;
        }
        for (uint32_t k = 0; k < need; k++, i++) {
            if ((s[i] & 0xC0) != 0x80) { c = 0xFFFD; break; }
            c = (c << 6) | (s[i] & 0x3F);
        }
        if (c > 0x10FFFF || (c >= 0xD800 && c <= 0xDFFF))
            c = 0xFFFD;
        if (c >= 0x10000) {
            if (out && n + 1 < max) {
                out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
                out[n + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
            } else if (out) {
                break;
            }
            n += 2;
        } else {
            if (out && n >= max)
                break;
            if (out)
                out[n] = (WCHAR)c;
            n++;
        }
    }
    return n;
}

/* Whether s is well-formed UTF-8 (overlong forms are not checked). */
static int valid_utf8(const unsigned char *s, int len)
{
    for (int i = 0; i < len;) {
        int need = s[i] < 0x80 ? 0 : (s[i] & 0xE0) == 0xC0 ? 1 : (s[i] & 0xF0) == 0xE0 ? 2
                 : (s[i] & 0xF8) == 0xF0 ? 3 : -1;
        if (need < 0 || i + need >= len)
            return 0;
        for (i++; need > 0; need--, i++)
            if ((s[i] & 0xC0) != 0x80)
                return 0;
    }
    return 1;
}

/* The title as UTF-16 (see to_utf16): _NET_WM_NAME, else WM_NAME. A WM_NAME of type STRING is
   Latin-1 by the spec, but many programs put UTF-8 there, so it is read as UTF-8 when it is
   well-formed UTF-8; any other type is read as UTF-8. */
static int title(Window w, WCHAR *out, int max)
{
    Atom props[2] = { XInternAtom(dpy, "_NET_WM_NAME", False), XA_WM_NAME };
    for (int p = 0; p < 2; p++) {
        Atom type;
        int format;
        unsigned long count, rest;
        unsigned char *data = NULL;
        if (XGetWindowProperty(dpy, w, props[p], 0, 4096, False, AnyPropertyType, &type, &format,
                               &count, &rest, &data) == Success && data && format == 8 && count > 0) {
            int latin1 = type == XA_STRING && !valid_utf8(data, (int)count);
            int n = to_utf16(data, (int)count, latin1, out, max);
            XFree(data);
            return n;
        }
        if (data)
            XFree(data);
    }
    return 0;
}

int EnumWindows(WNDENUMPROC proc, intptr_t lparam)
{
    Window root, parent, *children = NULL, *list;
    unsigned int count = 0, n = 0;
    if (!proc || !begin())
        return 0;
    if (!XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &count))
        count = 0;
    list = malloc((count ? count : 1) * sizeof(Window));
    /* XQueryTree lists bottom to top; Windows enumerates top to bottom. */
    for (unsigned int i = count; list && i-- > 0;)
        if (viewable(children[i]))
            list[n++] = children[i];
    if (children)
        XFree(children);
    end();
    if (!list)
        return 0;
    for (unsigned int i = 0; i < n; i++)
        if (!proc((void *)(uintptr_t)list[i], lparam))
            break;
    free(list);
    return 1;
}

int IsWindowVisible(void *hwnd)
{
    int r;
    if (!begin())
        return 0;
    r = viewable(win(hwnd));
    end();
    return r;
}

int GetWindowTextLengthW(void *hwnd)
{
    int n;
    if (!begin())
        return 0;
    n = title(win(hwnd), NULL, 0);
    end();
    return n;
}

int GetWindowTextW(void *hwnd, WCHAR *buf, int max)
{
    int n;
    if (!buf || max <= 0)
        return 0;
    buf[0] = 0;
    if (!begin())
        return 0;
    n = title(win(hwnd), buf, max - 1);
    buf[n] = 0;
    end();
    return n;
}

/* Returns a stand-in thread id (the pid, or 1 when the window has none) and the _NET_WM_PID. */
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    XWindowAttributes a;
    Atom type;
    int format, ok;
    unsigned long count, rest;
    unsigned char *data = NULL;
    uint32_t found = 0;
    if (pid)
        *pid = 0;
    if (!begin())
        return 0;
    ok = XGetWindowAttributes(dpy, win(hwnd), &a);
    if (ok && XGetWindowProperty(dpy, win(hwnd), XInternAtom(dpy, "_NET_WM_PID", False), 0, 1,
                                 False, XA_CARDINAL, &type, &format, &count, &rest, &data) == Success
        && data && format == 32 && count == 1)
        found = (uint32_t)*(unsigned long *)data;
    if (data)
        XFree(data);
    end();
    if (pid)
        *pid = found;
    return ok ? (found ? found : 1) : 0;
}

/* Without a window manager there is no real minimising: a window that is not mapped counts. */
int IsIconic(void *hwnd)
{
    XWindowAttributes a;
    int r;
    if (!begin())
        return 0;
    r = XGetWindowAttributes(dpy, win(hwnd), &a) && a.map_state != IsViewable;
    end();
    return r;
}

int IsZoomed(void *hwnd)
{
    XWindowAttributes a;
    int r;
    if (!begin())
        return 0;
    r = XGetWindowAttributes(dpy, win(hwnd), &a) && a.width == screen_w() && a.height == screen_h();
    end();
    return r;
}

static void move_resize(Window w, int x, int y, int width, int height)
{
    XMoveResizeWindow(dpy, w, x, y, width > 0 ? width : 1, height > 0 ? height : 1);
    XFlush(dpy);
}

/* SW_MAXIMIZE maps the window and sizes it to the screen. SW_RESTORE maps it but keeps its size
   (the size before maximising is not known). Other commands do nothing. Returns whether the
   window was visible before. */
int ShowWindow(void *hwnd, int cmd)
{
    int was;
    if (!begin())
        return 0;
    was = viewable(win(hwnd));
    if (cmd == SW_MAXIMIZE || cmd == SW_RESTORE)
        XMapWindow(dpy, win(hwnd));
    if (cmd == SW_MAXIMIZE)
        move_resize(win(hwnd), 0, 0, screen_w(), screen_h());
    end();
    return was;
}

int MoveWindow(void *hwnd, int x, int y, int width, int height, int repaint)
{
    XWindowAttributes a;
    int ok;
    (void)repaint;
    if (!begin())
        return 0;
    ok = XGetWindowAttributes(dpy, win(hwnd), &a);
    if (ok)
        move_resize(win(hwnd), x, y, width, height);
    end();
    return ok;
}

void *MonitorFromWindow(void *hwnd, uint32_t flags)
{
    (void)hwnd;
    (void)flags;
    return THE_MONITOR;
}

int GetMonitorInfoW(void *monitor, MONITORINFO *info)
{
    if (monitor != THE_MONITOR || !info || info->cbSize < sizeof(MONITORINFO) || !begin())
        return 0;
    info->rcMonitor.left = info->rcMonitor.top = 0;
    info->rcMonitor.right = screen_w();
    info->rcMonitor.bottom = screen_h();
    info->rcWork = info->rcMonitor;
    info->dwFlags = MONITORINFOF_PRIMARY;
    end();
    return 1;
}

int LockWorkStation(void)
{
    fprintf(stderr, "user32 stand-in: LockWorkStation: the session would lock now\n");
    fflush(stderr);
    return 1;
}
