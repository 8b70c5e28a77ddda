// Stand-in for Windows' user32.dll: the keyboard and mouse button state, the cursor and the game's
// one window (class UnityWndClass) of this process. BOOL is a 4-byte int; the class name is UTF-16.
// Exported without A/W suffixes, as .NET on Linux binds the plain name. The host drives it through
// the host_win_* exports (stubs/native/Native.cs).
#include <stdint.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { int32_t x, y; } point_t;
typedef struct { int32_t left, top, right, bottom; } rect_t;
typedef int32_t (*enum_windows_proc)(void *hwnd, intptr_t lparam);

static uint8_t keys[256];
static point_t cursor;
static int window_tag;                 // its address is the game window's handle
#define GAME_WINDOW ((void *)&window_tag)

EXPORT int16_t GetAsyncKeyState(int32_t vk) {
    return vk >= 0 && vk < 256 && keys[vk] ? (int16_t)0x8000 : 0;
}

EXPORT int32_t GetCursorPos(point_t *p) {
    *p = cursor;
    return 1;
}

EXPORT int32_t EnumWindows(enum_windows_proc callback, intptr_t lparam) {
    return callback(GAME_WINDOW, lparam) ? 1 : 0;
}

EXPORT uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) {
    if (hwnd != GAME_WINDOW) return 0;
    if (pid) *pid = (uint32_t)getpid();
    return (uint32_t)getpid();         // the main thread, which made the window
}

EXPORT int32_t GetClassName(void *hwnd, uint16_t *buf, int32_t max) {
    static const char name[] = "UnityWndClass";
    if (hwnd != GAME_WINDOW || max <= 0) return 0;
    int32_t n = 0;
    for (; name[n] && n < max - 1; n++) buf[n] = (uint16_t)name[n];
    buf[n] = 0;
    return n;
}

// The window's 1920x1080 client area sits at the screen's top-left corner.
EXPORT int32_t ScreenToClient(void *hwnd, point_t *p) {
    (void)p;
    return hwnd == GAME_WINDOW;
}

EXPORT int32_t GetClientRect(void *hwnd, rect_t *r) {
    if (hwnd != GAME_WINDOW) return 0;
    r->left = r->top = 0;
    r->right = 1920;
    r->bottom = 1080;
    return 1;
}

// ---- host controls ----

EXPORT void host_win_key(int32_t vk, int32_t down) { if (vk >= 0 && vk < 256) keys[vk] = down != 0; }
EXPORT void host_win_set_cursor(int32_t x, int32_t y) { cursor.x = x; cursor.y = y; }
EXPORT void host_win_reset(void) {
    for (int i = 0; i < 256; i++) keys[i] = 0;
    cursor.x = cursor.y = 0;
}
