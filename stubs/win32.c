/* Stand-in for the Windows libraries that src/Win32.cs imports (kernel32, user32, dwmapi), for
 * running Tandem under Mono on Linux. Built into stubs/lib as libkernel32.so, with libuser32.so and
 * libdwmapi.so linked to it; Mono finds them through LD_LIBRARY_PATH (see stubs/run). Only the
 * functions Win32 imports are here.
 * The windows are X11's: a window handle is the X id of a top-level window (a child of the root
 * window), and its process is the X client that made it (the X-Resource extension). */
#define _GNU_SOURCE
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>

/* A handle of the standard stream (STD_INPUT_HANDLE -10, STD_OUTPUT_HANDLE -11,
 * STD_ERROR_HANDLE -12): its descriptor plus one while the stream is open, else 0 (no handle). */
intptr_t GetStdHandle(int which)
{
    int fd = -10 - which;
    if (fd < 0 || fd > 2 || fcntl(fd, F_GETFD) == -1) return 0;
    return fd + 1;
}

/* A Linux process has no console to attach to: its standard streams are already its own. */
int AttachConsole(int pid)
{
    (void)pid;
    return 0;
}

/* One connection of our own for every call, one call at a time; X errors (a window that went
 * away) make the call fail instead of ending the program. */
static Display *display;
static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static int (*mono_handler)(Display *, XErrorEvent *);
static int failed, depth;    /* EnumWindows' callback calls in again */

static int remember(Display *d, XErrorEvent *e)
{
    (void)d; (void)e;
    failed = 1;
    return 0;
}

static Display *begin(void)
{
    pthread_mutex_lock(&lock);
    if (display == NULL) display = XOpenDisplay(NULL);
    if (depth++ == 0) mono_handler = XSetErrorHandler(remember);
    return display;
}

static int end(int result)
{
    if (display != NULL) XSync(display, False);
    result = failed ? 0 : result;
    failed = 0;
    if (--depth == 0) XSetErrorHandler(mono_handler);
    pthread_mutex_unlock(&lock);
    return result;
}

typedef int (*EnumWindowsProc)(intptr_t hwnd, intptr_t lParam);

int EnumWindows(EnumWindowsProc callback, intptr_t lParam)
{
    Display *d = begin();
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    if (d == NULL || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count))
        return end(0);
    for (unsigned int i = 0; i < count && callback((intptr_t)children[i], lParam); i++)
        ;
    if (children != NULL) XFree(children);
    return end(1);
}

/* The process is the X client's; there are no threads to tell apart, so the pid stands for it. */
unsigned int GetWindowThreadProcessId(intptr_t hwnd, unsigned int *processId)
{
    Display *d = begin();
    XResClientIdSpec spec = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
    long count = 0;
    XResClientIdValue *ids = NULL;
    pid_t pid = -1;
    if (d != NULL && XResQueryClientIds(d, 1, &spec, &count, &ids) == Success)
    {
        for (long i = 0; i < count && pid == -1; i++) pid = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(count, ids);
    }
    if (processId != NULL) *processId = pid == -1 ? 0 : (unsigned int)pid;
    return end(pid == -1 ? 0 : (unsigned int)pid);
}

int IsWindowVisible(intptr_t hwnd)
{
    Display *d = begin();
    XWindowAttributes a;
    return end(d != NULL && XGetWindowAttributes(d, (Window)hwnd, &a) && a.map_state == IsViewable);
}

/* GW_OWNER (4) is the window this one is transient for; nothing else is asked. */
intptr_t GetWindow(intptr_t hwnd, unsigned int command)
{
    Display *d = begin();
    Window owner = 0;
    if (d == NULL || command != 4 || !XGetTransientForHint(d, (Window)hwnd, &owner)) owner = 0;
    return end(1) ? (intptr_t)owner : 0;
}

/* SW_RESTORE (9) and the other showing commands map and raise; SW_HIDE (0) unmaps. Returns
 * whether the window was visible before. */
int ShowWindow(intptr_t hwnd, int command)
{
    int was = IsWindowVisible(hwnd);
    Display *d = begin();
    if (d == NULL) return end(0);
    if (command == 0) XUnmapWindow(d, (Window)hwnd);
    else XMapRaised(d, (Window)hwnd);
    end(1);
    return was;
}

int SetForegroundWindow(intptr_t hwnd)
{
    Display *d = begin();
    if (d == NULL) return end(0);
    XRaiseWindow(d, (Window)hwnd);
    XSetInputFocus(d, (Window)hwnd, RevertToParent, CurrentTime);
    return end(1);
}

int MoveWindow(intptr_t hwnd, int x, int y, int width, int height, int repaint)
{
    (void)repaint;
    Display *d = begin();
    if (d == NULL) return end(0);
    XMoveResizeWindow(d, (Window)hwnd, x, y, width, height);
    return end(1);
}

/* DWMWA_BORDER_COLOR (34): the window's X border, a few pixels wide, in that colour (0x00BBGGRR);
 * DWMWA_COLOR_DEFAULT (0xFFFFFFFF) takes it away. */
int DwmSetWindowAttribute(intptr_t hwnd, int attribute, const void *value, int size)
{
    if (attribute != 34 || size != 4) return 0x80070057;   /* E_INVALIDARG */
    unsigned int colour = *(const unsigned int *)value;
    Display *d = begin();
    if (d == NULL) return end(0) ? 0 : 0x80004005;
    if (colour == 0xFFFFFFFF)
    {
        XSetWindowBorderWidth(d, (Window)hwnd, 0);
    }
    else
    {
        XSetWindowBorder(d, (Window)hwnd,
            (colour & 0xFF) << 16 | (colour & 0xFF00) | (colour >> 16 & 0xFF));
        XSetWindowBorderWidth(d, (Window)hwnd, 4);
    }
    return end(1) ? 0 : 0x80004005;                          /* S_OK, E_FAIL */
}
