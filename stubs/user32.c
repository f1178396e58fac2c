/* Stand-in for Windows' user32: the desktop and its input devices, which this machine lacks.
 * It holds the tick of the last input, the current cursor and the registered WinEvent hooks;
 * keybd_event and SetCursor give input in place of a user. Built as the library that
 * DllImport finds for "User32.dll" and "user32.dll" (see Makefile). */
#include <stddef.h>
#include <stdint.h>
#include <time.h>

typedef int BOOL;
typedef uint8_t BYTE;
typedef uint32_t DWORD;
typedef int32_t LONG;
typedef uintptr_t ULONG_PTR;
typedef void *HINSTANCE, *HCURSOR, *HWND, *HWINEVENTHOOK;
typedef void (*WINEVENTPROC)(HWINEVENTHOOK hWinEventHook, DWORD event, HWND hwnd, LONG idObject,
                             LONG idChild, DWORD idEventThread, DWORD dwmsEventTime);

typedef struct { DWORD cbSize; DWORD dwTime; } LASTINPUTINFO;
typedef struct { LONG x; LONG y; } POINT;
typedef struct { DWORD cbSize; DWORD flags; HCURSOR hCursor; POINT ptScreenPos; } CURSORINFO;

#define CURSOR_SHOWING 0x00000001
#define EVENT_OBJECT_NAMECHANGE 0x800C
#define OBJID_CURSOR (-9)
#define CHILDID_SELF 0
#define MAX_HOOKS 16

/* Milliseconds of CLOCK_MONOTONIC_COARSE, the clock of Environment.TickCount on Linux. */
static DWORD tick(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    return (DWORD)((uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

static volatile DWORD last_input_tick;
static HCURSOR current_cursor;
static struct { WINEVENTPROC proc; DWORD eventMin, eventMax; } hooks[MAX_HOOKS];

__attribute__((constructor)) static void loaded(void)
{
    last_input_tick = tick();
}

BOOL GetLastInputInfo(LASTINPUTINFO *plii)
{
    if (plii->cbSize != sizeof(LASTINPUTINFO))
        return 0;
    plii->dwTime = last_input_tick;
    return 1;
}

void keybd_event(BYTE bVk, BYTE bScan, DWORD dwFlags, ULONG_PTR dwExtraInfo)
{
    last_input_tick = tick();
}

/* A system cursor's handle is its id; the stand-in has no module resources to load from. */
HCURSOR LoadCursor(HINSTANCE hInstance, int id)
{
    return hInstance == NULL ? (HCURSOR)(uintptr_t)id : NULL;
}

/* The handle is the slot's index plus one; the stand-in keeps every hook in this process. */
HWINEVENTHOOK SetWinEventHook(DWORD eventMin, DWORD eventMax, HINSTANCE hmodWinEventProc, WINEVENTPROC proc,
                              DWORD idProcess, DWORD idThread, DWORD dwFlags)
{
    for (int i = 0; i < MAX_HOOKS; i++) {
        if (hooks[i].proc == NULL) {
            hooks[i].proc = proc;
            hooks[i].eventMin = eventMin;
            hooks[i].eventMax = eventMax;
            return (HWINEVENTHOOK)(uintptr_t)(i + 1);
        }
    }
    return NULL;
}

BOOL UnhookWinEvent(HWINEVENTHOOK hWinEventHook)
{
    uintptr_t i = (uintptr_t)hWinEventHook - 1;
    if (i >= MAX_HOOKS || hooks[i].proc == NULL)
        return 0;
    hooks[i].proc = NULL;
    return 1;
}

BOOL GetCursorInfo(CURSORINFO *pci)
{
    if (pci->cbSize != sizeof(CURSORINFO))
        return 0;
    pci->flags = current_cursor != NULL ? CURSOR_SHOWING : 0;
    pci->hCursor = current_cursor;
    return 1;
}

/* With no message loop, the hooks are called on the caller's thread before SetCursor returns. */
HCURSOR SetCursor(HCURSOR hCursor)
{
    HCURSOR previous = current_cursor;
    current_cursor = hCursor;
    if (hCursor != previous) {
        for (int i = 0; i < MAX_HOOKS; i++) {
            WINEVENTPROC proc = hooks[i].proc;
            if (proc != NULL && hooks[i].eventMin <= EVENT_OBJECT_NAMECHANGE && EVENT_OBJECT_NAMECHANGE <= hooks[i].eventMax)
                proc((HWINEVENTHOOK)(uintptr_t)(i + 1), EVENT_OBJECT_NAMECHANGE, NULL, OBJID_CURSOR, CHILDID_SELF, 0, tick());
        }
    }
    return previous;
}
