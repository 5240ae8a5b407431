/* Stands in for no DLL: the one X connection that the user32, gdi32 and kernel32 stand-ins share.
 * P/Invokes arrive on any thread, so every use holds one lock. */
#include "winstub.h"
#include <errno.h>
#include <pthread.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int (*previous)(Display *, XErrorEvent *);
static int failed;

/* Xlib has one error handler per process, already set by Mono's Windows Forms; errors on this
 * library's connection are recorded for the caller, the others go on to the earlier handler. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == display) { failed = e->error_code; return 0; }
    return previous ? previous(d, e) : 0;
}

Display *stub_x(void)
{
    pthread_mutex_lock(&lock);
    if (!display && (XInitThreads(), !(display = XOpenDisplay(NULL)))) {
        pthread_mutex_unlock(&lock);
        errno = ERROR_DEVICE_NOT_CONNECTED;
        return NULL;
    }
    // Set again on every use, because a handler installed after this one would take its place.
    int (*h)(Display *, XErrorEvent *) = XSetErrorHandler(on_error);
    if (h != on_error) previous = h;
    return display;
}

void stub_done(void) { pthread_mutex_unlock(&lock); }

int stub_sync(void)
{
    XSync(display, False);
    int code = failed;
    failed = 0;
    return code;
}
