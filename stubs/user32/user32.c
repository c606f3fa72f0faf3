/* Stand-in for Windows' user32.dll under Mono, which has none. It holds only the three calls
   that AccountLogin makes; each does nothing, as there is no Win32 window manager to ask. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }

int FlashWindow(intptr_t hwnd, int invert) { return 1; }
