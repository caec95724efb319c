/* Stand-in for EvreNia.dll, the Windows CE helper library of Studio ADO Gateway: the profile
   calls read and write INI files for real ("[section]" lines, then "key=value" lines; section and
   key names match without regard to case), and UNTrace prints its text. Built into libEvreNia.so. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* The whole file as one string; an empty one where there is no file. NULL where out of memory. */
static char *read_file(const char *file)
{
  FILE *f = file ? fopen(file, "rb") : NULL;
  size_t size = 0, used = 0;
  char *text = NULL;
  for (;;)
  {
    if (used + 1024 > size)
    {
      char *grown = realloc(text, size = used + 4096);
      if (grown == NULL)
      {
        free(text);
        if (f)
          fclose(f);
        return NULL;
      }
      text = grown;
    }
    size_t got = f ? fread(text + used, 1, size - used - 1, f) : 0;
    if (got == 0)
      break;
    used += got;
  }
  if (f)
    fclose(f);
  text[used] = '\0';
  return text;
}

/* The next line of text, trimmed, with its length; *next moves past it. NULL at the end. */
static const char *next_line(const char **next, size_t *length)
{
  const char *line = *next, *end;
  if (*line == '\0')
    return NULL;
  end = line + strcspn(line, "\n");
  *next = *end ? end + 1 : end;
  while (line < end && isspace((unsigned char)*line))
    line++;
  while (end > line && isspace((unsigned char)end[-1]))
    end--;
  *length = (size_t)(end - line);
  return line;
}

/* Whether line is the header of section; where it is any header, *header is set. */
static int is_section(const char *line, size_t length, const char *section, int *header)
{
  *header = length >= 2 && line[0] == '[' && line[length - 1] == ']';
  return *header && strlen(section) == length - 2 && strncasecmp(line + 1, section, length - 2) == 0;
}

/* Where line is "key=value", the value's start and length. */
static const char *key_value(const char *line, size_t length, const char *key, size_t *value_length)
{
  const char *equals = memchr(line, '=', length), *end = equals;
  if (equals == NULL)
    return NULL;
  while (end > line && isspace((unsigned char)end[-1]))
    end--;
  if (strlen(key) != (size_t)(end - line) || strncasecmp(line, key, (size_t)(end - line)) != 0)
    return NULL;
  for (equals++; equals < line + length && isspace((unsigned char)*equals); equals++)
    ;
  *value_length = (size_t)(line + length - equals);
  return equals;
}

/* Copies the value of section's key into value, as much as size allows; 1 where there is one. */
static int find_value(const char *section, const char *key, char *value, size_t size, const char *file)
{
  char *text = read_file(file);
  const char *next = text, *line, *found = NULL;
  size_t length, found_length = 0;
  int in_section = 0, header;
  while (text && section && key && found == NULL && (line = next_line(&next, &length)) != NULL)
  {
    int here = is_section(line, length, section, &header);
    if (header)
      in_section = here;
    else if (in_section)
      found = key_value(line, length, key, &found_length);
  }
  if (found && size > 0)
  {
    if (found_length > size - 1)
      found_length = size - 1;
    memcpy(value, found, found_length);
    value[found_length] = '\0';
  }
  free(text);
  return found != NULL;
}

int UNGetPrivateProfileString(const char *section, const char *key, const char *defaultValue,
                              char *returned, int size, const char *file)
{
  if (returned == NULL || size <= 0)
    return 0;
  if (!find_value(section, key, returned, (size_t)size, file))
  {
    snprintf(returned, (size_t)size, "%s", defaultValue ? defaultValue : "");
  }
  return (int)strlen(returned);
}

int UNGetPrivateProfileInt(const char *section, const char *key, int defaultValue, const char *file)
{
  char value[64];
  if (!find_value(section, key, value, sizeof value, file))
    return defaultValue;
  return (int)strtol(value, NULL, 10);
}

/* Sets section's key to value. A NULL value deletes the key, a NULL key the whole section. */
int UNWritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
  char *text = read_file(file);
  const char *next = text, *line, *start;
  size_t length, value_length;
  int in_section = 0, seen = 0, done = 0, header;
  FILE *out;
  if (text == NULL || section == NULL || file == NULL)
  {
    free(text);
    return 0;
  }
  out = fopen(file, "wb");
  if (out == NULL)
  {
    free(text);
    return 0;
  }
  for (start = next; (line = next_line(&next, &length)) != NULL; start = next)
  {
    int here = is_section(line, length, section, &header);
    if (header)
    {
      if (in_section && !done && key && value)
        fprintf(out, "%s=%s\n", key, value);
      if (in_section)
        done = 1;
      in_section = here;
      seen |= here;
    }
    if (in_section && (key == NULL || (!header && key_value(line, length, key, &value_length))))
    {
      if (key && value && !done)
        fprintf(out, "%s=%s\n", key, value);
      done = key != NULL;
      continue;
    }
    fwrite(start, 1, (size_t)(next - start), out);
    if (next[-1] != '\n')
      fputc('\n', out);
  }
  if (key && value && !done)
  {
    if (!seen)
      fprintf(out, "[%s]\n", section);
    fprintf(out, "%s=%s\n", key, value);
  }
  free(text);
  return fclose(out) == 0;
}

/* text is UTF-16; it is printed as UTF-8, one line. */
void UNTrace(const uint16_t *text)
{
  for (; text && *text; text++)
  {
    unsigned int c = *text;
    if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
    if (c < 0x80)
      putchar((int)c);
    else if (c < 0x800)
      printf("%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
    else if (c < 0x10000)
      printf("%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    else
      printf("%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
  }
  putchar('\n');
  fflush(stdout);
}
