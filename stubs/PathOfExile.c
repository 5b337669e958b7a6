/* Stand-in for the game: a window the size of the screen that takes the input focus and, like
   the game over a hovered item, copies that item's text to the CLIPBOARD selection on Ctrl+C
   (the first argument) or Ctrl+Alt+C (the second); a copy whose text is not given copies
   nothing. Its file name is one of the process names that CopyItem takes for the game. It prints
   a line a thing: "ready" once it has the focus, "copied basic" or "copied advanced", and
   "hover X Y" for each pointer move over it. It runs until it is ended. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>

int main(int argc, char **argv) {
  Display *display = XOpenDisplay(NULL);
  if (!display) {
    fputs("PathOfExile: no X display\n", stderr);
    return 1;
  }
  int screen = DefaultScreen(display), ready = 0;
  Window window = XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0,
    DisplayWidth(display, screen), DisplayHeight(display, screen), 0, 0,
    WhitePixel(display, screen));
  Atom clipboard = XInternAtom(display, "CLIPBOARD", False);
  Atom targets = XInternAtom(display, "TARGETS", False);
  Atom utf8 = XInternAtom(display, "UTF8_STRING", False);
  long pid = getpid();
  const char *text = "";
  XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32,
    PropModeReplace, (unsigned char *)&pid, 1);
  XSelectInput(display, window,
    StructureNotifyMask | FocusChangeMask | KeyPressMask | PointerMotionMask);
  XMapWindow(display, window);
  setvbuf(stdout, NULL, _IOLBF, 0);
  for (;;) {
    XEvent event;
    XNextEvent(display, &event);
    if (event.type == MapNotify) {
      XSetInputFocus(display, window, RevertToParent, CurrentTime);
    } else if (event.type == FocusIn && !ready) {
      puts("ready");
      ready = 1;
    } else if (event.type == MotionNotify) {
      printf("hover %d %d\n", event.xmotion.x, event.xmotion.y);
    } else if (event.type == KeyPress) {
      int advanced = (event.xkey.state & Mod1Mask) != 0;
      if (XLookupKeysym(&event.xkey, 0) != XK_c || !(event.xkey.state & ControlMask)
        || argc <= 1 + advanced) continue;
      text = argv[1 + advanced];
      XSetSelectionOwner(display, clipboard, window, event.xkey.time);
      printf("copied %s\n", advanced ? "advanced" : "basic");
    } else if (event.type == SelectionRequest) {
      XSelectionRequestEvent *request = &event.xselectionrequest;
      XSelectionEvent reply = { .type = SelectionNotify, .requestor = request->requestor,
        .selection = request->selection, .target = request->target,
        .property = request->property, .time = request->time };
      if (request->target == targets) {
        Atom served[] = { targets, utf8 };
        XChangeProperty(display, request->requestor, request->property, XA_ATOM, 32,
          PropModeReplace, (unsigned char *)served, 2);
      } else if (request->target == utf8) {
        XChangeProperty(display, request->requestor, request->property, utf8, 8,
          PropModeReplace, (const unsigned char *)text, strlen(text));
      } else {
        reply.property = None;
      }
      XSendEvent(display, request->requestor, False, NoEventMask, (XEvent *)&reply);
      XFlush(display);
    }
  }
}
