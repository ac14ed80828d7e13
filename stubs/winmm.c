/* Stand-in for winmm.dll's sndPlaySoundA, built as libwinmm.so so that Mono loads it for
 * "winmm.dll" through LD_LIBRARY_PATH. The Windows sound device is not rebuilt: the call reports
 * success and writes one line about itself to stderr. */
#include <stdio.h>
#include <unistd.h>

int sndPlaySoundA(const char *lpszSoundName, int uFlags)
{
	fprintf(stderr, "winmm sndPlaySoundA file=%s exists=%s flags=0x%x\n", lpszSoundName,
		access(lpszSoundName, F_OK) == 0 ? "yes" : "no", uFlags);
	return 1;
}
