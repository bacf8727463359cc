/* Stand-in for the browser: one X window titled by the first argument, kept on top
   (_NET_WM_STATE_ABOVE) when given --on-top. It takes the input focus when clicked, as there is no
   window manager on Xvfb to do that, and runs until it is killed. */
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

int main(int argc, char **argv)
{
    Display *display = XOpenDisplay(NULL);
    Window window;
    XEvent event;
    if (!display || argc < 2) return 1;
    window = XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0, 320, 200, 0, 0, WhitePixel(display, 0));
    XStoreName(display, window, argv[1]);
    if (argc > 2 && !strcmp(argv[2], "--on-top"))
    {
        Atom above = XInternAtom(display, "_NET_WM_STATE_ABOVE", False);
        XChangeProperty(display, window, XInternAtom(display, "_NET_WM_STATE", False), XA_ATOM, 32, PropModeReplace, (unsigned char *)&above, 1);
    }
    XSelectInput(display, window, ButtonPressMask);
    XMapRaised(display, window);
    for (;;)
    {
        XNextEvent(display, &event);
        if (event.type == ButtonPress) XSetInputFocus(display, window, RevertToParent, CurrentTime);
    }
}
