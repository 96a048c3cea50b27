/* Stand-in for kernel32.dll's CreateHardLink (Dlss5.Put) under Mono: a hard link with link(2).
   The launcher hands Windows paths (backslashes); they become slashes here. A link that can't be
   made answers FALSE, and the launcher copies the file instead, as it does on Windows. */
#include <stdint.h>
#include <unistd.h>

static void utf8(const uint16_t *w, char *out, int size)
{
    int n = 0;
    for (; *w && n < size - 4; w++)
    {
        unsigned c = *w == '\\' ? '/' : *w;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

int CreateHardLinkW(const uint16_t *newFile, const uint16_t *existingFile, void *security)
{
    char to[4096], from[4096];
    (void)security;
    utf8(newFile, to, sizeof to);
    utf8(existingFile, from, sizeof from);
    return link(from, to) == 0;
}

int CreateHardLink(const uint16_t *newFile, const uint16_t *existingFile, void *security)
{
    return CreateHardLinkW(newFile, existingFile, security);
}
