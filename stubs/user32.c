/* Stand-in for Windows' user32.dll, built into libuser32.so for Mono: the calls behind the
   splash's layered window. A layered window has no X11 counterpart here, so UpdateLayeredWindow
   shows nothing and reports success. */
#include <stdint.h>

static char screen;

void *GetDC(void *window) { return &screen; }

int ReleaseDC(void *window, void *dc) { return 1; }

int UpdateLayeredWindow(void *window, void *screen_dc, void *position, void *size, void *memory_dc,
                        void *source, uint32_t key, void *blend, uint32_t flags) { return 1; }
