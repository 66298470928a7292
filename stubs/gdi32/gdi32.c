/*
 * Stand-in for Windows' gdi32.dll on Linux, with just the two calls that
 * Monitor.Client.Utilities.GetVideoDevices makes. The device context is the X display.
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
	static Display *display;

	if (display == NULL)
		display = XOpenDisplay(NULL);
	return display;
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
