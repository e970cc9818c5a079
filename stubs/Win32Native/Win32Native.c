/* Stand-in for the Windows DLLs user32, shell32, winmm, kernel32, gdi32 and mscoree under Mono.
 * It holds each entry point that QUANEVIK.ZALDETOR (Feedback, Shell, MemoryManagement,
 * DisplaySettings, BrowseForFolder, ExtractImage, Win32) and InstallerClasses import through
 * DllImport. Each writes its name, arguments and answer to stderr and answers as Windows does
 * when the call succeeds, or with the documented Windows value. The .config dllmap beside each
 * assembly sends the DLL names here. The shell's COM entry point SHGetDesktopFolder is left
 * out, so thumbnail extraction fails as on a Windows without the shell extension.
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

/* The screen of $DISPLAY, asked of X11 once; 1024x768x24 when there is no display. */
static int screen_width, screen_height, screen_depth;
static void screen(void)
{
	if (screen_width)
		return;
	screen_width = 1024, screen_height = 768, screen_depth = 24;
	void *x11 = dlopen("libX11.so.6", RTLD_NOW | RTLD_LOCAL);
	if (!x11)
		return;
	void *(*XOpenDisplay)(const char *) = dlsym(x11, "XOpenDisplay");
	int (*XDefaultScreen)(void *) = dlsym(x11, "XDefaultScreen");
	int (*XDisplayWidth)(void *, int) = dlsym(x11, "XDisplayWidth");
	int (*XDisplayHeight)(void *, int) = dlsym(x11, "XDisplayHeight");
	int (*XDefaultDepth)(void *, int) = dlsym(x11, "XDefaultDepth");
	int (*XCloseDisplay)(void *) = dlsym(x11, "XCloseDisplay");
	void *d = XOpenDisplay ? XOpenDisplay(NULL) : NULL;
	if (d) {
		int n = XDefaultScreen(d);
		screen_width = XDisplayWidth(d, n);
		screen_height = XDisplayHeight(d, n);
		screen_depth = XDefaultDepth(d, n);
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

/* There is no Windows device context here: NULL, the failure answer, which callers check. */
void *GetWindowDC(void *hWnd)
{
	fprintf(stderr, "user32 GetWindowDC(%p) = NULL\n", hWnd);
	return NULL;
}

int ReleaseDC(void *hWnd, void *hDC)
{
	fprintf(stderr, "user32 ReleaseDC(%p, %p) = 1\n", hWnd, hDC);
	return 1;
}

typedef struct { int left, top, right, bottom; } RECT;

/* The window's place is not known here: an empty rectangle. */
BOOL GetWindowRect(void *hWnd, RECT *r)
{
	memset(r, 0, sizeof *r);
	fprintf(stderr, "user32 GetWindowRect(%p) = TRUE {0,0,0,0}\n", hWnd);
	return TRUE;
}

BOOL LockWindowUpdate(void *hWndLock)
{
	fprintf(stderr, "user32 LockWindowUpdate(%p) = TRUE\n", hWndLock);
	return TRUE;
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

/* DEVMODEA as DisplaySettings.DEVMODE marshals it. */
typedef struct {
	char dmDeviceName[32];
	short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
	int dmFields;
	short dmOrientation, dmPaperSize, dmPaperLength, dmPaperWidth, dmScale, dmCopies,
		dmDefaultSource, dmPrintQuality, dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
	char dmFormName[32];
	short dmLogPixels, dmBitsPerPel;
	int dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency, dmICMMethod, dmICMIntent,
		dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODEA;

#define DM_BITSPERPEL 0x40000
#define DM_PELSWIDTH 0x80000
#define DM_PELSHEIGHT 0x100000
#define DM_DISPLAYFREQUENCY 0x400000

/* One mode, the screen as it is: ENUM_CURRENT_SETTINGS (-1), ENUM_REGISTRY_SETTINGS (-2) and
 * mode 0 give it, later mode numbers end the list. */
BOOL EnumDisplaySettings(const char *deviceName, int modeNum, DEVMODEA *dm)
{
	BOOL ok = modeNum == -1 || modeNum == -2 || modeNum == 0;
	if (ok) {
		screen();
		dm->dmFields = DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
		dm->dmBitsPerPel = screen_depth;
		dm->dmPelsWidth = screen_width;
		dm->dmPelsHeight = screen_height;
		dm->dmDisplayFrequency = 60;
	}
	fprintf(stderr, "user32 EnumDisplaySettings(%s, %d) = %s %dx%dx%d\n", S(deviceName), modeNum,
		ok ? "TRUE" : "FALSE", ok ? dm->dmPelsWidth : 0, ok ? dm->dmPelsHeight : 0, ok ? dm->dmBitsPerPel : 0);
	return ok;
}

/* DISP_CHANGE_SUCCESSFUL; the screen is not changed. 64 bits wide because the caller declares
 * the result as an enum over long. */
long long ChangeDisplaySettings(DEVMODEA *dm, unsigned int flags)
{
	fprintf(stderr, "user32 ChangeDisplaySettings(%dx%dx%d, 0x%x) = DISP_CHANGE_SUCCESSFUL\n",
		dm ? dm->dmPelsWidth : 0, dm ? dm->dmPelsHeight : 0, dm ? dm->dmBitsPerPel : 0, flags);
	return 0;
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

/* No icons are found in any file: NULL, and 0 icons extracted. */
void *ExtractIcon(int hInst, const char *exeFileName, unsigned int nIconIndex)
{
	fprintf(stderr, "shell32 ExtractIcon(0x%x, %s, %u) = NULL\n", hInst, S(exeFileName), nIconIndex);
	return NULL;
}

unsigned int ExtractIconEx(const char *exeFileName, unsigned int nIconIndex, void **iconsLarge, void **iconsSmall,
	unsigned int nIcons)
{
	fprintf(stderr, "shell32 ExtractIconEx(%s, %u, %u) = 0\n", S(exeFileName), nIconIndex, nIcons);
	return 0;
}

/* The answer when the user cancels the folder dialog. */
void *SHBrowseForFolder(void *lpbi)
{
	fprintf(stderr, "shell32 SHBrowseForFolder(%p) = NULL\n", lpbi);
	return NULL;
}

BOOL SHGetPathFromIDList(void *pidl, char *pszPath)
{
	if (pszPath)
		pszPath[0] = 0;
	fprintf(stderr, "shell32 SHGetPathFromIDList(%p) = FALSE\n", pidl);
	return FALSE;
}

/* ---- winmm ---- */

BOOL PlaySound(const char *pszSound, int hmod, unsigned int fdwSound)
{
	fprintf(stderr, "winmm PlaySound(%s, 0x%x, 0x%x) = TRUE\n", S(pszSound), hmod, fdwSound);
	return TRUE;
}

/* ---- kernel32 ---- */

BOOL SetProcessWorkingSetSize(void *hProcess, int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize)
{
	fprintf(stderr, "kernel32 SetProcessWorkingSetSize(%p, %d, %d) = TRUE\n", hProcess, dwMinimumWorkingSetSize,
		dwMaximumWorkingSetSize);
	return TRUE;
}

/* The Windows defaults: 200 KB minimum, 1380 KB maximum. */
BOOL GetProcessWorkingSetSize(void *hProcess, int *lpMinimumWorkingSetSize, int *lpMaximumWorkingSetSize)
{
	*lpMinimumWorkingSetSize = 200 * 1024;
	*lpMaximumWorkingSetSize = 1380 * 1024;
	fprintf(stderr, "kernel32 GetProcessWorkingSetSize(%p) = TRUE %d, %d\n", hProcess, *lpMinimumWorkingSetSize,
		*lpMaximumWorkingSetSize);
	return TRUE;
}

/* ---- gdi32 ---- */

BOOL DeleteObject(void *hObject)
{
	fprintf(stderr, "gdi32 DeleteObject(%p) = TRUE\n", hObject);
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
