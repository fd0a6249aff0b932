/*
 * Stand-in for Windows' user32.dll on machines without a Windows desktop.
 *
 * A small library over Xlib (and libgdiplus for icons), built to libuser32.so;
 * Mono loads it for [DllImport("user32.dll")] when it sits beside the calling
 * assembly. It exports the functions src/Win32/NativeMethods.cs imports, with
 * their Win32 signatures:
 * BOOL is int, an HWND is an X window id, text is UTF-16. It is written for a bare
 * X server with no window manager, where the top-level windows are the root's
 * children. A top-level window whose only child is unnamed is reported by that
 * child (a Mono form's Handle); every function takes either id and acts on the
 * top-level window.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef uintptr_t HWND;
typedef uint16_t WCHAR;
typedef BOOL (*WNDENUMPROC)(HWND, intptr_t);

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t cbSize; HWND hwnd; uint32_t dwFlags, uCount, dwTimeout; } FLASHWINFO;

#define GWL_STYLE (-16)
#define GWL_EXSTYLE (-20)
#define WS_VISIBLE 0x10000000
#define WS_MINIMIZE 0x20000000
#define WS_MAXIMIZE 0x01000000
#define WS_THICKFRAME 0x00040000
#define WS_EX_TOOLWINDOW 0x00000080
#define MWM_HINTS_FUNCTIONS 1
#define MWM_FUNC_ALL 1
#define MWM_FUNC_RESIZE 2
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002

static Display *dpy;
static int failed;
static int (*previous_handler)(Display *, XErrorEvent *);

/* Errors on this connection (a window that vanished) only mark the call as failed;
 * errors on other connections go to whoever handled them before. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) {
        failed = 1;
        return 0;
    }
    return previous_handler ? previous_handler(d, e) : 0;
}

static Display *display(void)
{
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    int (*h)(Display *, XErrorEvent *) = XSetErrorHandler(on_error);
    if (h != on_error)
        previous_handler = h;
    failed = 0;
    return dpy;
}

/* The root's child that holds w, or 0 when w is no window. */
static Window toplevel(HWND id)
{
    Window w = (Window)id, root, parent, *children;
    unsigned int n;
    if (!display() || !w)
        return 0;
    for (;;) {
        if (!XQueryTree(dpy, w, &root, &parent, &children, &n))
            return 0;
        if (children)
            XFree(children);
        if (parent == root || parent == None)
            return w;
        w = parent;
    }
}

static unsigned char *property(Window w, const char *name, Atom type, unsigned long *count)
{
    Atom actual;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    *count = 0;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 65536, False, type,
                           &actual, &format, count, &after, &data) != Success || actual == None) {
        if (data)
            XFree(data);
        *count = 0;
        return NULL;
    }
    return data;
}

static int has_atom(Window w, const char *name, const char *value)
{
    unsigned long n;
    Atom *atoms = (Atom *)property(w, name, XA_ATOM, &n), wanted = XInternAtom(dpy, value, False);
    int found = 0;
    for (unsigned long i = 0; i < n; i++)
        found |= atoms[i] == wanted;
    if (atoms)
        XFree(atoms);
    return found;
}

static int viewable(Window w)
{
    XWindowAttributes a;
    return XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable;
}

static int iconic(Window w)
{
    unsigned long n;
    unsigned char *state = property(w, "WM_STATE", AnyPropertyType, &n);
    int result = state && n > 0 && ((long *)state)[0] == IconicState;
    if (state)
        XFree(state);
    return result;
}

static int zoomed(Window w)
{
    return has_atom(w, "_NET_WM_STATE", "_NET_WM_STATE_MAXIMIZED_VERT") &&
           has_atom(w, "_NET_WM_STATE", "_NET_WM_STATE_MAXIMIZED_HORZ");
}

/* UTF-8 into at most max-1 UTF-16 units and a terminating 0; returns the units written. */
static int to_utf16(const unsigned char *s, WCHAR *out, int max)
{
    int n = 0;
    if (max <= 0)
        return 0;
    while (s && *s) {
        uint32_t c = *s++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3F >> extra : 0x7F;
        for (; extra > 0 && (*s & 0xC0) == 0x80; extra--)
            c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > max - 1)
                break;
            c -= 0x10000;
            out[n++] = (WCHAR)(0xD800 + (c >> 10));
            out[n++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        } else {
            if (n + 1 > max - 1)
                break;
            out[n++] = (WCHAR)c;
        }
    }
    out[n] = 0;
    return n;
}

BOOL EnumWindows(WNDENUMPROC callback, intptr_t lParam)
{
    Window root, parent, *children = NULL;
    unsigned int n;
    if (!display() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n))
        return 0;
    BOOL result = 1;
    /* XQueryTree lists bottom-most first. */
    for (unsigned int i = n; i-- > 0 && result;) {
        HWND id = children[i];
        Window r, p, *inner = NULL;
        unsigned int count;
        if (XQueryTree(dpy, children[i], &r, &p, &inner, &count) && count == 1) {
            char *name = NULL;
            if (XFetchName(dpy, inner[0], &name))
                XFree(name);
            else
                id = inner[0];
        }
        if (inner)
            XFree(inner);
        result = callback(id, lParam) ? 1 : 0;
    }
    if (children)
        XFree(children);
    return result;
}

BOOL IsWindow(HWND hWnd)
{
    return toplevel(hWnd) != 0;
}

BOOL IsWindowVisible(HWND hWnd)
{
    Window w = toplevel(hWnd);
    return w && viewable(w);
}

BOOL IsIconic(HWND hWnd)
{
    Window w = toplevel(hWnd);
    return w && iconic(w);
}

BOOL IsZoomed(HWND hWnd)
{
    Window w = toplevel(hWnd);
    return w && zoomed(w);
}

/* X has no hung windows. */
BOOL IsHungAppWindow(HWND hWnd)
{
    (void)hWnd;
    return 0;
}

HWND GetParent(HWND hWnd)
{
    Window w = toplevel(hWnd), owner = None;
    if (!w || !XGetTransientForHint(dpy, w, &owner))
        return 0;
    return owner;
}

/* Override-redirect windows are popups (menus, tooltips), which carry no text on Windows. */
int GetWindowTextW(HWND hWnd, WCHAR *text, int max)
{
    Window w = toplevel(hWnd);
    XWindowAttributes a;
    unsigned long n;
    int length;
    if (max > 0)
        text[0] = 0;
    if (!w || !XGetWindowAttributes(dpy, w, &a) || a.override_redirect)
        return 0;
    unsigned char *name = property(w, "_NET_WM_NAME", XInternAtom(dpy, "UTF8_STRING", False), &n);
    if (name) {
        length = to_utf16(name, text, max);
        XFree(name);
        return length;
    }
    XTextProperty prop;
    char **list = NULL;
    int count = 0;
    length = 0;
    if (XGetWMName(dpy, w, &prop)) {
        if (Xutf8TextPropertyToTextList(dpy, &prop, &list, &count) >= Success && count > 0)
            length = to_utf16((unsigned char *)list[0], text, max);
        if (list)
            XFreeStringList(list);
        XFree(prop.value);
    }
    return length;
}

/* A dock (the desktop's panel) is what Windows calls the taskbar, Shell_TrayWnd. */
int GetClassNameW(HWND hWnd, WCHAR *name, int max)
{
    Window w = toplevel(hWnd);
    XClassHint hint = { NULL, NULL };
    int length = 0;
    if (max > 0)
        name[0] = 0;
    if (w && has_atom(w, "_NET_WM_WINDOW_TYPE", "_NET_WM_WINDOW_TYPE_DOCK"))
        return to_utf16((const unsigned char *)"Shell_TrayWnd", name, max);
    if (w && XGetClassHint(dpy, w, &hint))
        length = to_utf16((unsigned char *)hint.res_class, name, max);
    if (hint.res_name)
        XFree(hint.res_name);
    if (hint.res_class)
        XFree(hint.res_class);
    return length;
}

BOOL GetWindowRect(HWND hWnd, RECT *rect)
{
    Window w = toplevel(hWnd);
    XWindowAttributes a;
    if (!w || !XGetWindowAttributes(dpy, w, &a))
        return 0;
    rect->left = a.x;
    rect->top = a.y;
    rect->right = a.x + a.width;
    rect->bottom = a.y + a.height;
    return 1;
}

int32_t GetWindowLongW(HWND hWnd, int index)
{
    Window w = toplevel(hWnd);
    XWindowAttributes a;
    int32_t value = 0;
    if (!w || !XGetWindowAttributes(dpy, w, &a))
        return 0;
    if (index == GWL_STYLE) {
        XSizeHints hints;
        long supplied;
        int fixed = XGetWMNormalHints(dpy, w, &hints, &supplied) &&
                    (hints.flags & (PMinSize | PMaxSize)) == (PMinSize | PMaxSize) &&
                    hints.min_width == hints.max_width && hints.min_height == hints.max_height;
        /* _MOTIF_WM_HINTS: flags, functions, ...; the functions name what is allowed, or with
         * MWM_FUNC_ALL what is not. A window that may not be resized has no sizing border. */
        unsigned long n;
        long *motif = (long *)property(w, "_MOTIF_WM_HINTS", AnyPropertyType, &n);
        if (motif && n >= 2 && (motif[0] & MWM_HINTS_FUNCTIONS))
            fixed |= !(motif[1] & MWM_FUNC_ALL) == !(motif[1] & MWM_FUNC_RESIZE);
        if (motif)
            XFree(motif);
        if (a.map_state == IsViewable)
            value |= WS_VISIBLE;
        if (!fixed)
            value |= WS_THICKFRAME;
        if (zoomed(w))
            value |= WS_MAXIMIZE;
        if (iconic(w))
            value |= WS_MINIMIZE;
    } else if (index == GWL_EXSTYLE) {
        unsigned long n;
        Atom *type = (Atom *)property(w, "_NET_WM_WINDOW_TYPE", XA_ATOM, &n);
        if (a.override_redirect ||
            (type && n > 0 && type[0] != XInternAtom(dpy, "_NET_WM_WINDOW_TYPE_NORMAL", False) &&
             type[0] != XInternAtom(dpy, "_NET_WM_WINDOW_TYPE_DIALOG", False)))
            value |= WS_EX_TOOLWINDOW;
        if (type)
            XFree(type);
    }
    return value;
}

BOOL SetWindowPos(HWND hWnd, HWND after, int x, int y, int cx, int cy, unsigned int flags)
{
    (void)after;
    Window w = toplevel(hWnd);
    if (!w)
        return 0;
    if (!(flags & SWP_NOMOVE) && !(flags & SWP_NOSIZE))
        XMoveResizeWindow(dpy, w, x, y, cx > 0 ? cx : 1, cy > 0 ? cy : 1);
    else if (!(flags & SWP_NOMOVE))
        XMoveWindow(dpy, w, x, y);
    else if (!(flags & SWP_NOSIZE))
        XResizeWindow(dpy, w, cx > 0 ? cx : 1, cy > 0 ? cy : 1);
    XSync(dpy, False);
    return !failed;
}

/* Maps the window and drops its maximized state; returns whether it was visible. */
BOOL ShowWindow(HWND hWnd, int cmd)
{
    (void)cmd;
    Window w = toplevel(hWnd);
    unsigned long n, kept = 0;
    if (!w)
        return 0;
    BOOL was_visible = viewable(w);
    Atom *states = (Atom *)property(w, "_NET_WM_STATE", XA_ATOM, &n);
    Atom vert = XInternAtom(dpy, "_NET_WM_STATE_MAXIMIZED_VERT", False);
    Atom horz = XInternAtom(dpy, "_NET_WM_STATE_MAXIMIZED_HORZ", False);
    for (unsigned long i = 0; i < n; i++)
        if (states[i] != vert && states[i] != horz)
            states[kept++] = states[i];
    if (states) {
        XChangeProperty(dpy, w, XInternAtom(dpy, "_NET_WM_STATE", False), XA_ATOM, 32,
                        PropModeReplace, (unsigned char *)states, (int)kept);
        XFree(states);
    }
    XMapWindow(dpy, w);
    XSync(dpy, False);
    return was_visible;
}

/* Sets the urgency hint while flashing is asked for, and clears it for FLASHW_STOP. */
BOOL FlashWindowEx(FLASHWINFO *info)
{
    Window w = info ? toplevel(info->hwnd) : 0;
    if (!w)
        return 0;
    XWMHints *hints = XGetWMHints(dpy, w);
    XWMHints fresh = { 0 };
    XWMHints *h = hints ? hints : &fresh;
    BOOL was_urgent = (h->flags & XUrgencyHint) != 0;
    if (info->dwFlags)
        h->flags |= XUrgencyHint;
    else
        h->flags &= ~XUrgencyHint;
    XSetWMHints(dpy, w, h);
    if (hints)
        XFree(hints);
    XSync(dpy, False);
    return was_urgent;
}

/* Under Mono an HICON from Bitmap.GetHicon is a libgdiplus image of its own, which
 * Icon.FromHandle copies; freeing it is what DestroyIcon does on Windows. */
int GdipDisposeImage(void *image);

BOOL DestroyIcon(void *icon)
{
    return icon && GdipDisposeImage(icon) == 0;
}
