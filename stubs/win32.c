/* Stand-in for the parts of Windows' user32.dll and kernel32.dll that Native calls, for running
   under Mono on an X server (Xvfb). Not Windows: a handle is an X11 window id, and each call acts on
   that window's top-level (the ancestor whose parent is the root). The extended style, the layered
   attributes and window props are X properties on the top-level; LWA_ALPHA also sets
   _NET_WM_WINDOW_OPACITY. Calls declared with SetLastError report through errno, which is what Mono
   reads back as the last Win32 error. */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/extensions/XRes.h>

typedef int (*Enumerator)(intptr_t window, intptr_t data);
static Display *display;
static XErrorHandler previous;
static int failed;

static int on_error(Display *d, XErrorEvent *event)
{
    if (d != display) return previous ? previous(d, event) : 0;
    failed = 1;
    return 0;
}

/* Each call runs between begin and end, so an X error (a window gone mid-call) is caught instead
   of ending the process, and every write reaches the server before the call returns. */
static void begin(void)
{
    if (!display) display = XOpenDisplay(NULL);
    failed = 0;
    previous = XSetErrorHandler(on_error);
}

static int end(int ok)
{
    XSync(display, False);
    XSetErrorHandler(previous);
    ok = ok && !failed;
    errno = ok ? 0 : 1400; /* ERROR_INVALID_WINDOW_HANDLE */
    return ok;
}

static Window top(intptr_t handle)
{
    Window window = (Window)handle, root, parent, *children;
    unsigned int count;
    while (!failed && XQueryTree(display, window, &root, &parent, &children, &count))
    {
        if (children) XFree(children);
        if (parent == root || parent == None) return window;
        window = parent;
    }
    failed = 1;
    return None;
}

static Atom atom(const char *name) { return XInternAtom(display, name, False); }

static int read_longs(Window window, const char *name, long *values, int count)
{
    Atom type; int format; unsigned long items, after; unsigned char *data = NULL;
    int found = XGetWindowProperty(display, window, atom(name), 0, count, False, AnyPropertyType,
        &type, &format, &items, &after, &data) == Success && format == 32 && (int)items == count;
    if (found) memcpy(values, data, count * sizeof(long));
    if (data) XFree(data);
    return found;
}

static void write_longs(Window window, const char *name, long *values, int count)
{
    XChangeProperty(display, window, atom(name), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)values, count);
}

static void prop_name(const uint16_t *name, char *text, int size)
{
    int i;
    for (i = 0; i < size - 1 && name[i]; i++) text[i] = name[i] < 128 ? (char)name[i] : '_';
    text[i] = 0;
}

static int viewable(Window window)
{
    XWindowAttributes attributes;
    return window && XGetWindowAttributes(display, window, &attributes) && attributes.map_state == IsViewable;
}

static long ex_style(Window window)
{
    long style = 0, *states; Atom type; int format, i; unsigned long items, after; unsigned char *data = NULL;
    if (read_longs(window, "_WIN32_EXSTYLE", &style, 1) || failed) return style;
    if (XGetWindowProperty(display, window, atom("_NET_WM_STATE"), 0, 64, False, XA_ATOM,
        &type, &format, &items, &after, &data) == Success && data)
    {
        states = (long *)data;
        for (i = 0; i < (int)items; i++) if ((Atom)states[i] == atom("_NET_WM_STATE_ABOVE")) style = 8; /* WS_EX_TOPMOST */
    }
    if (data) XFree(data);
    return style;
}

static long set_ex_style(intptr_t handle, int index, long value)
{
    Window window; long old = 0;
    begin();
    window = top(handle);
    if (window && index == -20)
    {
        old = ex_style(window);
        write_longs(window, "_WIN32_EXSTYLE", &value, 1);
        /* Clearing WS_EX_LAYERED drops the layered attributes, as on Windows. */
        if (!(value & 0x80000))
        {
            XDeleteProperty(display, window, atom("_WIN32_LAYERED"));
            XDeleteProperty(display, window, atom("_NET_WM_WINDOW_OPACITY"));
        }
    }
    return end(window && index == -20) ? old : 0;
}

static long get_ex_style(intptr_t handle, int index)
{
    Window window; long style = 0;
    begin();
    window = top(handle);
    if (window) style = ex_style(window);
    return end(window && index == -20) ? style : 0;
}

intptr_t GetWindowLongPtrW(intptr_t window, int index) { return get_ex_style(window, index); }
int GetWindowLongW(intptr_t window, int index) { return (int)get_ex_style(window, index); }
intptr_t SetWindowLongPtrW(intptr_t window, int index, intptr_t value) { return set_ex_style(window, index, value); }
int SetWindowLongW(intptr_t window, int index, int value) { return (int)set_ex_style(window, index, value); }

int SetLayeredWindowAttributes(intptr_t handle, uint32_t key, uint8_t alpha, uint32_t flags)
{
    Window window; long values[3] = { key, alpha, flags }; long opacity = alpha * (0xFFFFFFFFul / 255);
    int layered;
    begin();
    window = top(handle);
    layered = window && (ex_style(window) & 0x80000);
    if (layered)
    {
        write_longs(window, "_WIN32_LAYERED", values, 3);
        if (flags & 2) write_longs(window, "_NET_WM_WINDOW_OPACITY", &opacity, 1);
        else XDeleteProperty(display, window, atom("_NET_WM_WINDOW_OPACITY"));
    }
    return end(layered);
}

int GetLayeredWindowAttributes(intptr_t handle, uint32_t *key, uint8_t *alpha, uint32_t *flags)
{
    Window window; long values[3]; int found;
    begin();
    window = top(handle);
    found = window && (ex_style(window) & 0x80000) && read_longs(window, "_WIN32_LAYERED", values, 3);
    if (found) { *key = values[0]; *alpha = values[1]; *flags = values[2]; }
    return end(found);
}

int SetPropW(intptr_t handle, const uint16_t *name, intptr_t value)
{
    Window window; char text[256]; long stored = value;
    begin();
    window = top(handle);
    prop_name(name, text, sizeof text);
    if (window) write_longs(window, text, &stored, 1);
    return end(window != None);
}

static intptr_t prop(intptr_t handle, const uint16_t *name, int remove)
{
    Window window; char text[256]; long value = 0;
    begin();
    window = top(handle);
    prop_name(name, text, sizeof text);
    if (window && read_longs(window, text, &value, 1) && remove) XDeleteProperty(display, window, atom(text));
    return end(window != None) ? value : 0;
}

intptr_t GetPropW(intptr_t window, const uint16_t *name) { return prop(window, name, 0); }
intptr_t RemovePropW(intptr_t window, const uint16_t *name) { return prop(window, name, 1); }

int IsWindow(intptr_t handle)
{
    begin();
    return end(top(handle) != None);
}

int IsWindowVisible(intptr_t handle)
{
    int visible;
    begin();
    visible = viewable(top(handle));
    return end(visible);
}

uint32_t GetWindowThreadProcessId(intptr_t handle, uint32_t *process)
{
    Window window; XResClientIdSpec spec; XResClientIdValue *ids = NULL; long count = 0, i; pid_t pid = 0, found;
    begin();
    window = top(handle);
    spec.client = window; spec.mask = XRES_CLIENT_ID_PID_MASK;
    if (window && XResQueryClientIds(display, 1, &spec, &count, &ids) == Success)
        for (i = 0; i < count; i++) if ((found = XResGetClientPid(&ids[i])) > 0) pid = found;
    if (ids) XResClientIdsDestroy(count, ids);
    if (!end(window != None)) pid = 0;
    /* X has no threads: the thread id is the process id. */
    if (process) *process = pid;
    return pid;
}

int GetWindowTextW(intptr_t handle, uint16_t *text, int length)
{
    Window window; Atom type, utf8; int format, n = 0; unsigned long items, after, i; unsigned char *data = NULL;
    begin();
    window = top(handle);
    utf8 = atom("UTF8_STRING");
    if (window && XGetWindowProperty(display, window, XA_WM_NAME, 0, 1024, False, AnyPropertyType,
        &type, &format, &items, &after, &data) == Success && data && format == 8)
    {
        for (i = 0; i < items && n < length - 1; i++)
        {
            unsigned int c = data[i];
            /* UTF8_STRING titles are decoded (two- and three-byte forms); STRING is Latin-1. */
            if (type == utf8 && c >= 0xE0 && i + 2 < items) { c = (c & 0x0F) << 12 | (data[i + 1] & 0x3F) << 6 | (data[i + 2] & 0x3F); i += 2; }
            else if (type == utf8 && c >= 0xC0 && i + 1 < items) { c = (c & 0x1F) << 6 | (data[i + 1] & 0x3F); i++; }
            text[n++] = (uint16_t)c;
        }
    }
    if (data) XFree(data);
    if (length > 0) text[n] = 0;
    end(window != None);
    return n;
}

intptr_t GetForegroundWindow(void)
{
    Window focus = None, window = None; int revert;
    begin();
    XGetInputFocus(display, &focus, &revert);
    if (focus != None && focus != PointerRoot) window = top(focus);
    return end(window != None) ? (intptr_t)window : 0;
}

int SetForegroundWindow(intptr_t handle)
{
    Window window;
    begin();
    window = top(handle);
    if (window) { XRaiseWindow(display, window); XSetInputFocus(display, window, RevertToParent, CurrentTime); }
    return end(window != None);
}

int ShowWindow(intptr_t handle, int command)
{
    Window window; int visible;
    begin();
    window = top(handle);
    visible = viewable(window);
    if (window) XMapRaised(display, window);
    end(window != None);
    return visible;
}

int EnumWindows(Enumerator callback, intptr_t data)
{
    Window root, parent, *children = NULL; unsigned int count = 0, i;
    begin();
    XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
    end(1);
    for (i = 0; i < count && callback((intptr_t)children[i], data); i++) { }
    if (children) XFree(children);
    return 1;
}

int RedrawWindow(intptr_t handle, void *update, void *region, unsigned int flags)
{
    Window window;
    begin();
    window = top(handle);
    if (window) XClearArea(display, window, 0, 0, 0, 0, True);
    return end(window != None);
}

/* The code calls this only to apply a frame change, which X11 has no counterpart for. */
int SetWindowPos(intptr_t handle, intptr_t after, int x, int y, int width, int height, unsigned int flags)
{
    begin();
    return end(top(handle) != None);
}

/* The desktop is the X display, and its name the display string. */
intptr_t GetThreadDesktop(uint32_t thread)
{
    begin();
    end(1);
    return (intptr_t)display;
}

int GetUserObjectInformationW(intptr_t desktop, int index, uint16_t *text, uint32_t length, uint32_t *needed)
{
    const char *name = DisplayString((Display *)desktop); uint32_t i, size = (strlen(name) + 1) * 2;
    *needed = size;
    if (length < size) { errno = 122; return 0; } /* ERROR_INSUFFICIENT_BUFFER */
    for (i = 0; i * 2 < size; i++) text[i] = (unsigned char)name[i];
    errno = 0;
    return 1;
}

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
void SetLastError(uint32_t error) { errno = (int)error; }
