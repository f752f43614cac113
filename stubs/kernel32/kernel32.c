/*
 * Stand-in for the Windows kernel32 INI API (GetPrivateProfileString and
 * WritePrivateProfileString), built as libkernel32.so beside each program that
 * calls [DllImport("kernel32")] under Mono. Mono marshals the strings as UTF-8.
 * Section and key match without regard to case; '\' in a path is read as '/'.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *unix_path(const char *file)
{
    char *path = strdup(file), *c;
    for (c = path; *c; c++)
        if (*c == '\\') *c = '/';
    return path;
}

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
    return s;
}

/* Returns 1 and the section name in *name when the line is a [section] header. */
static int section_line(char *line, char **name)
{
    char *s = trim(line), *end;
    if (*s != '[' || !(end = strchr(s, ']'))) return 0;
    *end = 0;
    *name = trim(s + 1);
    return 1;
}

/* Returns 1 when the line is "key=value" for the given key; *value points at the value. */
static int key_line(char *line, const char *key, char **value)
{
    char *eq = strchr(line, '=');
    if (!eq) return 0;
    *eq = 0;
    if (strcasecmp(trim(line), key) != 0) return 0;
    *value = trim(eq + 1);
    return 1;
}

static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *text;
    long len;
    if (!f) return strdup("");
    fseek(f, 0, SEEK_END);
    len = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = calloc(len + 1, 1);
    len = fread(text, 1, len, f);
    fclose(f);
    return text;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *file)
{
    char *path = unix_path(file), *text = read_all(path), *line, *next, *name, *value;
    const char *found = def ? def : "";
    int in_section = 0, n;
    for (line = text; line && *line; line = next) {
        next = strchr(line, '\n');
        if (next) *next++ = 0;
        if (section_line(line, &name))
            in_section = strcasecmp(name, section) == 0;
        else if (in_section && key_line(line, key, &value)) {
            found = value;
            break;
        }
    }
    n = 0;
    if (size > 0) {
        n = strlen(found);
        if (n > size - 1) n = size - 1;
        memcpy(ret, found, n);
        ret[n] = 0;
    }
    free(text);
    free(path);
    return n;
}

int WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file)
{
    char *path = unix_path(file), *text = read_all(path), *line, *next, *name, *value, *copy;
    int in_section = 0, done = 0;
    FILE *out = fopen(path, "w");
    free(path);
    if (!out) {
        free(text);
        return 0;
    }
    for (line = text; line && *line; line = next) {
        next = strchr(line, '\n');
        if (next) *next++ = 0;
        copy = strdup(line);
        if (section_line(copy, &name)) {
            if (in_section && !done) done = fprintf(out, "%s=%s\n", key, val) > 0;
            in_section = strcasecmp(name, section) == 0;
        } else if (in_section && !done && key_line(copy, key, &value)) {
            done = fprintf(out, "%s=%s\n", key, val) > 0;
            free(copy);
            continue;
        }
        free(copy);
        fprintf(out, "%s\n", line);
    }
    if (!done) {
        if (!in_section) fprintf(out, "[%s]\n", section);
        fprintf(out, "%s=%s\n", key, val);
    }
    fclose(out);
    free(text);
    return 1;
}
