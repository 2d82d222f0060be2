/*
 * win32stub.c — stands in for Windows (user32.dll, gdi32.dll, kernel32.dll, dwmapi.dll,
 * shell32.dll) when SolleTor runs under Mono on X11. SolleTor.exe.config maps those DLL names here
 * with <dllmap>.
 * It exports exactly the Win32 functions SolleTor imports and answers them from the X server:
 *  - GetDC(0)/BitBlt/ReleaseDC: BitBlt from the screen DC copies the X root window's pixels into the
 *    destination. Under Mono the destination HDC is libgdiplus's GpGraphics itself (Graphics.GetHdc),
 *    so the pixels are drawn on it with libgdiplus (loaded through dlopen).
 *  - EnumWindows, IsWindowVisible, IsIconic, GetWindowRect, GetClassName, GetWindowThreadProcessId,
 *    GetForegroundWindow: the X server's top-level windows (HWND = X window id; map state, geometry,
 *    WM_CLASS, WM_STATE, _NET_WM_PID or the X-Resource owner, input focus).
 *  - No DWM (DwmGetWindowAttribute fails), no layered windows, no extended styles.
 *  - Hotkeys register and never fire; the keyboard hook installs and is never called; no other copy's
 *    window is found; messages to other processes are not delivered; a wallpaper request with a path
 *    succeeds without the file being read or anything set; GetAsyncKeyState reads the X keyboard;
 *    DestroyIcon/DeleteObject free Mono's libgdiplus image; the shell has no thumbnails
 *    (SHCreateItemFromParsingName fails).
 * Built by src/SolleTor.csproj (gcc, Xlib) into libwin32stub.so beside SolleTor.exe.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef void *HANDLE;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;       /* своё соединение с X; Mono держит отдельное */
static int xfailed;        /* X-ошибка во время запроса (окно пропало и т.п.) */

static int on_xerror(Display *d, XErrorEvent *e) { (void)d; (void)e; xfailed = 1; return 0; }

/* Берёт соединение под замок и ставит свой обработчик ошибок; end() возвращает прежний
   и отвечает, прошли ли запросы без X-ошибок. */
static XErrorHandler begin(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) dpy = XOpenDisplay(NULL);
    xfailed = 0;
    return XSetErrorHandler(on_xerror);
}

static BOOL end(XErrorHandler old)
{
    if (dpy) XSync(dpy, False);
    XSetErrorHandler(old);
    BOOL clean = !xfailed;
    pthread_mutex_unlock(&lock);
    return clean;
}

static BOOL window_attrs(HANDLE h, XWindowAttributes *wa)
{
    XErrorHandler old = begin();
    BOOL ok = dpy && h && XGetWindowAttributes(dpy, (Window)h, wa);
    return end(old) && ok;
}

/* 32-битное свойство окна (CARDINAL и т.п.); 0 — нет такого */
static BOOL card_prop(HANDLE h, const char *name, unsigned long *value)
{
    XErrorHandler old = begin();
    BOOL ok = 0;
    if (dpy && h)
    {
        Atom type; int format; unsigned long n, left; unsigned char *data = NULL;
        if (XGetWindowProperty(dpy, (Window)h, XInternAtom(dpy, name, False), 0, 1, False, AnyPropertyType,
                               &type, &format, &n, &left, &data) == Success && data && format == 32 && n == 1)
        {
            *value = *(unsigned long *)data;
            ok = 1;
        }
        if (data) XFree(data);
    }
    return end(old) && ok;
}

/* ---------- GDI: экран ---------- */

HANDLE GetDC(HANDLE hwnd)
{
    if (hwnd) return NULL;          /* DC отдельного окна программе не нужен */
    XErrorHandler old = begin();
    HANDLE dc = dpy;                /* DC экрана — соединение с X-сервером */
    end(old);
    return dc;
}

int ReleaseDC(HANDLE hwnd, HANDLE dc) { (void)hwnd; return dc && dc == (HANDLE)dpy; }

typedef int (*GdipReleaseDC_t)(void *, void *);
typedef int (*GdipGetDC_t)(void *, void **);
typedef int (*GdipCreateBitmapFromScan0_t)(int, int, int, int, unsigned char *, void **);
typedef int (*GdipDrawImageRectI_t)(void *, void *, int, int, int, int);
typedef int (*GdipDisposeImage_t)(void *);

static void *gdiplus(const char *name)
{
    static void *lib;
    if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_LAZY);
    return lib ? dlsym(lib, name) : NULL;
}

#define SRCCOPY    0x00CC0020
#define CAPTUREBLT 0x40000000
#define PixelFormat32bppRGB 0x00022009

BOOL BitBlt(HANDLE dst, int x, int y, int w, int h, HANDLE src, int sx, int sy, int rop)
{
    if ((rop & ~CAPTUREBLT) != SRCCOPY || !dst || w <= 0 || h <= 0) return 0;
    GdipReleaseDC_t rel = (GdipReleaseDC_t)gdiplus("GdipReleaseDC");
    GdipGetDC_t get = (GdipGetDC_t)gdiplus("GdipGetDC");
    GdipCreateBitmapFromScan0_t mk = (GdipCreateBitmapFromScan0_t)gdiplus("GdipCreateBitmapFromScan0");
    GdipDrawImageRectI_t draw = (GdipDrawImageRectI_t)gdiplus("GdipDrawImageRectI");
    GdipDisposeImage_t dispose = (GdipDisposeImage_t)gdiplus("GdipDisposeImage");
    if (!rel || !get || !mk || !draw || !dispose) return 0;

    XErrorHandler old = begin();
    XImage *img = NULL;
    int ix = sx, iy = sy;
    if (dpy && src == (HANDLE)dpy)
    {
        /* Часть прямоугольника вне экрана не копируется: X не отдаёт пиксели за краем root. */
        int sw = DisplayWidth(dpy, DefaultScreen(dpy)), sh = DisplayHeight(dpy, DefaultScreen(dpy));
        int r = sx + w < sw ? sx + w : sw, b = sy + h < sh ? sy + h : sh;
        if (ix < 0) ix = 0;
        if (iy < 0) iy = 0;
        if (r > ix && b > iy)
            img = XGetImage(dpy, DefaultRootWindow(dpy), ix, iy, r - ix, b - iy, AllPlanes, ZPixmap);
    }
    end(old);
    if (!img) return 0;
    BOOL ok = 0;
    if (img->bits_per_pixel == 32 && img->byte_order == LSBFirst)
    {
        /* BGRX в памяти — то же, что у 32bppRGB в GDI+. Пока HDC выдан, libgdiplus не рисует
           на Graphics: отпускаем его, рисуем и берём снова, как ждёт ReleaseHdc вызывающего. */
        void *bmp = NULL, *again = NULL;
        if (rel(dst, dst) == 0)
        {
            if (mk(img->width, img->height, img->bytes_per_line, PixelFormat32bppRGB,
                   (unsigned char *)img->data, &bmp) == 0)
            {
                ok = draw(dst, bmp, x + (ix - sx), y + (iy - sy), img->width, img->height) == 0;
                dispose(bmp);
            }
            get(dst, &again);
        }
    }
    XDestroyImage(img);
    return ok;
}

/* ---------- окна ---------- */

typedef BOOL (*WNDENUMPROC)(HANDLE, intptr_t);

BOOL EnumWindows(WNDENUMPROC proc, intptr_t lp)
{
    Window root, parent, *kids = NULL;
    unsigned int n = 0;
    XErrorHandler old = begin();
    BOOL ok = dpy && XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n);
    end(old);
    if (!ok) return 0;
    /* XQueryTree даёт порядок снизу вверх, EnumWindows — сверху вниз */
    for (unsigned int i = n; i-- > 0; )
        if (!proc((HANDLE)kids[i], lp)) break;
    if (kids) XFree(kids);
    return 1;
}

BOOL IsWindowVisible(HANDLE h)
{
    XWindowAttributes wa;
    return window_attrs(h, &wa) && wa.map_state == IsViewable;
}

BOOL IsIconic(HANDLE h)
{
    unsigned long state;
    return card_prop(h, "WM_STATE", &state) && state == IconicState;
}

typedef struct { int left, top, right, bottom; } RECT;

BOOL GetWindowRect(HANDLE h, RECT *r)
{
    XWindowAttributes wa;
    Window child;
    int rx, ry;
    if (!window_attrs(h, &wa)) return 0;
    XErrorHandler old = begin();
    BOOL ok = XTranslateCoordinates(dpy, (Window)h, wa.root, 0, 0, &rx, &ry, &child);
    if (!end(old) || !ok) return 0;
    r->left = rx - wa.border_width;
    r->top = ry - wa.border_width;
    r->right = rx + wa.width + wa.border_width;
    r->bottom = ry + wa.height + wa.border_width;
    return 1;
}

int GetClassName(HANDLE h, WCHAR *buf, int max)
{
    XClassHint hint = { NULL, NULL };
    int n = 0;
    XErrorHandler old = begin();
    if (max > 0) buf[0] = 0;
    if (dpy && h && XGetClassHint(dpy, (Window)h, &hint) && hint.res_class)
        for (; hint.res_class[n] && n < max - 1; n++) buf[n] = (unsigned char)hint.res_class[n];
    if (n > 0) buf[n] = 0;
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    return end(old) ? n : 0;
}

/* Процесс окна: _NET_WM_PID, а где его нет (окна Mono WinForms) — владелец окна по расширению
   X-Resource (libXRes.so.1 через dlopen). У X нет потоков окна: в ответе тоже процесс; 0 — не узнать. */
typedef struct { XID client; unsigned int mask; } XResClientIdSpec;
typedef struct { XResClientIdSpec spec; long length; void *value; } XResClientIdValue;
typedef Status (*XResQueryClientIds_t)(Display *, long, XResClientIdSpec *, long *, XResClientIdValue **);
typedef int (*XResGetClientPid_t)(XResClientIdValue *);
typedef void (*XResClientIdsDestroy_t)(long, XResClientIdValue *);

static unsigned long owner_pid(HANDLE h)
{
    static void *lib;
    if (!lib) lib = dlopen("libXRes.so.1", RTLD_LAZY);
    XResQueryClientIds_t query = lib ? (XResQueryClientIds_t)dlsym(lib, "XResQueryClientIds") : NULL;
    XResGetClientPid_t getpid_ = lib ? (XResGetClientPid_t)dlsym(lib, "XResGetClientPid") : NULL;
    XResClientIdsDestroy_t destroy = lib ? (XResClientIdsDestroy_t)dlsym(lib, "XResClientIdsDestroy") : NULL;
    if (!query || !getpid_ || !destroy) return 0;
    XResClientIdSpec spec = { (XID)h, 1 << 1 };   /* XRES_CLIENT_ID_PID_MASK */
    long n = 0;
    XResClientIdValue *ids = NULL;
    int pid = -1;
    XErrorHandler old = begin();
    if (dpy && query(dpy, 1, &spec, &n, &ids) == Success)
        for (long i = 0; i < n && pid < 0; i++) pid = getpid_(&ids[i]);
    if (ids) destroy(n, ids);
    BOOL ok = end(old);
    return ok && pid > 0 ? (unsigned long)pid : 0;
}

unsigned int GetWindowThreadProcessId(HANDLE h, unsigned int *pid)
{
    unsigned long v = 0;
    if (!card_prop(h, "_NET_WM_PID", &v)) v = owner_pid(h);
    if (pid) *pid = (unsigned int)v;
    return (unsigned int)v;
}

HANDLE GetForegroundWindow(void)
{
    Window focus = 0;
    int revert;
    XErrorHandler old = begin();
    if (dpy) XGetInputFocus(dpy, &focus, &revert);
    end(old);
    return focus == PointerRoot ? NULL : (HANDLE)focus;
}

int GetWindowLong(HANDLE h, int index) { (void)h; (void)index; return 0; }   /* стилей нет */

BOOL GetLayeredWindowAttributes(HANDLE h, unsigned int *key, unsigned char *alpha, unsigned int *flags)
{
    (void)h; (void)key; (void)alpha; (void)flags;
    return 0;                       /* layered-окон в X нет */
}

int DwmGetWindowAttribute(HANDLE h, int attr, void *value, int size)
{
    (void)h; (void)attr; (void)value; (void)size;
    return (int)0x80263001;         /* DWM_E_COMPOSITIONDISABLED */
}

/* Другой копии программы в X не ищем: IPC через WM_COPYDATA между процессами здесь нет. */
HANDLE FindWindowEx(HANDLE parent, HANDLE after, const WCHAR *cls, const WCHAR *title)
{
    (void)parent; (void)after; (void)cls; (void)title;
    return NULL;
}

intptr_t SendMessageTimeout(HANDLE h, int msg, intptr_t w, void *l, int flags, int timeout, intptr_t *result)
{
    (void)h; (void)msg; (void)w; (void)l; (void)flags; (void)timeout;
    if (result) *result = 0;
    return 0;
}

BOOL AllowSetForegroundWindow(unsigned int pid) { (void)pid; return 1; }

/* EM_SETCUEBANNER и прочее: у окон Mono нет Win32-обработчика, сообщение ничего не меняет */
intptr_t SendMessage(HANDLE h, int msg, intptr_t w, const WCHAR *l) { (void)h; (void)msg; (void)w; (void)l; return 0; }

/* ---------- горячие клавиши, хук ---------- */

BOOL RegisterHotKey(HANDLE h, int id, int mods, int vk) { (void)h; (void)id; (void)mods; (void)vk; return 1; }
BOOL UnregisterHotKey(HANDLE h, int id) { (void)h; (void)id; return 1; }

static intptr_t hooks;

HANDLE SetWindowsHookEx(int id, void *proc, HANDLE mod, unsigned int thread)
{
    (void)mod; (void)thread;
    if (!proc) return NULL;
    return (HANDLE)(intptr_t)(id * 1000 + ++hooks);  /* хук «стоит», но не вызывается */
}

BOOL UnhookWindowsHookEx(HANDLE hook) { return hook != NULL; }
intptr_t CallNextHookEx(HANDLE hook, int code, intptr_t w, intptr_t l) { (void)hook; (void)code; (void)w; (void)l; return 0; }

short GetAsyncKeyState(int vk)
{
    KeySym a, b;
    switch (vk)
    {
        case 0x10: a = XK_Shift_L; b = XK_Shift_R; break;
        case 0x11: a = XK_Control_L; b = XK_Control_R; break;
        case 0x12: a = XK_Alt_L; b = XK_Alt_R; break;
        case 0x5B: a = b = XK_Super_L; break;
        case 0x5C: a = b = XK_Super_R; break;
        default: return 0;
    }
    char keys[32];
    short down = 0;
    XErrorHandler old = begin();
    if (dpy && XQueryKeymap(dpy, keys))
    {
        KeyCode ca = XKeysymToKeycode(dpy, a), cb = XKeysymToKeycode(dpy, b);
        if ((ca && (keys[ca / 8] & (1 << (ca % 8)))) || (cb && (keys[cb / 8] & (1 << (cb % 8)))))
            down = (short)0x8000;
    }
    end(old);
    return down;
}

/* ---------- прочее ---------- */

HANDLE GetModuleHandle(const WCHAR *name)
{
    return name ? NULL : dlopen(NULL, RTLD_LAZY | RTLD_NOLOAD);
}

/* HICON под Mono — картинка libgdiplus (Bitmap.GetHicon) */
BOOL DestroyIcon(HANDLE icon)
{
    GdipDisposeImage_t dispose = (GdipDisposeImage_t)gdiplus("GdipDisposeImage");
    return icon && dispose && dispose(icon) == 0;
}

/* HBITMAP под Mono — тоже картинка libgdiplus (Bitmap.GetHbitmap) */
BOOL DeleteObject(HANDLE obj) { return DestroyIcon(obj); }

/* Оболочки Windows нет: миниатюр от неё не бывает */
int SHCreateItemFromParsingName(const WCHAR *path, void *bc, void *riid, void **item)
{
    (void)path; (void)bc; (void)riid;
    if (item) *item = NULL;
    return (int)0x80004001;         /* E_NOTIMPL */
}

/* Обои: SPI_SETDESKWALLPAPER принимается (рабочего стола с обоями в X нет). */
BOOL SystemParametersInfo(int action, int param, const WCHAR *value, int winIni)
{
    (void)param; (void)winIni;
    return action == 20 && value;
}

/* Мониторы: один на всех, 96 DPI */
HANDLE MonitorFromPoint(long long pt, int flags) { (void)pt; (void)flags; return (HANDLE)1; }

int GetDpiForMonitor(HANDLE mon, int type, unsigned int *dpiX, unsigned int *dpiY)
{
    (void)mon; (void)type;
    *dpiX = *dpiY = 96;
    return 0;
}
