/*
 * Declares the structures shared with the native engine and its entry points. Sequential layout
 * keeps each field in the order the native side reads it. The imports cover loading exposures into
 * UnsafeImage, aligning and deghosting them, building a StructHDR, rendering it into BufferHDR
 * buffers for display, masks and output, and setting colour profiles. Many calls take a pointer to
 * a pointer, so the engine can allocate, replace or clear the object that the caller's field
 * points at. For example, NewThumbnailBuffer deletes and re-creates the thumbnail buffer through
 * its field's address.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WELLEVIK
{
    /// <summary>
    /// The engine's status block, one for the process. Abort and Counter belong to the callers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct StatusOperation
    {
        public int Version;
        /// <summary>
        /// LoadBRIVAVIK writes 3 here when a project file cannot be loaded.
        /// </summary>
        public int Abort;
        public int Counter;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct BufferHDR
    {
        /// <summary>
        /// NewBufferHDR receives these sizes; a thumbnail buffer gets the size of the fitted
        /// rectangle.
        /// </summary>
        public int Width;
        public int Height;
        /// <summary>
        /// The engine's own data of the buffer.
        /// </summary>
        public void* Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct StructHDR
    {
        /// <summary>
        /// NewThumbnailBuffer reads these as the full size of the HDR when fitting the thumbnail.
        /// </summary>
        public int Width;
        public int Height;
        public float Scale;
        /// <summary>
        /// The full-size buffer that saving renders.
        /// </summary>
        public BufferHDR* Buffer;
        /// <summary>
        /// The engine's own merge data.
        /// </summary>
        public void* Data;
    }

    /// <summary>
    /// The image a loader process holds: one or, for RAW, two exposures.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct UnsafeImage
    {
        public int Width;
        public int Height;
        /// <summary>
        /// Each average belongs to the exposure pointer with the same number.
        /// </summary>
        public float Average1;
        public float Average2;
        public float* Image1;
        /// <summary>
        /// Second exposure; LoaderCreateImage16 takes two sources, each with its own size.
        /// </summary>
        public float* Image2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct TiffImage
    {
        public int Width;
        public int Height;
        /// <summary>
        /// Made by CreateTiffImage, filled by GetTiffFrameW1 and released by DeleteTiffImage.
        /// </summary>
        public ushort* Frame;
    }

    /// <summary>
    /// An alignment: the offsets of the four corners and the crop on each side.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Coordinates
    {
        /// <summary>
        /// Align writes this structure and LoaderRotateImage reads it; Serializable lets it be
        /// stored with the binary serializer.
        /// </summary>
        public int X1;
        public int Y1;
        public int X2;
        public int Y2;
        public int X3;
        public int Y3;
        public int X4;
        public int Y4;
        /// <summary>
        /// The four crops correspond to the left, right, top and bottom arguments of NewHDR.
        /// </summary>
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
    }

    /// <summary>
    /// Passed by value to the engine, so the structure itself is copied. The tables below point to
    /// caller memory, which must stay allocated and unmoved while a call uses it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ImageParameters
    {
        public float WhiteBalanceR;
        public float WhiteBalanceG;
        public float WhiteBalanceB;
        public float LightsWhiteBalanceR;
        public float LightsWhiteBalanceG;
        public float LightsWhiteBalanceB;
        public float ColorHue;
        public float ColorLightsHue;
        /// <summary>
        /// The layer of a mask's parameters; 0 for a set that applies to no layer.
        /// </summary>
        public int MaskNumber;
        /// <summary>
        /// The nine float tables and the four int curve tables are separate arrays; none is
        /// embedded in the structure.
        /// </summary>
        public float* BrightnessTable;
        public float* MicrodetailsTable;
        public float* MicrocontrastTable;
        public float* SaturationTable;
        public float* HueTable;
        public float* LightsBrightnessTable;
        public float* LightsMicrodetailsTable;
        public float* LightsSaturationTable;
        public float* LightsHueTable;
        public int* CurveTable;
        public int* CurveTableR;
        public int* CurveTableG;
        public int* CurveTableB;
    }

    /// <summary>
    /// The product's native engine. Booleans travel as 4-byte integers.
    /// </summary>
    public static unsafe class HDREngine
    {
        /// <summary>
        /// Every import names this one file, so the library is located at the first call and a
        /// change here moves all entry points.
        /// </summary>
        private const string Dll = "HDREngine.dll";

        /// <summary>
        /// Writes the address of the process's single status block into the caller's pointer; Abort
        /// and Counter are read and written there directly.
        /// </summary>
        [DllImport(Dll)] public static extern void GetStatusPointer(StatusOperation** status);
        /// <summary>
        /// With no CharSet given, the StringBuilder marshals as an ANSI buffer, and the engine can
        /// write no more than its capacity; the string parameters below marshal the same way.
        /// </summary>
        [DllImport(Dll)] public static extern void GetException(StringBuilder message);
        /// <summary>
        /// Opening must use the name given at creation, and only creation takes a thread count.
        /// </summary>
        [DllImport(Dll)] public static extern void CreateStaticBuffers(string name, int threads);
        [DllImport(Dll)] public static extern void OpenStaticBuffers(string name);

        /// <summary>
        /// Each variant reads pixel data in the layout its name gives and fills the caller's
        /// UnsafeImage.
        /// </summary>
        [DllImport(Dll)] public static extern void LoaderCreateImageBgr24(IntPtr data, int width, int height, UnsafeImage* image);
        [DllImport(Dll)] public static extern void LoaderCreateImageBgr32(IntPtr data, int width, int height, UnsafeImage* image);
        [DllImport(Dll)] public static extern void LoaderCreateImageRgb24(IntPtr data, int width, int height, UnsafeImage* image);
        [DllImport(Dll)] public static extern void LoaderCreateImageRgb48(IntPtr data, int width, int height, UnsafeImage* image);
        [DllImport(Dll)] public static extern void LoaderCreateImageRgb64(IntPtr data, int width, int height, UnsafeImage* image);
        [DllImport(Dll)] public static extern void LoaderCreateImageRgb128(IntPtr data, int width, int height, UnsafeImage* image);
        [DllImport(Dll)] public static extern void LoaderCreateImageGray8(IntPtr data, int width, int height, UnsafeImage* image);
        [DllImport(Dll)] public static extern void LoaderCreateImageGray16(IntPtr data, int width, int height, UnsafeImage* image);
        /// <summary>
        /// The only loader that takes a stride, for layouts that none of the named variants covers.
        /// </summary>
        [DllImport(Dll)] public static extern void LoaderCreateOtherImage(IntPtr data, int width, int height, int stride, UnsafeImage* image);
        [DllImport(Dll)] public static extern void LoaderCreateImage16(void* data1, int width1, int height1, void* data2, int width2, int height2, UnsafeImage* image);
        /// <summary>
        /// Both return a handle to one exposure of the file, which LoaderCreateImage32 turns into
        /// an UnsafeImage.
        /// </summary>
        [DllImport(Dll)] public static extern IntPtr GetExposureFromHdrFile(string fileName, int exposure);
        [DllImport(Dll)] public static extern IntPtr GetExposureFromExrFile(string fileName, int exposure);
        [DllImport(Dll)] public static extern void LoaderCreateImage32(IntPtr exposure, UnsafeImage* image);
        [DllImport(Dll)] public static extern void LoaderResizeImage(UnsafeImage* image, int scale);
        /// <summary>
        /// Takes the Coordinates that Align produced for this exposure.
        /// </summary>
        [DllImport(Dll)] public static extern void LoaderRotateImage(UnsafeImage* image, Coordinates* coordinates);
        /// <summary>
        /// These calls come in pairs: one form writes the selected image to fileName and the "From"
        /// form reads it back.
        /// </summary>
        [DllImport(Dll)] public static extern void LoaderCopyImage(UnsafeImage* image, int selectedImage, string fileName);
        [DllImport(Dll)] public static extern void LoaderCopyImageFrom(UnsafeImage* image, int selectedImage, string fileName);
        [DllImport(Dll)] public static extern void LoaderCopyImageUS(UnsafeImage* image, int selectedImage, string fileName);
        [DllImport(Dll)] public static extern void LoaderCopyImageFromUS(UnsafeImage* image, int selectedImage, string fileName);
        [DllImport(Dll)] public static extern void LoaderCopyImageY(UnsafeImage* image, int selectedImage, string fileName);
        [DllImport(Dll)] public static extern void LoaderCopyImageYFrom(UnsafeImage* image, int selectedImage, string fileName);

        /// <summary>
        /// Compares two prepared exposures and writes the corner offsets and crops into
        /// coordinates.
        /// </summary>
        [DllImport(Dll)] public static extern void Align(IntPtr first, IntPtr second, Coordinates* coordinates, int threads);
        [DllImport(Dll)] public static extern void Deghosting(IntPtr previous, IntPtr current, bool negation, int threads);

        /// <summary>
        /// The four crop arguments take Coordinates.Left, Right, Top and Bottom. The new StructHDR
        /// pointer is written through hdr, and the bools marshal as 4-byte integers.
        /// </summary>
        [DllImport(Dll)] public static extern void NewHDR(int width, int height, int left, int right, int top, int bottom, bool dng, bool raw, bool single, bool panorama, StructHDR** hdr, int threads);
        /// <summary>
        /// Step1 and Step2 take a buffer and Step3 does not; all three work on the same StructHDR.
        /// </summary>
        [DllImport(Dll)] public static extern void Step1(StructHDR** hdr, IntPtr buffer);
        [DllImport(Dll)] public static extern void Step2(StructHDR** hdr, IntPtr buffer);
        [DllImport(Dll)] public static extern void Step3(StructHDR** hdr);
        [DllImport(Dll)] public static extern void RotateHDR(StructHDR** hdr, int rotate, int threads);
        /// <summary>
        /// Takes the field's address so the engine can release the structure through it.
        /// </summary>
        [DllImport(Dll)] public static extern void DeleteHDR(StructHDR** hdr);
        [DllImport(Dll)] public static extern void CreateHDR(BufferHDR* buffer, int width, int height, StructHDR** hdr, int threads);
        /// <summary>
        /// data holds width × height × 3 floats, the block that LoadBRIVAVIK rebuilds from a
        /// project file.
        /// </summary>
        [DllImport(Dll)] public static extern void CreateHDRFromFile(IntPtr data, int width, int height, StructHDR** hdr, int threads);

        /// <summary>
        /// NewThumbnailBuffer calls DeleteBufferHDR first, so an earlier buffer in the field is
        /// released before it is replaced.
        /// </summary>
        [DllImport(Dll)] public static extern void NewBufferHDR(BufferHDR** buffer, int width, int height);
        [DllImport(Dll)] public static extern void DeleteBufferHDR(BufferHDR** buffer);
        /// <summary>
        /// Renders a region of the HDR into the buffer at the given scale and returns the region
        /// actually used. NewThumbnailBuffer passes 0, 0, the thumbnail's size, thumbnail width ÷
        /// HDR width, and both change flags set.
        /// </summary>
        [DllImport(Dll)] public static extern void UpdatePosition(StructHDR** hdr, int x, int y, int width, int height, float scale, BufferHDR** buffer,
            int* resultX, int* resultY, int* resultWidth, int* resultHeight, bool positionChanged, bool scaleChanged, int threads);
        /// <summary>
        /// Every call carries the main parameters plus exactly nine mask sets, all passed by value.
        /// </summary>
        [DllImport(Dll)] public static extern void UpdateParameters(BufferHDR** buffer, ImageParameters parameters,
            ImageParameters mask1, ImageParameters mask2, ImageParameters mask3, ImageParameters mask4, ImageParameters mask5,
            ImageParameters mask6, ImageParameters mask7, ImageParameters mask8, ImageParameters mask9, int maskNumber, int threads);
        /// <summary>
        /// Writes rendered pixels into caller bitmap memory; stride is the row length in bytes and
        /// may exceed width × bytes per pixel.
        /// </summary>
        [DllImport(Dll)] public static extern void UpdateBitmap(BufferHDR** buffer, byte* bitmap, int stride, int threads);
        [DllImport(Dll)] public static extern void UpdateBitmapMask(BufferHDR** buffer, byte* bitmap, int stride, int layer, int threads);
        /// <summary>
        /// Reads the colour at x, y; r, g and b are output pointers.
        /// </summary>
        [DllImport(Dll)] public static extern void GetWhiteColor(BufferHDR** buffer, int x, int y, float* r, float* g, float* b);
        [DllImport(Dll)] public static extern void GetColor(BufferHDR** buffer, int x, int y, float whiteBalanceR, float whiteBalanceG, float whiteBalanceB,
            float lightsWhiteBalanceR, float lightsWhiteBalanceG, float lightsWhiteBalanceB, float hue, float lightsHue, float* r, float* g, float* b);
        [DllImport(Dll)] public static extern void GetMaskColor(StructHDR** hdr, int x, int y, ImageParameters parameters, float* r, float* g, float* b);

        /// <summary>
        /// The mask calls take the main buffer and the thumbnail buffer together, so one call
        /// updates both.
        /// </summary>
        [DllImport(Dll)] public static extern void SetMask(StructHDR** hdr, BufferHDR* buffer, BufferHDR* thumbnail, int x1, int y1, int x2, int y2, ImageParameters parameters,
            ImageParameters mask1, ImageParameters mask2, ImageParameters mask3, ImageParameters mask4, ImageParameters mask5,
            ImageParameters mask6, ImageParameters mask7, ImageParameters mask8, ImageParameters mask9,
            float r, float g, float b, int radius, int layer, bool intelligent, bool avers);
        [DllImport(Dll)] public static extern void FillMask(StructHDR** hdr, BufferHDR* buffer, BufferHDR* thumbnail, ImageParameters parameters,
            ImageParameters mask1, ImageParameters mask2, ImageParameters mask3, ImageParameters mask4, ImageParameters mask5,
            ImageParameters mask6, ImageParameters mask7, ImageParameters mask8, ImageParameters mask9,
            float r, float g, float b, int layer, bool intelligent, bool avers);
        [DllImport(Dll)] public static extern void InvertMask(StructHDR** hdr, BufferHDR* buffer, BufferHDR* thumbnail, int layer);
        [DllImport(Dll)] public static extern void ClearMask(StructHDR** hdr, BufferHDR* buffer, BufferHDR* thumbnail, int layer);
        [DllImport(Dll)] public static extern void ClearMasks(StructHDR** hdr, BufferHDR* buffer, BufferHDR* thumbnail);
        [DllImport(Dll)] public static extern void CopyMask(StructHDR** hdr, BufferHDR* buffer, BufferHDR* thumbnail, int srcLayer, int dstLayer);
        [DllImport(Dll)] public static extern void UpdateMask(StructHDR** hdr, BufferHDR* buffer, BufferHDR* thumbnail, int layer);

        /// <summary>
        /// Create and Open return a handle that CopyToHDRFile and CopyFromHDRFile use and
        /// CloseHDRFile ends.
        /// </summary>
        [DllImport(Dll)] public static extern IntPtr CreateHDRFile(string name, int width, int height);
        [DllImport(Dll)] public static extern IntPtr OpenHDRFile(string name, int width, int height);
        [DllImport(Dll)] public static extern void CloseHDRFile(IntPtr file);
        [DllImport(Dll)] public static extern void CopyToHDRFile(IntPtr buffer, IntPtr file);
        [DllImport(Dll)] public static extern void CopyFromHDRFile(IntPtr file, IntPtr buffer);

        /// <summary>
        /// Writes the final 8-bit pixels into the bitmap, with a watermark image and its stride as
        /// extra input.
        /// </summary>
        [DllImport(Dll)] public static extern void WriteBitmapW8(BufferHDR** buffer, byte* bitmap, int stride, byte* watermark, int watermarkStride, int threads);
        [DllImport(Dll)] public static extern void CreateTiffImage(TiffImage* tiff, int width, int height);
        [DllImport(Dll)] public static extern void GetTiffFrameW1(BufferHDR* buffer, TiffImage* tiff, byte* watermark, int watermarkStride);
        [DllImport(Dll)] public static extern void DeleteTiffImage(TiffImage* tiff);

        /// <summary>
        /// The byte array marshals as a pointer to its contents, so the size arguments give the
        /// engine the length. The ICC class checks the data before calling.
        /// </summary>
        [DllImport(Dll)] public static extern void SetColorProfile(byte[] profile, int size);
        [DllImport(Dll)] public static extern void SetDestinationProfile(byte[] source, int sourceSize, byte[] destination, int destinationSize);
    }
}
