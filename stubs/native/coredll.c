/* Stand-in for the Windows Mobile system library coredll.dll (GDI, windows, registry, clock, heap),
   used only so the program runs on Linux. It draws no pixels: a handle table remembers each
   bitmap's size and each DC's selected objects and state; the registry is kept in a file beside
   this library, as a device's registry persists. Strings arrive as UTF-8, the way Mono marshals
   them here. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

/* ---- GDI ---- */
enum { BITMAP = 1, BRUSH, FONT, DC };
typedef struct {
	int kind, width, height, planes, bpp;   /* bitmaps; a font keeps its height */
	intptr_t sel[4];                         /* a DC's bitmap, brush, font, and any handle not made here */
	uint32_t text_color, bk_color, bk_mode, align;
} Obj;

#define BASE 0x10000
#define MAX_OBJ 16384
static Obj objs[MAX_OBJ];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* The first three are stock objects: a new DC's 1x1 bitmap, white brush and 16-pixel font. */
__attribute__((constructor)) static void stock(void)
{
	objs[0] = (Obj){ BITMAP, 1, 1, 1, 1 };
	objs[1] = (Obj){ BRUSH };
	objs[2] = (Obj){ .kind = FONT, .height = 16 };
}

static Obj *find(intptr_t h)
{
	intptr_t i = h - BASE;
	return i >= 0 && i < MAX_OBJ && objs[i].kind ? &objs[i] : NULL;
}

static intptr_t add(Obj o)
{
	intptr_t h = 0;
	pthread_mutex_lock(&lock);
	for (int i = 3; i < MAX_OBJ && !h; i++)
		if (!objs[i].kind) { objs[i] = o; h = BASE + i; }
	pthread_mutex_unlock(&lock);
	return h;
}

static intptr_t new_dc(void)
{
	return add((Obj){ DC, .sel = { BASE, BASE + 1, BASE + 2 }, .bk_color = 0xFFFFFF, .bk_mode = 2 });
}

static int32_t remove_obj(intptr_t h, int kind)
{
	Obj *o = find(h);
	if (!o || o->kind != kind) return 0;
	if (o - objs >= 3) o->kind = 0;
	return 1;
}

intptr_t GetDC(intptr_t hwnd) { return new_dc(); }
intptr_t CreateCompatibleDC(intptr_t hdc) { return new_dc(); }
int32_t ReleaseDC(intptr_t hwnd, intptr_t hdc) { return remove_obj(hdc, DC); }
int32_t DeleteDC(intptr_t hdc) { return remove_obj(hdc, DC); }

intptr_t CreateBitmap(int32_t width, int32_t height, uint32_t planes, uint32_t bpp, const void *bits)
{
	return add((Obj){ BITMAP, width, height, planes, bpp });
}

/* Compatible with a Windows Mobile screen: 16 bits per pixel. */
intptr_t CreateCompatibleBitmap(intptr_t hdc, int32_t width, int32_t height)
{
	return CreateBitmap(width, height, 1, 16, NULL);
}

intptr_t CreateSolidBrush(uint32_t color) { return add((Obj){ BRUSH }); }

int32_t DeleteObject(intptr_t h)
{
	Obj *o = find(h);
	return o && o->kind != DC ? remove_obj(h, o->kind) : 0;
}

/* Returns the object of the same kind that was selected before. */
intptr_t SelectObject(intptr_t hdc, intptr_t h)
{
	Obj *d = find(hdc), *o = find(h);
	if (!d || d->kind != DC || !h || (o && o->kind == DC)) return 0;
	int slot = o ? o->kind - 1 : 3;
	intptr_t old = d->sel[slot];
	d->sel[slot] = h;
	return old;
}

/* Fills a BITMAP: bmType, bmWidth, bmHeight, bmWidthBytes, bmPlanes, bmBitsPixel, bmBits. */
typedef struct { int32_t type, width, height, width_bytes; uint16_t planes, bpp; void *bits; } Bitmap;

int32_t GetObject(intptr_t h, int32_t size, void *out)
{
	Obj *o = find(h);
	Bitmap bm;
	if (!o || o->kind != BITMAP) return 0;
	if (!out) return sizeof bm;
	memset(&bm, 0, sizeof bm);
	bm.width = o->width;
	bm.height = o->height;
	bm.width_bytes = (o->width * o->bpp + 15) / 16 * 2;
	bm.planes = o->planes;
	bm.bpp = o->bpp;
	if (size > (int32_t)sizeof bm) size = sizeof bm;
	memcpy(out, &bm, size);
	return size;
}

static uint32_t swap(intptr_t hdc, size_t field, uint32_t value)
{
	Obj *d = find(hdc);
	if (!d || d->kind != DC) return 0;
	uint32_t *p = (uint32_t *)((char *)d + field), old = *p;
	*p = value;
	return old;
}

uint32_t SetTextColor(intptr_t hdc, uint32_t color) { return swap(hdc, offsetof(Obj, text_color), color); }
uint32_t SetBkColor(intptr_t hdc, uint32_t color) { return swap(hdc, offsetof(Obj, bk_color), color); }
int32_t SetBkMode(intptr_t hdc, int32_t mode) { return swap(hdc, offsetof(Obj, bk_mode), mode); }
uint32_t SetTextAlign(intptr_t hdc, int32_t align) { return swap(hdc, offsetof(Obj, align), align); }

int32_t BitBlt(intptr_t dst, int32_t x, int32_t y, int32_t w, int32_t h, intptr_t src, int32_t sx, int32_t sy, uint32_t rop) { return 1; }
int32_t StretchBlt(intptr_t dst, int32_t x, int32_t y, int32_t w, int32_t h, intptr_t src, int32_t sx, int32_t sy, int32_t sw, int32_t sh, uint32_t rop) { return 1; }
int32_t AlphaBlend(intptr_t dst, int32_t x, int32_t y, int32_t w, int32_t h, intptr_t src, int32_t sx, int32_t sy, int32_t sw, int32_t sh, uint32_t blend) { return 1; }
int32_t FillRect(intptr_t hdc, const void *rect, intptr_t brush) { return 1; }
int32_t ExtTextOut(intptr_t hdc, int32_t x, int32_t y, uint32_t options, const void *rect, const char *text, int32_t count, const int32_t *dx) { return 1; }

/* Each character is half the selected font's height wide; a DC not made here measures with 16. */
int32_t GetTextExtentExPoint(intptr_t hdc, const char *text, int32_t count, int32_t max_extent, int32_t *fit, int32_t *dx, int32_t *size)
{
	Obj *d = find(hdc), *f = d && d->kind == DC ? find(d->sel[2]) : NULL;
	int32_t height = f ? abs(f->height) : 16, width = height / 2, i;
	for (i = 0; i < count && (!fit || (i + 1) * width <= max_extent); i++)
		if (dx) dx[i] = (i + 1) * width;
	if (fit) *fit = i;
	size[0] = count * width;
	size[1] = height;
	return 1;
}

/* ---- windows, input, shell: no window of the program is known here ---- */
intptr_t FindWindow(const char *cls, const char *title) { return 0; }
intptr_t GetForegroundWindow(void) { return 0; }
int32_t SetForegroundWindow(intptr_t hwnd) { return 0; }
int32_t ShowWindow(intptr_t hwnd, int32_t cmd) { return 0; }
int32_t DestroyWindow(intptr_t hwnd) { return 0; }
intptr_t GetWindow(intptr_t hwnd, int32_t cmd) { return 0; }
intptr_t SetParent(intptr_t child, intptr_t parent) { return 0; }

int32_t GetWindowText(intptr_t hwnd, char *text, int32_t max)
{
	if (text && max > 0) text[0] = 0;
	return 0;
}

void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
	fprintf(stderr, "keybd_event: key %u, scan %u, flags %u\n", vk, scan, flags);
}

typedef struct {
	int32_t size; uint32_t mask; intptr_t hwnd;
	const char *verb, *file, *parameters, *directory;
} ShellExecInfo;

int32_t ShellExecuteEx(ShellExecInfo *info)
{
	fprintf(stderr, "ShellExecuteEx: verb \"%s\", file \"%s\", parameters \"%s\"\n",
		info->verb ? info->verb : "", info->file ? info->file : "", info->parameters ? info->parameters : "");
	return 1;
}

/* No device information: both fail. */
int32_t SystemParametersInfo(uint32_t action, uint32_t param, void *value, uint32_t ini) { return 0; }
int32_t GetDeviceUniqueID(const uint8_t *data, uint32_t size, uint32_t version, uint8_t *out, uint32_t *out_size) { return (int32_t)0x80004005; /* E_FAIL */ }

/* ---- clock and heap ---- */
static int64_t microseconds(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return (int64_t)t.tv_sec * 1000000 + t.tv_nsec / 1000;
}

int32_t QueryPerformanceFrequency(int64_t *frequency) { *frequency = 1000000; return 1; }
int32_t QueryPerformanceCounter(int64_t *count) { *count = microseconds(); return 1; }
uint32_t GetTickCount(void) { return (uint32_t)(microseconds() / 1000); }

/* Nothing here hands out memory, so there is nothing to free. */
intptr_t GetProcessHeap(void) { return 1; }
int32_t HeapFree(intptr_t heap, int32_t flags, void *mem) { return 1; }
intptr_t LocalFree(intptr_t mem) { return 0; }

/* ---- registry: keys by full path ("80000001\sub" for HKEY_CURRENT_USER\sub), kept in the file
   registry.txt beside this library: read at the first registry call, written after each change.
   One "[key]" line per key, then one line per value: name=dword:N, name=sz:text (REG_SZ) or
   name=hex(type):bytes. ---- */
typedef struct Value { struct Value *next; char *name; uint32_t type, size; uint8_t data[]; } Value;
typedef struct Key { struct Key *next; char *path; Value *values; } Key;
static Key *keys;
static char store[4096];

/* UTF-16 text to UTF-8 with its terminator, at most max bytes; returns the length used. */
static uint32_t utf8(const uint8_t *data, uint32_t size, uint8_t *text, uint32_t max)
{
	uint32_t need = 0;
	for (uint32_t i = 0; i + 1 < size && need + 5 < max; i += 2) {
		uint32_t c = data[i] | data[i + 1] << 8;
		if (!c) break;
		if (c >= 0xD800 && c < 0xDC00 && i + 3 < size) {
			c = 0x10000 + ((c - 0xD800) << 10) + ((data[i + 2] | data[i + 3] << 8) - 0xDC00);
			i += 2;
		}
		if (c < 0x80) text[need++] = c;
		else if (c < 0x800) { text[need++] = 0xC0 | c >> 6; text[need++] = 0x80 | (c & 63); }
		else if (c < 0x10000) { text[need++] = 0xE0 | c >> 12; text[need++] = 0x80 | (c >> 6 & 63); text[need++] = 0x80 | (c & 63); }
		else { text[need++] = 0xF0 | c >> 18; text[need++] = 0x80 | (c >> 12 & 63); text[need++] = 0x80 | (c >> 6 & 63); text[need++] = 0x80 | (c & 63); }
	}
	text[need++] = 0;
	return need;
}

static Key *key_at(const char *path, int *created)
{
	Key **k = &keys;
	while (*k && strcasecmp((*k)->path, path)) k = &(*k)->next;
	if (created) *created = !*k;
	if (!*k) {
		*k = calloc(1, sizeof **k);
		(*k)->path = strdup(path);
	}
	return *k;
}

static Value **find_value(intptr_t key, const char *name)
{
	Value **v = &((Key *)key)->values;
	while (*v && strcasecmp((*v)->name, name ? name : "")) v = &(*v)->next;
	return v;
}

static void set_value(Key *key, const char *name, uint32_t type, const uint8_t *data, uint32_t size)
{
	Value **v = find_value((intptr_t)key, name), *n = malloc(sizeof *n + size);
	*n = (Value){ *v ? (*v)->next : NULL, strdup(name ? name : ""), type, size };
	memcpy(n->data, data, size);
	if (*v) { free((*v)->name); free(*v); }
	*v = n;
}

/* A REG_SZ value that reads back the same from one line: no line break, no zero before its end. */
static int one_line(const Value *v)
{
	if (v->type != 1 || v->size % 2 || v->size > 1024) return 0;
	for (uint32_t i = 0; i < v->size; i += 2) {
		uint32_t c = v->data[i] | v->data[i + 1] << 8;
		if (c == '\n' || c == '\r' || (!c && i + 2 < v->size)) return 0;
	}
	return 1;
}

static void save(void)
{
	FILE *f = fopen(store, "w");
	uint8_t text[4096];
	if (!f) return;
	for (Key *k = keys; k; k = k->next) {
		fprintf(f, "[%s]\n", k->path);
		for (Value *v = k->values; v; v = v->next) {
			if (v->type == 4 && v->size == 4)
				fprintf(f, "%s=dword:%u\n", v->name, v->data[0] | v->data[1] << 8 | v->data[2] << 16 | (uint32_t)v->data[3] << 24);
			else if (one_line(v) && utf8(v->data, v->size, text, sizeof text))
				fprintf(f, "%s=sz:%s\n", v->name, text);
			else {
				fprintf(f, "%s=hex(%u):", v->name, v->type);
				for (uint32_t i = 0; i < v->size; i++) fprintf(f, "%02x", v->data[i]);
				fputc('\n', f);
			}
		}
	}
	fclose(f);
}

/* Finds the file on the first call and reads it; a missing file is an empty registry. */
static void load(void)
{
	Dl_info info;
	char line[8192], *eq, *p;
	uint8_t data[8192];
	uint32_t size, type, c;
	Key *key = NULL;
	FILE *f;
	if (store[0] || !dladdr((void *)load, &info)) return;
	snprintf(line, sizeof line, "%s", info.dli_fname);
	snprintf(store, sizeof store, "%s/registry.txt", dirname(line));
	if (!(f = fopen(store, "r"))) return;
	while (fgets(line, sizeof line, f)) {
		line[strcspn(line, "\r\n")] = 0;
		if (line[0] == '[' && (p = strrchr(line, ']'))) { *p = 0; key = key_at(line + 1, NULL); continue; }
		if (!key || !(eq = strchr(line, '='))) continue;
		*eq++ = 0;
		size = 0;
		if (!strncmp(eq, "dword:", 6)) {
			c = strtoul(eq + 6, NULL, 0);
			type = 4;
			for (; size < 4; size++) data[size] = c >> size * 8;
		} else if (!strncmp(eq, "sz:", 3)) {
			type = 1;
			for (p = eq + 3; *p && size + 4 < sizeof data; p++) {
				c = (uint8_t)*p;
				if (c >= 0xF0 && p[1] && p[2] && p[3]) { c = (c & 7) << 18 | (p[1] & 63) << 12 | (p[2] & 63) << 6 | (p[3] & 63); p += 3; }
				else if (c >= 0xE0 && p[1] && p[2]) { c = (c & 15) << 12 | (p[1] & 63) << 6 | (p[2] & 63); p += 2; }
				else if (c >= 0xC0 && p[1]) { c = (c & 31) << 6 | (p[1] & 63); p++; }
				if (c >= 0x10000) { c -= 0x10000; data[size++] = (0xD800 + (c >> 10)) & 255; data[size++] = (0xD800 + (c >> 10)) >> 8; c = 0xDC00 + (c & 1023); }
				data[size++] = c & 255;
				data[size++] = c >> 8;
			}
		} else if (sscanf(eq, "hex(%u):", &type) == 1 && (p = strchr(eq, ':'))) {
			for (p++; p[0] && p[1] && size < sizeof data && sscanf(p, "%2hhx", &data[size]) == 1; p += 2) size++;
		} else continue;
		set_value(key, line, type, data, size);
	}
	fclose(f);
}

int32_t RegCreateKeyEx(uint32_t root, const char *sub, uint32_t reserved, const char *cls, uint32_t options,
	uint32_t sam, void *security, intptr_t *result, uint32_t *disposition)
{
	char path[1024];
	int created;
	load();
	snprintf(path, sizeof path, "%x\\%s", root, sub ? sub : "");
	*result = (intptr_t)key_at(path, &created);
	if (disposition) *disposition = created ? 1 : 2;   /* REG_CREATED_NEW_KEY : REG_OPENED_EXISTING_KEY */
	if (created) save();
	return 0;
}

int32_t RegCloseKey(intptr_t key) { return 0; }

int32_t RegSetValueEx(intptr_t key, const char *name, uint32_t reserved, uint32_t type, const uint8_t *data, uint32_t size)
{
	set_value((Key *)key, name, type, data, size);
	save();
	return 0;
}

int32_t RegDeleteValue(intptr_t key, const char *name)
{
	Value **v = find_value(key, name), *old = *v;
	if (!old) return 2;   /* ERROR_FILE_NOT_FOUND */
	*v = old->next;
	free(old->name);
	free(old);
	save();
	return 0;
}

/* A string value (REG_SZ, REG_EXPAND_SZ) is handed back in UTF-16, as stored, with its
   terminator, as the device hands it to the caller's wide string buffer. */
int32_t RegQueryValueEx(intptr_t key, const char *name, void *reserved, uint32_t *type, uint8_t *data, uint32_t *size)
{
	Value *v = *find_value(key, name);
	uint32_t text = 0, need;
	if (!v) return 2;   /* ERROR_FILE_NOT_FOUND */
	if (v->type == 1 || v->type == 2) {
		while (text + 1 < v->size && (v->data[text] || v->data[text + 1])) text += 2;
		need = text + 2;
	} else {
		need = text = v->size;
	}
	if (type) *type = v->type;
	if (data && *size < need) { *size = need; return 234; }   /* ERROR_MORE_DATA */
	if (data) { memcpy(data, v->data, text); memset(data + text, 0, need - text); }
	*size = need;
	return 0;
}
