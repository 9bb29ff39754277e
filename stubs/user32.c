/* Stand-in for Windows' user32.dll over Xlib, with the functions the program calls. The
   foreground window is the X input focus window (with PointerRoot focus, the window under the
   pointer). A hotkey is a key grab on the root window of a second display connection; a thread
   waits for its presses and posts WM_HOTKEY to the registered window the way Mono's X11 driver
   takes posted messages: a ClientMessage of type "_SWF_PostMessageAtom" with
   data.l = {hwnd, message, wParam, lParam}. */
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdint.h>

#define WM_HOTKEY 0x0312
#define MOD_ALT 0x1
#define MOD_CONTROL 0x2
#define MOD_SHIFT 0x4
#define MOD_NOREPEAT 0x4000
#define MODIFIERS (ShiftMask | ControlMask | Mod1Mask)

typedef struct { Window window; int id, used, held; unsigned int modifiers, key, state; KeyCode code; } Hotkey;
typedef struct { int left, top, right, bottom; } Rect;
typedef struct { int x, y; } Point;

static Hotkey hotkeys[32];
static Display *display;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int failed;

/* Xlib's error handler is process-wide, so ours is set only around our own requests. */
static int trap(Display *source, XErrorEvent *error) { if (source == display) failed = error->error_code; return 0; }
static XErrorHandler begin(void) { pthread_mutex_lock(&lock); failed = 0; return XSetErrorHandler(trap); }
static int end(XErrorHandler old) { XSync(display, False); XSetErrorHandler(old); pthread_mutex_unlock(&lock); return !failed; }

static void *listen_keys(void *unused)
{
    Atom post = XInternAtom(display, "_SWF_PostMessageAtom", False);
    for (XEvent event;;) {
        XNextEvent(display, &event);
        if (event.type != KeyPress && event.type != KeyRelease) continue;
        XErrorHandler old = begin();
        for (int i = 0; i < 32; i++) {
            Hotkey *hotkey = &hotkeys[i];
            if (!hotkey->used || hotkey->code != event.xkey.keycode) continue;
            if (event.type == KeyRelease) { hotkey->held = 0; continue; }
            if ((event.xkey.state & MODIFIERS) != hotkey->state || (hotkey->held && (hotkey->modifiers & MOD_NOREPEAT))) continue;
            hotkey->held = 1;
            XEvent message = { .xclient = { .type = ClientMessage, .window = hotkey->window, .message_type = post, .format = 32 } };
            message.xclient.data.l[0] = (long)hotkey->window;
            message.xclient.data.l[1] = WM_HOTKEY;
            message.xclient.data.l[2] = hotkey->id;
            message.xclient.data.l[3] = (long)((hotkey->modifiers & 7) | (hotkey->key << 16));
            XSendEvent(display, hotkey->window, False, NoEventMask, &message);
        }
        end(old);
    }
    return unused;
}

static int open_display(void)
{
    static pthread_t listener;
    if (display) return 1;
    if (!(display = XOpenDisplay(NULL))) return 0;
    XkbSetDetectableAutoRepeat(display, True, NULL);
    return pthread_create(&listener, NULL, listen_keys, NULL) == 0;
}

/* Keys values: A-Z, 0-9 and F1-F24; others have no hotkey here. */
int RegisterHotKey(Window window, int id, unsigned int modifiers, unsigned int key)
{
    KeySym symbol = key >= 'A' && key <= 'Z' ? XK_a + key - 'A' : key >= '0' && key <= '9' ? XK_0 + key - '0'
                  : key >= 112 && key <= 135 ? XK_F1 + key - 112 : NoSymbol;
    if (symbol == NoSymbol || !open_display()) return 0;
    Hotkey hotkey = { window, id, 1, 0, modifiers, key, (modifiers & MOD_ALT ? Mod1Mask : 0)
                      | (modifiers & MOD_CONTROL ? ControlMask : 0) | (modifiers & MOD_SHIFT ? ShiftMask : 0),
                      XKeysymToKeycode(display, symbol) };
    XErrorHandler old = begin();
    int slot = -1;
    for (int i = 31; i >= 0; i--)
        if (!hotkeys[i].used) slot = i;
        else if (hotkeys[i].code == hotkey.code && hotkeys[i].state == hotkey.state) hotkey.code = 0; /* already registered */
    if (slot >= 0 && hotkey.code) XGrabKey(display, hotkey.code, hotkey.state, DefaultRootWindow(display), False, GrabModeAsync, GrabModeAsync);
    else failed = 1;
    XSync(display, False);
    if (!failed) hotkeys[slot] = hotkey;
    return end(old);
}

int UnregisterHotKey(Window window, int id)
{
    if (!open_display()) return 0;
    XErrorHandler old = begin();
    int found = 0;
    for (int i = 0; i < 32; i++)
        if (hotkeys[i].used && hotkeys[i].window == window && hotkeys[i].id == id) {
            XUngrabKey(display, hotkeys[i].code, hotkeys[i].state, DefaultRootWindow(display));
            hotkeys[i].used = 0; found = 1;
        }
    return end(old) && found;
}

intptr_t GetForegroundWindow(void)
{
    Window focus, root, child;
    int revert, x, y;
    unsigned int mask;
    if (!open_display()) return 0;
    XErrorHandler old = begin();
    XGetInputFocus(display, &focus, &revert);
    if (focus == PointerRoot && XQueryPointer(display, DefaultRootWindow(display), &root, &child, &x, &y, &x, &y, &mask)) focus = child;
    return end(old) && focus != PointerRoot ? (intptr_t)focus : 0;
}

/* The WM_NAME of the window or of its nearest ancestor that has one, as UTF-16. */
int GetWindowText(Window window, uint16_t *text, int count)
{
    char *name = NULL;
    int length = 0;
    if (count <= 0 || !open_display()) return 0;
    XErrorHandler old = begin();
    while (window && !(XFetchName(display, window, &name) && name)) {
        Window root, parent, *children;
        unsigned int n;
        if (!XQueryTree(display, window, &root, &parent, &children, &n)) break;
        if (children) XFree(children);
        window = parent == root ? 0 : parent;
    }
    for (; name && name[length] && length < count - 1; length++) text[length] = (unsigned char)name[length];
    text[length] = 0;
    if (name) XFree(name);
    return end(old) ? length : 0;
}

int GetClientRect(Window window, Rect *rect)
{
    Window root;
    int x, y;
    unsigned int width = 0, height = 0, border, depth;
    if (!open_display()) return 0;
    XErrorHandler old = begin();
    int ok = XGetGeometry(display, window, &root, &x, &y, &width, &height, &border, &depth);
    *rect = (Rect){ 0, 0, (int)width, (int)height };
    return end(old) && ok;
}

int ClientToScreen(Window window, Point *point)
{
    Window child;
    if (!open_display()) return 0;
    XErrorHandler old = begin();
    int ok = XTranslateCoordinates(display, window, DefaultRootWindow(display), point->x, point->y, &point->x, &point->y, &child);
    return end(old) && ok;
}
