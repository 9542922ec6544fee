/*
 * Stand-in for the two Windows kernel32 console functions that ECUtils (006_LecMonitor) calls to
 * colour the editor's console output: GetStdHandle and SetConsoleTextAttribute. Built as
 * libkernel32stub.so next to LecConfigEditor.exe (by the 003 project) and mapped from
 * "kernel32.dll" with a <dllmap> in the program's .config files.
 *
 * A standard handle is the STD_*_HANDLE code itself (-10 input, -11 output, -12 error), which is
 * never zero. SetConsoleTextAttribute writes the colour as an ANSI terminal escape, and like
 * Windows it fails (returns FALSE) when the handle is not a console (here: not a terminal).
 */
#include <stdio.h>
#include <stdint.h>
#include <unistd.h>

#define FOREGROUND_BLUE      0x0001
#define FOREGROUND_GREEN     0x0002
#define FOREGROUND_RED       0x0004
#define FOREGROUND_INTENSITY 0x0008
#define DEFAULT_ATTRIBUTES   (FOREGROUND_BLUE | FOREGROUND_GREEN | FOREGROUND_RED)

void *GetStdHandle(int nStdHandle)
{
    if (nStdHandle < -12 || nStdHandle > -10)
        return (void *)(intptr_t)-1;    /* INVALID_HANDLE_VALUE */
    return (void *)(intptr_t)nStdHandle;
}

/* Windows colour bits are blue 1, green 2, red 4; ANSI colour numbers are red 1, green 2, blue 4. */
static int AnsiColour(int iBits)
{
    return ((iBits & FOREGROUND_RED) ? 1 : 0) | (iBits & FOREGROUND_GREEN) | ((iBits & FOREGROUND_BLUE) ? 4 : 0);
}

int SetConsoleTextAttribute(void *hConsoleOutput, int wAttributes)
{
    char szEscape[32];
    int iFd = -10 - (int)(intptr_t)hConsoleOutput;
    int iFore = wAttributes & 0x0F;
    int iBack = (wAttributes >> 4) & 0x0F;
    int iLen;

    if (iFd < 0 || iFd > 2 || !isatty(iFd))
        return 0;

    /* Grey on black, the console's own default, restores the terminal's default colours; a black
       background is left at the terminal's own. */
    if (wAttributes == DEFAULT_ATTRIBUTES)
        iLen = snprintf(szEscape, sizeof(szEscape), "\033[0m");
    else if (iBack == 0)
        iLen = snprintf(szEscape, sizeof(szEscape), "\033[0;%dm",
                        ((iFore & FOREGROUND_INTENSITY) ? 90 : 30) + AnsiColour(iFore));
    else
        iLen = snprintf(szEscape, sizeof(szEscape), "\033[0;%d;%dm",
                        ((iFore & FOREGROUND_INTENSITY) ? 90 : 30) + AnsiColour(iFore),
                        ((iBack & FOREGROUND_INTENSITY) ? 100 : 40) + AnsiColour(iBack));
    return write(iFd, szEscape, iLen) == iLen;
}
