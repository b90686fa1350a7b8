/* A plain stand-in of the Windows host entry points (user32, kernel32, shell32) that the program
 * P/Invokes, for running it under Mono on Linux, not Windows. The same source is built three times:
 *   gcc -shared -fPIC -O2 -o OUT/libuser32.so stubs/win32/win32.c   (likewise libkernel32.so, libshell32.so)
 * The clipboard is read-only and filled, on each OpenClipboard, from environment variables:
 *   GALNELIX_CLIPBOARD_TEXT  path of a UTF-8 text file  -> CF_UNICODETEXT (13), UTF-16LE + 0 unit
 *   GALNELIX_CLIPBOARD_PNG   path of a PNG file         -> registered "PNG" format (0xC0F0), as is
 *   GALNELIX_CLIPBOARD_FILE  one file path (UTF-8)      -> CF_HDROP (15), read via DragQueryFileW
 * SendInput writes one line per record to stderr: "SendInput type=%u dx=%d dy=%d flags=0x%x". */
#define _POSIX_C_SOURCE 200809L /* fileno, st_mtim */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

enum { CF_UNICODETEXT = 13, CF_HDROP = 15, CF_PNG = 0xC0F0 };
typedef struct { size_t size; unsigned char *data; } Block; /* a handle points at one of these */
static Block text_b, png_b, file_b; /* file_b holds the UTF-16 path with its terminator */
static uint32_t sequence = 1;

int SetProcessDpiAwarenessContext(void *context) { (void)context; return 1; }
int SetProcessDPIAware(void) { return 1; }
intptr_t SendMessageW(void *hwnd, int msg, intptr_t wparam, const uint16_t *text) { (void)hwnd; (void)msg; (void)wparam; (void)text; return 1; }

uint32_t SendInput(uint32_t count, const void *inputs, int cbSize) {
  if (!inputs || cbSize < 24) return 0;
  for (uint32_t i = 0; i < count; ++i) {
    const unsigned char *p = (const unsigned char *)inputs + (size_t)i * (size_t)cbSize;
    uint32_t type, flags; int32_t dx, dy;
    memcpy(&type, p, 4); memcpy(&dx, p + 8, 4); memcpy(&dy, p + 12, 4); memcpy(&flags, p + 20, 4);
    fprintf(stderr, "SendInput type=%u dx=%d dy=%d flags=0x%x\n", type, dx, dy, flags);
  }
  fflush(stderr);
  return count;
}

static uint32_t mix(uint32_t h, const void *data, size_t n) { /* FNV-1a */
  for (size_t i = 0; i < n; ++i) h = (h ^ ((const unsigned char *)data)[i]) * 16777619u;
  return h;
}

/* UTF-8 -> UTF-16LE with a terminating 0 unit; malformed bytes become U+FFFD. */
static void to_utf16(const unsigned char *s, size_t n, Block *out) {
  static const uint32_t least[4] = { 0, 0x80, 0x800, 0x10000 };
  uint16_t *d = malloc((n + 1) * 2); size_t k = 0;
  if (!d) return;
  for (size_t i = 0; i < n;) {
    uint32_t c = s[i++];
    int need = c < 0x80 ? 0 : c >= 0xC2 && c < 0xE0 ? 1 : c >= 0xE0 && c < 0xF0 ? 2 : c >= 0xF0 && c < 0xF5 ? 3 : -1, j = 0;
    if (need < 0) { d[k++] = 0xFFFD; continue; }
    if (need) c &= 0x3Fu >> need;
    for (; j < need && i < n && (s[i] & 0xC0) == 0x80; ++j) c = (c << 6) | (s[i++] & 0x3F);
    if (j < need || c < least[need] || c > 0x10FFFF || (c >= 0xD800 && c < 0xE000)) d[k++] = 0xFFFD;
    else if (c >= 0x10000) { c -= 0x10000; d[k++] = (uint16_t)(0xD800 | (c >> 10)); d[k++] = (uint16_t)(0xDC00 | (c & 0x3FF)); }
    else d[k++] = (uint16_t)c;
  }
  d[k++] = 0;
  out->data = (unsigned char *)d; out->size = k * 2;
}

/* Opens the file named by the variable (NULL when unset or unreadable) and folds the variable, the
 * path and the file's size and mtime into the sequence number. */
static FILE *open_var(const char *var) {
  const char *path = getenv(var); struct stat st; FILE *f;
  if (!path || !*path || !(f = fopen(path, "rb"))) return NULL;
  sequence = mix(sequence, var, strlen(var)); sequence = mix(sequence, path, strlen(path));
  if (fstat(fileno(f), &st) == 0) { int64_t t[3] = { (int64_t)st.st_size, (int64_t)st.st_mtim.tv_sec, (int64_t)st.st_mtim.tv_nsec }; sequence = mix(sequence, t, sizeof t); }
  return f;
}

/* Reads the whole file named by the variable into b (also hashing the bytes); 0 when unavailable. */
static int load(const char *var, Block *b) {
  FILE *f = open_var(var); size_t cap = 0;
  if (!f) return 0;
  for (;;) {
    if (b->size == cap) { unsigned char *p = realloc(b->data, cap * 2 + 65536); if (!p) break; b->data = p; cap = cap * 2 + 65536; }
    size_t r = fread(b->data + b->size, 1, cap - b->size, f); b->size += r;
    if (r == 0) break;
  }
  int ok = !ferror(f) && b->size < cap; fclose(f);
  if (!ok) { free(b->data); b->data = NULL; b->size = 0; return 0; }
  sequence = mix(sequence, b->data, b->size);
  return 1;
}

int OpenClipboard(void *owner) {
  (void)owner; Block raw = { 0, NULL }; FILE *f;
  free(text_b.data); free(png_b.data); free(file_b.data);
  memset(&text_b, 0, sizeof text_b); memset(&png_b, 0, sizeof png_b); memset(&file_b, 0, sizeof file_b);
  sequence = 2166136261u;
  if (load("GALNELIX_CLIPBOARD_TEXT", &raw)) { to_utf16(raw.data, raw.size, &text_b); free(raw.data); }
  load("GALNELIX_CLIPBOARD_PNG", &png_b);
  if ((f = open_var("GALNELIX_CLIPBOARD_FILE"))) { const char *p = getenv("GALNELIX_CLIPBOARD_FILE"); to_utf16((const unsigned char *)p, strlen(p), &file_b); fclose(f); }
  if (sequence == 0) sequence = 1;
  return 1;
}
int CloseClipboard(void) { return 1; }
uint32_t GetClipboardSequenceNumber(void) { return sequence; }

static Block *held(uint32_t format) {
  Block *b = format == CF_UNICODETEXT ? &text_b : format == CF_PNG ? &png_b : format == CF_HDROP ? &file_b : NULL;
  return b && b->data ? b : NULL;
}
int IsClipboardFormatAvailable(uint32_t format) { return held(format) != NULL; }
void *GetClipboardData(uint32_t format) { return held(format); }

uint32_t RegisterClipboardFormatW(const uint16_t *name) {
  if (!name || !*name) return 0;
  uint32_t h = 2166136261u; size_t i = 0;
  for (; name[i]; ++i) { uint16_t c = name[i] >= 'a' && name[i] <= 'z' ? name[i] - 32 : name[i]; h = mix(h, &c, 2); }
  if (i == 3 && (name[0] | 32) == 'p' && (name[1] | 32) == 'n' && (name[2] | 32) == 'g') return CF_PNG;
  return 0xC100 + h % 0x3E00; /* a fixed id in 0xC100..0xFEFF, never 0xC0F0 */
}

size_t GlobalSize(void *h) { return h ? ((Block *)h)->size : 0; }
void *GlobalLock(void *h) { return h ? ((Block *)h)->data : NULL; }
int GlobalUnlock(void *h) { (void)h; return 1; }

uint32_t DragQueryFileW(void *drop, uint32_t index, uint16_t *buffer, uint32_t count) {
  Block *b = drop;
  if (!b || !b->data) return 0;
  if (index == 0xFFFFFFFFu) return 1;
  if (index != 0) return 0;
  uint32_t len = (uint32_t)(b->size / 2 - 1);
  if (!buffer) return len;
  if (count == 0) return 0;
  uint32_t k = len < count - 1 ? len : count - 1;
  memcpy(buffer, b->data, (size_t)k * 2); buffer[k] = 0;
  return k;
}
