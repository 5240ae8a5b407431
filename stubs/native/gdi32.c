/* Stands in for gdi32.dll: StretchBlt from an X drawable (a DC from GetDC in user32.c) into the
 * destination DC, and the stretch mode and brush origin set on it first. The destination is
 * what Mono's Graphics.GetHdc() returns, which under libgdiplus is the GpGraphics itself. */
#include "winstub.h"
#include <X11/Xutil.h>
#include <errno.h>
#include <stdlib.h>

typedef struct GpGraphics GpGraphics;
typedef struct GpImage GpImage;
int GdipGetDC(GpGraphics *graphics, void **hdc);
int GdipReleaseDC(GpGraphics *graphics, void *hdc);
int GdipSetInterpolationMode(GpGraphics *graphics, int mode);
int GdipGetInterpolationMode(GpGraphics *graphics, int *mode);
int GdipSetRenderingOrigin(GpGraphics *graphics, int x, int y);
int GdipGetRenderingOrigin(GpGraphics *graphics, int *x, int *y);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, GpImage **bitmap);
int GdipDrawImageRectRectI(GpGraphics *graphics, GpImage *image, int x, int y, int width, int height, int sx, int sy,
                           int sw, int sh, int unit, void *attributes, void *abort, void *data);
int GdipDisposeImage(GpImage *image);

/* libgdiplus refuses drawing on a graphics while its DC is taken, so each call gives the DC back
 * for its own GDI+ work and takes it again; the handle is the graphics either way. */
static int release(GpGraphics *g) { return GdipReleaseDC(g, g) == 0; }
static void retake(GpGraphics *g) { void *hdc; GdipGetDC(g, &hdc); }

/* HALFTONE (4) averages source pixels, as GDI+ high-quality bilinear filtering does; the modes
 * that drop pixels (1-3) are nearest-neighbour. Returns the previous mode, 0 on failure. */
int SetStretchBltMode(GpGraphics *g, int mode)
{
    int previous = 0;
    if (!release(g)) return 0;
    int ok = GdipGetInterpolationMode(g, &previous) == 0 && GdipSetInterpolationMode(g, mode == 4 ? 6 : 5) == 0;
    retake(g);
    return ok ? (previous == 5 ? 3 : 4) : 0;
}

/* The brush origin is GDI+'s rendering origin; previous, when given, is a POINT. */
BOOL SetBrushOrgEx(GpGraphics *g, int x, int y, int *previous)
{
    if (!release(g)) return 0;
    int ok = (!previous || GdipGetRenderingOrigin(g, previous, previous + 1) == 0) && GdipSetRenderingOrigin(g, x, y) == 0;
    retake(g);
    return ok;
}

static unsigned channel(unsigned long pixel, unsigned long mask)
{
    if (!mask) return 0;
    int shift = __builtin_ctzl(mask);
    return (unsigned)(((pixel & mask) >> shift) * 255 / (mask >> shift));
}

/* Only SRCCOPY (0xCC0020) is a copy; CAPTUREBLT (0x40000000) asks for layered windows too, which
 * the X server has already put into the root window's contents. */
BOOL StretchBlt(GpGraphics *g, int x, int y, int width, int height, Drawable source, int sx, int sy, int sw, int sh, unsigned rop)
{
    if ((rop & ~0x40000000u) != 0xCC0020 || sw <= 0 || sh <= 0) return errno = ERROR_INVALID_PARAMETER, 0;
    Display *d = stub_x();
    if (!d) return 0;
    XImage *image = XGetImage(d, source, sx, sy, sw, sh, AllPlanes, ZPixmap);
    stub_sync();
    stub_done();
    if (!image) return errno = ERROR_INVALID_PARAMETER, 0;
    // GDI+ 32bpp RGB is B, G, R, unused per pixel in memory, which a 24-bit TrueColor X image
    // already is; libgdiplus draws through cairo, which reads that fourth byte as alpha, so it
    // is made opaque. Other visuals are converted pixel by pixel.
    uint32_t *pixels = (uint32_t *)image->data;
    int stride = image->bytes_per_line;
    if (image->bits_per_pixel == 32 && image->byte_order == LSBFirst && image->red_mask == 0xFF0000
        && image->green_mask == 0xFF00 && image->blue_mask == 0xFF) {
        for (int row = 0; row < sh; row++)
            for (uint32_t *p = (uint32_t *)(image->data + row * stride), *end = p + sw; p < end; p++) *p |= 0xFF000000;
    } else {
        pixels = malloc((size_t)sw * sh * 4);
        stride = sw * 4;
        for (int row = 0; row < sh; row++)
            for (int col = 0; col < sw; col++) {
                unsigned long p = XGetPixel(image, col, row);
                pixels[row * sw + col] = 0xFF000000 | channel(p, image->red_mask) << 16 | channel(p, image->green_mask) << 8 | channel(p, image->blue_mask);
            }
    }
    GpImage *bitmap = NULL;
    int ok = 0;
    if (release(g)) {
        // 0x22009 is PixelFormat32bppRGB and 2 is UnitPixel.
        if (GdipCreateBitmapFromScan0(sw, sh, stride, 0x22009, pixels, &bitmap) == 0) {
            ok = GdipDrawImageRectRectI(g, bitmap, x, y, width, height, 0, 0, sw, sh, 2, NULL, NULL, NULL) == 0;
            GdipDisposeImage(bitmap);
        }
        retake(g);
    }
    if (pixels != (uint32_t *)image->data) free(pixels);
    XDestroyImage(image);
    return ok ? 1 : (errno = ERROR_GEN_FAILURE, 0);
}
