/* Stand-in for the program's DirectX.dll helper (a DirectDraw renderer on the device), used only
   so the program runs on Linux. There is no such renderer here: IDirectX_Init fails, so the
   program takes its own GDI path, and every other call fails or returns nothing. */
#include <stdint.h>

#define E_FAIL ((int32_t)0x80004005)

int32_t IDirectX_Init(intptr_t window, intptr_t *device, intptr_t *front, intptr_t *back, intptr_t *extra,
	int32_t width, int32_t height, int32_t mode, uint16_t *format, int32_t option)
{
	*device = *front = *back = *extra = 0;
	*format = 0;
	return E_FAIL;
}

void IDirectX_Release(intptr_t a, intptr_t b, intptr_t c, intptr_t d) { }

int32_t IDirectX_CreateSurface(intptr_t device, intptr_t *surface, int32_t width, int32_t height, int32_t kind)
{
	*surface = 0;
	return E_FAIL;
}

void IDirectX_ReleaseSurface(intptr_t surface) { }
int32_t IDirectX_Flip(intptr_t dst, void *dst_rect, intptr_t src, void *src_rect, uint16_t key) { return E_FAIL; }
int32_t IDirectX_Blt(intptr_t dst, void *dst_rect, intptr_t src, void *src_rect, uint32_t flags) { return E_FAIL; }
intptr_t IDirectX_Lock(intptr_t surface) { return 0; }
int32_t IDirectX_Unlock(intptr_t surface, intptr_t bits) { return E_FAIL; }
int32_t IDirectX_Restore(intptr_t device) { return E_FAIL; }
