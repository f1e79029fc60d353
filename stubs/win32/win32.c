/* Stands in for the Windows DLLs (user32, gdi32, dwmapi, shcore, shell32, kernel32, advapi32, userenv,
   wtsapi32) that src/ P/Invokes, off Windows: EvriTix.exe.config maps them all to this library.
   Regions are real libgdiplus regions, so Mono's Region.FromHrgn (GdipCreateRegionHrgn: a clone
   of the GpRegion* it is given) takes them. The rest answers as Windows does with nothing to do. */
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

typedef int BOOL;
typedef struct { int x, y; } POINT;
typedef struct { int l, t, r, b; } RECT;
typedef struct { float x, y, w, h; } RectF;
extern int GdipCreateRegionRect(const RectF *r, void **region);
extern int GdipCreateRegionPath(void *path, void **region);
extern int GdipDeleteRegion(void *region);
extern int GdipCreatePath(int fillMode, void **path);
extern int GdipAddPathArc(void *path, float x, float y, float w, float h, float start, float sweep);
extern int GdipClosePathFigure(void *path);
extern int GdipDeletePath(void *path);

/* gdi32: regions as GDI makes them - corners put in order, right and bottom edges left out. */
static void order(int *a, int *b) { if (*a > *b) { int t = *a; *a = *b; *b = t; } }

void *CreateRectRgn(int l, int t, int r, int b)
{
    void *rgn = NULL;
    order(&l, &r); order(&t, &b);
    RectF f = { l, t, r - l, b - t };
    return GdipCreateRegionRect(&f, &rgn) == 0 ? rgn : NULL;
}

void *CreateRoundRectRgn(int l, int t, int r, int b, int w, int h)
{
    void *path = NULL, *rgn = NULL;
    order(&l, &r); order(&t, &b);
    w = abs(w); h = abs(h);
    if (w > r - l) w = r - l;
    if (h > b - t) h = b - t;
    if (w < 2 || h < 2) return CreateRectRgn(l, t, r, b);
    if (GdipCreatePath(0, &path) != 0) return NULL;
    /* One quarter of the w x h ellipse in each corner, clockwise from the top left. */
    GdipAddPathArc(path, l, t, w, h, 180, 90);
    GdipAddPathArc(path, r - w, t, w, h, 270, 90);
    GdipAddPathArc(path, r - w, b - h, w, h, 0, 90);
    GdipAddPathArc(path, l, b - h, w, h, 90, 90);
    GdipClosePathFigure(path);
    if (GdipCreateRegionPath(path, &rgn) != 0) rgn = NULL;
    GdipDeletePath(path);
    return rgn;
}

/* Only regions are made here, so every object deleted is one. */
BOOL DeleteObject(void *h) { return h != NULL && GdipDeleteRegion(h) == 0; }

/* user32: no window of another program is ever in front or under a point, and no foreground
   change ever comes; calls on the program's own windows have nothing to do. */
void *GetForegroundWindow(void) { return NULL; }
void *WindowFromPoint(POINT p) { return NULL; }
void *GetAncestor(void *h, uint32_t flags) { return NULL; }
uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid) { if (pid) *pid = 0; return 0; }
BOOL GetWindowRect(void *h, RECT *r) { *r = (RECT){ 0, 0, 0, 0 }; return 0; }
int GetClassName(void *h, uint16_t *name, int size) { if (size > 0) name[0] = 0; return 0; }
void *SetWinEventHook(uint32_t min, uint32_t max, void *module, void *proc, uint32_t pid, uint32_t tid, uint32_t flags) { return (void *)1; }
BOOL UnhookWinEvent(void *hook) { return 1; }
BOOL SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
BOOL RedrawWindow(void *h, void *r, void *rgn, uint32_t flags) { return 1; }
BOOL ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *h, int msg, intptr_t w, intptr_t l) { return 0; }
BOOL DestroyIcon(void *h) { return 1; }   /* Mono's Icon owns the handle it gave out */
int SetWindowCompositionAttribute(void *h, void *data) { return 0; }   /* 0: refused */

/* A registered message id (0xC000..0xFFFF), the same for the same name in any case. */
unsigned RegisterWindowMessage(const uint16_t *name)
{
    unsigned hash = 5381;
    for (; *name; name++) hash = hash * 33 + (*name >= 'A' && *name <= 'Z' ? *name + 32 : *name);
    return 0xC000 + hash % 0x4000;
}

/* Input just now: the last input is the current tick. */
uint32_t GetTickCount(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}
typedef struct { uint32_t size, time; } LASTINPUTINFO;
BOOL GetLastInputInfo(LASTINPUTINFO *li) { if (li->size != sizeof *li) return 0; li->time = GetTickCount(); return 1; }

/* One monitor, at 96 DPI. */
void *MonitorFromPoint(POINT p, uint32_t flags) { return (void *)1; }
int GetDpiForMonitor(void *mon, int type, uint32_t *x, uint32_t *y) { *x = *y = 96; return 0; }
unsigned GetDpiForWindow(void *h) { return 96; }

/* shell32: the process's taskbar identity is taken (there is no taskbar to use it). */
int SetCurrentProcessExplicitAppUserModelID(const uint16_t *id) { return 0; }

/* dwmapi: composition is off (S_OK, FALSE), so DWM refuses what needs it. */
#define DWM_E_COMPOSITIONDISABLED ((int)0x80263001)
int DwmIsCompositionEnabled(BOOL *on) { *on = 0; return 0; }
int DwmEnableBlurBehindWindow(void *h, void *bb) { return DWM_E_COMPOSITIONDISABLED; }
int DwmSetWindowAttribute(void *h, int attr, void *value, int size) { return DWM_E_COMPOSITIONDISABLED; }

/* wtsapi32, advapi32, userenv, kernel32: no signed-in session to start anything in. */
BOOL WTSQueryUserToken(int session, void **token) { *token = NULL; return 0; }
BOOL DuplicateTokenEx(void *tok, uint32_t access, void *attrs, int level, int type, void **dup) { *dup = NULL; return 0; }
BOOL CreateEnvironmentBlock(void **env, void *token, BOOL inherit) { *env = NULL; return 0; }
BOOL DestroyEnvironmentBlock(void *env) { return 1; }
BOOL CreateProcessAsUser(void *token, const uint16_t *app, uint16_t *cmd, void *pa, void *ta, BOOL inherit,
                         uint32_t flags, void *env, const uint16_t *dir, void *si, void *pi) { return 0; }
BOOL CloseHandle(void *h) { return 1; }
