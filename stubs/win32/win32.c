/* Stand-in for the Win32 libraries user32.dll, Shlwapi.dll and kernel32.dll under Mono: only the
 * functions the client calls. Built into libuser32.so, libShlwapi.so and libkernel32.so beside the
 * exes. The window calls report success and change nothing; no application is associated with any
 * file type; the system time is never set. */
#include <stdint.h>

typedef void *HWND;

int ReleaseCapture(void) { return 1; }
HWND SetCapture(HWND hwnd) { (void)hwnd; return 0; }
int SetForegroundWindow(HWND hwnd) { (void)hwnd; return 1; }
int SendMessage(HWND hwnd, int msg, int wParam, int lParam) { (void)hwnd; (void)msg; (void)wParam; (void)lParam; return 1; }
int PostMessage(HWND hwnd, int msg, int wParam, int lParam) { (void)hwnd; (void)msg; (void)wParam; (void)lParam; return 1; }

/* HRESULT_FROM_WIN32(ERROR_NO_ASSOCIATION) */
uint32_t AssocQueryString(int flags, int str, const uint16_t *assoc, const uint16_t *extra, uint16_t *out, uint32_t *outLength)
{
    (void)flags; (void)str; (void)assoc; (void)extra; (void)out; (void)outLength;
    return 0x80070483u;
}

/* Refuses: returns FALSE and leaves the clock alone. */
int SetSystemTime(const void *systemTime) { (void)systemTime; return 0; }
