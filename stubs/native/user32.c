/* Stands in for user32.dll: registered window messages, FindWindow and PostMessage between Mono
 * Windows Forms windows, SendMessage into Mono's own message dispatch, DestroyIcon for Mono's
 * icon handles, the clipboard sequence number, the screen DC, and mouse and keyboard input, all
 * on the X display. */
#include "winstub.h"
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>
#include <errno.h>
#include <stdlib.h>
#include <string.h>

/* .NET passes CharSet.Unicode strings as UTF-16; X names are UTF-8. The caller frees. */
static char *utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) *p++ = 0xC0 | c >> 6, *p++ = 0x80 | (c & 63);
        else if (c < 0x10000) *p++ = 0xE0 | c >> 12, *p++ = 0x80 | (c >> 6 & 63), *p++ = 0x80 | (c & 63);
        else *p++ = 0xF0 | c >> 18, *p++ = 0x80 | (c >> 12 & 63), *p++ = 0x80 | (c >> 6 & 63), *p++ = 0x80 | (c & 63);
    }
    *p = 0;
    return out;
}

/* Every client of the display gets the same atom for the same name, so every process gets the
 * same message number; Windows numbers registered messages from 0xC000. */
unsigned RegisterWindowMessageW(const WCHAR *name)
{
    Display *d = stub_x();
    if (!d) return 0;
    char *s = utf8(name);
    Atom atom = XInternAtom(d, s, False);
    free(s);
    stub_done();
    return atom ? 0xC000 + (unsigned)atom : 0;
}

/* Mono sets the title as _NET_WM_NAME (UTF-8) and WM_NAME, and WM_CLASS is the nearest thing X
 * has to a window class. */
static int matches(Display *d, Window w, const char *cls, const char *title)
{
    Atom type; int format; unsigned long n, after; unsigned char *v = NULL; char *name = NULL; int same;
    if (cls) {
        XClassHint hint;
        if (!XGetClassHint(d, w, &hint)) return 0;
        same = !strcmp(hint.res_class, cls) || !strcmp(hint.res_name, cls);
        XFree(hint.res_name); XFree(hint.res_class);
        if (!same) return 0;
    }
    if (!title) return 1;
    if (XGetWindowProperty(d, w, XInternAtom(d, "_NET_WM_NAME", False), 0, 1024, False, XInternAtom(d, "UTF8_STRING", False),
                           &type, &format, &n, &after, &v) == Success && v) {
        same = !strcmp((char *)v, title);
        XFree(v);
        return same;
    }
    if (!XFetchName(d, w, &name)) return 0;
    same = !strcmp(name, title);
    XFree(name);
    return same;
}

/* Top-level windows are the root's children, or their children once a window manager has put
 * them in frames, so two levels are searched. */
static Window search(Display *d, Window parent, int depth, const char *cls, const char *title)
{
    Window root, up, *kids = NULL, found = 0;
    unsigned n = 0;
    if (!XQueryTree(d, parent, &root, &up, &kids, &n)) return 0;
    for (unsigned i = 0; i < n && !found; i++) if (matches(d, kids[i], cls, title)) found = kids[i];
    for (unsigned i = 0; i < n && !found && depth > 1; i++) found = search(d, kids[i], depth - 1, cls, title);
    if (kids) XFree(kids);
    return found;
}

/* Mono's Windows Forms keeps its windows' state in managed code, reached through the embedding
 * API of the Mono runtime this library is loaded into (absent elsewhere, hence weak). */
typedef struct _MonoObject MonoObject;
extern void *mono_image_loaded(const char *name) __attribute__((weak));
extern void *mono_class_from_name(void *image, const char *space, const char *name) __attribute__((weak));
extern void *mono_class_get_method_from_name(void *klass, const char *name, int count) __attribute__((weak));
extern void *mono_class_get_field_from_name(void *klass, const char *name) __attribute__((weak));
extern void *mono_class_vtable(void *domain, void *klass) __attribute__((weak));
extern void *mono_domain_get(void) __attribute__((weak));
extern void mono_field_static_get_value(void *vtable, void *field, void *value) __attribute__((weak));
extern MonoObject *mono_runtime_invoke(void *method, void *obj, void **args, MonoObject **exc) __attribute__((weak));
extern void *mono_object_unbox(MonoObject *obj) __attribute__((weak));

static void *winforms(const char *name)
{
    void *image = mono_image_loaded ? mono_image_loaded("System.Windows.Forms") : NULL;
    return image ? mono_class_from_name(image, "System.Windows.Forms", name) : NULL;
}

/* Windows has applied a window's or the clipboard's change when the call that made it returns,
 * while Mono's X11 driver may still hold those requests in its own connection's buffer; a round
 * trip on that connection has the server apply them. The callers (FindWindow at start-up,
 * clipboard checks next to Clipboard calls) are on the UI thread, so Mono is not itself waiting
 * on that connection meanwhile. */
static void sync_winforms(void)
{
    void *x11 = winforms("XplatUIX11"), *field, *vtable, *own = NULL;
    if (x11 && (field = mono_class_get_field_from_name(x11, "DisplayHandle")) && (vtable = mono_class_vtable(mono_domain_get(), x11))) {
        mono_field_static_get_value(vtable, field, &own);
        if (own) XSync(own, False);
    }
}

/* Mono titles an outer X window and reports its first child, the client window, as the
 * window's Handle, so that child is the handle returned. */
Window FindWindowW(const WCHAR *cls, const WCHAR *title)
{
    sync_winforms();
    Display *d = stub_x();
    if (!d) return 0;
    char *c = cls ? utf8(cls) : NULL, *t = title ? utf8(title) : NULL;
    Window w = search(d, DefaultRootWindow(d), 2, c, t), root, up, *kids = NULL;
    unsigned n = 0;
    if (w && XQueryTree(d, w, &root, &up, &kids, &n) && n) w = kids[0];
    if (kids) XFree(kids);
    stub_sync();
    stub_done();
    free(c); free(t);
    return w;
}

/* Mono's X11 driver posts its own messages as a ClientMessage of type _SWF_PostMessageAtom with
 * hwnd, message, wParam and lParam in data.l[0..3], and dispatches one it receives to that
 * hwnd's WndProc; sent to the window, it reaches the process that created the window. */
BOOL PostMessageW(Window hwnd, unsigned message, intptr_t wparam, intptr_t lparam)
{
    Display *d = stub_x();
    if (!d) return 0;
    XEvent e = { .xclient = { .type = ClientMessage, .window = hwnd, .format = 32,
                              .message_type = XInternAtom(d, "_SWF_PostMessageAtom", False),
                              .data.l = { hwnd, message, wparam, lparam } } };
    XSendEvent(d, hwnd, False, NoEventMask, &e);
    int bad = stub_sync();
    stub_done();
    if (bad) errno = ERROR_INVALID_WINDOW_HANDLE;
    return !bad;
}

/* Windows delivers a sent message synchronously to the window procedure; for Mono's windows
 * that is what Mono's internal XplatUI.SendMessage does (a call from another thread is queued to
 * the window's thread and returns 0, as in Mono itself). */
intptr_t SendMessageW(intptr_t hwnd, unsigned message, uintptr_t wparam, intptr_t lparam)
{
    void *xplatui = winforms("XplatUI"), *method;
    if (!xplatui || !(method = mono_class_get_method_from_name(xplatui, "SendMessage", 4))) return errno = ERROR_CALL_NOT_IMPLEMENTED, 0;
    int msg = (int)message;
    void *args[] = { &hwnd, &msg, &wparam, &lparam };
    MonoObject *exc = NULL, *result = mono_runtime_invoke(method, NULL, args, &exc);
    return exc || !result ? 0 : *(intptr_t *)mono_object_unbox(result);
}

/* Mono's Bitmap.GetHicon returns a libgdiplus image cloned for the caller
 * (GdipCreateHICONFromBitmap), and Icon.FromHandle clones it again, so the caller frees it. */
extern int GdipDisposeImage(void *image);
BOOL DestroyIcon(void *icon) { return GdipDisposeImage(icon) == 0; }

/* Counts the XFixes notices for the CLIPBOARD selection, which the server sends each time a
 * client takes the selection or its owner goes away, from 1 at the first call (0 would mean no
 * clipboard access). */
unsigned GetClipboardSequenceNumber(void)
{
    static unsigned sequence;
    static int base = -1;
    sync_winforms();
    Display *d = stub_x();
    if (!d) return 0;
    int error;
    if (base < 0 && XFixesQueryExtension(d, &base, &error)) {
        XFixesSelectSelectionInput(d, DefaultRootWindow(d), XInternAtom(d, "CLIPBOARD", False),
            XFixesSetSelectionOwnerNotifyMask | XFixesSelectionWindowDestroyNotifyMask | XFixesSelectionClientCloseNotifyMask);
        sequence = 1;
    }
    XSync(d, False);
    while (XPending(d)) {
        XEvent e;
        XNextEvent(d, &e);
        if (e.type == base + XFixesSelectionNotify) sequence++;
    }
    stub_done();
    return sequence;
}

/* A DC here is the X drawable that StretchBlt (gdi32.c) reads: the root window for the screen.
 * Nothing is allocated for it, so releasing always succeeds. */
Drawable GetDC(Window window)
{
    Display *d = stub_x();
    if (!d) return 0;
    Drawable dc = window ? window : DefaultRootWindow(d);
    stub_done();
    return dc;
}

int ReleaseDC(Window window, Drawable dc) { return 1; }

BOOL SetCursorPos(int x, int y)
{
    Display *d = stub_x();
    if (!d) return 0;
    int ok = XTestFakeMotionEvent(d, -1, x, y, CurrentTime);
    ok = !stub_sync() && ok;
    stub_done();
    return ok;
}

/* Buttons 1-3 are left, middle and right; X scrolls by one notch per click of buttons 4/5 (up,
 * down) and 6/7 (left, right), Windows by 120 per notch. Absolute moves are in 0..65535 across
 * the screen. */
void mouse_event(unsigned flags, int dx, int dy, int data, intptr_t extra)
{
    static const struct { unsigned flag, button; int down; } buttons[] = {
        { 0x2, 1, 1 }, { 0x4, 1, 0 }, { 0x8, 3, 1 }, { 0x10, 3, 0 }, { 0x20, 2, 1 }, { 0x40, 2, 0 } };
    Display *d = stub_x();
    if (!d) return;
    if (flags & 0x1) {
        if (flags & 0x8000)
            XTestFakeMotionEvent(d, -1, (int)((long long)dx * DisplayWidth(d, DefaultScreen(d)) / 65536),
                                 (int)((long long)dy * DisplayHeight(d, DefaultScreen(d)) / 65536), CurrentTime);
        else XTestFakeRelativeMotionEvent(d, dx, dy, CurrentTime);
    }
    for (unsigned i = 0; i < sizeof buttons / sizeof *buttons; i++)
        if (flags & buttons[i].flag) XTestFakeButtonEvent(d, buttons[i].button, buttons[i].down, CurrentTime);
    if (flags & 0x1800) {
        unsigned button = flags & 0x800 ? (data > 0 ? 4 : 5) : (data > 0 ? 7 : 6);
        for (int n = abs(data) >= 120 ? abs(data) / 120 : data != 0; n > 0; n--)
            XTestFakeButtonEvent(d, button, True, CurrentTime), XTestFakeButtonEvent(d, button, False, CurrentTime);
    }
    XFlush(d);
    stub_done();
}

/* Windows virtual-key codes to X keysyms; letters are the unshifted keysyms because Shift
 * arrives as its own key. */
static KeySym keysym(unsigned vk)
{
    static const KeySym map[256] = {
        [0x08] = XK_BackSpace, [0x09] = XK_Tab, [0x0C] = XK_Clear, [0x0D] = XK_Return, [0x10] = XK_Shift_L,
        [0x11] = XK_Control_L, [0x12] = XK_Alt_L, [0x13] = XK_Pause, [0x14] = XK_Caps_Lock, [0x1B] = XK_Escape,
        [0x20] = XK_space, [0x21] = XK_Prior, [0x22] = XK_Next, [0x23] = XK_End, [0x24] = XK_Home,
        [0x25] = XK_Left, [0x26] = XK_Up, [0x27] = XK_Right, [0x28] = XK_Down, [0x2C] = XK_Print,
        [0x2D] = XK_Insert, [0x2E] = XK_Delete, [0x5B] = XK_Super_L, [0x5C] = XK_Super_R, [0x5D] = XK_Menu,
        [0x6A] = XK_KP_Multiply, [0x6B] = XK_KP_Add, [0x6C] = XK_KP_Separator, [0x6D] = XK_KP_Subtract,
        [0x6E] = XK_KP_Decimal, [0x6F] = XK_KP_Divide, [0x90] = XK_Num_Lock, [0x91] = XK_Scroll_Lock,
        [0xA0] = XK_Shift_L, [0xA1] = XK_Shift_R, [0xA2] = XK_Control_L, [0xA3] = XK_Control_R,
        [0xA4] = XK_Alt_L, [0xA5] = XK_Alt_R, [0xBA] = XK_semicolon, [0xBB] = XK_equal, [0xBC] = XK_comma,
        [0xBD] = XK_minus, [0xBE] = XK_period, [0xBF] = XK_slash, [0xC0] = XK_grave, [0xDB] = XK_bracketleft,
        [0xDC] = XK_backslash, [0xDD] = XK_bracketright, [0xDE] = XK_apostrophe, [0xE2] = XK_less };
    if (vk >= 'A' && vk <= 'Z') return XK_a + vk - 'A';
    if (vk >= '0' && vk <= '9') return XK_0 + vk - '0';
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + vk - 0x60;
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + vk - 0x70;
    return map[vk & 0xFF];
}

/* KEYEVENTF_EXTENDEDKEY (1) marks the right Ctrl and Alt and the keypad Enter; KEYEVENTF_KEYUP
 * (2) releases. */
void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, intptr_t extra)
{
    KeySym s = keysym(vk);
    Display *d;
    if (!s || !(d = stub_x())) return;
    if (flags & 1) s = s == XK_Control_L ? XK_Control_R : s == XK_Alt_L ? XK_Alt_R : s == XK_Return ? XK_KP_Enter : s;
    KeyCode code = XKeysymToKeycode(d, s);
    if (code) XTestFakeKeyEvent(d, code, !(flags & 2), CurrentTime), XFlush(d);
    stub_done();
}
