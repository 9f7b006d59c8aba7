/* Stand-in for the three calls that AlsaRio.exe makes into Windows' user32.dll and shell32.dll, so
   that it runs under Mono on Linux. Built as libuser32.so and libshell32.so, which Mono finds through
   LD_LIBRARY_PATH. It shows no dialog and opens nothing: it writes what it was asked to do. */
#include <stdint.h>
#include <stdio.h>

/* Writes a UTF-16 string, as Mono marshals LPWStr, in UTF-8. */
static void put(FILE *out, const uint16_t *text)
{
    for (; text && *text; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) fputc(c, out);
        else if (c < 0x800) fprintf(out, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(out, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(out, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

/* The dialog becomes one line "title: text" on stderr, and is answered with OK (IDOK). */
int MessageBoxW(void *owner, const uint16_t *text, const uint16_t *title, unsigned type)
{
    put(stderr, title); fputs(": ", stderr); put(stderr, text); fputc('\n', stderr);
    return 1;
}

int AllowSetForegroundWindow(unsigned processId) { return 1; }

/* SHELLEXECUTEINFOW, laid out as LinkRouter.cs declares ExecuteInfo. */
typedef struct
{
    int size; unsigned mask; void *hwnd;
    const uint16_t *verb, *file, *parameters, *directory;
    int show; void *instance, *idList;
    const uint16_t *className; void *classKey; unsigned hotKey; void *icon, *process;
} ExecuteInfo;

/* Instead of starting the browser, writes "verb URL ProgId" as one line on stdout. */
int ShellExecuteExW(ExecuteInfo *info)
{
    put(stdout, info->verb); putchar(' '); put(stdout, info->file); putchar(' '); put(stdout, info->className); putchar('\n');
    fflush(stdout);
    return 1;
}
