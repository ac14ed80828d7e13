/* Stand-in for the two user32.dll calls the program makes, built as libuser32.so so that Mono
 * loads it for "user32.dll" through LD_LIBRARY_PATH. The Windows shell is not rebuilt: each call
 * reports success and writes one line about itself to stderr. */
#include <stdio.h>

int SetWindowPos(void *hWnd, void *hWndInsertAfter, int x, int y, int cx, int cy, unsigned int uFlags)
{
	fprintf(stderr, "user32 SetWindowPos hwnd=%p pos=%d,%d size=%dx%d flags=0x%x\n", hWnd, x, y, cx, cy, uFlags);
	return 1;
}

int RegisterHotKey(void *hWnd, int id, unsigned int fsModifiers, unsigned int vk)
{
	fprintf(stderr, "user32 RegisterHotKey hwnd=%p id=%d modifiers=0x%x key=0x%x\n", hWnd, id, fsModifiers, vk);
	return 1;
}
