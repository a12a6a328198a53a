/* Stand-in for the Windows desktop shell, not Windows code: libuser32.so, answering for the user32,
   shell32 and kernel32 functions that DesktopListView and ShellRefresh import. It works on the state
   that the explorer program keeps ($HOME/.explorer/desktop.txt); "process memory" is this process's own. */
#include "desktop.h"
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { uint32_t mask; int32_t iItem, iSubItem; uint32_t state, stateMask; uint16_t *pszText; int32_t cchTextMax; } LVITEMW;
typedef struct { int32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; uint16_t szDevice[32]; } MONITORINFOEXW;
typedef int (*MONITORENUMPROC)(void *monitor, void *dc, RECT *rect, intptr_t data);

#define PROGMAN ((void *)0x10010)
#define DEFVIEW ((void *)0x10020)
#define LISTVIEW ((void *)0x10030)
#define MONITOR ((void *)0x10040)
#define PROCESS ((void *)0x10050)
#define PROBE 0x20000

static struct desktop d;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static __thread intptr_t awareness = -1;

static int running(void) { return desktop_load(&d) && desktop_running(&d); }

static int wide_is(const uint16_t *text, const char *ascii) {
    if (!text) return 0;
    while (*ascii && *text == (uint16_t)*ascii) { text++; ascii++; }
    return *text == 0 && *ascii == 0;
}

/* UTF-8 name into UTF-16 units, cut to the buffer and NUL-ended; gives the units written. */
static int to_wide(const char *text, uint16_t *out, int size) {
    const unsigned char *s = (const unsigned char *)text;
    int n = 0;
    while (*s && n < size - 2) {
        uint32_t c = *s++;
        int more = c >= 0xf0 ? 3 : c >= 0xe0 ? 2 : c >= 0xc0 ? 1 : 0;
        if (more) c &= 0x3f >> more;
        while (more-- && (*s & 0xc0) == 0x80) c = c << 6 | (*s++ & 0x3f);
        if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xd800 | c >> 10; c = 0xdc00 | (c & 0x3ff); }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
    return n;
}

void *FindWindowW(const uint16_t *cls, const uint16_t *title) {
    (void)title;
    pthread_mutex_lock(&lock);
    void *found = wide_is(cls, "Progman") && running() ? PROGMAN : NULL;
    pthread_mutex_unlock(&lock);
    return found;
}

void *FindWindowExW(void *parent, void *after, const uint16_t *cls, const uint16_t *title) {
    (void)after; (void)title;
    pthread_mutex_lock(&lock);
    void *found = !running() ? NULL : parent == PROGMAN && wide_is(cls, "SHELLDLL_DefView") ? DEFVIEW
        : parent == DEFVIEW && wide_is(cls, "SysListView32") ? LISTVIEW : NULL;
    pthread_mutex_unlock(&lock);
    return found;
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *pid) {
    pthread_mutex_lock(&lock);
    int ours = (window == PROGMAN || window == DEFVIEW || window == LISTVIEW) && running();
    *pid = ours ? (uint32_t)d.pid : 0;
    pthread_mutex_unlock(&lock);
    return ours ? (uint32_t)d.pid + 1 : 0;
}

intptr_t GetWindowLongPtrW(void *window, int index) {
    pthread_mutex_lock(&lock);
    intptr_t style = window == LISTVIEW && index == -16 && running() ? 0x56000000 | (d.autoarrange ? 0x100 : 0) : 0;
    pthread_mutex_unlock(&lock);
    return style;
}

intptr_t SetThreadDpiAwarenessContext(intptr_t context) { intptr_t old = awareness; awareness = context; return old; }
intptr_t GetWindowDpiAwarenessContext(void *window) { return window == LISTVIEW ? -4 : 0; }
int GetAwarenessFromDpiAwarenessContext(intptr_t context) { return context == -3 || context == -4 ? 2 : context == -2 ? 1 : 0; }

uint32_t GetDpiForWindow(void *window) {
    pthread_mutex_lock(&lock);
    uint32_t dpi = (window == LISTVIEW || (uintptr_t)window >= PROBE) && running() ? (uint32_t)d.dpi : 0;
    pthread_mutex_unlock(&lock);
    return dpi;
}

int GetClientRect(void *window, RECT *rect) {
    pthread_mutex_lock(&lock);
    int ok = window == LISTVIEW && running();
    if (ok) *rect = (RECT){ 0, 0, d.width, d.height };
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The list view covers the one monitor from the screen's top left, so client and screen points agree. */
int ScreenToClient(void *window, POINT *point) { (void)point; return window == LISTVIEW; }

int EnumDisplayMonitors(void *dc, RECT *clip, MONITORENUMPROC callback, intptr_t data) {
    (void)dc; (void)clip;
    pthread_mutex_lock(&lock);
    RECT bounds = { 0, 0, d.width, d.height };
    int ok = running();
    pthread_mutex_unlock(&lock);
    return ok && callback(MONITOR, NULL, &bounds, data);
}

int GetMonitorInfoW(void *monitor, MONITORINFOEXW *info) {
    if (monitor != MONITOR) return 0;
    pthread_mutex_lock(&lock);
    desktop_load(&d);
    info->rcMonitor = info->rcWork = (RECT){ 0, 0, d.width, d.height };
    info->dwFlags = 1;
    if (info->cbSize >= (int32_t)sizeof *info) to_wide("\\\\.\\DISPLAY1", info->szDevice, 32);
    pthread_mutex_unlock(&lock);
    return 1;
}

void *CreateWindowExW(uint32_t extended, const uint16_t *cls, const uint16_t *text, uint32_t style, int x, int y,
                      int width, int height, void *parent, void *menu, void *instance, void *parameter) {
    static int next;
    (void)extended; (void)cls; (void)text; (void)style; (void)x; (void)y; (void)width; (void)height; (void)parent; (void)menu; (void)instance; (void)parameter;
    return (void *)(uintptr_t)(PROBE + __sync_add_and_fetch(&next, 1));
}

int DestroyWindow(void *window) { return (uintptr_t)window >= PROBE; }

intptr_t SendMessageTimeoutW(void *window, uint32_t message, uintptr_t w, intptr_t l, uint32_t flags, uint32_t timeout, uintptr_t *result) {
    (void)flags; (void)timeout;
    pthread_mutex_lock(&lock);
    int ok = window == LISTVIEW && running(), item = (int)w, save = 0;
    int valid = item >= 0 && item < d.count;
    if (!ok) *result = 0;
    else if (message == 0x1004) { save = desktop_refresh(&d); *result = (uintptr_t)d.count; }
    else if (message == 0x1073) { LVITEMW *it = (LVITEMW *)l; *result = valid ? (uintptr_t)to_wide(d.icons[item].name, it->pszText, it->cchTextMax) : 0; if (!valid && it->cchTextMax > 0) it->pszText[0] = 0; }
    else if (message == 0x1010) { if (valid) { ((POINT *)l)->x = d.icons[item].x; ((POINT *)l)->y = d.icons[item].y; } *result = valid; }
    else if (message == 0x100f) { if (valid) { d.icons[item].x = (int16_t)(l & 0xffff); d.icons[item].y = (int16_t)((l >> 16) & 0xffff); save = 1; } *result = valid; }
    else if (message == 0x1033) *result = (uintptr_t)(d.spacing_x | d.spacing_y << 16);
    else if (message == 0x1035) { *result = (uintptr_t)(d.spacing_x | d.spacing_y << 16); d.spacing_x = (int)(l & 0xffff); d.spacing_y = (int)((l >> 16) & 0xffff); save = 1; }
    else ok = 0;
    if (save) desktop_save(&d);
    pthread_mutex_unlock(&lock);
    return ok;
}

void SHChangeNotify(int32_t event, uint32_t flags, const void *item1, const void *item2) {
    (void)event; (void)flags; (void)item1; (void)item2;
    pthread_mutex_lock(&lock);
    if (running() && desktop_refresh(&d)) desktop_save(&d);
    pthread_mutex_unlock(&lock);
}

void *OpenProcess(uint32_t access, int inherit, uint32_t pid) {
    (void)access; (void)inherit;
    pthread_mutex_lock(&lock);
    void *process = running() && (uint32_t)d.pid == pid ? PROCESS : NULL;
    pthread_mutex_unlock(&lock);
    return process;
}

void *VirtualAllocEx(void *process, void *address, uintptr_t size, uint32_t type, uint32_t protect) {
    (void)address; (void)type; (void)protect;
    return process == PROCESS ? calloc(1, size) : NULL;
}

int VirtualFreeEx(void *process, void *address, uintptr_t size, uint32_t type) { (void)size; (void)type; if (process != PROCESS) return 0; free(address); return 1; }

int WriteProcessMemory(void *process, void *address, const void *buffer, int size, intptr_t *written) {
    if (process != PROCESS) return 0;
    memcpy(address, buffer, size); *written = size; return 1;
}

int ReadProcessMemory(void *process, const void *address, void *buffer, int size, intptr_t *read) {
    if (process != PROCESS) return 0;
    memcpy(buffer, address, size); *read = size; return 1;
}

int CloseHandle(void *handle) { return handle == PROCESS; }
