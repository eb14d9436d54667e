// STAND-IN for HDREngine, the product's own native engine, which is not in this repository.
// It is not the engine: it gives every entry point that BRIVAVIK-HDR/src/HDREngine.cs declares,
// with the same struct layouts, so that BRIVAVIK-HDR and BRIVAVIK-Loader run. Each answer is
// computed from its input by a plain method: box resizing, a median-bitmap translation search
// for alignment, a weighted exposure merge with a global L/(1+L) tone curve, per-hue tables,
// white balance, tone curves and painted mask layers. Threads counts are accepted and unused.
// In panorama mode every frame is tone mapped around one fixed key, so the frames match when joined.
// Radiance .hdr is read with stb_image (libstb-dev), OpenEXR with tinyexr (libtinyexr-dev).
// Saving converts from the source to the destination profile with Little CMS 2 (liblcms2-dev)
// when the two differ.

#include <algorithm>
#include <cmath>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <map>
#include <string>
#include <vector>

#include <fcntl.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#include <lcms2.h>
#include <stb_image.h>
#include <tinyexr.h>

#define API extern "C" __attribute__((visibility("default")))

struct StatusOperation { int Version; int Abort; int Counter; };
struct BufferHDR { int Width; int Height; void* Data; };
struct StructHDR { int Width; int Height; float Scale; BufferHDR* Buffer; void* Data; };
struct UnsafeImage { int Width; int Height; float Average1; float Average2; float* Image1; float* Image2; };
struct TiffImage { int Width; int Height; unsigned short* Frame; };
struct Coordinates { int X1, Y1, X2, Y2, X3, Y3, X4, Y4, Left, Right, Top, Bottom; };
struct ImageParameters
{
    float WhiteBalanceR, WhiteBalanceG, WhiteBalanceB;
    float LightsWhiteBalanceR, LightsWhiteBalanceG, LightsWhiteBalanceB;
    float ColorHue, ColorLightsHue;
    int MaskNumber;
    float *BrightnessTable, *MicrodetailsTable, *MicrocontrastTable, *SaturationTable, *HueTable;
    float *LightsBrightnessTable, *LightsMicrodetailsTable, *LightsSaturationTable, *LightsHueTable;
    int *CurveTable, *CurveTableR, *CurveTableG, *CurveTableB;
};

// A shared buffer file (MapBuffer, MapBufferY) starts with this header.
struct MapHeader { int Width; int Height; };
// What GetExposureFrom*File hands to LoaderCreateImage32.
struct Exposure { int Width; int Height; float* Data; };

static const int Layers = 9;
// The log-average luminance that panorama mode takes for every frame.
static const float PanoramaKey = 0.18f;

// The data of a BufferHDR: the RGB values it shows, the values after UpdateParameters, the
// mask layers, and where it samples the HDR from (the HDR's own full-size buffer samples 1:1),
// with the area that the last sampling covered.
struct View
{
    std::vector<float> Source, Output, Mask;
    float X = 0, Y = 0, Scale = 1;
    bool Sampled = false;
    int Area[4] = { 0, 0, 0, 0 };
};

// The data of a StructHDR while it is merged.
struct Merge
{
    int Left, Top, InputWidth;
    bool Raw, Single, Panorama;
    std::vector<double> Exposures;
    size_t Step2Frame = 0;
    std::vector<float> Sum, Weight;
};

static StatusOperation g_Status = { 1, 0, 0 };
static std::string g_Exception;
static std::string g_StaticBuffers;
static std::vector<unsigned char> g_SourceProfile, g_DestinationProfile;
static std::map<void*, size_t> g_HDRFiles;

static void Fail(const std::string& message) { g_Exception = message; }

static float Lum(const float* p) { return 0.2126f * p[0] + 0.7152f * p[1] + 0.0722f * p[2]; }
static float Clamp(float v, float lo = 0, float hi = 1) { return v < lo ? lo : (v > hi ? hi : v); }
static View* ViewOf(BufferHDR* b) { return b ? (View*)b->Data : nullptr; }

static BufferHDR* NewBuffer(int width, int height)
{
    View* v = new View();
    size_t n = (size_t)std::max(width, 0) * std::max(height, 0);
    v->Source.assign(n * 3, 0);
    v->Output.assign(n * 3, 0);
    v->Mask.assign(n * Layers, 0);
    return new BufferHDR{ width, height, v };
}

static void DeleteBuffer(BufferHDR** b)
{
    if (b && *b)
    {
        delete ViewOf(*b);
        delete *b;
        *b = nullptr;
    }
}

static std::string TempPath(const char* name)
{
    const char* dir = getenv("TMPDIR");
    std::string path = (dir && *dir) ? dir : "/tmp";
    if (path.back() != '/') path += '/';
    return path + name;
}

// ---------------------------------------------------------------------------------------------
// Status

API void GetStatusPointer(StatusOperation** status) { *status = &g_Status; }

API void GetException(char* message)
{
    strncpy(message, g_Exception.c_str(), 1023);
    message[1023] = 0;
}

API void CreateStaticBuffers(const char* name, int) { g_StaticBuffers = name; }
API void OpenStaticBuffers(const char* name) { g_StaticBuffers = name; }

// ---------------------------------------------------------------------------------------------
// Loader images

static float Mean(const float* image, int width, int height)
{
    if (!image || width <= 0 || height <= 0) return 0;
    double sum = 0;
    for (size_t i = 0, n = (size_t)width * height; i < n; i++) sum += Lum(image + i * 3);
    return (float)(sum / ((double)width * height));
}

static void SetImage(UnsafeImage* image, int width, int height, float* image1, float* image2)
{
    delete[] image->Image1;
    delete[] image->Image2;
    image->Width = width;
    image->Height = height;
    image->Image1 = image1;
    image->Image2 = image2;
    image->Average1 = Mean(image1, width, height);
    image->Average2 = Mean(image2, width, height);
}

// Turns rows of `channels` values of T into RGB floats; order picks the red, green and blue
// channel (all 0 for grey).
template <typename T>
static float* ToRGB(const void* data, int width, int height, int stride, int channels, const int order[3], float scale)
{
    float* rgb = new float[(size_t)width * height * 3];
    for (int y = 0; y < height; y++)
    {
        const T* row = (const T*)((const unsigned char*)data + (size_t)y * stride);
        for (int x = 0; x < width; x++)
            for (int c = 0; c < 3; c++)
                rgb[((size_t)y * width + x) * 3 + c] = row[x * channels + order[c]] * scale;
    }
    return rgb;
}

static const int RGB[3] = { 0, 1, 2 }, BGR[3] = { 2, 1, 0 }, GREY[3] = { 0, 0, 0 };

API void LoaderCreateImageBgr24(void* data, int w, int h, UnsafeImage* img) { SetImage(img, w, h, ToRGB<unsigned char>(data, w, h, w * 3, 3, BGR, 1 / 255.f), nullptr); }
API void LoaderCreateImageBgr32(void* data, int w, int h, UnsafeImage* img) { SetImage(img, w, h, ToRGB<unsigned char>(data, w, h, w * 4, 4, BGR, 1 / 255.f), nullptr); }
API void LoaderCreateImageRgb24(void* data, int w, int h, UnsafeImage* img) { SetImage(img, w, h, ToRGB<unsigned char>(data, w, h, w * 3, 3, RGB, 1 / 255.f), nullptr); }
API void LoaderCreateImageRgb48(void* data, int w, int h, UnsafeImage* img) { SetImage(img, w, h, ToRGB<unsigned short>(data, w, h, w * 6, 3, RGB, 1 / 65535.f), nullptr); }
API void LoaderCreateImageRgb64(void* data, int w, int h, UnsafeImage* img) { SetImage(img, w, h, ToRGB<unsigned short>(data, w, h, w * 8, 4, RGB, 1 / 65535.f), nullptr); }
API void LoaderCreateImageRgb128(void* data, int w, int h, UnsafeImage* img) { SetImage(img, w, h, ToRGB<float>(data, w, h, w * 16, 4, RGB, 1), nullptr); }
API void LoaderCreateImageGray8(void* data, int w, int h, UnsafeImage* img) { SetImage(img, w, h, ToRGB<unsigned char>(data, w, h, w, 1, GREY, 1 / 255.f), nullptr); }
API void LoaderCreateImageGray16(void* data, int w, int h, UnsafeImage* img) { SetImage(img, w, h, ToRGB<unsigned short>(data, w, h, w * 2, 1, GREY, 1 / 65535.f), nullptr); }
API void LoaderCreateOtherImage(void* data, int w, int h, int stride, UnsafeImage* img) { SetImage(img, w, h, ToRGB<unsigned char>(data, w, h, stride, 3, BGR, 1 / 255.f), nullptr); }

// Two 16-bit RGB exposures of one RAW file; the second may be missing.
API void LoaderCreateImage16(void* data1, int w1, int h1, void* data2, int w2, int h2, UnsafeImage* img)
{
    float* image2 = (data2 && w2 == w1 && h2 == h1) ? ToRGB<unsigned short>(data2, w2, h2, w2 * 6, 3, RGB, 1 / 65535.f) : nullptr;
    SetImage(img, w1, h1, ToRGB<unsigned short>(data1, w1, h1, w1 * 6, 3, RGB, 1 / 65535.f), image2);
}

API Exposure* GetExposureFromHdrFile(const char* fileName, int exposure)
{
    int w, h, n;
    float* data = stbi_loadf(fileName, &w, &h, &n, 3);
    if (!data)
    {
        Fail(std::string("Cannot read ") + fileName + ": " + stbi_failure_reason());
        return nullptr;
    }
    Exposure* e = new Exposure{ w, h, new float[(size_t)w * h * 3] };
    for (size_t i = 0, n3 = (size_t)w * h * 3; i < n3; i++) e->Data[i] = data[i] * exposure;
    stbi_image_free(data);
    return e;
}

API Exposure* GetExposureFromExrFile(const char* fileName, int exposure)
{
    float* rgba = nullptr;
    int w, h;
    const char* error = nullptr;
    if (LoadEXR(&rgba, &w, &h, fileName, &error) != TINYEXR_SUCCESS)
    {
        Fail(std::string("Cannot read ") + fileName + ": " + (error ? error : ""));
        if (error) FreeEXRErrorMessage(error);
        return nullptr;
    }
    Exposure* e = new Exposure{ w, h, new float[(size_t)w * h * 3] };
    for (size_t i = 0, n = (size_t)w * h; i < n; i++)
        for (int c = 0; c < 3; c++) e->Data[i * 3 + c] = rgba[i * 4 + c] * exposure;
    free(rgba);
    return e;
}

API void LoaderCreateImage32(Exposure* exposure, UnsafeImage* img)
{
    if (!exposure)
    {
        SetImage(img, 0, 0, nullptr, nullptr);
        return;
    }
    SetImage(img, exposure->Width, exposure->Height, exposure->Data, nullptr);
    delete exposure;
}

// Box average of scale x scale pixels.
static float* Shrink(const float* image, int width, int height, int scale)
{
    if (!image) return nullptr;
    int w = width / scale, h = height / scale;
    float* out = new float[(size_t)w * h * 3];
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            for (int c = 0; c < 3; c++)
            {
                float sum = 0;
                for (int j = 0; j < scale; j++)
                    for (int i = 0; i < scale; i++)
                        sum += image[((size_t)(y * scale + j) * width + x * scale + i) * 3 + c];
                out[((size_t)y * w + x) * 3 + c] = sum / (scale * scale);
            }
    return out;
}

API void LoaderResizeImage(UnsafeImage* img, int scale)
{
    if (scale <= 1) return;
    float* image1 = Shrink(img->Image1, img->Width, img->Height, scale);
    float* image2 = Shrink(img->Image2, img->Width, img->Height, scale);
    SetImage(img, img->Width / scale, img->Height / scale, image1, image2);
}

// The image moved by the corner offsets (interpolated between the corners) and cropped.
static float* Shift(const float* image, int width, int height, const Coordinates* c)
{
    if (!image) return nullptr;
    int w = std::max(0, width - c->Left - c->Right), h = std::max(0, height - c->Top - c->Bottom);
    float* out = new float[(size_t)w * h * 3];
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            float u = w > 1 ? (float)x / (w - 1) : 0, v = h > 1 ? (float)y / (h - 1) : 0;
            float dx = (1 - v) * ((1 - u) * c->X1 + u * c->X2) + v * ((1 - u) * c->X4 + u * c->X3);
            float dy = (1 - v) * ((1 - u) * c->Y1 + u * c->Y2) + v * ((1 - u) * c->Y4 + u * c->Y3);
            int sx = std::min(width - 1, std::max(0, (int)lroundf(x + c->Left + dx)));
            int sy = std::min(height - 1, std::max(0, (int)lroundf(y + c->Top + dy)));
            memcpy(out + ((size_t)y * w + x) * 3, image + ((size_t)sy * width + sx) * 3, 3 * sizeof(float));
        }
    return out;
}

API void LoaderRotateImage(UnsafeImage* img, Coordinates* c)
{
    float* image1 = Shift(img->Image1, img->Width, img->Height, c);
    float* image2 = Shift(img->Image2, img->Width, img->Height, c);
    SetImage(img, std::max(0, img->Width - c->Left - c->Right), std::max(0, img->Height - c->Top - c->Bottom), image1, image2);
}

static float* Selected(UnsafeImage* img, int selectedImage)
{
    return (selectedImage == 1 && img->Image2) ? img->Image2 : img->Image1;
}

// Writes or reads the selected image in a buffer file: the header, then per pixel `channels`
// values of T (RGB, or luminance for 1 channel) scaled by `scale`.
template <typename T>
static void CopyImage(UnsafeImage* img, int selectedImage, const char* fileName, int channels, float scale, bool to)
{
    float* image = Selected(img, selectedImage);
    FILE* f = fopen(fileName, to ? "r+b" : "rb");
    if (!f && to) f = fopen(fileName, "wb");
    if (!f || !image)
    {
        Fail(std::string("Cannot open ") + fileName);
        if (f) fclose(f);
        return;
    }
    size_t n = (size_t)img->Width * img->Height;
    std::vector<T> values(n * channels);
    MapHeader header = { img->Width, img->Height };
    if (to)
    {
        for (size_t i = 0; i < n; i++)
            for (int c = 0; c < channels; c++)
            {
                float v = channels == 1 ? Lum(image + i * 3) : image[i * 3 + c];
                values[i * channels + c] = (T)(sizeof(T) == 2 ? Clamp(v) * scale + 0.5f : v * scale);
            }
        fwrite(&header, sizeof(header), 1, f);
        fwrite(values.data(), sizeof(T), values.size(), f);
    }
    else if (fread(&header, sizeof(header), 1, f) == 1 && header.Width == img->Width && header.Height == img->Height
             && fread(values.data(), sizeof(T), values.size(), f) == values.size())
    {
        for (size_t i = 0; i < n; i++)
        {
            if (channels == 1)
            {
                // A new luminance keeps the pixel's colour.
                float old = Lum(image + i * 3), y = values[i] / scale;
                for (int c = 0; c < 3; c++) image[i * 3 + c] = old > 0 ? image[i * 3 + c] * y / old : y;
            }
            else
                for (int c = 0; c < 3; c++) image[i * 3 + c] = values[i * 3 + c] / scale;
        }
        if (image == img->Image1) img->Average1 = Mean(image, img->Width, img->Height);
        else img->Average2 = Mean(image, img->Width, img->Height);
    }
    else
        Fail(std::string("The buffer ") + fileName + " does not fit the image");
    fclose(f);
}

API void LoaderCopyImage(UnsafeImage* img, int sel, const char* file) { CopyImage<float>(img, sel, file, 3, 1, true); }
API void LoaderCopyImageFrom(UnsafeImage* img, int sel, const char* file) { CopyImage<float>(img, sel, file, 3, 1, false); }
API void LoaderCopyImageUS(UnsafeImage* img, int sel, const char* file) { CopyImage<unsigned short>(img, sel, file, 3, 65535, true); }
API void LoaderCopyImageFromUS(UnsafeImage* img, int sel, const char* file) { CopyImage<unsigned short>(img, sel, file, 3, 65535, false); }
API void LoaderCopyImageY(UnsafeImage* img, int sel, const char* file) { CopyImage<float>(img, sel, file, 1, 1, true); }
API void LoaderCopyImageYFrom(UnsafeImage* img, int sel, const char* file) { CopyImage<float>(img, sel, file, 1, 1, false); }

// ---------------------------------------------------------------------------------------------
// Align and deghosting

struct Plane
{
    int Width, Height;
    std::vector<float> Values;
    float Median;
};

static Plane Half(const Plane& p)
{
    Plane h{ p.Width / 2, p.Height / 2, {}, 0 };
    h.Values.resize((size_t)h.Width * h.Height);
    for (int y = 0; y < h.Height; y++)
        for (int x = 0; x < h.Width; x++)
        {
            const float* a = &p.Values[(size_t)(2 * y) * p.Width + 2 * x];
            h.Values[(size_t)y * h.Width + x] = (a[0] + a[1] + a[p.Width] + a[p.Width + 1]) / 4;
        }
    return h;
}

static void SetMedian(Plane& p)
{
    std::vector<float> copy(p.Values);
    std::nth_element(copy.begin(), copy.begin() + copy.size() / 2, copy.end());
    p.Median = copy.empty() ? 0 : copy[copy.size() / 2];
}

// The share of pixels, away from both medians, on different sides of them when b is moved by
// dx, dy: the median threshold bitmaps differ little for frames of different exposure.
static double Cost(const Plane& a, const Plane& b, int dx, int dy)
{
    const float tolerance = 0.01f;
    long count = 0, differ = 0;
    for (int y = std::max(0, -dy); y < std::min(a.Height, b.Height - dy); y++)
        for (int x = std::max(0, -dx); x < std::min(a.Width, b.Width - dx); x++)
        {
            float va = a.Values[(size_t)y * a.Width + x] - a.Median;
            float vb = b.Values[(size_t)(y + dy) * b.Width + x + dx] - b.Median;
            if (fabsf(va) < tolerance || fabsf(vb) < tolerance) continue;
            count++;
            if ((va > 0) != (vb > 0)) differ++;
        }
    return count ? (double)differ / count : 1;
}

static Plane ReadPlane(void* buffer)
{
    MapHeader* h = (MapHeader*)buffer;
    float* values = (float*)(h + 1);
    return Plane{ h->Width, h->Height, std::vector<float>(values, values + (size_t)h->Width * h->Height), 0 };
}

// Finds the translation of the second frame against the first, coarse to fine, adds it to the
// offsets (they add up along the frames) and writes the margins the offsets need.
API void Align(void* first, void* second, Coordinates* c, int)
{
    std::vector<Plane> a{ ReadPlane(first) }, b{ ReadPlane(second) };
    while (std::min(a.back().Width, a.back().Height) >= 64)
    {
        a.push_back(Half(a.back()));
        b.push_back(Half(b.back()));
    }

    int tx = 0, ty = 0;
    for (int level = (int)a.size() - 1; level >= 0; level--)
    {
        SetMedian(a[level]);
        SetMedian(b[level]);
        int range = level == (int)a.size() - 1 ? 4 : 1;
        int bx = tx, by = ty;
        double best = 2;
        for (int dy = -range; dy <= range; dy++)
            for (int dx = -range; dx <= range; dx++)
            {
                double cost = Cost(a[level], b[level], tx + dx, ty + dy) + 1e-6 * (abs(dx) + abs(dy));
                if (cost < best) { best = cost; bx = tx + dx; by = ty + dy; }
            }
        tx = bx;
        ty = by;
        if (level > 0) { tx *= 2; ty *= 2; }
        g_Status.Counter++;
    }

    c->X1 += tx; c->X2 += tx; c->X3 += tx; c->X4 += tx;
    c->Y1 += ty; c->Y2 += ty; c->Y3 += ty; c->Y4 += ty;
    c->Left = std::max(0, -c->X1);
    c->Right = std::max(0, c->X1);
    c->Top = std::max(0, -c->Y1);
    c->Bottom = std::max(0, c->Y1);
}

// Where the current frame, scaled to the previous frame's exposure, differs strongly from it
// (and neither is clipped), the current frame takes the scaled previous value. With negation the
// previous frame takes the scaled current value instead.
API void Deghosting(void* previous, void* current, int negation, int)
{
    MapHeader* h = (MapHeader*)previous;
    float* p = (float*)(h + 1);
    float* c = (float*)((MapHeader*)current + 1);
    size_t n = (size_t)h->Width * h->Height;

    double sp = 0, sc = 0;
    for (size_t i = 0; i < n; i++)
    {
        float lp = Lum(p + i * 3), lc = Lum(c + i * 3);
        if (lp > 0.05f && lp < 0.9f && lc > 0.05f && lc < 0.9f) { sp += lp; sc += lc; }
    }
    float k = (sp > 0 && sc > 0) ? (float)(sp / sc) : 1;

    for (size_t i = 0; i < n; i++)
    {
        float lp = Lum(p + i * 3), ls = Lum(c + i * 3) * k;
        if (lp > 0.9f || ls > 0.9f || lp < 0.02f || ls < 0.02f) continue;
        if (fabsf(ls - lp) > 0.3f * std::max(lp, ls) + 0.02f)
            for (int ch = 0; ch < 3; ch++)
            {
                if (negation) p[i * 3 + ch] = c[i * 3 + ch] * k;
                else c[i * 3 + ch] = p[i * 3 + ch] / k;
            }
    }
    g_Status.Counter += 23;
}

// ---------------------------------------------------------------------------------------------
// Merge

static Merge* MergeOf(StructHDR* hdr) { return hdr ? (Merge*)hdr->Data : nullptr; }

static StructHDR* NewStruct(int width, int height)
{
    return new StructHDR{ width, height, 1, NewBuffer(width, height), nullptr };
}

API void DeleteHDR(StructHDR** hdr)
{
    if (!hdr || !*hdr) return;
    delete MergeOf(*hdr);
    DeleteBuffer(&(*hdr)->Buffer);
    delete *hdr;
    *hdr = nullptr;
}

API void NewHDR(int width, int height, int left, int right, int top, int bottom, int dng, int raw, int single, int panorama, StructHDR** hdr, int)
{
    DeleteHDR(hdr);
    int w = std::max(0, width - left - right), h = std::max(0, height - top - bottom);
    *hdr = NewStruct(w, h);
    Merge* m = new Merge();
    m->Left = left;
    m->Top = top;
    m->InputWidth = width;
    m->Raw = raw || dng;
    m->Single = single;
    m->Panorama = panorama;
    m->Sum.assign((size_t)w * h * 3, 0);
    m->Weight.assign((size_t)w * h, 0);
    (*hdr)->Data = m;
}

// Values of 8 and 16-bit frames are gamma encoded; RAW values are taken as they are.
static float Linear(const Merge* m, float v) { return m->Raw ? v : powf(std::max(v, 0.f), 2.2f); }

static const float* Frame(StructHDR* hdr, void* buffer, int x, int y)
{
    Merge* m = MergeOf(hdr);
    return (const float*)((MapHeader*)buffer + 1) + ((size_t)(y + m->Top) * m->InputWidth + x + m->Left) * 3;
}

// Takes the frame's exposure: its mean linear luminance.
API void Step1(StructHDR** hdr, void* buffer)
{
    Merge* m = MergeOf(*hdr);
    double sum = 0;
    for (int y = 0; y < (*hdr)->Height; y++)
        for (int x = 0; x < (*hdr)->Width; x++)
        {
            const float* p = Frame(*hdr, buffer, x, y);
            float rgb[3] = { Linear(m, p[0]), Linear(m, p[1]), Linear(m, p[2]) };
            sum += Lum(rgb);
        }
    m->Exposures.push_back(std::max(sum / std::max(1, (*hdr)->Width * (*hdr)->Height), 1e-9));
}

// Adds the frame's values, normalised to the first frame's exposure and weighted towards the
// mid-tones.
API void Step2(StructHDR** hdr, void* buffer)
{
    Merge* m = MergeOf(*hdr);
    if (m->Step2Frame >= m->Exposures.size()) return;
    float scale = (float)(m->Exposures[0] / m->Exposures[m->Step2Frame++]);
    for (int y = 0; y < (*hdr)->Height; y++)
        for (int x = 0; x < (*hdr)->Width; x++)
        {
            const float* p = Frame(*hdr, buffer, x, y);
            float l = Clamp(Lum(p));
            float w = 1 - powf(fabsf(2 * l - 1), 4) + 1e-4f;
            size_t i = (size_t)y * (*hdr)->Width + x;
            for (int c = 0; c < 3; c++) m->Sum[i * 3 + c] += w * Linear(m, p[c]) * scale;
            m->Weight[i] += w;
        }
}

// Tone maps the merged radiance with L/(1+L) around its log-average, or in panorama mode around
// a fixed key, into the full-size buffer.
API void Step3(StructHDR** hdr)
{
    Merge* m = MergeOf(*hdr);
    int w = (*hdr)->Width, h = (*hdr)->Height;
    size_t n = (size_t)w * h;
    View* v = ViewOf((*hdr)->Buffer);

    double logSum = 0;
    for (size_t i = 0; i < n; i++)
    {
        for (int c = 0; c < 3; c++) v->Source[i * 3 + c] = m->Weight[i] > 0 ? m->Sum[i * 3 + c] / m->Weight[i] : 0;
        logSum += log(1e-6 + Lum(&v->Source[i * 3]));
    }
    float key = m->Panorama ? PanoramaKey : n ? (float)exp(logSum / n) : 1;

    int total = (int)((w + h) * (8.95f + 0.3f * h / std::max(w, 1)));
    for (int y = 0; y < h; y++)
    {
        for (int x = 0; x < w; x++)
        {
            float* p = &v->Source[((size_t)y * w + x) * 3];
            float l = Lum(p), scaled = 0.18f * l / key;
            float ratio = l > 0 ? scaled / (1 + scaled) / l : 0;
            for (int c = 0; c < 3; c++) p[c] = powf(Clamp(p[c] * ratio), 1 / 2.2f);
        }
        g_Status.Counter = (int)((long long)total * (y + 1) / h);
    }
    v->Output = v->Source;
    delete m;
    (*hdr)->Data = nullptr;
}

// Applies an EXIF orientation (2 to 8) to `channels` planes of values.
static std::vector<float> Orient(const std::vector<float>& in, int w, int h, int channels, int rotate)
{
    std::vector<float> out(in.size());
    bool swap = rotate >= 5;
    int ow = swap ? h : w, oh = swap ? w : h;
    size_t plane = (size_t)w * h;
    for (int y = 0; y < oh; y++)
        for (int x = 0; x < ow; x++)
        {
            int sx = x, sy = y;
            switch (rotate)
            {
                case 2: sx = w - 1 - x; break;
                case 3: sx = w - 1 - x; sy = h - 1 - y; break;
                case 4: sy = h - 1 - y; break;
                case 5: sx = y; sy = x; break;
                case 6: sx = y; sy = h - 1 - x; break;
                case 7: sx = w - 1 - y; sy = h - 1 - x; break;
                case 8: sx = w - 1 - y; sy = x; break;
            }
            for (int c = 0; c < channels; c++)
            {
                if (channels == 3) out[((size_t)y * ow + x) * 3 + c] = in[((size_t)sy * w + sx) * 3 + c];
                else out[c * plane + (size_t)y * ow + x] = in[c * plane + (size_t)sy * w + sx];
            }
        }
    return out;
}

API void RotateHDR(StructHDR** hdr, int rotate, int)
{
    if (!*hdr || rotate < 2 || rotate > 8) return;
    int w = (*hdr)->Width, h = (*hdr)->Height;
    View* v = ViewOf((*hdr)->Buffer);
    v->Source = Orient(v->Source, w, h, 3, rotate);
    v->Output = Orient(v->Output, w, h, 3, rotate);
    v->Mask = Orient(v->Mask, w, h, Layers, rotate);
    if (rotate >= 5) std::swap((*hdr)->Width, (*hdr)->Height);
    (*hdr)->Buffer->Width = (*hdr)->Width;
    (*hdr)->Buffer->Height = (*hdr)->Height;
}

static void CreateFrom(const float* data, int width, int height, StructHDR** hdr)
{
    DeleteHDR(hdr);
    *hdr = NewStruct(width, height);
    View* v = ViewOf((*hdr)->Buffer);
    if (data) std::copy(data, data + v->Source.size(), v->Source.begin());
    v->Output = v->Source;
}

API void CreateHDR(BufferHDR* buffer, int width, int height, StructHDR** hdr, int)
{
    View* v = ViewOf(buffer);
    CreateFrom(v && v->Source.size() >= (size_t)width * height * 3 ? v->Source.data() : nullptr, width, height, hdr);
}

API void CreateHDRFromFile(float* data, int width, int height, StructHDR** hdr, int) { CreateFrom(data, width, height, hdr); }

// ---------------------------------------------------------------------------------------------
// View

API void NewBufferHDR(BufferHDR** buffer, int width, int height)
{
    DeleteBuffer(buffer);
    *buffer = NewBuffer(width, height);
}

API void DeleteBufferHDR(BufferHDR** buffer) { DeleteBuffer(buffer); }

// Samples the HDR's values (the RGB source when `source`, and the mask layers from `first` to
// `last`) into the buffer at its position and scale: the mean of the pixels that each buffer
// pixel covers. Returns the area of the buffer that the HDR covers.
static void Sample(StructHDR* hdr, BufferHDR* buffer, bool source, int first, int last, int* area)
{
    View* from = ViewOf(hdr->Buffer);
    View* to = ViewOf(buffer);
    int W = hdr->Width, H = hdr->Height, w = buffer->Width, h = buffer->Height;
    size_t plane = (size_t)W * H, toPlane = (size_t)w * h;
    std::vector<int> x0(w), x1(w);
    int left = w, right = 0, top = h, bottom = 0;
    for (int i = 0; i < w; i++)
    {
        x0[i] = std::max(0, (int)floorf(to->X + i / to->Scale));
        x1[i] = std::min(W, std::max((int)floorf(to->X + i / to->Scale) + 1, (int)floorf(to->X + (i + 1) / to->Scale)));
    }
    for (int j = 0; j < h; j++)
    {
        int y0 = std::max(0, (int)floorf(to->Y + j / to->Scale));
        int y1 = std::min(H, std::max((int)floorf(to->Y + j / to->Scale) + 1, (int)floorf(to->Y + (j + 1) / to->Scale)));
        for (int i = 0; i < w; i++)
        {
            size_t d = (size_t)j * w + i;
            int count = std::max(0, x1[i] - x0[i]) * std::max(0, y1 - y0);
            if (count > 0)
            {
                left = std::min(left, i); right = std::max(right, i + 1);
                top = std::min(top, j); bottom = std::max(bottom, j + 1);
            }
            float sum[3 + Layers] = { 0 };
            for (int y = y0; y < y1; y++)
                for (int x = x0[i]; x < x1[i]; x++)
                {
                    size_t s = (size_t)y * W + x;
                    if (source) for (int c = 0; c < 3; c++) sum[c] += from->Source[s * 3 + c];
                    for (int l = first; l <= last; l++) sum[3 + l] += from->Mask[l * plane + s];
                }
            if (source) for (int c = 0; c < 3; c++) to->Source[d * 3 + c] = count ? sum[c] / count : 0;
            for (int l = first; l <= last; l++) to->Mask[l * toPlane + d] = count ? sum[3 + l] / count : 0;
        }
    }
    if (area)
    {
        area[0] = right > left ? left : 0;
        area[1] = bottom > top ? top : 0;
        area[2] = std::max(0, right - left);
        area[3] = std::max(0, bottom - top);
    }
}

API void UpdatePosition(StructHDR** hdr, int x, int y, int width, int height, float scale, BufferHDR** buffer,
                        int* rx, int* ry, int* rw, int* rh, int positionChanged, int scaleChanged, int)
{
    if (!*buffer || (*buffer)->Width != width || (*buffer)->Height != height) NewBufferHDR(buffer, width, height);
    View* v = ViewOf(*buffer);
    // An unmoved view keeps what it sampled: only its parameters are applied again.
    if (positionChanged || scaleChanged || !v->Sampled)
    {
        v->X = (float)x;
        v->Y = (float)y;
        v->Scale = scale > 0 ? scale : 1;
        Sample(*hdr, *buffer, true, 0, Layers - 1, v->Area);
        v->Sampled = true;
    }
    *rx = v->Area[0]; *ry = v->Area[1]; *rw = v->Area[2]; *rh = v->Area[3];
}

static float Table(const float* table, int hue) { return table ? table[hue] : 0; }

static float CurveValue(const int* table, float v)
{
    if (!table) return v;
    float x = Clamp(v) * 255;
    int i = std::min(254, (int)x);
    return (table[i] + (table[i + 1] - table[i]) * (x - i)) / 255;
}

static float Hue(const float* p)
{
    float max = std::max(p[0], std::max(p[1], p[2])), min = std::min(p[0], std::min(p[1], p[2]));
    if (max <= min) return 0;
    float h = max == p[0] ? (p[1] - p[2]) / (max - min) : max == p[1] ? 2 + (p[2] - p[0]) / (max - min) : 4 + (p[0] - p[1]) / (max - min);
    h *= 60;
    return h < 0 ? h + 360 : h;
}

// Turns the colour around the grey axis.
static void RotateHue(float* p, float degrees)
{
    float a = degrees * (float)M_PI / 180, cosA = cosf(a), sinA = sinf(a) * sqrtf(1 / 3.f), k = (1 - cosA) / 3;
    float r = p[0], g = p[1], b = p[2];
    p[0] = r * (cosA + k) + g * (k - sinA) + b * (k + sinA);
    p[1] = r * (k + sinA) + g * (cosA + k) + b * (k - sinA);
    p[2] = r * (k - sinA) + g * (k + sinA) + b * (cosA + k);
}

// One pixel through one parameter set: white balance (the lights' towards the bright pixels),
// the per-hue hue, saturation and brightness tables (amounts in percent, hue in degrees), then
// the tone curves.
static void Process(const ImageParameters& ip, float* p)
{
    float t = Clamp(Lum(p));
    p[0] *= ip.WhiteBalanceR * (1 - t) + ip.LightsWhiteBalanceR * t;
    p[1] *= ip.WhiteBalanceG * (1 - t) + ip.LightsWhiteBalanceG * t;
    p[2] *= ip.WhiteBalanceB * (1 - t) + ip.LightsWhiteBalanceB * t;

    int hue = (int)Hue(p) % 360;
    float shift = Table(ip.HueTable, hue) * (1 - t) + Table(ip.LightsHueTable, hue) * t + ip.ColorHue * (1 - t) + ip.ColorLightsHue * t;
    if (shift != 0) RotateHue(p, shift);
    float saturation = 1 + (Table(ip.SaturationTable, hue) * (1 - t) + Table(ip.LightsSaturationTable, hue) * t) / 100;
    float brightness = 1 + (Table(ip.BrightnessTable, hue) * (1 - t) + Table(ip.LightsBrightnessTable, hue) * t) / 100;
    float l = Lum(p);
    for (int c = 0; c < 3; c++) p[c] = (l + (p[c] - l) * saturation) * brightness;

    for (int c = 0; c < 3; c++) p[c] = CurveValue(ip.CurveTable, p[c]);
    p[0] = CurveValue(ip.CurveTableR, p[0]);
    p[1] = CurveValue(ip.CurveTableG, p[1]);
    p[2] = CurveValue(ip.CurveTableB, p[2]);
}

// A pixel through the main set, then through each of the first maskNumber mask sets whose
// layer (MaskNumber, from 1) it lies in, weighted by the layer.
static void ProcessPixel(const ImageParameters& ip, const ImageParameters* masks, int maskNumber, const View* v, size_t i, float* p)
{
    size_t plane = v->Source.size() / 3;
    for (int c = 0; c < 3; c++) p[c] = v->Source[i * 3 + c];
    Process(ip, p);
    for (int k = 0; k < std::min(maskNumber, Layers); k++)
    {
        int layer = masks[k].MaskNumber;
        if (layer < 1 || layer > Layers) continue;
        float w = v->Mask[(layer - 1) * plane + i];
        if (w <= 0) continue;
        float q[3] = { p[0], p[1], p[2] };
        Process(masks[k], q);
        for (int c = 0; c < 3; c++) p[c] = p[c] * (1 - w) + q[c] * w;
    }
}

API void UpdateParameters(BufferHDR** buffer, ImageParameters ip, ImageParameters m1, ImageParameters m2, ImageParameters m3,
                          ImageParameters m4, ImageParameters m5, ImageParameters m6, ImageParameters m7, ImageParameters m8,
                          ImageParameters m9, int maskNumber, int)
{
    View* v = ViewOf(*buffer);
    if (!v) return;
    const ImageParameters masks[Layers] = { m1, m2, m3, m4, m5, m6, m7, m8, m9 };
    for (size_t i = 0, n = v->Source.size() / 3; i < n; i++) ProcessPixel(ip, masks, maskNumber, v, i, &v->Output[i * 3]);
}

static unsigned char Byte(float v) { return (unsigned char)(Clamp(v) * 255 + 0.5f); }

// 24-bit rows in the order of GDI+ (blue, green, red).
API void UpdateBitmap(BufferHDR** buffer, unsigned char* bitmap, int stride, int)
{
    View* v = ViewOf(*buffer);
    if (!v) return;
    for (int y = 0; y < (*buffer)->Height; y++)
        for (int x = 0; x < (*buffer)->Width; x++)
        {
            const float* p = &v->Output[((size_t)y * (*buffer)->Width + x) * 3];
            unsigned char* d = bitmap + (size_t)y * stride + x * 3;
            d[0] = Byte(p[2]); d[1] = Byte(p[1]); d[2] = Byte(p[0]);
        }
}

API void UpdateBitmapMask(BufferHDR** buffer, unsigned char* bitmap, int stride, int layer, int)
{
    View* v = ViewOf(*buffer);
    if (!v || layer < 1 || layer > Layers) return;
    size_t plane = (size_t)(*buffer)->Width * (*buffer)->Height;
    for (int y = 0; y < (*buffer)->Height; y++)
        for (int x = 0; x < (*buffer)->Width; x++)
            memset(bitmap + (size_t)y * stride + x * 3, Byte(v->Mask[(layer - 1) * plane + (size_t)y * (*buffer)->Width + x]), 3);
}

static size_t PixelIndex(const BufferHDR* b, int x, int y)
{
    return (size_t)std::min(std::max(y, 0), b->Height - 1) * b->Width + std::min(std::max(x, 0), b->Width - 1);
}

API void GetWhiteColor(BufferHDR** buffer, int x, int y, float* r, float* g, float* b)
{
    View* v = ViewOf(*buffer);
    *r = *g = *b = 0;
    if (!v || (*buffer)->Width <= 0 || (*buffer)->Height <= 0) return;
    const float* p = &v->Source[PixelIndex(*buffer, x, y) * 3];
    *r = p[0]; *g = p[1]; *b = p[2];
}

API void GetColor(BufferHDR** buffer, int x, int y, float wbR, float wbG, float wbB, float lwbR, float lwbG, float lwbB,
                  float hue, float lightsHue, float* r, float* g, float* b)
{
    GetWhiteColor(buffer, x, y, r, g, b);
    ImageParameters ip = { wbR, wbG, wbB, lwbR, lwbG, lwbB, hue, lightsHue };
    float p[3] = { *r, *g, *b };
    Process(ip, p);
    *r = p[0]; *g = p[1]; *b = p[2];
}

API void GetMaskColor(StructHDR** hdr, int x, int y, ImageParameters ip, float* r, float* g, float* b)
{
    BufferHDR* full = (*hdr)->Buffer;
    float p[3] = { 0, 0, 0 };
    if (full->Width > 0 && full->Height > 0) ProcessPixel(ip, nullptr, 0, ViewOf(full), PixelIndex(full, x, y), p);
    *r = p[0]; *g = p[1]; *b = p[2];
}

// ---------------------------------------------------------------------------------------------
// Masks, painted on the HDR's full-size layers; the buffers sample them again.

static void Refresh(StructHDR* hdr, BufferHDR* buffer, BufferHDR* thumbnail, int first, int last)
{
    if (buffer) Sample(hdr, buffer, false, first, last, nullptr);
    if (thumbnail) Sample(hdr, thumbnail, false, first, last, nullptr);
}

// Paints weight w at pixel i of the layer (erases with avers); intelligent weighs it by how close
// the pixel, as it is shown, is to R,G,B.
static void Paint(StructHDR* hdr, size_t i, float w, int layer, const ImageParameters& ip, const ImageParameters* masks,
                  float R, float G, float B, int intelligent, int avers)
{
    View* v = ViewOf(hdr->Buffer);
    if (intelligent)
    {
        float p[3];
        ProcessPixel(ip, masks, Layers, v, i, p);
        float d2 = (p[0] - R) * (p[0] - R) + (p[1] - G) * (p[1] - G) + (p[2] - B) * (p[2] - B);
        w *= expf(-d2 / 0.02f);
    }
    float& m = v->Mask[(size_t)(layer - 1) * hdr->Width * hdr->Height + i];
    m = avers ? m * (1 - w) : std::max(m, w);
}

API void SetMask(StructHDR** hdr, BufferHDR*, BufferHDR*, int x1, int y1, int x2, int y2, ImageParameters ip,
                 ImageParameters m1, ImageParameters m2, ImageParameters m3, ImageParameters m4, ImageParameters m5,
                 ImageParameters m6, ImageParameters m7, ImageParameters m8, ImageParameters m9,
                 float R, float G, float B, int radius, int layer, int intelligent, int avers)
{
    if (!*hdr || layer < 1 || layer > Layers) return;
    const ImageParameters masks[Layers] = { m1, m2, m3, m4, m5, m6, m7, m8, m9 };
    float r = (float)std::max(radius, 1);
    float dx = (float)(x2 - x1), dy = (float)(y2 - y1), length2 = dx * dx + dy * dy;
    for (int y = std::max(0, std::min(y1, y2) - (int)r); y <= std::min((*hdr)->Height - 1, std::max(y1, y2) + (int)r); y++)
        for (int x = std::max(0, std::min(x1, x2) - (int)r); x <= std::min((*hdr)->Width - 1, std::max(x1, x2) + (int)r); x++)
        {
            float t = length2 > 0 ? Clamp(((x - x1) * dx + (y - y1) * dy) / length2) : 0;
            float ex = x - (x1 + t * dx), ey = y - (y1 + t * dy), d = sqrtf(ex * ex + ey * ey);
            if (d > r) continue;
            Paint(*hdr, (size_t)y * (*hdr)->Width + x, Clamp(2 * (1 - d / r)), layer, ip, masks, R, G, B, intelligent, avers);
        }
}

API void FillMask(StructHDR** hdr, BufferHDR*, BufferHDR*, ImageParameters ip,
                  ImageParameters m1, ImageParameters m2, ImageParameters m3, ImageParameters m4, ImageParameters m5,
                  ImageParameters m6, ImageParameters m7, ImageParameters m8, ImageParameters m9,
                  float R, float G, float B, int layer, int intelligent, int avers)
{
    if (!*hdr || layer < 1 || layer > Layers) return;
    const ImageParameters masks[Layers] = { m1, m2, m3, m4, m5, m6, m7, m8, m9 };
    for (size_t i = 0, n = (size_t)(*hdr)->Width * (*hdr)->Height; i < n; i++) Paint(*hdr, i, 1, layer, ip, masks, R, G, B, intelligent, avers);
}

static float* LayerOf(StructHDR* hdr, int layer)
{
    return &ViewOf(hdr->Buffer)->Mask[(size_t)(layer - 1) * hdr->Width * hdr->Height];
}

API void InvertMask(StructHDR** hdr, BufferHDR* buffer, BufferHDR* thumbnail, int layer)
{
    if (!*hdr || layer < 1 || layer > Layers) return;
    float* m = LayerOf(*hdr, layer);
    for (size_t i = 0, n = (size_t)(*hdr)->Width * (*hdr)->Height; i < n; i++) m[i] = 1 - m[i];
    Refresh(*hdr, buffer, thumbnail, layer - 1, layer - 1);
}

API void ClearMask(StructHDR** hdr, BufferHDR* buffer, BufferHDR* thumbnail, int layer)
{
    if (!*hdr || layer < 1 || layer > Layers) return;
    std::fill(LayerOf(*hdr, layer), LayerOf(*hdr, layer) + (size_t)(*hdr)->Width * (*hdr)->Height, 0.f);
    Refresh(*hdr, buffer, thumbnail, layer - 1, layer - 1);
}

API void ClearMasks(StructHDR** hdr, BufferHDR* buffer, BufferHDR* thumbnail)
{
    if (!*hdr) return;
    std::vector<float>& mask = ViewOf((*hdr)->Buffer)->Mask;
    std::fill(mask.begin(), mask.end(), 0.f);
    Refresh(*hdr, buffer, thumbnail, 0, Layers - 1);
}

API void CopyMask(StructHDR** hdr, BufferHDR* buffer, BufferHDR* thumbnail, int srcLayer, int dstLayer)
{
    if (!*hdr || srcLayer < 1 || srcLayer > Layers || dstLayer < 1 || dstLayer > Layers) return;
    std::copy(LayerOf(*hdr, srcLayer), LayerOf(*hdr, srcLayer) + (size_t)(*hdr)->Width * (*hdr)->Height, LayerOf(*hdr, dstLayer));
    Refresh(*hdr, buffer, thumbnail, dstLayer - 1, dstLayer - 1);
}

API void UpdateMask(StructHDR** hdr, BufferHDR* buffer, BufferHDR* thumbnail, int layer)
{
    if (!*hdr || layer < 1 || layer > Layers) return;
    Refresh(*hdr, buffer, thumbnail, layer - 1, layer - 1);
}

// ---------------------------------------------------------------------------------------------
// HDR files: width x height RGB floats in a file of the temp folder, mapped into memory.

static void* MapHDRFile(const char* name, int width, int height, bool create)
{
    std::string path = TempPath(name);
    size_t size = (size_t)width * height * 3 * sizeof(float);
    int fd = open(path.c_str(), create ? O_RDWR | O_CREAT | O_TRUNC : O_RDWR, 0600);
    if (fd < 0 || (create && ftruncate(fd, (off_t)size) != 0))
    {
        Fail("Cannot open " + path);
        if (fd >= 0) close(fd);
        return nullptr;
    }
    void* p = mmap(nullptr, std::max(size, (size_t)1), PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    close(fd);
    if (p == MAP_FAILED)
    {
        Fail("Cannot map " + path);
        return nullptr;
    }
    g_HDRFiles[p] = std::max(size, (size_t)1);
    return p;
}

API void* CreateHDRFile(const char* name, int width, int height) { return MapHDRFile(name, width, height, true); }
API void* OpenHDRFile(const char* name, int width, int height) { return MapHDRFile(name, width, height, false); }

API void CloseHDRFile(void* file)
{
    auto it = g_HDRFiles.find(file);
    if (it == g_HDRFiles.end()) return;
    munmap(file, it->second);
    g_HDRFiles.erase(it);
}

API void CopyToHDRFile(BufferHDR* buffer, float* file)
{
    View* v = ViewOf(buffer);
    if (v && file) std::copy(v->Source.begin(), v->Source.end(), file);
}

API void CopyFromHDRFile(float* file, BufferHDR* buffer)
{
    View* v = ViewOf(buffer);
    if (v && file) std::copy(file, file + v->Source.size(), v->Source.begin());
}

// ---------------------------------------------------------------------------------------------
// Output, with the watermark bitmap (24-bit, blue, green, red) that HDRManager draws: its red
// background leaves a pixel as it is; red below 255 darkens it by that share, green and blue
// above 0 lighten it by that share.

static float Watermark(float v, const unsigned char* wm)
{
    v = Clamp(v) * (wm[2] / 255.f);
    return v + (1 - v) * ((wm[0] + wm[1]) / 510.f);
}

// The buffer's values in the destination profile: when the two profiles differ, converted from
// the source profile into `converted`; else, or when a profile cannot be read, the buffer's own.
static const float* Converted(const View* v, std::vector<float>& converted)
{
    if (g_SourceProfile.empty() || g_DestinationProfile.empty() || g_SourceProfile == g_DestinationProfile) return v->Output.data();
    converted = v->Output;
    cmsHPROFILE source = cmsOpenProfileFromMem(g_SourceProfile.data(), (cmsUInt32Number)g_SourceProfile.size());
    cmsHPROFILE destination = cmsOpenProfileFromMem(g_DestinationProfile.data(), (cmsUInt32Number)g_DestinationProfile.size());
    cmsHTRANSFORM transform = source && destination ? cmsCreateTransform(source, TYPE_RGB_FLT, destination, TYPE_RGB_FLT, INTENT_PERCEPTUAL, 0) : nullptr;
    if (transform)
    {
        cmsDoTransform(transform, converted.data(), converted.data(), (cmsUInt32Number)(converted.size() / 3));
        cmsDeleteTransform(transform);
    }
    if (source) cmsCloseProfile(source);
    if (destination) cmsCloseProfile(destination);
    return converted.data();
}

API void WriteBitmapW8(BufferHDR** buffer, unsigned char* bitmap, int stride, unsigned char* watermark, int watermarkStride, int)
{
    std::vector<float> converted;
    const float* values = Converted(ViewOf(*buffer), converted);
    for (int y = 0; y < (*buffer)->Height; y++)
        for (int x = 0; x < (*buffer)->Width; x++)
        {
            const float* p = &values[((size_t)y * (*buffer)->Width + x) * 3];
            const unsigned char* wm = watermark + (size_t)y * watermarkStride + x * 3;
            unsigned char* d = bitmap + (size_t)y * stride + x * 3;
            for (int c = 0; c < 3; c++) d[c] = Byte(Watermark(p[2 - c], wm));
        }
}

API void CreateTiffImage(TiffImage* tiff, int width, int height)
{
    tiff->Width = width;
    tiff->Height = height;
    tiff->Frame = new unsigned short[(size_t)width * height * 3];
}

// 48-bit rows (red, green, blue) of the buffer, with the watermark.
API void GetTiffFrameW1(BufferHDR* buffer, TiffImage* tiff, unsigned char* watermark, int watermarkStride)
{
    std::vector<float> converted;
    const float* values = Converted(ViewOf(buffer), converted);
    for (int y = 0; y < std::min(buffer->Height, tiff->Height); y++)
        for (int x = 0; x < std::min(buffer->Width, tiff->Width); x++)
            for (int c = 0; c < 3; c++)
                tiff->Frame[((size_t)y * tiff->Width + x) * 3 + c] = (unsigned short)(Watermark(values[((size_t)y * buffer->Width + x) * 3 + c],
                    watermark + (size_t)y * watermarkStride + x * 3) * 65535 + 0.5f);
}

API void DeleteTiffImage(TiffImage* tiff)
{
    delete[] tiff->Frame;
    tiff->Frame = nullptr;
}

// A new source profile drops the destination of an earlier save: nothing is converted until
// SetDestinationProfile names one.
API void SetColorProfile(const unsigned char* profile, int size)
{
    g_SourceProfile.assign(profile, profile + size);
    g_DestinationProfile.clear();
}

API void SetDestinationProfile(const unsigned char* source, int sourceSize, const unsigned char* destination, int destinationSize)
{
    g_SourceProfile.assign(source, source + sourceSize);
    g_DestinationProfile.assign(destination, destination + destinationSize);
}
