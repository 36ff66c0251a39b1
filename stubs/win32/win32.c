/* Stand-in for the Windows API calls of the launcher (user32, gdi32, kernel32) under Mono on Linux.
   Not Windows: only the functions the launcher calls, each doing the plain thing with X11, libgdiplus and /proc.
   Build: gcc -shared -fPIC -o stubs/win32/libs6win32.so stubs/win32/win32.c -lX11 -lgdiplus */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;
typedef struct { void *bitmap; } DC;                      /* a memory DC only holds the selected bitmap */
typedef struct { unsigned width, height; int stride, format; void *scan0; char rest[256]; } BitmapData; /* libgdiplus writes past the six GDI+ fields */
int GdipBitmapLockBits(void *bitmap, const int *rect, unsigned mode, int format, BitmapData *data);
int GdipBitmapUnlockBits(void *bitmap, BitmapData *data);
int GdipDisposeImage(void *image);

static Display *display;

void *GetDC(void *window) { return (void *)1; }
int ReleaseDC(void *window, void *dc) { return 1; }
void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(DC)); }
int DeleteDC(DC *dc) { free(dc); return 1; }
void *SelectObject(DC *dc, void *bitmap) { void *old = dc->bitmap; dc->bitmap = bitmap; return old; }
int DeleteObject(void *bitmap) { return GdipDisposeImage(bitmap) == 0; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *window, int message, intptr_t w, intptr_t l) { return 0; }

/* Draws the selected bitmap's premultiplied ARGB pixels on the X11 window (Form.Handle under Mono). */
int UpdateLayeredWindow(intptr_t window, void *screen, POINT *at, SIZE *size, DC *source, POINT *from, int key, void *blend, int flags)
{
    if (!display && !(display = XOpenDisplay(NULL))) return 0;
    int rect[4] = { from->x, from->y, size->cx, size->cy };
    BitmapData data;
    if (!source || GdipBitmapLockBits(source->bitmap, rect, 1, 0xE200B, &data) != 0) return 0;
    XImage *image = XCreateImage(display, DefaultVisual(display, DefaultScreen(display)), 24, ZPixmap, 0, data.scan0, data.width, data.height, 32, data.stride);
    XPutImage(display, (Window)window, DefaultGC(display, DefaultScreen(display)), image, 0, 0, 0, 0, data.width, data.height);
    XFlush(display);
    image->data = NULL; XDestroyImage(image);
    GdipBitmapUnlockBits(source->bitmap, &data);
    return 1;
}

static int running(int pid) { char path[64]; snprintf(path, sizeof path, "/proc/%d", pid); return access(path, F_OK) == 0; }

/* A process handle is its pid; a process that is gone fails with ERROR_INVALID_PARAMETER (87). */
intptr_t OpenProcess(unsigned rights, int inherit, int pid)
{
    if (!running(pid)) { errno = 87; return 0; }
    return pid;
}

int QueryFullProcessImageName(intptr_t process, unsigned flags, uint16_t *name, int *size)
{
    char path[64], image[4096]; snprintf(path, sizeof path, "/proc/%d/exe", (int)process);
    ssize_t length = readlink(path, image, sizeof image - 1);
    if (length < 0) return 0;
    int n = 0;                                                 /* UTF-8 to UTF-16 for CharSet.Unicode */
    for (unsigned char *c = (unsigned char *)image, *end = c + length; c < end && n + 2 < *size; c++) {
        unsigned code = *c < 0x80 ? *c : *c < 0xE0 ? *c & 0x1F : *c < 0xF0 ? *c & 0x0F : *c & 0x07;
        for (int more = *c < 0x80 ? 0 : *c < 0xE0 ? 1 : *c < 0xF0 ? 2 : 3; more > 0 && c + 1 < end; more--) code = code << 6 | (*++c & 0x3F);
        if (code > 0xFFFF) { name[n++] = 0xD7C0 + (code >> 10); code = 0xDC00 | (code & 0x3FF); }
        name[n++] = code;
    }
    name[n] = 0; *size = n;
    return 1;
}

int GetExitCodeProcess(intptr_t process, unsigned *code)
{
    *code = running((int)process) ? 259 : 0;                  /* STILL_ACTIVE while it runs */
    return 1;
}

int CloseHandle(intptr_t handle) { return 1; }
