/*
 * Stand-in for the Windows desktop (user32, kernel32, gdi32, dwmapi, uxtheme) that
 * QuickClipboard's src/NativeMethods.cs declares. Windows can't be had here, so this library does
 * the same work on the X display and exports exactly the functions NativeMethods declares. The
 * build (QuickClipboard.csproj) compiles it once with gcc and copies it under every file name Mono
 * looks for: libuser32.so, libkernel32.so, libgdi32.so, libdwmapi.so, libuxtheme.so, and
 * libgdiplus.so.0 (Mono's own config maps gdi32.dll to libgdiplus.so.0, and Mono tries that name in
 * the program's folder before the system's; Mono's System.Drawing still loads the real one).
 *
 * What it does and doesn't do:
 * - Low-level hooks (WH_KEYBOARD_LL, WH_MOUSE_LL): key presses come from a synchronous passive grab
 *   of every key on the root window, key releases and buttons from XInput2 raw events on it, read
 *   by a thread of the stand-in's own with its own X connection, and are handed to the procedure
 *   as Windows virtual-key codes / mouse messages ON A STAND-IN THREAD (a short-lived one per
 *   event, one event at a time), not on the thread that installed the hook (a Windows Forms timer
 *   started inside a procedure never ticks under Mono). As on Windows, a key press (first press or
 *   auto-repeat) that a procedure answers non-zero never reaches the focused window; one answered 0
 *   reaches it unchanged and in order. Not honoured: a non-zero answer for a key release (the
 *   window gets the release of a press it never saw) or for a mouse event; a press made while
 *   another client grabs the keyboard reaches the window without the procedures. Keys this
 *   library sent with SendInput arrive flagged
 *   LLKHF_INJECTED with the dwExtraInfo they were sent with; input of other programs (xdotool)
 *   arrives as physical. The same thread counts CLIPBOARD owner changes (XFixes) for
 *   GetClipboardSequenceNumber.
 * - Windows are X window ids: the foreground window is the top-level window holding the X input
 *   focus (under the pointer when focus follows the pointer; a top-level with a single child window
 *   is that child, as a Mono form's Handle is), each top-level counts as its own "GUI thread" whose
 *   focus window is the X focus window; no caret is known. No window manager is assumed.
 * - SendInput sends keyboard input through XTest (mouse input is not sent); GetAsyncKeyState reads
 *   XQueryKeymap and the pointer buttons.
 * - CreateRoundRectRgn returns a libgdiplus GpRegion (Mono's Region.FromHrgn clones such a
 *   handle); DeleteObject only knows those regions.
 * - Plain answers where the desktop itself does the rest: SetWindowPos, SendMessage, ReleaseCapture,
 *   Add/RemoveClipboardFormatListener (no WM_CLIPBOARDUPDATE is sent; the sequence number changes),
 *   DWM attributes and visual styles, OpenProcess/CloseHandle (every X client accepts XTest input).
 * Last errors are set through errno, which is what Mono reports for SetLastError=true.
 */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/XInput2.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define API __attribute__((visibility("default")))
typedef void *HWND;
typedef intptr_t (*HOOKPROC)(int code, intptr_t wParam, intptr_t lParam);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { int32_t x, y; uint32_t mouseData, flags, time; uintptr_t dwExtraInfo; } MSLLHOOKSTRUCT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t cbSize, flags; HWND active, focus, capture, menuOwner, moveSize, caret; RECT caretRect; } GUITHREADINFO;

enum { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, LLKHF_INJECTED = 0x10, LLKHF_ALTDOWN = 0x20, LLKHF_UP = 0x80 };

/* ---- virtual-key codes <-> keysyms ---- */

static const struct { int vk; KeySym sym; } keys[] = {
    { 0xA2, XK_Control_L }, { 0xA3, XK_Control_R }, { 0xA0, XK_Shift_L }, { 0xA1, XK_Shift_R },
    { 0xA4, XK_Alt_L }, { 0xA5, XK_Alt_R }, { 0xA5, XK_ISO_Level3_Shift }, { 0x5B, XK_Super_L },
    { 0x5C, XK_Super_R }, { 0x5D, XK_Menu }, { 0x1B, XK_Escape }, { 0x0D, XK_Return }, { 0x09, XK_Tab },
    { 0x08, XK_BackSpace }, { 0x20, XK_space }, { 0x14, XK_Caps_Lock }, { 0x2D, XK_Insert },
    { 0x2E, XK_Delete }, { 0x24, XK_Home }, { 0x23, XK_End }, { 0x21, XK_Prior }, { 0x22, XK_Next },
    { 0x25, XK_Left }, { 0x26, XK_Up }, { 0x27, XK_Right }, { 0x28, XK_Down }, { 0xBA, XK_semicolon },
    { 0xBB, XK_equal }, { 0xBC, XK_comma }, { 0xBD, XK_minus }, { 0xBE, XK_period }, { 0xBF, XK_slash },
    { 0xC0, XK_grave }, { 0xDB, XK_bracketleft }, { 0xDC, XK_backslash }, { 0xDD, XK_bracketright },
    { 0xDE, XK_apostrophe }, { 0x0D, XK_KP_Enter },
};

static int vk_of_sym(KeySym s)
{
    if (s >= XK_a && s <= XK_z) return 'A' + (int)(s - XK_a);
    if ((s >= XK_A && s <= XK_Z) || (s >= XK_0 && s <= XK_9)) return (int)s;
    if (s >= XK_KP_0 && s <= XK_KP_9) return 0x60 + (int)(s - XK_KP_0);
    if (s >= XK_F1 && s <= XK_F24) return 0x70 + (int)(s - XK_F1);
    for (size_t i = 0; i < sizeof keys / sizeof keys[0]; i++)
        if (keys[i].sym == s) return keys[i].vk;
    return 0;
}

static KeySym sym_of_vk(int vk)
{
    if (vk >= 0x10 && vk <= 0x12) vk = 0xA0 + (vk - 0x10) * 2;   /* VK_SHIFT/CONTROL/MENU -> left key */
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return (KeySym)vk;
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    for (size_t i = 0; i < sizeof keys / sizeof keys[0]; i++)
        if (keys[i].vk == vk) return keys[i].sym;
    return NoSymbol;
}

static int vk_of_keycode(Display *d, int keycode)
{
    /* Level 1 as well, so keypad digits count as VK_NUMPAD0..9 (level 0 is KP_Insert etc.). */
    for (int level = 0; level < 2; level++) {
        int vk = vk_of_sym(XkbKeycodeToKeysym(d, (KeyCode)keycode, 0, level));
        if (vk) return vk;
    }
    return 0;
}

/* ---- X connection for calls from any thread (one at a time) ---- */

static pthread_mutex_t call_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *call_dpy, *event_dpy;
static int (*other_error_handler)(Display *, XErrorEvent *);
static volatile int x_error;

static int on_x_error(Display *d, XErrorEvent *e)
{
    /* Errors on this library's connections (a window that went away) are results, not faults;
       the program's own connection keeps its previous handler. */
    if (d == call_dpy || d == event_dpy) {
        x_error = e->error_code;
        return 0;
    }
    return other_error_handler ? other_error_handler(d, e) : 0;
}

/* Locks call_lock and returns the connection (NULL, unlocked, when there is no display). */
static Display *begin(void)
{
    pthread_mutex_lock(&call_lock);
    if (!call_dpy) call_dpy = XOpenDisplay(NULL);
    if (!call_dpy) {
        pthread_mutex_unlock(&call_lock);
        return NULL;
    }
    /* Re-installed on each call because the program's toolkit may install its own later. */
    int (*previous)(Display *, XErrorEvent *) = XSetErrorHandler(on_x_error);
    if (previous != on_x_error) other_error_handler = previous;
    x_error = 0;
    return call_dpy;
}

static void end(void) { pthread_mutex_unlock(&call_lock); }

static int window_exists(Display *d, Window w)
{
    XWindowAttributes a;
    return w != None && XGetWindowAttributes(d, w, &a) != 0;
}

static Window toplevel(Display *d, Window w)
{
    Window root, parent, *children;
    unsigned int count;
    while (w != None && XQueryTree(d, w, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root) return w;
        w = parent;
    }
    return None;
}

/* A top-level window with one child window stands for it by that child: a Mono form's outer X
   window holds the form's client window, which is the form's Handle. */
static Window app_window(Display *d, Window top)
{
    Window root, parent, *children = NULL, only = None;
    unsigned int count = 0;
    if (top != None && XQueryTree(d, top, &root, &parent, &children, &count) && count == 1) only = children[0];
    if (children) XFree(children);
    return only != None ? only : top;
}

static Window focus_window(Display *d)
{
    Window focus, root, child;
    int revert, rx, ry, x, y;
    unsigned int mask;
    XGetInputFocus(d, &focus, &revert);
    if (focus == None || focus == PointerRoot) {
        /* Focus follows the pointer: the window under it gets the keys. */
        focus = XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &x, &y, &mask) ? child : None;
    }
    return focus;
}

/* ---- event thread: raw input for the hooks, CLIPBOARD owner changes ---- */

static pthread_mutex_t hook_lock = PTHREAD_MUTEX_INITIALIZER;   /* made recursive in start */
static struct hook { int kind; HOOKPROC proc; } hooks[16];
static volatile uint32_t clipboard_sequence = 1;
static int xi_opcode, fixes_event;
static unsigned char vk_down[256];

/* Keys sent by SendInput, recognised again when the X server reports them. */
static pthread_mutex_t sent_lock = PTHREAD_MUTEX_INITIALIZER;
static struct sent { int keycode, press; uintptr_t extra; time_t at; } sent[64];

static int take_sent(int keycode, int press, uintptr_t *extra)
{
    int found = 0;
    time_t now = time(NULL);
    pthread_mutex_lock(&sent_lock);
    for (int i = 0; i < 64 && !found; i++) {
        if (sent[i].keycode == keycode && sent[i].press == press && now - sent[i].at <= 2) {
            *extra = sent[i].extra;
            sent[i].keycode = 0;
            found = 1;
        }
    }
    pthread_mutex_unlock(&sent_lock);
    return found;
}

struct call { int kind; intptr_t message; void *data; intptr_t result; };

/* As on Windows, a procedure that answers non-zero ends the chain and the answer stands. */
static void *call_procedures(void *argument)
{
    struct call *call = argument;
    pthread_mutex_lock(&hook_lock);
    for (int i = 0; i < 16 && !call->result; i++)
        if (hooks[i].proc && hooks[i].kind == call->kind) call->result = hooks[i].proc(0, call->message, (intptr_t)call->data);
    pthread_mutex_unlock(&hook_lock);
    return NULL;
}

/* Each event's procedures run on a short-lived thread, waited for: the runtime adopts a thread
   that calls a managed procedure, and would wait at exit for one adopted thread that never leaves
   XNextEvent. */
static intptr_t dispatch(int kind, intptr_t message, void *data)
{
    struct call call = { kind, message, data, 0 };
    pthread_t thread;
    if (pthread_create(&thread, NULL, call_procedures, &call) == 0) pthread_join(thread, NULL);
    return call.result;
}

/* Returns the procedures' answer: non-zero swallows the key. */
static intptr_t on_key(Display *d, int keycode, int press, Time time)
{
    KBDLLHOOKSTRUCT k = { 0 };
    k.vkCode = (uint32_t)vk_of_keycode(d, keycode);
    k.scanCode = (uint32_t)(keycode > 8 ? keycode - 8 : 0);
    k.time = (uint32_t)time;
    vk_down[k.vkCode & 0xFF] = (unsigned char)press;
    int alt = vk_down[0xA4] || vk_down[0xA5], control = vk_down[0xA2] || vk_down[0xA3];
    if (!press) k.flags |= LLKHF_UP;
    if (alt) k.flags |= LLKHF_ALTDOWN;
    if (take_sent(keycode, press, &k.dwExtraInfo)) k.flags |= LLKHF_INJECTED;
    intptr_t message = (alt && !control) ? (press ? 0x0104 : 0x0105) : (press ? 0x0100 : 0x0101);
    return dispatch(WH_KEYBOARD_LL, message, &k);
}

static void on_button(Display *d, int button, int press, Time time)
{
    /* X buttons 1-3 left/middle/right, 4-7 wheel steps, 8-9 the X buttons. */
    static const int down[] = { 0, 0x201, 0x207, 0x204, 0x20A, 0x20A, 0x20E, 0x20E, 0x20B, 0x20B };
    static const int up[] = { 0, 0x202, 0x208, 0x205, 0, 0, 0, 0, 0x20C, 0x20C };
    static const int data[] = { 0, 0, 0, 0, 120, -120, -120, 120, 1, 2 };
    if (button < 1 || button > 9 || !(press ? down : up)[button]) return;
    MSLLHOOKSTRUCT m = { 0 };
    Window root, child;
    int x, y;
    unsigned int mask;
    XQueryPointer(d, DefaultRootWindow(d), &root, &child, &m.x, &m.y, &x, &y, &mask);
    m.mouseData = (uint32_t)data[button] << 16;
    m.time = (uint32_t)time;
    dispatch(WH_MOUSE_LL, (press ? down : up)[button], &m);
}

static void *event_loop(void *unused)
{
    (void)unused;
    XEvent e;
    for (;;) {
        XNextEvent(event_dpy, &e);
        if (e.type == KeyPress) {
            /* The grab froze the keyboard at this press: a passed press is replayed to the focused
               window as if there were no grab; a swallowed one is dropped and the grab let go at
               once, so the next key is again frozen and decided on its own. */
            if (on_key(event_dpy, (int)e.xkey.keycode, 1, e.xkey.time)) {
                XAllowEvents(event_dpy, AsyncKeyboard, CurrentTime);
                XUngrabKeyboard(event_dpy, CurrentTime);
            } else {
                XAllowEvents(event_dpy, ReplayKeyboard, CurrentTime);
            }
            XFlush(event_dpy);
        } else if (e.type == fixes_event + XFixesSelectionNotify) {
            __atomic_add_fetch(&clipboard_sequence, 1, __ATOMIC_SEQ_CST);
        } else if (e.type == GenericEvent && e.xcookie.extension == xi_opcode &&
                   XGetEventData(event_dpy, &e.xcookie)) {
            XIRawEvent *raw = e.xcookie.data;
            switch (raw->evtype) {
            case XI_RawKeyRelease: on_key(event_dpy, raw->detail, 0, raw->time); break;
            case XI_RawButtonPress: on_button(event_dpy, raw->detail, 1, raw->time); break;
            case XI_RawButtonRelease: on_button(event_dpy, raw->detail, 0, raw->time); break;
            }
            XFreeEventData(event_dpy, &e.xcookie);
        }
    }
    return NULL;
}

static int started;
static void start(void)
{
    pthread_mutexattr_t attributes;
    pthread_mutexattr_init(&attributes);
    pthread_mutexattr_settype(&attributes, PTHREAD_MUTEX_RECURSIVE);   /* a procedure may unhook */
    pthread_mutex_init(&hook_lock, &attributes);

    int event, error, major = 2, minor = 2, fixes_error;
    Display *d = XOpenDisplay(NULL);
    if (!d) return;
    if (!XQueryExtension(d, "XInputExtension", &xi_opcode, &event, &error) ||
        XIQueryVersion(d, &major, &minor) != Success ||
        !XFixesQueryExtension(d, &fixes_event, &fixes_error)) {
        XCloseDisplay(d);
        return;
    }
    Window root = DefaultRootWindow(d);
    unsigned char bits[XIMaskLen(XI_LASTEVENT)] = { 0 };
    XIEventMask mask = { XIAllMasterDevices, sizeof bits, bits };
    XISetMask(bits, XI_RawKeyRelease);
    XISetMask(bits, XI_RawButtonPress);
    XISetMask(bits, XI_RawButtonRelease);
    XISelectEvents(d, root, &mask, 1);
    XFixesSelectSelectionInput(d, root, XInternAtom(d, "CLIPBOARD", False), XFixesSetSelectionOwnerNotifyMask);
    /* Presses come from a synchronous passive grab of every key, so that each one waits for the
       procedures' answer (see event_loop); releases come from the raw events. The error handler
       goes in first: a key another client grabbed makes the grab fail with BadAccess. */
    event_dpy = d;
    if (begin()) end();
    XGrabKey(d, AnyKey, AnyModifier, root, False, GrabModeAsync, GrabModeSync);
    XSync(d, False);

    pthread_t thread;
    started = pthread_create(&thread, NULL, event_loop, NULL) == 0;
    if (started) pthread_detach(thread);
}

static int ensure_started(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, start);
    return started;
}

/* ---- user32 ---- */

API void *SetWindowsHookEx(int idHook, HOOKPROC proc, void *module, uint32_t threadId)
{
    (void)module;
    (void)threadId;
    if ((idHook != WH_KEYBOARD_LL && idHook != WH_MOUSE_LL) || !proc) {
        errno = 87;   /* ERROR_INVALID_PARAMETER */
        return NULL;
    }
    if (!ensure_started()) {
        errno = 1404;   /* ERROR_HOOK_NEEDS_HMOD: no X server to hook */
        return NULL;
    }
    void *handle = NULL;
    pthread_mutex_lock(&hook_lock);
    for (int i = 0; i < 16 && !handle; i++) {
        if (!hooks[i].proc) {
            hooks[i].kind = idHook;
            hooks[i].proc = proc;
            handle = &hooks[i];
        }
    }
    pthread_mutex_unlock(&hook_lock);
    if (!handle) errno = 8;   /* ERROR_NOT_ENOUGH_MEMORY */
    return handle;
}

API int UnhookWindowsHookEx(void *handle)
{
    struct hook *h = handle;
    if (h < hooks || h >= hooks + 16) return 0;
    pthread_mutex_lock(&hook_lock);   /* waits for a procedure that is running */
    h->proc = NULL;
    pthread_mutex_unlock(&hook_lock);
    return 1;
}

API intptr_t CallNextHookEx(void *hook, int code, intptr_t wParam, intptr_t lParam)
{
    (void)hook; (void)code; (void)wParam; (void)lParam;
    return 0;
}

API uint32_t SendInput(uint32_t count, INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) {
        errno = 87;
        return 0;
    }
    Display *d = begin();
    if (!d) return 0;
    uint32_t sent_count = 0;
    for (uint32_t i = 0; i < count; i++) {
        if (inputs[i].type != 1) continue;   /* INPUT_KEYBOARD only */
        KeySym sym = sym_of_vk(inputs[i].u.ki.wVk);
        int keycode = sym == NoSymbol ? 0 : XKeysymToKeycode(d, sym);
        int press = !(inputs[i].u.ki.dwFlags & 2);   /* KEYEVENTF_KEYUP */
        if (!keycode) continue;
        pthread_mutex_lock(&sent_lock);
        for (int j = 0; j < 64; j++) {
            if (!sent[j].keycode || time(NULL) - sent[j].at > 2) {
                sent[j] = (struct sent){ keycode, press, inputs[i].u.ki.dwExtraInfo, time(NULL) };
                break;
            }
        }
        pthread_mutex_unlock(&sent_lock);
        if (XTestFakeKeyEvent(d, (unsigned int)keycode, press, CurrentTime)) sent_count++;
    }
    XFlush(d);
    end();
    return sent_count;
}

API int16_t GetAsyncKeyState(int vk)
{
    Display *d = begin();
    if (!d) return 0;
    int down = 0;
    if (vk == 1 || vk == 2 || vk == 4) {   /* VK_LBUTTON, VK_RBUTTON, VK_MBUTTON */
        Window root, child;
        int rx, ry, x, y;
        unsigned int mask = 0;
        XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rx, &ry, &x, &y, &mask);
        down = (mask & (vk == 1 ? Button1Mask : vk == 2 ? Button3Mask : Button2Mask)) != 0;
    } else {
        char keymap[32];
        XQueryKeymap(d, keymap);
        /* VK_SHIFT, VK_CONTROL and VK_MENU stand for either side. */
        int sides = vk >= 0x10 && vk <= 0x12 ? 2 : 1;
        for (int i = 0; i < sides && !down; i++) {
            int side_vk = sides == 2 ? 0xA0 + (vk - 0x10) * 2 + i : vk;
            for (int keycode = 8; keycode < 256 && !down; keycode++)
                if ((keymap[keycode / 8] >> (keycode % 8)) & 1)
                    down = vk_of_keycode(d, keycode) == side_vk;
        }
    }
    end();
    return down ? (int16_t)0x8000 : 0;
}

API HWND GetForegroundWindow(void)
{
    Display *d = begin();
    if (!d) return NULL;
    Window focus = focus_window(d);
    Window window = focus == None ? None : app_window(d, toplevel(d, focus));
    end();
    return (HWND)window;
}

API int SetForegroundWindow(HWND window)
{
    Display *d = begin();
    if (!d) return 0;
    Window top = toplevel(d, (Window)window), focus = focus_window(d);
    /* Focus already inside the window stays where it is. */
    if (focus == None || toplevel(d, focus) != top) {
        XRaiseWindow(d, top);
        XSetInputFocus(d, (Window)window, RevertToParent, CurrentTime);
        XSync(d, False);
    }
    int ok = x_error == 0;
    end();
    return ok;
}

API int IsWindow(HWND window)
{
    Display *d = begin();
    if (!d) return 0;
    int exists = window_exists(d, (Window)window);
    end();
    return exists;
}

/* The thread id of a window is its top-level window; the process id is _NET_WM_PID (0 if unset). */
API uint32_t GetWindowThreadProcessId(HWND window, uint32_t *processId)
{
    Display *d = begin();
    if (!d) return 0;
    Window top = window_exists(d, (Window)window) ? toplevel(d, (Window)window) : None;
    uint32_t pid = 0;
    Atom type;
    int format;
    unsigned long items, after;
    unsigned char *value = NULL;
    if (top && XGetWindowProperty(d, top, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False,
                                  XA_CARDINAL, &type, &format, &items, &after, &value) == Success &&
        value && items == 1)
        pid = (uint32_t)*(unsigned long *)value;
    if (value) XFree(value);
    end();
    if (processId) *processId = pid;
    if (!top) errno = 1400;   /* ERROR_INVALID_WINDOW_HANDLE */
    return (uint32_t)top;
}

API int GetGUIThreadInfo(uint32_t threadId, GUITHREADINFO *info)
{
    if (!info || info->cbSize != sizeof *info) {
        errno = 87;
        return 0;
    }
    Display *d = begin();
    if (!d) return 0;
    Window focus = focus_window(d);
    int inside = focus != None && toplevel(d, focus) == (Window)threadId;
    end();
    memset((char *)info + sizeof info->cbSize, 0, sizeof *info - sizeof info->cbSize);
    if (inside) {
        info->active = (HWND)(uintptr_t)threadId;
        info->focus = (HWND)focus;
    }
    return 1;
}

API int ClientToScreen(HWND window, int32_t *point)
{
    Display *d = begin();
    if (!d) return 0;
    Window child;
    int x = 0, y = 0;
    int ok = XTranslateCoordinates(d, (Window)window, DefaultRootWindow(d), point[0], point[1], &x, &y, &child);
    end();
    if (ok) {
        point[0] = x;
        point[1] = y;
    }
    return ok;
}

API uint32_t GetClipboardSequenceNumber(void)
{
    ensure_started();
    return __atomic_load_n(&clipboard_sequence, __ATOMIC_SEQ_CST);
}

API int AddClipboardFormatListener(HWND window) { (void)window; ensure_started(); return 1; }
API int RemoveClipboardFormatListener(HWND window) { (void)window; return 1; }

API uint32_t RegisterWindowMessage(const uint16_t *name)
{
    static uint16_t *names[256];
    uint32_t id = 0;
    size_t length = 0;
    if (!name) {
        errno = 87;
        return 0;
    }
    while (name[length]) length++;
    pthread_mutex_lock(&call_lock);
    for (int i = 0; i < 256 && !id; i++) {
        if (!names[i]) {
            names[i] = malloc((length + 1) * sizeof *name);
            memcpy(names[i], name, (length + 1) * sizeof *name);
        }
        if (!memcmp(names[i], name, (length + 1) * sizeof *name)) id = 0xC000 + (uint32_t)i;
    }
    pthread_mutex_unlock(&call_lock);
    return id;
}

API int GetSystemMetricsForDpi(int index, uint32_t dpi)
{
    return index == 2 ? (int)((17 * dpi + 48) / 96) : 0;   /* SM_CXVSCROLL: 17 px at 96 dpi */
}

API int SetWindowPos(HWND w, HWND after, int x, int y, int cx, int cy, uint32_t flags)
{
    (void)w; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 1;
}

API intptr_t SendMessage(HWND w, uint32_t message, intptr_t wParam, intptr_t lParam)
{
    (void)w; (void)message; (void)wParam; (void)lParam;
    return 0;
}

API int ReleaseCapture(void) { return 1; }

/* ---- kernel32 ---- */

API void *GetModuleHandle(const uint16_t *name)
{
    (void)name;
    return dlopen(NULL, RTLD_LAZY);
}

API void *OpenProcess(uint32_t access, int inherit, uint32_t processId)
{
    (void)access;
    (void)inherit;
    if (!processId) errno = 87;
    return (void *)(uintptr_t)processId;
}

API int CloseHandle(void *handle) { (void)handle; return 1; }

/* ---- gdi32, through libgdiplus ---- */

static void *gdiplus(const char *name)
{
    static void *library;
    if (!library) library = dlopen("libgdiplus.so.0", RTLD_NOW);
    if (!library) library = dlopen("libgdiplus.so", RTLD_NOW);
    return library ? dlsym(library, name) : NULL;
}

API void *CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h)
{
    int (*create_path)(int, void **) = gdiplus("GdipCreatePath");
    int (*add_arc)(void *, float, float, float, float, float, float) = gdiplus("GdipAddPathArc");
    int (*add_rectangle)(void *, float, float, float, float) = gdiplus("GdipAddPathRectangle");
    int (*close_figure)(void *) = gdiplus("GdipClosePathFigure");
    int (*create_region)(void *, void **) = gdiplus("GdipCreateRegionPath");
    int (*delete_path)(void *) = gdiplus("GdipDeletePath");
    void *path = NULL, *region = NULL;
    if (!create_path || !add_arc || !add_rectangle || !close_figure || !create_region || !delete_path ||
        create_path(0, &path) != 0)
        return NULL;
    float left = (float)x1, top = (float)y1, width = (float)(x2 - x1), height = (float)(y2 - y1);
    float ew = (float)(w < x2 - x1 ? w : x2 - x1), eh = (float)(h < y2 - y1 ? h : y2 - y1);
    if (ew < 1 || eh < 1) {
        add_rectangle(path, left, top, width, height);
    } else {
        add_arc(path, left, top, ew, eh, 180, 90);
        add_arc(path, left + width - ew, top, ew, eh, 270, 90);
        add_arc(path, left + width - ew, top + height - eh, ew, eh, 0, 90);
        add_arc(path, left, top + height - eh, ew, eh, 90, 90);
        close_figure(path);
    }
    if (create_region(path, &region) != 0) region = NULL;
    delete_path(path);
    return region;
}

API int DeleteObject(void *region)
{
    int (*delete_region)(void *) = gdiplus("GdipDeleteRegion");
    return region && delete_region && delete_region(region) == 0;
}

/* ---- dwmapi, uxtheme ---- */

API int DwmSetWindowAttribute(HWND w, int attribute, const int *value, int size)
{
    (void)w; (void)attribute; (void)value; (void)size;
    return 0;   /* S_OK */
}

API int SetWindowTheme(HWND w, const uint16_t *subAppName, const uint16_t *subIdList)
{
    (void)w; (void)subAppName; (void)subIdList;
    return 0;   /* S_OK */
}
