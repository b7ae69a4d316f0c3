/* Stand-in for Windows' gdi32.dll, built into libgdi32.so for Mono: the calls behind the splash's
   layered window. The only objects it makes are DIB sections, and a DIB section's handle is its
   own pixel memory, which DeleteObject frees. */
#include <stdint.h>
#include <stdlib.h>

typedef struct { int32_t biSize, biWidth, biHeight; int16_t biPlanes, biBitCount; } BITMAPINFOHEADER;

static char memory;
static void *selected;

void *CreateCompatibleDC(void *dc) { return &memory; }

int DeleteDC(void *dc) { return 1; }

void *CreateDIBSection(void *dc, const BITMAPINFOHEADER *info, uint32_t usage, void **bits, void *section, uint32_t offset)
{
    /* A negative height is a top-down DIB of that many rows. */
    size_t rows = info->biHeight < 0 ? -(int64_t)info->biHeight : info->biHeight;
    *bits = calloc(rows * info->biWidth, info->biBitCount / 8);
    return *bits;
}

void *SelectObject(void *dc, void *object)
{
    void *old = selected;
    selected = object;
    return old;
}

int DeleteObject(void *object)
{
    free(object);
    return 1;
}
