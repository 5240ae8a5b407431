/* Shared by the C files of libwinstub.so, the stand-in for the Windows DLLs that the client
 * P/Invokes when it runs under Mono off Windows (mapped by <dllmap os="!windows"> in the app's
 * config file). */
#include <X11/Xlib.h>
#include <stdint.h>

/* Not exported: only the Windows names are. */
#pragma GCC visibility push(hidden)
typedef int BOOL;
typedef uint16_t WCHAR;
/* Locks the library's own X connection and returns it, or returns NULL (unlocked) when no
 * display can be opened. */
Display *stub_x(void);
void stub_done(void);
/* XSync, then returns the code of the last X error on this connection since the previous call
 * (0 for none) and forgets it. */
int stub_sync(void);
/* Mono's Marshal.GetLastWin32Error reads errno after a SetLastError import and Win32Exception
 * reads that as a Windows error code, so failures set errno to these. */
enum { ERROR_GEN_FAILURE = 31, ERROR_INVALID_PARAMETER = 87, ERROR_CALL_NOT_IMPLEMENTED = 120,
       ERROR_DEVICE_NOT_CONNECTED = 1167, ERROR_INVALID_WINDOW_HANDLE = 1400 };
#pragma GCC visibility pop
