/* Stand-in for the two calls of Windows' kernel32 that IniFile makes, GetPrivateProfileString and
   WritePrivateProfileString, for machines without Windows. src/LocalRegister.csproj builds it with
   gcc into libkernel32.so beside the assembly, where Mono finds it.
   Section and key names match without regard to case, values are trimmed, ';' starts a comment line. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

struct found
{
    const char *line, *line_end;      /* the key's line, NULL when the key is missing */
    const char *value, *value_end;    /* its value, trimmed */
    const char *section_end;          /* after the section's last line, NULL when the section is missing */
};

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *text;
    long size;

    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    text = malloc(size + 1);
    text[fread(text, 1, size, f)] = '\0';
    fclose(f);
    return text;
}

static void trim(const char **start, const char **end)
{
    while (*start < *end && isspace((unsigned char)**start))
        (*start)++;
    while (*end > *start && isspace((unsigned char)(*end)[-1]))
        (*end)--;
}

static int same_name(const char *start, const char *end, const char *name)
{
    trim(&start, &end);
    return (size_t)(end - start) == strlen(name) && strncasecmp(start, name, end - start) == 0;
}

static struct found find(const char *text, const char *section, const char *key)
{
    struct found f = { NULL, NULL, NULL, NULL, NULL };
    const char *line, *next, *start, *end, *mark;
    int inside = 0;

    for (line = text; *line; line = next)
    {
        end = strchr(line, '\n');
        next = end ? end + 1 : line + strlen(line);
        start = line;
        end = end ? end : next;
        trim(&start, &end);
        if (start == end || *start == ';')
            continue;
        if (*start == '[')
        {
            if (f.section_end)
                break;
            mark = memchr(start, ']', end - start);
            inside = mark && same_name(start + 1, mark, section);
            if (inside)
                f.section_end = next;
            continue;
        }
        if (!inside)
            continue;
        f.section_end = next;
        mark = memchr(start, '=', end - start);
        if (mark && !f.line && same_name(start, mark, key))
        {
            f.line = line;
            f.line_end = next;
            f.value = mark + 1;
            f.value_end = end;
            trim(&f.value, &f.value_end);
        }
    }
    return f;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *path)
{
    char *text = read_file(path);
    struct found f = find(text ? text : "", section, key);
    const char *start = f.line ? f.value : def;
    int count = f.line ? (int)(f.value_end - f.value) : (int)strlen(def);

    if (count > size - 1)
        count = size - 1;
    memcpy(buffer, start, count);
    buffer[count] = '\0';
    free(text);
    return count;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char *text = read_file(path);
    const char *all = text ? text : "";
    struct found f = find(all, section, key);
    const char *before = f.line ? f.line : f.section_end ? f.section_end : all + strlen(all);
    const char *after = f.line ? f.line_end : before;
    FILE *out = fopen(path, "wb");

    if (out)
    {
        fwrite(all, 1, before - all, out);
        if (before > all && before[-1] != '\n')
            fputc('\n', out);
        if (!f.section_end)
            fprintf(out, "[%s]\n", section);
        fprintf(out, "%s=%s\n", key, value);
        fputs(after, out);
        fclose(out);
    }
    free(text);
    return out != NULL;
}
