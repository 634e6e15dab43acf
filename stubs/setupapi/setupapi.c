/*
 * Stand-in for setupapi.dll on systems without Windows: the four calls that INFUtil declares,
 * built as libsetupapi.so beside the assembly, where Mono finds it for DllImport("setupapi.dll").
 * Strings come and go as UTF-8. It reads an INF file: [Section] headers and key = value,value,...
 * lines, ';' comments, quoted fields ("" for a quote) and %token% replaced from [Strings] (%% for
 * a percent sign). Section and key names compare without case; field 0 of a line is its key.
 * Failures set errno, which Mono hands to Marshal.GetLastWin32Error.
 */
#include <ctype.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_LINE_NOT_FOUND ((int)0xE0000102)

typedef struct { unsigned section; char **fields; int count; } Line;
typedef struct { Line *lines; int count; char **sections; unsigned section_count; } Inf;
typedef struct { void *inf; void *current_inf; unsigned section; unsigned line; } CONTEXT;

static void add_field(Line *line, const char *text, size_t length)
{
    line->fields = realloc(line->fields, (line->count + 1) * sizeof(char *));
    line->fields[line->count] = strndup(text, length);
    line->count++;
}

/* Splits one line into its key (or "" when it has none) and its comma-separated fields. */
static void parse_fields(Line *line, const char *text)
{
    size_t size = strlen(text) + 1, length = 0, kept = 0;
    char *field = malloc(size);
    int quoted = 0, started = 0, has_key = 0;
    for (const char *c = text;; c++) {
        if (quoted && *c == '"' && c[1] == '"') {
            field[length++] = '"', kept = length, c++;
        } else if (*c == '"') {
            quoted = !quoted, started = 1, kept = length;
        } else if (quoted && *c) {
            field[length++] = *c, kept = length;
        } else if (!*c || *c == ';' || *c == ',' || (*c == '=' && !has_key && line->count == 0)) {
            if (*c == '=')
                has_key = 1;
            else if (!has_key && line->count == 0)
                add_field(line, "", 0);
            add_field(line, field, kept);
            length = kept = started = 0;
            if (!*c || *c == ';')
                break;
        } else if (started || !isspace((unsigned char)*c)) {
            field[length++] = *c, started = 1;
            if (!isspace((unsigned char)*c))
                kept = length;
        }
    }
    free(field);
}

static const char *find_string(Inf *inf, const char *token, size_t length)
{
    for (int i = 0; i < inf->count; i++) {
        Line *line = &inf->lines[i];
        if (!strcasecmp(inf->sections[line->section], "Strings") && line->count > 1
            && strlen(line->fields[0]) == length && !strncasecmp(line->fields[0], token, length))
            return line->fields[1];
    }
    return NULL;
}

/* Replaces each %token% of a field with its value from [Strings]; an unknown token stays. */
static char *substitute(Inf *inf, char *text)
{
    size_t size = strlen(text) + 1, length = 0;
    char *result = malloc(size);
    for (char *c = text; *c; c++) {
        char *end = *c == '%' ? strchr(c + 1, '%') : NULL;
        const char *value = end == c + 1 ? "%" : end ? find_string(inf, c + 1, end - c - 1) : NULL;
        size_t add = value ? strlen(value) : 1;
        result = realloc(result, size += add);
        if (value)
            memcpy(result + length, value, add), c = end;
        else
            result[length] = *c;
        length += add;
    }
    result[length] = 0;
    free(text);
    return result;
}

void *SetupOpenInfFileW(const char *file_name, const char *inf_class, int inf_style, unsigned *error_line)
{
    FILE *file = fopen(file_name, "r");
    if (!file)
        return (void *)-1;
    Inf *inf = calloc(1, sizeof(Inf));
    char *text = NULL;
    size_t capacity = 0;
    inf->sections = malloc(sizeof(char *));
    inf->sections[inf->section_count++] = strdup("");
    *error_line = 0;
    while (getline(&text, &capacity, file) >= 0) {
        char *start = text;
        while (isspace((unsigned char)*start))
            start++;
        text[strcspn(text, "\r\n")] = 0;
        if (!*start || *start == ';')
            continue;
        if (*start == '[') {
            inf->sections = realloc(inf->sections, (inf->section_count + 1) * sizeof(char *));
            inf->sections[inf->section_count++] = strndup(start + 1, strcspn(start + 1, "]"));
            continue;
        }
        inf->lines = realloc(inf->lines, (inf->count + 1) * sizeof(Line));
        Line *line = &inf->lines[inf->count++];
        *line = (Line){ inf->section_count - 1, NULL, 0 };
        parse_fields(line, start);
    }
    free(text);
    fclose(file);
    for (int i = 0; i < inf->count; i++)
        if (strcasecmp(inf->sections[inf->lines[i].section], "Strings"))
            for (int f = 0; f < inf->lines[i].count; f++)
                inf->lines[i].fields[f] = substitute(inf, inf->lines[i].fields[f]);
    return inf;
}

int SetupFindFirstLine(void *inf_handle, const char *section, const char *key, CONTEXT *context)
{
    Inf *inf = inf_handle;
    for (int i = 0; i < inf->count; i++) {
        Line *line = &inf->lines[i];
        if (!strcasecmp(inf->sections[line->section], section) && (!key || !strcasecmp(line->fields[0], key))) {
            *context = (CONTEXT){ inf, inf, line->section, (unsigned)i };
            return 1;
        }
    }
    errno = ERROR_LINE_NOT_FOUND;
    return 0;
}

int SetupGetStringField(CONTEXT *context, int field_index, char *return_buffer, int return_buffer_size, unsigned *required_size)
{
    Line *line = &((Inf *)context->current_inf)->lines[context->line];
    if (field_index < 0 || field_index >= line->count) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    size_t size = strlen(line->fields[field_index]) + 1;
    *required_size = (unsigned)size;
    if (!return_buffer || (size_t)return_buffer_size < size) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(return_buffer, line->fields[field_index], size);
    return 1;
}

void SetupCloseInfFile(void *inf_handle)
{
    Inf *inf = inf_handle;
    for (int i = 0; i < inf->count; i++) {
        for (int f = 0; f < inf->lines[i].count; f++)
            free(inf->lines[i].fields[f]);
        free(inf->lines[i].fields);
    }
    for (unsigned s = 0; s < inf->section_count; s++)
        free(inf->sections[s]);
    free(inf->sections);
    free(inf->lines);
    free(inf);
}
