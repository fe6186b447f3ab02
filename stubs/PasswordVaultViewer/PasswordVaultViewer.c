/* Stand-in for the password vault product's viewer program, PasswordVaultViewer.exe, that
   PasswordVault.ManagePasswords starts and IsViewerActive looks for by process name (a native
   program, as Mono names a managed one after the runtime). It shows a window listing the vault
   file the vault stand-in keeps, until the window is closed or the display goes away. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>

int main(void)
{
	char path[4096], lines[32][256];
	const char *data = getenv("XDG_DATA_HOME");
	int n = 0, i;
	FILE *f;
	Display *d = XOpenDisplay(NULL);
	Window w;
	Atom close;
	XEvent e;

	if (!d)
		return 1;
	if (data && *data)
		snprintf(path, sizeof path, "%s/Fabrikam Software/Password Vault/vault.dat", data);
	else
		snprintf(path, sizeof path, "%s/.local/share/Fabrikam Software/Password Vault/vault.dat", getenv("HOME") ? getenv("HOME") : "");
	if ((f = fopen(path, "r")) != NULL)
	{
		for (; n < 32 && fgets(lines[n], sizeof lines[n], f); n++)
			lines[n][strcspn(lines[n], "\n")] = 0;
		fclose(f);
	}
	else
		strcpy(lines[n++], "No password vault.");

	w = XCreateSimpleWindow(d, DefaultRootWindow(d), 40, 40, 420, 30 + 16 * n, 1,
		BlackPixel(d, DefaultScreen(d)), WhitePixel(d, DefaultScreen(d)));
	XStoreName(d, w, "Password Vault Viewer");
	close = XInternAtom(d, "WM_DELETE_WINDOW", False);
	XSetWMProtocols(d, w, &close, 1);
	XSelectInput(d, w, ExposureMask);
	XMapWindow(d, w);
	for (;;)
	{
		XNextEvent(d, &e);
		if (e.type == ClientMessage && (Atom)e.xclient.data.l[0] == close)
			break;
		if (e.type == Expose)
			for (i = 0; i < n; i++)
				XDrawString(d, w, DefaultGC(d, DefaultScreen(d)), 10, 20 + 16 * i, lines[i], strlen(lines[i]));
	}
	XCloseDisplay(d);
	return 0;
}
