/* Stands in for dwmapi.dll's DwmGetWindowAttribute as Shots (--screenshot-all) asks it for a
 * window's extended frame bounds. X draws no shadow margin around a window, so there is no
 * frame to tell apart from it: the answer is that there are no bounds, and Shots keeps the
 * whole window (GetWindowRect's rectangle), as it does on Windows without composition. */

#define DWM_E_COMPOSITIONDISABLED ((int)0x80263001)

int DwmGetWindowAttribute(unsigned long w, int attr, void *r, int size)
{
    return DWM_E_COMPOSITIONDISABLED;
}
