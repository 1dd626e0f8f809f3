/*
 * Stand-in for Windows' Video for Windows (avifil32, msvfw32, winmm) and GDI (user32, gdi32) calls
 * that OblaLio.Avi makes, for running it under Mono on Linux. It is not part of the library.
 * - The installed compressors are the lines of the file named by VIDC_DRIVERS
 *   ("vidc.HNDL<TAB>name<TAB>description"); it holds no compressor itself.
 * - The AVI calls write a plain RIFF AVI file with one uncompressed video stream.
 * - Window handles are X window ids; DCs and bitmaps work on the X display's screen, and a bitmap is a
 *   libgdiplus bitmap, which Mono's Image.FromHbitmap takes.
 * Build: gcc -shared -fPIC -o libwin32stub.so win32stub.c -lX11 -l:libgdiplus.so.0
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

#define AVIERR_NOCOMPRESSOR 0x80044072u
#define AVIF_HASINDEX 0x10
#define AVIIF_KEYFRAME 0x10
#define SRCCOPY 0x00CC0020
#define HORZRES 8
#define VERTRES 10
#define PIXELFORMAT_32BPP_RGB 0x00022009
#define IMAGE_LOCK_MODE_WRITE 2

/* ---- winmm ---- */

int32_t mmioStringToFOURCCA(const char *sz, uint32_t flags)
{
    uint32_t fourcc = 0;
    size_t length = strlen(sz);
    for (int i = 0; i < 4; i++)
        fourcc |= (uint32_t)(unsigned char)(i < (int)length ? sz[i] : ' ') << (8 * i);
    return (int32_t)fourcc;
}

/* ---- msvfw32: the compressors listed in VIDC_DRIVERS ---- */

typedef struct
{
    uint32_t dwSize, fccType, fccHandler, dwFlags, dwVersion, dwVersionICM;
    uint16_t szName[16], szDescription[128], szDriver[128];
} ICINFO;

typedef struct
{
    uint32_t fccType, fccHandler;
    char name[256], description[256];
} Driver;

/* Finds the index-th listed compressor of the given type, or with index -1 the one with the given handler;
 * 0 when there is none. */
static int find_driver(uint32_t fccType, int index, uint32_t fccHandler, Driver *driver)
{
    const char *path = getenv("VIDC_DRIVERS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[600];
    int found = 0;

    while (file && !found && fgets(line, sizeof line, file))
    {
        char *name = strchr(line, '\t'), *description = name ? strchr(name + 1, '\t') : NULL;
        if (!description || strlen(line) < 9 || line[4] != '.')
            continue;
        *name++ = 0;
        *description++ = 0;
        description[strcspn(description, "\r\n")] = 0;
        line[4] = 0;
        driver->fccType = (uint32_t)mmioStringToFOURCCA(line, 0);
        driver->fccHandler = (uint32_t)mmioStringToFOURCCA(line + 5, 0);
        snprintf(driver->name, sizeof driver->name, "%s", name);
        snprintf(driver->description, sizeof driver->description, "%s", description);
        if (driver->fccType == fccType && (index >= 0 ? index-- == 0 : driver->fccHandler == fccHandler))
            found = 1;
    }
    if (file)
        fclose(file);
    return found;
}

/* Copies a UTF-8 string into a UTF-16 field of count units, ending it with 0. */
static void to_utf16(const char *text, uint16_t *field, size_t count)
{
    iconv_t convert = iconv_open("UTF-16LE", "UTF-8");
    char *in = (char *)text, *out = (char *)field;
    size_t inLeft = strlen(text), outLeft = (count - 1) * 2;

    memset(field, 0, count * 2);
    iconv(convert, &in, &inLeft, &out, &outLeft);
    iconv_close(convert);
}

int ICInfo(uint32_t fccType, uint32_t fccHandler, ICINFO *info)
{
    Driver driver;
    if (!find_driver(fccType, (int)fccHandler, 0, &driver))
        return 0;
    memset(info, 0, sizeof *info);
    info->dwSize = sizeof *info;
    info->fccType = driver.fccType;
    info->fccHandler = driver.fccHandler;
    return 1;
}

void *ICOpen(uint32_t fccType, uint32_t fccHandler, uint32_t mode)
{
    Driver *driver = malloc(sizeof *driver);
    if (!find_driver(fccType, -1, fccHandler, driver))
    {
        free(driver);
        return NULL;
    }
    return driver;
}

int32_t ICGetInfo(Driver *driver, ICINFO *info, int32_t cb)
{
    ICINFO result;
    memset(&result, 0, sizeof result);
    result.dwSize = sizeof result;
    result.fccType = driver->fccType;
    result.fccHandler = driver->fccHandler;
    to_utf16(driver->name, result.szName, 16);
    to_utf16(driver->description, result.szDescription, 128);
    if (cb > (int32_t)sizeof result)
        cb = sizeof result;
    memcpy(info, &result, cb);
    return cb;
}

int32_t ICClose(Driver *driver)
{
    free(driver);
    return 0;
}

/* ---- avifil32: one uncompressed video stream written as a RIFF AVI file ---- */

typedef struct
{
    int32_t left, top, right, bottom;
} RECT;

typedef struct
{
    uint32_t fccType, fccHandler, dwFlags, dwCaps;
    uint16_t wPriority, wLanguage;
    uint32_t dwScale, dwRate, dwStart, dwLength, dwInitialFrames, dwSuggestedBufferSize, dwQuality, dwSampleSize;
    RECT rcFrame;
    uint32_t dwEditCount, dwFormatChangeCount;
    uint16_t szName[64];
} AVISTREAMINFOW;

typedef struct
{
    FILE *file;
    int hasStream;
    AVISTREAMINFOW info;
    unsigned char *format;
    uint32_t formatSize;
    uint32_t frames, capacity, moviBytes;  /* moviBytes: the frame chunks' bytes so far */
    uint32_t *index;    /* offset and size of each frame, from the 'movi' list's type */
} AviFile;

static void put32(unsigned char **p, uint32_t value)
{
    memcpy(*p, &value, 4);
    *p += 4;
}

static void put_tag(unsigned char **p, const char *tag)
{
    memcpy(*p, tag, 4);
    *p += 4;
}

/* The bytes from the file's start to the first frame's chunk. */
static long movi_start(const AviFile *avi)
{
    return 12 + 12 + 8 + 56 + 12 + 8 + 56 + 8 + ((avi->formatSize + 1) & ~1u) + 12;
}

/* AVIFileInit and AVIFileExit count up and down; files open only while the count is above 0. */
static int initCount;

void AVIFileInit(void)
{
    initCount++;
}

void AVIFileExit(void)
{
    initCount--;
}

int32_t AVIFileOpenA(AviFile **ppfile, const char *szFile, uint32_t mode, void *handler)
{
    FILE *file;
    *ppfile = NULL;
    if (initCount <= 0)
        return (int32_t)0x800401F0u; /* CO_E_NOTINITIALIZED */
    file = fopen(szFile, "w+b");
    if (!file)
        return (int32_t)0x80044067u; /* AVIERR_FILEOPEN */
    *ppfile = calloc(1, sizeof **ppfile);
    (*ppfile)->file = file;
    return 0;
}

int32_t AVIFileCreateStreamW(AviFile *avi, AviFile **ppavi, const AVISTREAMINFOW *info)
{
    avi->info = *info;
    avi->hasStream = 1;
    *ppavi = avi;
    return 0;
}

int32_t AVIMakeCompressedStream(void **ppsCompressed, void *psSource, void *options, void *handler)
{
    *ppsCompressed = NULL;
    return (int32_t)AVIERR_NOCOMPRESSOR;
}

int32_t AVIStreamSetFormat(AviFile *avi, int32_t position, const void *format, int32_t cbFormat)
{
    free(avi->format);
    avi->format = malloc(cbFormat);
    memcpy(avi->format, format, cbFormat);
    avi->formatSize = (uint32_t)cbFormat;
    return 0;
}

int32_t AVIStreamWrite(AviFile *avi, int32_t start, int32_t samples, const void *buffer, int32_t cbBuffer,
                       uint32_t flags, int32_t sampWritten, int32_t bytesWritten)
{
    uint32_t size = (uint32_t)cbBuffer;

    if (avi->frames == avi->capacity)
    {
        avi->capacity = avi->capacity ? 2 * avi->capacity : 64;
        avi->index = realloc(avi->index, avi->capacity * 2 * sizeof *avi->index);
    }
    fseek(avi->file, movi_start(avi) + avi->moviBytes, SEEK_SET);
    fwrite("00db", 1, 4, avi->file);
    fwrite(&size, 4, 1, avi->file);
    fwrite(buffer, 1, size, avi->file);
    if (size & 1)
        fputc(0, avi->file);
    avi->index[2 * avi->frames] = 4 + avi->moviBytes;
    avi->index[2 * avi->frames + 1] = size;
    avi->frames++;
    avi->moviBytes += 8 + ((size + 1) & ~1u);
    return 0;
}

int32_t AVIStreamRelease(AviFile *avi)
{
    /* The stream belongs to its file, which AVIFileRelease finishes and frees. */
    return 0;
}

/* Writes the headers before the frames and the index after them. */
static void finish(AviFile *avi)
{
    const AVISTREAMINFOW *info = &avi->info;
    uint32_t formatPadded = (avi->formatSize + 1) & ~1u;
    long headerSize = movi_start(avi);
    unsigned char *header = calloc(1, headerSize), *p = header;

    put_tag(&p, "RIFF");
    put32(&p, (uint32_t)(headerSize + avi->moviBytes + 16 * avi->frames));
    put_tag(&p, "AVI ");
    put_tag(&p, "LIST");
    put32(&p, 4 + 8 + 56 + 12 + 8 + 56 + 8 + formatPadded);
    put_tag(&p, "hdrl");
    put_tag(&p, "avih");
    put32(&p, 56);
    put32(&p, info->dwRate ? (uint32_t)(1000000.0 * info->dwScale / info->dwRate + 0.5) : 0);
    put32(&p, 0);
    put32(&p, 0);
    put32(&p, AVIF_HASINDEX);
    put32(&p, avi->frames);
    put32(&p, info->dwInitialFrames);
    put32(&p, 1);
    put32(&p, info->dwSuggestedBufferSize);
    put32(&p, (uint32_t)(info->rcFrame.right - info->rcFrame.left));
    put32(&p, (uint32_t)(info->rcFrame.bottom - info->rcFrame.top));
    p += 16;
    put_tag(&p, "LIST");
    put32(&p, 4 + 8 + 56 + 8 + formatPadded);
    put_tag(&p, "strl");
    put_tag(&p, "strh");
    put32(&p, 56);
    put32(&p, info->fccType);
    put32(&p, info->fccHandler);
    put32(&p, info->dwFlags);
    put32(&p, info->wPriority | (uint32_t)info->wLanguage << 16);
    put32(&p, info->dwInitialFrames);
    put32(&p, info->dwScale);
    put32(&p, info->dwRate);
    put32(&p, info->dwStart);
    put32(&p, avi->frames);
    put32(&p, info->dwSuggestedBufferSize);
    put32(&p, info->dwQuality);
    put32(&p, info->dwSampleSize);
    put32(&p, (uint16_t)info->rcFrame.left | (uint32_t)(uint16_t)info->rcFrame.top << 16);
    put32(&p, (uint16_t)info->rcFrame.right | (uint32_t)(uint16_t)info->rcFrame.bottom << 16);
    put_tag(&p, "strf");
    put32(&p, avi->formatSize);
    if (avi->formatSize)
        memcpy(p, avi->format, avi->formatSize);
    p += formatPadded;
    put_tag(&p, "LIST");
    put32(&p, 4 + avi->moviBytes);
    put_tag(&p, "movi");

    fseek(avi->file, 0, SEEK_SET);
    fwrite(header, 1, headerSize, avi->file);
    fseek(avi->file, headerSize + avi->moviBytes, SEEK_SET);
    fwrite("idx1", 1, 4, avi->file);
    uint32_t indexSize = 16 * avi->frames;
    fwrite(&indexSize, 4, 1, avi->file);
    for (uint32_t i = 0; i < avi->frames; i++)
    {
        uint32_t entry[4] = { 0, AVIIF_KEYFRAME, avi->index[2 * i], avi->index[2 * i + 1] };
        memcpy(entry, "00db", 4);
        fwrite(entry, 4, 4, avi->file);
    }
    free(header);
}

/* Like Windows' own, it does not check for a null handle. */
int32_t AVIFileRelease(AviFile *avi)
{
    if (avi->hasStream)
        finish(avi);
    fclose(avi->file);
    free(avi->format);
    free(avi->index);
    free(avi);
    return 0;
}

/* ---- user32 and gdi32 on the X display's screen ---- */

typedef struct
{
    int screen;     /* 1 for the screen's DC, 0 for a memory DC */
    void *bitmap;   /* the libgdiplus bitmap selected into a memory DC */
} DC;

typedef struct
{
    int32_t x, y, width, height;
} GpRect;

/* The screen's resolution, as a Windows screen DC gives it; libgdiplus leaves a new bitmap at 0 dpi. */
#define SCREEN_DPI 96.0f

/* GDI+'s BitmapData, with room for the fields libgdiplus adds after the public ones. */
typedef struct
{
    uint32_t width, height;
    int32_t stride, pixelFormat;
    unsigned char *scan0;
    uintptr_t reserved;
    unsigned char libgdiplusFields[256];
} BitmapData;

int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, unsigned char *scan0, void **bitmap);
int GdipBitmapSetResolution(void *bitmap, float xdpi, float ydpi);
int GdipBitmapLockBits(void *bitmap, const GpRect *rect, uint32_t flags, int format, BitmapData *data);
int GdipBitmapUnlockBits(void *bitmap, BitmapData *data);
int GdipDisposeImage(void *image);

static DC screenDC = { 1, NULL };
static Display *display;

static Display *x_display(void)
{
    if (!display)
        display = XOpenDisplay(NULL);
    return display;
}

Window GetDesktopWindow(void)
{
    return DefaultRootWindow(x_display());
}

DC *GetWindowDC(Window window)
{
    return &screenDC;
}

DC *GetDC(Window window)
{
    return &screenDC;
}

int32_t ReleaseDC(Window window, DC *dc)
{
    return 1;
}

int GetWindowRect(Window window, RECT *rect)
{
    XWindowAttributes attributes;
    Window child;
    int x, y;

    if (!XGetWindowAttributes(x_display(), window, &attributes)
        || !XTranslateCoordinates(display, window, attributes.root, 0, 0, &x, &y, &child))
        return 0;
    rect->left = x;
    rect->top = y;
    rect->right = x + attributes.width;
    rect->bottom = y + attributes.height;
    return 1;
}

int32_t GetDeviceCaps(DC *dc, int32_t index)
{
    Display *screen = x_display();
    if (index == HORZRES)
        return DisplayWidth(screen, DefaultScreen(screen));
    if (index == VERTRES)
        return DisplayHeight(screen, DefaultScreen(screen));
    return 0;
}

DC *CreateCompatibleDC(DC *dc)
{
    return calloc(1, sizeof(DC));
}

void *CreateCompatibleBitmap(DC *dc, int32_t width, int32_t height)
{
    void *bitmap = NULL;
    if (GdipCreateBitmapFromScan0(width, height, 0, PIXELFORMAT_32BPP_RGB, NULL, &bitmap) == 0)
        GdipBitmapSetResolution(bitmap, SCREEN_DPI, SCREEN_DPI);
    return bitmap;
}

void *SelectObject(DC *dc, void *bitmap)
{
    void *previous = dc->bitmap;
    dc->bitmap = bitmap;
    return previous;
}

/* Copies the screen's pixels into the bitmap of a memory DC; the part off the screen is left as it was. */
int BitBlt(DC *dst, int32_t x, int32_t y, int32_t width, int32_t height, DC *src, int32_t xSrc, int32_t ySrc,
           uint32_t rop)
{
    Display *screen = x_display();
    BitmapData data;

    if (!src->screen || dst->screen || !dst->bitmap || rop != SRCCOPY || !screen)
        return 0;

    int screenWidth = DisplayWidth(screen, DefaultScreen(screen));
    int screenHeight = DisplayHeight(screen, DefaultScreen(screen));
    int left = xSrc > 0 ? xSrc : 0, top = ySrc > 0 ? ySrc : 0;
    int right = xSrc + width < screenWidth ? xSrc + width : screenWidth;
    int bottom = ySrc + height < screenHeight ? ySrc + height : screenHeight;
    if (right <= left || bottom <= top)
        return 1;

    GpRect rect = { x + left - xSrc, y + top - ySrc, right - left, bottom - top };
    XImage *image = XGetImage(screen, DefaultRootWindow(screen), left, top, rect.width, rect.height, AllPlanes, ZPixmap);
    if (!image)
        return 0;
    if (GdipBitmapLockBits(dst->bitmap, &rect, IMAGE_LOCK_MODE_WRITE, PIXELFORMAT_32BPP_RGB, &data) == 0)
    {
        for (int row = 0; row < rect.height; row++)
        {
            uint32_t *pixels = (uint32_t *)(data.scan0 + (long)row * data.stride);
            for (int column = 0; column < rect.width; column++)
                pixels[column] = 0xFF000000u | (uint32_t)XGetPixel(image, column, row);
        }
        GdipBitmapUnlockBits(dst->bitmap, &data);
    }
    XDestroyImage(image);
    return 1;
}

int DeleteDC(DC *dc)
{
    if (!dc->screen)
        free(dc);
    return 1;
}

int DeleteObject(void *bitmap)
{
    return GdipDisposeImage(bitmap) == 0;
}
