/*
 * Stand-in for Windows' gdi32.dll on Linux, with just the calls that
 * Monitor.Client.Utilities.GetVideoDevices makes. The device context is a connection to the X
 * display, which DeleteDC closes.
 * DESKTOPVERTRES is the screen's height in pixels; VERTRES is that height divided by the
 * display scaling that the setting DISPLAY_SCALE gives in percent (default 100), as Windows'
 * scaling does. Monitor.Client.dll.config maps gdi32.dll to this library.
 */
#include <stdlib.h>
#include <X11/Xlib.h>

#define VERTRES 10
#define DESKTOPVERTRES 117

void *CreateDC(const void *driver, const void *device, const void *output, const void *initData)
{
	return XOpenDisplay(NULL);
}

int DeleteDC(void *hdc)
{
	return hdc != NULL && XCloseDisplay((Display *)hdc) == 0;
}

int GetDeviceCaps(void *hdc, int index)
{
	const char *scale = getenv("DISPLAY_SCALE");
	int height;

	if (hdc == NULL)
		return 0;
	height = DisplayHeight((Display *)hdc, DefaultScreen((Display *)hdc));
	if (index == DESKTOPVERTRES)
		return height;
	if (index == VERTRES)
		return height * 100 / (scale != NULL && atoi(scale) > 0 ? atoi(scale) : 100);
	return 0;
}
