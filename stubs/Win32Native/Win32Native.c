/* Stand-in for the Windows DLLs user32, shell32, winmm and mscoree under Mono.
 * It holds each entry point that QUANEVIK.ZALDETOR (Feedback, Shell, Win32) and InstallerClasses
 * import through DllImport and the running program reaches. Each writes its name, arguments and
 * answer to stderr and answers as Windows does when the call succeeds, or with the documented
 * Windows value; ShellExecute opens the file with xdg-open. The .config dllmap beside each
 * assembly sends the DLL names here. The shell's COM entry point SHGetDesktopFolder is left out,
 * so thumbnail extraction fails as on a Windows without the shell extension.
 * Built by Win32Native.targets: gcc -shared -fPIC -o libWin32Native.so Win32Native.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <spawn.h>
#include <unistd.h>
#include <sys/stat.h>
#include <sys/wait.h>

typedef int BOOL;
#define TRUE 1
#define FALSE 0

static const char *S(const char *s) { return s ? s : "(null)"; }

/* The screen of $DISPLAY, asked of X11 once; 1024x768 when there is no display. */
static int screen_width, screen_height;
static void screen(void)
{
	if (screen_width)
		return;
	screen_width = 1024, screen_height = 768;
	void *x11 = dlopen("libX11.so.6", RTLD_NOW | RTLD_LOCAL);
	if (!x11)
		return;
	void *(*XOpenDisplay)(const char *) = dlsym(x11, "XOpenDisplay");
	int (*XDefaultScreen)(void *) = dlsym(x11, "XDefaultScreen");
	int (*XDisplayWidth)(void *, int) = dlsym(x11, "XDisplayWidth");
	int (*XDisplayHeight)(void *, int) = dlsym(x11, "XDisplayHeight");
	int (*XCloseDisplay)(void *) = dlsym(x11, "XCloseDisplay");
	void *d = XOpenDisplay ? XOpenDisplay(NULL) : NULL;
	if (d) {
		int n = XDefaultScreen(d);
		screen_width = XDisplayWidth(d, n);
		screen_height = XDisplayHeight(d, n);
		XCloseDisplay(d);
	}
	dlclose(x11);
}

/* ---- user32 ---- */

/* Standard Windows metrics at 96 DPI (classic style); the screen size is the real one. */
int GetSystemMetrics(int nIndex)
{
	int v = 0;
	switch (nIndex) {
	case 0: screen(); v = screen_width; break;   /* SM_CXSCREEN */
	case 1: screen(); v = screen_height; break;  /* SM_CYSCREEN */
	case 4: v = 19; break;                       /* SM_CYCAPTION */
	case 5: case 6: v = 1; break;                /* SM_CXBORDER, SM_CYBORDER */
	case 11: case 12: v = 32; break;             /* SM_CXICON, SM_CYICON */
	case 30: v = 18; break;                      /* SM_CXSIZE */
	case 32: case 33: v = 4; break;              /* SM_CXFRAME, SM_CYFRAME */
	case 49: case 50: v = 16; break;             /* SM_CXSMICON, SM_CYSMICON */
	}
	fprintf(stderr, "user32 GetSystemMetrics(%d) = %d\n", nIndex, v);
	return v;
}

int SendMessage(void *hWnd, int msg, int wParam, int lParam)
{
	fprintf(stderr, "user32 SendMessage(%p, 0x%x, 0x%x, 0x%x) = 0\n", hWnd, msg, wParam, lParam);
	return 0;
}

BOOL SetForegroundWindow(void *hWnd)
{
	fprintf(stderr, "user32 SetForegroundWindow(%p) = TRUE\n", hWnd);
	return TRUE;
}

/* Answers "the window was not active before the call". */
BOOL FlashWindow(int hWnd, BOOL bInvert)
{
	fprintf(stderr, "user32 FlashWindow(0x%x, %d) = FALSE\n", hWnd, bInvert);
	return FALSE;
}

BOOL MessageBeep(unsigned int uType)
{
	fprintf(stderr, "user32 MessageBeep(0x%x) = TRUE\n", uType);
	return TRUE;
}

BOOL DestroyIcon(void *hIcon)
{
	fprintf(stderr, "user32 DestroyIcon(%p) = TRUE\n", hIcon);
	return TRUE;
}

/* ---- shell32 ---- */

/* Opens the file or folder as the desktop does here, with xdg-open (Debian's xdg-utils), in
 * lpDirectory when given. Above 32 is success; 2 (ERROR_FILE_NOT_FOUND) when the file does not
 * exist, 31 (SE_ERR_NOASSOC) when xdg-open cannot be started. A child of a child runs it, so it
 * needs no waiting for. */
int ShellExecute(int hwnd, const char *lpOperation, const char *lpFile, const char *lpParameters,
	const char *lpDirectory, int nShowCmd)
{
	int ret = 31, status;
	pid_t child = fork();
	if (0 == child) {
		struct stat st;
		pid_t opener;
		char *argv[] = { "xdg-open", (char *)lpFile, NULL };
		if (lpDirectory && *lpDirectory && 0 != chdir(lpDirectory))
			_exit(2);
		if (!lpFile || 0 != stat(lpFile, &st))
			_exit(2);
		_exit(posix_spawnp(&opener, "xdg-open", NULL, NULL, argv, environ) ? 31 : 0);
	}
	if (child > 0 && child == waitpid(child, &status, 0) && WIFEXITED(status))
		ret = WEXITSTATUS(status) ? WEXITSTATUS(status) : 42;
	fprintf(stderr, "shell32 ShellExecute(0x%x, %s, %s, %s, %s, %d) = %d\n", hwnd, S(lpOperation), S(lpFile),
		S(lpParameters), S(lpDirectory), nShowCmd, ret);
	return ret;
}

unsigned int ExtractIconEx(const char *exeFileName, unsigned int nIconIndex, void **iconsLarge, void **iconsSmall,
	unsigned int nIcons)
{
	fprintf(stderr, "shell32 ExtractIconEx(%s, %u, %u) = 0\n", S(exeFileName), nIconIndex, nIcons);
	return 0;
}

/* ---- winmm ---- */

BOOL PlaySound(const char *pszSound, int hmod, unsigned int fdwSound)
{
	fprintf(stderr, "winmm PlaySound(%s, 0x%x, 0x%x) = TRUE\n", S(pszSound), hmod, fdwSound);
	return TRUE;
}

/* ---- mscoree ---- */

/* The folder of the running runtime's framework assemblies, ending in a separator as on Windows:
 * under Mono <root>/mono/4.5/, where root comes from the runtime itself. UTF-16, as the caller
 * marshals it (LPWStr). */
int GetCORSystemDirectory(uint16_t *pbuffer, int cchBuffer, int *dwlength)
{
	char path[4096];
	const char *(*getrootdir)(void) = dlsym(RTLD_DEFAULT, "mono_assembly_getrootdir");
	if (!getrootdir || !getrootdir()) {
		*dwlength = 0;
		fprintf(stderr, "mscoree GetCORSystemDirectory(%d) = E_FAIL\n", cchBuffer);
		return (int)0x80004005;
	}
	snprintf(path, sizeof path, "%s/mono/4.5/", getrootdir());
	int n = (int)strlen(path) + 1;
	*dwlength = n;
	if (n > cchBuffer) {
		fprintf(stderr, "mscoree GetCORSystemDirectory(%d) = ERROR_INSUFFICIENT_BUFFER %d\n", cchBuffer, n);
		return (int)0x8007007A;
	}
	for (int i = 0; i < n; i++)
		pbuffer[i] = (unsigned char)path[i];
	fprintf(stderr, "mscoree GetCORSystemDirectory(%d) = S_OK %s\n", cchBuffer, path);
	return 0;
}
