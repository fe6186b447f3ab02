/* Stand-in for the window functions of the operating system's user32.dll that the parts call
   through [DllImport]. It works on the top-level windows of the X display Mono's Windows Forms
   draws on: a window handle is the X window id, a window's text is its title (the form's Text). */
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

typedef int (*EnumWindowsProc)(int hwnd, int lParam);

static Display *display(void)
{
	static Display *d;
	if (!d)
		d = XOpenDisplay(NULL);
	return d;
}

/* Calls proc for each top-level window, topmost first, until it returns 0. */
int EnumWindows(EnumWindowsProc proc, int lParam)
{
	Display *d = display();
	Window root, parent, *children = NULL;
	unsigned int n, i;
	int go = 1;
	if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n))
		return 0;
	for (i = n; go && i > 0; i--)
		go = proc((int)children[i - 1], lParam);
	if (children)
		XFree(children);
	return 1;
}

/* Copies the window's title (UTF-8 _NET_WM_NAME as Windows Forms sets it, else WM_NAME). */
int GetWindowText(int hWnd, char *str, int nMaxCount)
{
	Display *d = display();
	Atom type;
	int format;
	unsigned long count, rest;
	unsigned char *name = NULL;
	char *plain = NULL;
	const char *text = "";
	if (nMaxCount <= 0)
		return 0;
	if (d && XGetWindowProperty(d, hWnd, XInternAtom(d, "_NET_WM_NAME", False), 0, 1024, False,
			XInternAtom(d, "UTF8_STRING", False), &type, &format, &count, &rest, &name) == Success && name)
		text = (const char *)name;
	else if (d && XFetchName(d, hWnd, &plain) && plain)
		text = plain;
	strncpy(str, text, nMaxCount - 1);
	str[nMaxCount - 1] = 0;
	if (name)
		XFree(name);
	if (plain)
		XFree(plain);
	return strlen(str);
}

/* Raises the window above the others and gives it the keyboard focus. */
int SetForegroundWindow(void *hWnd)
{
	Display *d = display();
	if (!d)
		return 0;
	XRaiseWindow(d, (Window)hWnd);
	XSetInputFocus(d, (Window)hWnd, RevertToParent, CurrentTime);
	XSync(d, False);
	return 1;
}

/* SW_HIDE (0) unmaps the window, any other command maps it; answers whether it was visible. */
int ShowWindow(void *hWnd, int nCmdShow)
{
	Display *d = display();
	XWindowAttributes a;
	if (!d || !XGetWindowAttributes(d, (Window)hWnd, &a))
		return 0;
	if (nCmdShow == 0)
		XUnmapWindow(d, (Window)hWnd);
	else
		XMapWindow(d, (Window)hWnd);
	XSync(d, False);
	return a.map_state == IsViewable;
}

/* Finds a top-level window by its title (the class name is not looked at); 0 when none. */
void *FindWindow(const char *className, const char *windowName)
{
	Display *d = display();
	Window root, parent, *children = NULL;
	unsigned int n, i;
	void *found = NULL;
	char text[256];
	if (!d || !windowName || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n))
		return NULL;
	for (i = n; !found && i > 0; i--)
	{
		GetWindowText((int)children[i - 1], text, sizeof text);
		if (strcmp(text, windowName) == 0)
			found = (void *)children[i - 1];
	}
	if (children)
		XFree(children);
	return found;
}

/* Windows messages have no receiver here: the message is dropped and 0 returned. */
void *SendMessage(void *hWnd, int Msg, void *wParam, void *lParam)
{
	return NULL;
}
