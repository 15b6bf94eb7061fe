/* Stand-in for the two kernel32.dll calls of the launcher (Program.DeleteFile and
   Program.AttachConsole) under mono on Linux. Mono maps kernel32.dll to the process itself, so
   this library, loaded with LD_PRELOAD, supplies them.
   Build: gcc -shared -fPIC -o stubs/libkernel32.so stubs/kernel32.c */
#include <stdint.h>
#include <unistd.h>

/* DeleteFileW: the UTF-16 path as UTF-8, then unlink. ":Zone.Identifier" names are plain
   names here, which do not exist, so they give FALSE as on a file without one. */
int DeleteFileW(const uint16_t *w) {
    char p[4096];
    size_t n = 0;
    for (; *w && n + 4 < sizeof p; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (c < 0x80) p[n++] = c;
        else if (c < 0x800) { p[n++] = 0xC0 | c >> 6; p[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { p[n++] = 0xE0 | c >> 12; p[n++] = 0x80 | (c >> 6 & 0x3F); p[n++] = 0x80 | (c & 0x3F); }
        else { p[n++] = 0xF0 | c >> 18; p[n++] = 0x80 | (c >> 12 & 0x3F); p[n++] = 0x80 | (c >> 6 & 0x3F); p[n++] = 0x80 | (c & 0x3F); }
    }
    p[n] = 0;
    return unlink(p) == 0;
}

/* AttachConsole: the parent's console is already this process's. */
int AttachConsole(int pid) { (void)pid; return 1; }
