/* Stand-in for Windows' user32.dll on an X server (Xvfb), through Xlib, XTest and XFixes.
   Mono loads it for [DllImport("user32.dll")] as libuser32.so when this folder is on
   LD_LIBRARY_PATH. It holds only the calls of CopyItem's copy path, with the signatures that its
   DllImports declare; a window handle is an X window id, and a BOOL is an int. */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>

typedef struct { int x, y; } Point;
/* Windows' INPUT: the keyboard part of its union starts at the pointer's size. */
typedef struct {
  uint32_t type;
  struct { uint16_t virtual_key, scan_code; uint32_t flags, time; uintptr_t extra_info; } keyboard;
} Input;

/* The virtual keys that CopyItem uses, each with the X key or keys that it stands for. */
static const struct { int virtual_key; KeySym keys[2]; } virtual_keys[] = {
  { 0x10, { XK_Shift_L, XK_Shift_R } }, { 0x11, { XK_Control_L, XK_Control_R } },
  { 0x12, { XK_Alt_L, XK_Alt_R } }, { 0x43, { XK_c } }, { 0x5b, { XK_Super_L } },
  { 0x5c, { XK_Super_R } }, { 0xa2, { XK_Control_L } }, { 0xa4, { XK_Alt_L } },
};

static Display *display;
static Window root;
static Atom clipboard;
static int fixes_event = -1;
static uint32_t clipboard_changes;

/* A handle that names no window makes a call fail, not the process. */
static int ignore_error(Display *display, XErrorEvent *error) { return 0; }

static int open_display(void) {
  if (!display && (display = XOpenDisplay(NULL))) {
    root = DefaultRootWindow(display);
    clipboard = XInternAtom(display, "CLIPBOARD", False);
    XSetErrorHandler(ignore_error);
  }
  return display != NULL;
}

static KeyCode key_code(int virtual_key, int which) {
  for (unsigned i = 0; i < sizeof virtual_keys / sizeof *virtual_keys; i++) {
    KeySym key = virtual_keys[i].keys[which];
    if (virtual_keys[i].virtual_key == virtual_key && key) return XKeysymToKeycode(display, key);
  }
  return 0;
}

/* The child of the root window that holds window, or 0. */
static Window top_level(Window window) {
  Window root_return, parent, *children;
  unsigned count;
  while (window && window != root) {
    if (!XQueryTree(display, window, &root_return, &parent, &children, &count)) return 0;
    if (children) XFree(children);
    if (parent == root) return window;
    window = parent;
  }
  return 0;
}

intptr_t GetForegroundWindow(void) {
  Window focus;
  int revert;
  if (!open_display()) return 0;
  XGetInputFocus(display, &focus, &revert);
  return focus == None || focus == PointerRoot ? 0 : top_level(focus);
}

/* CopyItem asks only for the root ancestor (flags 2): here the top-level window. */
intptr_t GetAncestor(intptr_t window, uint32_t flags) {
  return open_display() ? top_level(window) : 0;
}

/* The window's _NET_WM_PID; X has no threads to name, so the process id is returned too. */
uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *pid) {
  Atom type;
  int format;
  unsigned long count, after;
  unsigned char *data = NULL;
  *pid = 0;
  if (open_display() && XGetWindowProperty(display, window,
      XInternAtom(display, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL, &type, &format,
      &count, &after, &data) == Success && data && count == 1 && format == 32)
    *pid = (uint32_t)*(unsigned long *)data;
  if (data) XFree(data);
  return *pid;
}

int GetCursorPos(Point *point) {
  Window root_return, child;
  int x, y;
  unsigned mask;
  return open_display() && XQueryPointer(display, root, &root_return, &child, &point->x,
    &point->y, &x, &y, &mask);
}

int SetCursorPos(int x, int y) {
  if (!open_display()) return 0;
  XWarpPointer(display, None, root, 0, 0, 0, 0, x, y);
  XSync(display, False);
  return 1;
}

intptr_t WindowFromPoint(Point point) {
  Window child = None;
  int x, y;
  if (open_display()) XTranslateCoordinates(display, root, root, point.x, point.y, &x, &y, &child);
  return child;
}

/* 0x8000 while the key is down on the X server, else 0. */
int16_t GetAsyncKeyState(int virtual_key) {
  char keys[32];
  if (!open_display()) return 0;
  XQueryKeymap(display, keys);
  for (int which = 0; which < 2; which++) {
    KeyCode code = key_code(virtual_key, which);
    if (code && keys[code / 8] & 1 << code % 8) return (int16_t)0x8000;
  }
  return 0;
}

/* Each keyboard INPUT as an XTest key press, or release with flag 2; stops at the first that
   can't be sent and returns how many were. */
uint32_t SendInput(uint32_t count, const char *inputs, int size) {
  uint32_t sent = 0;
  if (!open_display()) return 0;
  for (; sent < count; sent++) {
    const Input *input = (const Input *)(inputs + (size_t)sent * size);
    KeyCode code = key_code(input->keyboard.virtual_key, 0);
    if (input->type != 1 || !code
      || !XTestFakeKeyEvent(display, code, !(input->keyboard.flags & 2), CurrentTime)) break;
  }
  XSync(display, False);
  return sent;
}

/* How often the CLIPBOARD selection has changed owner since the first call. */
uint32_t GetClipboardSequenceNumber(void) {
  XEvent event;
  int error;
  if (!open_display()) return 0;
  if (fixes_event < 0) {
    if (!XFixesQueryExtension(display, &fixes_event, &error)) return 0;
    XFixesSelectSelectionInput(display, root, clipboard, XFixesSetSelectionOwnerNotifyMask);
  }
  XSync(display, False);
  while (XPending(display)) {
    XNextEvent(display, &event);
    if (event.type == fixes_event + XFixesSelectionNotify) clipboard_changes++;
  }
  return clipboard_changes;
}

/* Whether the CLIPBOARD selection has an owner: the game only ever puts text there. */
int IsClipboardFormatAvailable(uint32_t format) {
  return open_display() && XGetSelectionOwner(display, clipboard) != None;
}
