/*
 * Stand-in for the three Windows kernel32 calls that Form1 makes, for running FenteRa under
 * Mono on Linux: WritePrivateProfileString, GetPrivateProfileString and OutputDebugString.
 * The INI file is read and written for real: "[Section]" headers and "Key=Value" lines, held
 * in UTF-8. Section and key names match without regard to case, as on Windows, and a '\' in a
 * path is taken as a directory separator.
 * Built into libkernel32.so beside FenteRa.exe by FenteRa.csproj.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Reads the whole file; an absent file reads as empty. The caller frees the result. */
static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    long n = 0;
    char *text;
    if (f != NULL) {
        fseek(f, 0, SEEK_END);
        n = ftell(f);
        fseek(f, 0, SEEK_SET);
    }
    text = malloc(n + 1);
    if (f != NULL) {
        n = (long)fread(text, 1, n, f);
        fclose(f);
    }
    text[n] = '\0';
    return text;
}

static char *unix_path(const char *path)
{
    char *p = strdup(path), *c;
    for (c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

/* Length of a line without its line break. */
static size_t line_length(const char *line)
{
    size_t n = strcspn(line, "\n");
    return (n > 0 && line[n - 1] == '\r') ? n - 1 : n;
}

static const char *next_line(const char *line)
{
    const char *end = strchr(line, '\n');
    return end != NULL ? end + 1 : line + strlen(line);
}

/* Whether the line is the header of the named section. */
static int is_section(const char *line, size_t len, const char *name)
{
    size_t n = strlen(name);
    return len >= n + 2 && line[0] == '[' && line[n + 1] == ']' && strncasecmp(line + 1, name, n) == 0;
}

/* Whether the line sets the named key; if so, *value points at its value. */
static int is_key(const char *line, size_t len, const char *name, const char **value)
{
    size_t n = strlen(name), k;
    const char *eq = memchr(line, '=', len);
    if (eq == NULL || line[0] == ';')
        return 0;
    k = (size_t)(eq - line);
    while (k > 0 && (line[k - 1] == ' ' || line[k - 1] == '\t'))
        k--;
    if (k != n || strncasecmp(line, name, n) != 0)
        return 0;
    *value = eq + 1;
    return 1;
}

/*
 * Finds the key within the section. Returns its line, or NULL; *section_end is set to where a
 * new key of the section goes (after its last line), or NULL when the section is absent.
 */
static const char *find_key(const char *text, const char *section, const char *key,
                            const char **section_end, const char **value)
{
    const char *line, *last = NULL;
    int inside = 0;
    *section_end = NULL;
    for (line = text; *line; line = next_line(line)) {
        size_t len = line_length(line);
        if (line[0] == '[') {
            if (inside)
                break;
            inside = is_section(line, len, section);
            if (inside)
                last = next_line(line);
        } else if (inside) {
            if (is_key(line, len, key, value))
                return line;
            if (len > 0)
                last = next_line(line);
        }
    }
    *section_end = last;
    return NULL;
}

long WritePrivateProfileString(const char *lpAppName, const char *lpKeyName,
                               const char *lpString, const char *lpFileName)
{
    char *path = unix_path(lpFileName);
    char *text = read_file(path);
    const char *section_end, *value, *line = find_key(text, lpAppName, lpKeyName, &section_end, &value);
    const char *cut, *rest;
    FILE *f = fopen(path, "wb");
    free(path);
    if (f == NULL) {
        free(text);
        return 0;
    }
    if (line != NULL) {                 /* replace the key's line */
        cut = line;
        rest = next_line(line);
    } else if (section_end != NULL) {   /* add the key to its section */
        cut = rest = section_end;
    } else {                            /* add the section at the end */
        cut = rest = text + strlen(text);
    }
    fwrite(text, 1, (size_t)(cut - text), f);
    if (line == NULL && cut > text && cut[-1] != '\n')
        fputc('\n', f);
    if (line == NULL && section_end == NULL)
        fprintf(f, "[%s]\n", lpAppName);
    fprintf(f, "%s=%s\n", lpKeyName, lpString);
    fputs(rest, f);
    fclose(f);
    free(text);
    return 1;
}

/* UTF-16 to a new UTF-8 string. */
static char *to_utf8(const unsigned short *s)
{
    size_t n = 0, i = 0;
    char *out;
    while (s[n])
        n++;
    out = malloc(4 * n + 1);
    for (; *s; s++) {
        unsigned long c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (c < 0x80) {
            out[i++] = (char)c;
        } else if (c < 0x800) {
            out[i++] = (char)(0xC0 | (c >> 6));
            out[i++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[i++] = (char)(0xE0 | (c >> 12));
            out[i++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[i++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[i++] = (char)(0xF0 | (c >> 18));
            out[i++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[i++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[i++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[i] = '\0';
    return out;
}

/*
 * Copies the UTF-8 text of len bytes into buf as UTF-16, at most size-1 units and a
 * terminating zero. Returns the number of units copied.
 */
static unsigned int copy_utf16(const unsigned char *s, size_t len, unsigned short *buf, unsigned int size)
{
    const unsigned char *end = s + len;
    unsigned int n = 0;
    if (size == 0)
        return 0;
    while (s < end) {
        unsigned long c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more > 0)
            c &= 0x3F >> more;
        for (; more > 0 && s < end; more--)
            c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > size - 1)
                break;
            buf[n++] = (unsigned short)(0xD800 + ((c - 0x10000) >> 10));
            buf[n++] = (unsigned short)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else {
            if (n + 1 > size - 1)
                break;
            buf[n++] = (unsigned short)c;
        }
    }
    buf[n] = 0;
    return n;
}

unsigned int GetPrivateProfileString(const unsigned short *lpAppName, const unsigned short *lpKeyName,
                                     const unsigned short *lpDefault, unsigned short *lpReturnedString,
                                     unsigned int nSize, const unsigned short *lpFileName)
{
    char *app = to_utf8(lpAppName), *key = to_utf8(lpKeyName), *file = to_utf8(lpFileName);
    char *path = unix_path(file);
    char *text = read_file(path);
    static const unsigned short empty[1] = { 0 };
    char *def = to_utf8(lpDefault != NULL ? lpDefault : empty);
    const char *section_end, *value;
    unsigned int n;
    if (find_key(text, app, key, &section_end, &value) != NULL)
        n = copy_utf16((const unsigned char *)value, line_length(value), lpReturnedString, nSize);
    else
        n = copy_utf16((const unsigned char *)def, strlen(def), lpReturnedString, nSize);
    free(app);
    free(key);
    free(file);
    free(path);
    free(text);
    free(def);
    return n;
}

void OutputDebugString(const char *lpOutputString)
{
    fprintf(stderr, "%s\n", lpOutputString);
}
