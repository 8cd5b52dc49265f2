/* Stand-in for the Windows Mobile shell library aygshell.dll, used only so the program runs on
   Linux. Images are not decoded: SHLoadImageFile reads the size from the file's header and makes
   a bitmap of that size in the coredll stand-in's handle table. */
#include <stdint.h>
#include <stdio.h>

#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)

intptr_t CreateBitmap(int32_t width, int32_t height, uint32_t planes, uint32_t bpp, const void *bits);

int32_t SHFullScreen(intptr_t hwnd, uint32_t state) { return 1; }

/* Registry change notifications are not available; none is ever set up to close. */
int32_t RegistryNotifyWindow(uint32_t root, const char *sub, const char *value, intptr_t hwnd, uint32_t msg,
	uint32_t flags, void *condition, intptr_t *notify) { return E_FAIL; }
int32_t RegistryCloseNotification(intptr_t notify) { return E_INVALIDARG; }

/* BMP, PNG, GIF and JPEG; anything else fails like an unreadable file (NULL). */
intptr_t SHLoadImageFile(const char *path)
{
	uint8_t b[32];
	int32_t w = 0, h = 0, c;
	FILE *f = fopen(path, "rb");
	if (!f) return 0;
	if (fread(b, 1, 26, f) == 26) {
		if (b[0] == 'B' && b[1] == 'M') {
			w = b[18] | b[19] << 8 | b[20] << 16 | b[21] << 24;
			h = b[22] | b[23] << 8 | b[24] << 16 | b[25] << 24;
			h = h < 0 ? -h : h;
		} else if (b[0] == 0x89 && b[1] == 'P') {
			w = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19];
			h = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
		} else if (b[0] == 'G' && b[1] == 'I') {
			w = b[6] | b[7] << 8;
			h = b[8] | b[9] << 8;
		} else if (b[0] == 0xFF && b[1] == 0xD8) {
			/* Walk the segments up to a start-of-frame marker (C0..CF but C4, C8, CC). */
			fseek(f, 2, SEEK_SET);
			while (fread(b, 1, 4, f) == 4 && b[0] == 0xFF) {
				c = b[1];
				if (c >= 0xC0 && c <= 0xCF && c != 0xC4 && c != 0xC8 && c != 0xCC) {
					if (fread(b, 1, 5, f) == 5) { h = b[1] << 8 | b[2]; w = b[3] << 8 | b[4]; }
					break;
				}
				fseek(f, (b[2] << 8 | b[3]) - 2, SEEK_CUR);
			}
		}
	}
	fclose(f);
	return w > 0 && h > 0 ? CreateBitmap(w, h, 1, 16, NULL) : 0;
}
