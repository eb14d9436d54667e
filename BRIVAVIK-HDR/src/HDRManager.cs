/*
 * Merges a set of exposures, or reloads a saved .brivavik project, into a native HDR image held by
 * HDREngine, then tone-maps it, draws previews and exports JPEG or TIFF files. GenerateHDR starts
 * a worker thread that either loads the project or runs image loading, optional alignment and
 * deghosting, two merge passes over every image, tone mapping and thumbnail creation, while the
 * caller blocks in progress.Show. Every stage shares the engine's StatusOperation record: a
 * nonzero Abort code stops the later stages and selects the error message, and Counter feeds the
 * progress bar. Once an HDR exists, Update and UpdateThumbnail redraw previews from the current
 * Parameters tables. The Save methods render the full-size buffer with a watermark, write it to a
 * temporary file, attach metadata or an ICC profile and move it into place, and Dispose releases
 * the native buffers and the HDR struct.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Microsoft.Win32;
using PixelFormat = System.Windows.Media.PixelFormats;

namespace WELLEVIK
{
    public partial class HDRManager : IDisposable
    {
        /// <summary>
        /// Pixel buffer that Step copies each source image into, by file name, before the engine
        /// reads it through Pointer; it is created and disposed around the two merge passes.
        /// </summary>
        private MapBuffer _Buffer;
        private Guid _MapFileName = Guid.NewGuid();
        private static float[] _Table = new float[360];
        public byte[] HDRColorProfile;
        /// <summary>
        /// Both types are copied from the loaders after loading; a single .brivavik file sets both
        /// to hdr_brivavik in the constructor, and that value is what sends GenerateHDR down the
        /// load path.
        /// </summary>
        public ImageType ImageType;
        public ImageType LoadImageType;
        /// <summary>
        /// EXIF orientation of the loaded images; 1 means no rotation, and any other value makes
        /// ThreadGenerateHDR rotate the tone-mapped image, after which Rotate sets it back to 1.
        /// </summary>
        public int Orientation = 1;
        /// <summary>
        /// Metadata block taken from the loaders, edited in place by ExifTool for orientation and
        /// colour space, and written into every exported file when it is not null.
        /// </summary>
        public byte[] Metadata;
        /// <summary>
        /// ICC profile of the working data, chosen while loading and installed by GenerateHDR; the
        /// Save methods convert from it to their output profile.
        /// </summary>
        public byte[] ColorProfileData;
        public BitmapMetadata BMetadata;
        /// <summary>
        /// Native HDR image created by HDREngine.NewHDR or read from a project; it stays null until
        /// then, which is why Size reports 0 by 0 beforehand.
        /// </summary>
        protected unsafe StructHDR* _StructHDR = null;
        protected List<string> _Files;
        /// <summary>
        /// Native buffer behind ThumbnailBitmap, shared by UpdateThumbnail and GetPresetBitmap.
        /// </summary>
        internal unsafe BufferHDR* ThumbnailBuffer = null;
        /// <summary>
        /// Native display buffer, sized to the view by UpdateBuffer and drawn into the caller's
        /// bitmap by Update.
        /// </summary>
        private unsafe BufferHDR* _BufferHDR = null;
        /// <summary>
        /// Starts at -1 by -1 so that the first Update always counts as a change and UpdateBuffer
        /// allocates; _Position starts the same way.
        /// </summary>
        private Size _Size = new Size(-1, -1);
        private Point _Position = new Point(-1, -1);
        private bool _Alignment;
        private bool _Deghosting;
        private bool _Panorama;
        /// <summary>
        /// Downscale factor applied to the sources after loading; values of 1 or less skip the
        /// resize step.
        /// </summary>
        protected int _Resize = 1;
        private ColorSpace RAWColorSpace;
        private int NoiseReduction;
        /// <summary>
        /// Status record obtained from the engine in the constructor; its Abort field carries the
        /// stage error codes and its Counter field the progress of running engine work.
        /// </summary>
        protected unsafe StatusOperation* Status;
        /// <summary>
        /// When true, every Save method writes sRGB output as if convertProfile had been passed.
        /// </summary>
        private bool _sRGB;
        public byte[] DParameters;
        private float _Scale;
        private int Left;
        private int Right;
        private int Top;
        private int Bottom;
        protected bool _UseProfile;

        private bool _Disposed;


        /// <summary>
        /// Stores the options, binds Status to the engine's status record and copies the file list;
        /// no image work happens until GenerateHDR is called.
        /// </summary>
        public HDRManager(IEnumerable<string> files, int resize, bool alignment, bool deghosting, bool panorama, ColorSpace rawColorSpace, int noiseReduction, byte[] hdrColorProfile)
        {
            this._Resize = resize;
            this._Alignment = alignment;
            this._Deghosting = deghosting;
            this._Panorama = panorama;
            this.RAWColorSpace = rawColorSpace;
            this.HDRColorProfile = hdrColorProfile;
            this.NoiseReduction = noiseReduction;

            unsafe
            {
                // The engine writes the address of its status record into this field, so the field
                // is pinned for the duration of the call.
                fixed (StatusOperation** p = &this.Status)
                {
                    HDREngine.GetStatusPointer(p);
                }
            }

            this._Files = new List<string>(files);

            // A single file with the .brivavik extension, in any letter case, is treated as a saved
            // project. GenerateHDR then loads it instead of merging.
            if (this._Files.Count == 1 && new FileInfo(this._Files[0]).Extension.ToLowerInvariant() == ".brivavik")
            {
                this.ImageType = this.LoadImageType = ImageType.hdr_brivavik;
            }
        }

        public unsafe int Version
        {
            // Read from the engine's status record, so it is available right after construction.
            get { return (*this.Status).Version; }
        }

        /// <summary>
        /// Bitmap tamano pequeno
        /// </summary>
        public Bitmap ThumbnailBitmap { get; private set; }

        /// <summary>
        /// Tamano original del HDR
        /// </summary>
        public unsafe Size Size
        {
            get
            {
                if (this._StructHDR != null)
                    return new Size((*this._StructHDR).Width, (*this._StructHDR).Height);
                else
                    return new Size(0, 0);
            }
        }

        /// <summary>
        /// Reallocates the display buffer only when the requested size differs from the last one; a
        /// first call with 800 by 600 compares against the initial -1 by -1 and allocates, while a
        /// repeated 800 by 600 returns at once.
        /// </summary>
        private unsafe void UpdateBuffer(Size size)
        {
            if (this._Size == size) return;
            this._Size = size;

            // Delete and create run on the same pinned field, so the old buffer is released before
            // the new one takes its place.
            fixed (BufferHDR** p = &this._BufferHDR)
            {
                HDREngine.DeleteBufferHDR(p);
                HDREngine.NewBufferHDR(p, size.Width, size.Height);
            }
        }

        /// <summary>
        /// Reads the floating-point colour that the display buffer holds at x, y; the coordinates
        /// refer to _BufferHDR, so Update must have sized it first.
        /// </summary>
        public unsafe ColorRGB GetWhiteColor(int x, int y)
        {
            fixed (BufferHDR** p = &this._BufferHDR)
            {
                float r, g, b;
                HDREngine.GetWhiteColor(p, x, y, &r, &g, &b);

                return new ColorRGB(r, g, b);
            }
        }

        private delegate void StepDelegate();



        /// <summary>
        /// Actualiza la imagen mostrada en bitmap
        /// </summary>
        /// <param name="bitmap">Bitmap sobre el que se dibuja la imagen</param>
        /// <param name="position">Posicion en la que se dibuja el HDR</param>
        /// <param name="size">Tamano en el que se dibuja el HDR</param>
        /// <param name="scale">Escala a la que se dibuja el HDR</param>
        public unsafe void Update(Bitmap bitmap, Point position, Size size, float scale, ref int rpx, ref int rpy, ref int rsx, ref int rsy)
        {
            // A view change is detected by comparing size, position and scale with the previous
            // call: position_changed is true whenever any of the three differs, and scale_changed
            // only when the scale does. The size is compared before UpdateBuffer stores the new
            // one, so a resize also counts as a position change.
            Boolean position_changed = true;
            Boolean scale_changed = this._Scale != scale;

            if (this._Size == size && this._Position == position && this._Scale == scale)
            {
                position_changed = false;
                scale_changed = false;
            }

            this._Position = position;
            this._Scale = scale;

            this.UpdateBuffer(size);

            // The engine works through the addresses of the HDR and display-buffer fields, so both
            // are pinned for the whole render.
            fixed (StructHDR** structPtr = &this._StructHDR)
            fixed (BufferHDR** bufferPtr = &this._BufferHDR)
            {
                // The static lookup tables are pinned so their addresses stay valid while they sit
                // in ImageParameters and UpdateParameters reads them; these pointers must not be
                // used once this block ends.
                fixed (float* btptr = Parameters.SBrightnessTable,
                    mtptr = Parameters.SMicrodetailsTable,
                    mctptr = Parameters.SMicrocontrastTable,
                    stptr = Parameters.SSaturationTable,
                    htptr = Parameters.SHueTable,
                    lbtptr = Parameters.SLightsBrightnessTable,
                    lmtptr = Parameters.SLightsMicrodetailsTable,
                    lstptr = Parameters.SLightsSaturationTable,
                    lhtptr = Parameters.SLightsHueTable)
                fixed (int* ctptr = Parameters.SCurveTable,
                    ctrptr = Parameters.SCurveTableR,
                    ctgptr = Parameters.SCurveTableG,
                    ctbptr = Parameters.SCurveTableB)
                {
                    Int32 dpx, dpy, dsx, dsy;
                    // Maps the view rectangle onto the HDR and fills the display buffer; the four
                    // outputs are the drawn position and size, passed back to the caller through
                    // rpx, rpy, rsx and rsy.
                    HDREngine.UpdatePosition(structPtr, position.X, position.Y, size.Width, size.Height, scale, bufferPtr, &dpx, &dpy, &dsx, &dsy, position_changed, scale_changed, Environment.ProcessorCount);

                    ImageParameters ip = Parameters.Current.ImageParameters;
                    ip.BrightnessTable = btptr;
                    ip.MicrodetailsTable = mtptr;
                    ip.MicrocontrastTable = mctptr;
                    ip.SaturationTable = stptr;
                    ip.HueTable = htptr;
                    ip.LightsBrightnessTable = lbtptr;
                    ip.LightsMicrodetailsTable = lmtptr;
                    ip.LightsSaturationTable = lstptr;
                    ip.LightsHueTable = lhtptr;
                    ip.CurveTable = ctptr;
                    ip.CurveTableR = ctrptr;
                    ip.CurveTableG = ctgptr;
                    ip.CurveTableB = ctbptr;

                    // The settings of the nine masks, numbered 1 to 9, are passed alongside the
                    // main settings.
                    ImageParameters ipMask1 = Parameters.MaskImageParameters(1);
                    ImageParameters ipMask2 = Parameters.MaskImageParameters(2);
                    ImageParameters ipMask3 = Parameters.MaskImageParameters(3);
                    ImageParameters ipMask4 = Parameters.MaskImageParameters(4);
                    ImageParameters ipMask5 = Parameters.MaskImageParameters(5);
                    ImageParameters ipMask6 = Parameters.MaskImageParameters(6);
                    ImageParameters ipMask7 = Parameters.MaskImageParameters(7);
                    ImageParameters ipMask8 = Parameters.MaskImageParameters(8);
                    ImageParameters ipMask9 = Parameters.MaskImageParameters(9);

                    HDREngine.UpdateParameters(bufferPtr, ip, ipMask1, ipMask2, ipMask3, ipMask4, ipMask5, ipMask6, ipMask7, ipMask8, ipMask9, 0, Environment.ProcessorCount);
                    GraphicsUnit gu = GraphicsUnit.Pixel;
                    // Locking as 24-bit RGB gives the engine packed 3-byte pixels with the
                    // bitmap's own row stride, which is why Stride is passed on instead of width
                    // times 3.
                    BitmapData bitmapData = bitmap.LockBits(Rectangle.Round(bitmap.GetBounds(ref gu)), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    HDREngine.UpdateBitmap(bufferPtr, (byte*)bitmapData.Scan0.ToPointer(), bitmapData.Stride, Environment.ProcessorCount);
                    bitmap.UnlockBits(bitmapData);

                    rpx = dpx;
                    rpy = dpy;
                    rsx = dsx;
                    rsy = dsy;
                }
            }

            // The thumbnail is redrawn with the same settings after every view update.
            this.UpdateThumbnail();
        }

        public unsafe void UpdateThumbnail()
        {
            // Renders the current settings into ThumbnailBitmap through ThumbnailBuffer;
            // ThumbnailBitmap stays null until the thumbnail has been created after generation or
            // loading, so this must not run before then.
            fixed (BufferHDR** thumbnailPtr = &this.ThumbnailBuffer)
            {
                fixed (float* btptr = Parameters.SBrightnessTable,
                    mtptr = Parameters.SMicrodetailsTable,
                    mctptr = Parameters.SMicrocontrastTable,
                    stptr = Parameters.SSaturationTable,
                    htptr = Parameters.SHueTable,
                    lbtptr = Parameters.SLightsBrightnessTable,
                    lmtptr = Parameters.SLightsMicrodetailsTable,
                    lstptr = Parameters.SLightsSaturationTable,
                    lhtptr = Parameters.SLightsHueTable)
                fixed (int* ctptr = Parameters.SCurveTable,
                    ctrptr = Parameters.SCurveTableR,
                    ctgptr = Parameters.SCurveTableG,
                    ctbptr = Parameters.SCurveTableB)
                {
                    ImageParameters ip = Parameters.Current.ImageParameters;

                    ip.BrightnessTable = btptr;
                    ip.MicrodetailsTable = mtptr;
                    ip.MicrocontrastTable = mctptr;
                    ip.SaturationTable = stptr;
                    ip.HueTable = htptr;
                    ip.LightsBrightnessTable = lbtptr;
                    ip.LightsMicrodetailsTable = lmtptr;
                    ip.LightsSaturationTable = lstptr;
                    ip.LightsHueTable = lhtptr;
                    ip.CurveTable = ctptr;
                    ip.CurveTableR = ctrptr;
                    ip.CurveTableG = ctgptr;
                    ip.CurveTableB = ctbptr;

                    ImageParameters ipMask1 = Parameters.MaskImageParameters(1);
                    ImageParameters ipMask2 = Parameters.MaskImageParameters(2);
                    ImageParameters ipMask3 = Parameters.MaskImageParameters(3);
                    ImageParameters ipMask4 = Parameters.MaskImageParameters(4);
                    ImageParameters ipMask5 = Parameters.MaskImageParameters(5);
                    ImageParameters ipMask6 = Parameters.MaskImageParameters(6);
                    ImageParameters ipMask7 = Parameters.MaskImageParameters(7);
                    ImageParameters ipMask8 = Parameters.MaskImageParameters(8);
                    ImageParameters ipMask9 = Parameters.MaskImageParameters(9);

                    HDREngine.UpdateParameters(thumbnailPtr, ip, ipMask1, ipMask2, ipMask3, ipMask4, ipMask5, ipMask6, ipMask7, ipMask8, ipMask9, 0, Environment.ProcessorCount);
                    GraphicsUnit gu = GraphicsUnit.Pixel;
                    BitmapData bitmapData = this.ThumbnailBitmap.LockBits(Rectangle.Round(this.ThumbnailBitmap.GetBounds(ref gu)), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    HDREngine.UpdateBitmap(thumbnailPtr, (byte*)bitmapData.Scan0.ToPointer(), bitmapData.Stride, Environment.ProcessorCount);
                    this.ThumbnailBitmap.UnlockBits(bitmapData);
                }
            }
        }

        public unsafe Bitmap GetPresetBitmap(Parameters parameters)
        {
            // Renders a preview of a preset at thumbnail size into a new bitmap that the caller
            // owns. The preset's own curves are resampled into 360-entry tables, while the RGB
            // curve tables and the mask settings still come from the static Parameters state.
            Bitmap bitmap = new Bitmap(this.ThumbnailBitmap.Width, this.ThumbnailBitmap.Height);

            float[] BrightnessTable = new float[360];
            float[] LightsBrightnessTable = new float[360];

            float[] MicrodetailsTable = new float[360];
            float[] MicrocontrastTable = new float[360];
            float[] LightsMicrodetailsTable = new float[360];

            float[] SaturationTable = new float[360];
            float[] LightsSaturationTable = new float[360];

            float[] HueTable = new float[360];
            float[] LightsHueTable = new float[360];

            // Each control-point list is expanded into a 360-entry table, the length used by every
            // curve table in this class.
            ResamplingService.Resample(parameters.BrightnessPoints, BrightnessTable);
            ResamplingService.Resample(parameters.LightsBrightnessPoints, LightsBrightnessTable);
            ResamplingService.Resample(parameters.MicrodetailsPoints, MicrodetailsTable);
            
            ResamplingService.Resample(parameters.MicrocontrastPoints, MicrocontrastTable);
            ResamplingService.Resample(parameters.LightsMicrodetailsPoints, LightsMicrodetailsTable);

            ResamplingService.Resample(parameters.SaturationPoints, SaturationTable);
            ResamplingService.Resample(parameters.LightsSaturationPoints, LightsSaturationTable);

            ResamplingService.Resample(parameters.HuePoints, HueTable);
            ResamplingService.Resample(parameters.LightsHuePoints, LightsHueTable);


            // These tables are local arrays pinned only for this block, so the render must finish
            // inside it.
            fixed (BufferHDR** thumbnailPtr = &this.ThumbnailBuffer)
            fixed (float* btptr = BrightnessTable,
                mtptr = MicrodetailsTable,
                mctptr = MicrocontrastTable,
                stptr = SaturationTable,
                htptr = HueTable,
                lbtptr = LightsBrightnessTable,
                lmtptr = LightsMicrodetailsTable,
                lstptr = LightsSaturationTable,
                lhtptr = LightsHueTable)
            fixed (int* ctptr = Parameters.SCurveTable,
                ctrptr = Parameters.SCurveTableR,
                ctgptr = Parameters.SCurveTableG,
                ctbptr = Parameters.SCurveTableB)
            {
                // Unlike GetBuffer, the base settings here come from the preset itself and not
                // from Parameters.Current.
                ImageParameters ip = parameters.ImageParameters;

                ip.BrightnessTable = btptr;
                ip.MicrodetailsTable = mtptr;
                ip.MicrocontrastTable = mctptr;
                ip.SaturationTable = stptr;
                ip.HueTable = htptr;
                ip.LightsBrightnessTable = lbtptr;
                ip.LightsMicrodetailsTable = lmtptr;
                ip.LightsSaturationTable = lstptr;
                ip.LightsHueTable = lhtptr;
                ip.CurveTable = ctptr;
                ip.CurveTableR = ctrptr;
                ip.CurveTableG = ctgptr;
                ip.CurveTableB = ctbptr;

                ImageParameters ipMask1 = Parameters.MaskImageParameters(1);
                ImageParameters ipMask2 = Parameters.MaskImageParameters(2);
                ImageParameters ipMask3 = Parameters.MaskImageParameters(3);
                ImageParameters ipMask4 = Parameters.MaskImageParameters(4);
                ImageParameters ipMask5 = Parameters.MaskImageParameters(5);
                ImageParameters ipMask6 = Parameters.MaskImageParameters(6);
                ImageParameters ipMask7 = Parameters.MaskImageParameters(7);
                ImageParameters ipMask8 = Parameters.MaskImageParameters(8);
                ImageParameters ipMask9 = Parameters.MaskImageParameters(9);

                HDREngine.UpdateParameters(thumbnailPtr, ip, ipMask1, ipMask2, ipMask3, ipMask4, ipMask5, ipMask6, ipMask7, ipMask8, ipMask9, 0, Environment.ProcessorCount);
                GraphicsUnit gu = GraphicsUnit.Pixel;
                BitmapData bitmapData = bitmap.LockBits(Rectangle.Round(bitmap.GetBounds(ref gu)), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                HDREngine.UpdateBitmap(thumbnailPtr, (byte*)bitmapData.Scan0.ToPointer(), bitmapData.Stride, Environment.ProcessorCount);
                bitmap.UnlockBits(bitmapData);
            }

            return bitmap;
        }

        /// <summary>
        /// Runs one merge pass: for each loaded image in order it advances the progress, copies
        /// that image into _Buffer and then calls action, which hands _Buffer to the engine. A
        /// failed copy sets Abort to 5 and ends the pass before action runs for that image, so
        /// ThreadGenerateHDR skips every later stage.
        /// </summary>
        private unsafe void Step(StepDelegate action, IProgress progress, LoadersManager lmanager)
        { 
            foreach (LoaderPair loader in lmanager)
            {
                progress.Increase();
                loader.CopyImageTo(this._Buffer.FileName);

                if (loader.Loader.Status == OperationStatus.Error)
                {
                    (*this.Status).Abort = 5;
                    break;
                }

                action();
            }
        }

        private unsafe void ThreadGenerateHDR(IProgress progress)
        {
            // Runs the merge pipeline on the worker thread started by GenerateHDR. Each stage runs
            // only while Abort is 0, and the load, align and deghost stages run on their own
            // threads while this thread polls every 10 ms. Abort 3 marks a load failure, 4 a size
            // mismatch and 5 a loader or engine exception whose text GenerateHDR reads back with
            // GetException.
            Thread thread;

            using (LoadersManager lmanager = new LoadersManager(this._Files, this.RAWColorSpace, this.NoiseReduction, progress))
            {
                // _UseProfile is cleared at the start of both the generation and the load paths.
                this._UseProfile = false;

                // Load images
                ThreadStart threadLoadImages = delegate
                {
                    // A raw first file adds one tick to the total; three raw files give 4 ticks,
                    // while three JPEG files give 3.
                    progress.Init(Language.Current.LoadingImagesLabel + "...", (Types.IsRaw(this._Files[0])) ? lmanager.Count + 1 : lmanager.Count);
                    lmanager.LoadImages();

                    if (lmanager.Status == OperationStatus.Error)
                    {
                        (*this.Status).Abort = 3;
                        return;
                    }

                    // Resize
                    if (this._Resize > 1)
                    {
                        lmanager.Resize(this._Resize);
                        if (lmanager.Status == OperationStatus.Error)
                        {
                            (*this.Status).Abort = 5;
                            return;
                        }
                    }

                    // All sources must share one size after resizing, otherwise the merge stops
                    // with Abort 4.
                    if (!lmanager.CheckSize())
                    {
                        (*this.Status).Abort = 4;
                        return;
                    }

                    this.ImageType = lmanager.ImageType;
                    this.LoadImageType = lmanager.LoadImageType;

                    // RAW images take the profile of the chosen RAW colour space; a colour space
                    // other than the three listed leaves ColorProfileData unchanged.
                    if (this.ImageType == ImageType.RAW)
                    {
                        switch (this.RAWColorSpace)
                        {
                            case ColorSpace.sRGB:
                                this.ColorProfileData = ICC.sRGB.Data;
                                break;

                            case ColorSpace.AdobeRGB:
                                this.ColorProfileData = ICC.AdobeRGB.Data;
                                break;

                            case ColorSpace.ProPhotoRGB:
                                this.ColorProfileData = ICC.ProPhoto.Data;
                                break;
                        }
                    }
                    else
                    {
                        // Other images use their embedded profile first, then the profile passed
                        // to the constructor, and finally sRGB IEC 61966-2-1.
                        this.ColorProfileData = (lmanager.ColorProfileData != null) ? lmanager.ColorProfileData : this.HDRColorProfile == null ? ICC.sRGB_IEC61966_2_1.Data : this.HDRColorProfile;
                    }

                    // The metadata comes from the loaders; when present, its EXIF orientation is
                    // read so that Step 3 can rotate the image.
                    this.Metadata = lmanager.Metadata;
                    if (this.Metadata != null)
                        this.Orientation = ExifTool.GetOrientation(Metadata);

                };

                thread = new Thread(threadLoadImages);
                thread.Start();

                // Waits for the loader thread, hiding the progress window as soon as any stage
                // sets a nonzero Abort.
                while (thread.IsAlive)
                {
                    if ((*this.Status).Abort != 0)
                        progress.Hide();

                    Thread.Sleep(10);
                }

                // Alignment
                if ((*this.Status).Abort == 0 && this._Alignment)
                {
                    (*this.Status).Counter = 0;

                    // Counts the frames marked as Lightness to size the progress bar, then sorts
                    // and aligns the loaders; the polling loop below copies Counter into the
                    // progress every 10 ms.
                    ThreadStart threadAlignSrc = delegate
                    {
                        int count = 0;

                        foreach (LoaderPair loader in lmanager)
                        {
                            if (loader.SelectedImage == SelectedImage.Lightness)
                                count ++;
                        }

                        // levels is the truncated base-2 logarithm of the shorter side, minus 5;
                        // for a 6000 by 4000 set, log2(4000.1) is about 11.97, which truncates to
                        // 11 and gives 6 levels.
                        int levels = (int) (Math.Log(0.1f + Math.Min(lmanager.Width, lmanager.Height)) / Math.Log(2)) - 5;

                        // Each frame marked SelectedImage.Lightness except one gets levels + 4
                        // ticks, plus one more. For example, three such frames with 5 levels give
                        // 2 * 9 + 1 = 19.
                        progress.Init(Language.Current.AligningImagesLabel + "...", (count - 1) * (levels + 4) + 1);
                        lmanager.Sort();
                        lmanager.Align();

                        if (lmanager.Status == OperationStatus.Error)
                        {
                            (*this.Status).Abort = 5;
                        }
                    };

                    thread = new Thread(threadAlignSrc);
                    thread.Start();

                    while (thread.IsAlive)
                    {
                        if ((*this.Status).Abort != 0)
                            progress.Hide();

                        Thread.Sleep(10);
                        progress.SetValue((*this.Status).Counter);
                    }
                }

                // Deghosting
                if ((*this.Status).Abort == 0 && lmanager.Count > 1)
                {
                    // Deghosting runs when it was requested or, for a set of exactly four images,
                    // when any of the four loaders reports MustDeghosting; it never runs for a
                    // single image.
                    if (this._Deghosting ||
                        lmanager.Count == 4 &&
                        (lmanager.Loaders[0].SelectedImage == SelectedImage.MustDeghosting ||
                         lmanager.Loaders[1].SelectedImage == SelectedImage.MustDeghosting ||
                         lmanager.Loaders[2].SelectedImage == SelectedImage.MustDeghosting ||
                         lmanager.Loaders[3].SelectedImage == SelectedImage.MustDeghosting))
                    {
                        (*this.Status).Counter = 0;

                        ThreadStart threadDeghosting = delegate
                        {
                            // Each image after the first gets 23 ticks, so four images give 69.
                            progress.Init(Language.Current.AnalyzingImagesLabel + "...", (lmanager.Count - 1) * 23);
                            lmanager.Sort();
                            lmanager.Deghosting(false);

                            if (lmanager.Status == OperationStatus.Error)
                            {
                                (*this.Status).Abort = 5;
                            }
                        };

                        thread = new Thread(threadDeghosting);
                        thread.Start();

                        while (thread.IsAlive)
                        {
                            if ((*this.Status).Abort != 0)
                                progress.Hide();

                            Thread.Sleep(10);
                            progress.SetValue((*this.Status).Counter);
                        }
                    }
                }

                if ((*this.Status).Abort == 0)
                {
                    fixed (StructHDR** p = &this._StructHDR)
                    {
                        // Creates the native HDR at the sources' size. The single-image flag is
                        // set for one source, or for two RAW sources, and the dng, RAW and
                        // panorama states are passed as flags together with the Left, Right, Top
                        // and Bottom fields.
                        HDREngine.NewHDR(
                            lmanager.Width, lmanager.Height,
                            this.Left, this.Right, this.Top, this.Bottom,
                            lmanager.ImageType == ImageType.dng,
                            lmanager.ImageType == ImageType.RAW,
                            lmanager.Count == 1 || (lmanager.Count == 2 && lmanager.ImageType == ImageType.RAW),
                            this._Panorama,
                            p,
                            Environment.ProcessorCount);
                    }
                }

                if ((*this.Status).Abort == 0)
                {
                    // Each image is copied once per merge pass, so the two passes give Count * 2
                    // ticks in total; three images give 6, and each Step call adds 3.
                    progress.Init(Language.Current.MergingImagesLabel + "...", lmanager.Count * 2);
                    // The using block limits _Buffer to the two merge passes; it is disposed
                    // before tone mapping starts.
                    using (this._Buffer = new MapBuffer(lmanager.Width, lmanager.Height))
                    {
                        // Step 1
                        if ((*this.Status).Abort == 0)
                        {
                            // The delegate pins _StructHDR each time it runs, because the engine
                            // takes the field's address.
                            StepDelegate step = delegate
                            {
                                fixed (StructHDR** p = &this._StructHDR)
                                {
                                    HDREngine.Step1(p, this._Buffer.Pointer);
                                }
                            };

                            this.Step(step, progress, lmanager);
                        }

                        // Step 2
                        if ((*this.Status).Abort == 0)
                        {
                            StepDelegate step = delegate
                            {
                                fixed (StructHDR** p = &this._StructHDR)
                                {
                                    HDREngine.Step2(p, this._Buffer.Pointer);
                                }
                            };

                            this.Step(step, progress, lmanager);
                        }
                    }
                }
            }
            // Step 3
            if ((*this.Status).Abort == 0)
            {
                // The tone-mapping tick total is (Width + Height) * (8.95 + 0.3 * Height / Width);
                // a 6000 by 4000 image gives 10000 * 9.15 = 91500.
                int maxvalue = (int) (((*this._StructHDR).Width + (*this._StructHDR).Height) * (8.95f + 0.3f * (*this._StructHDR).Height / (*this._StructHDR).Width));
                progress.Init(Language.Current.ToneMappingLabel + "...", maxvalue);
                (*this.Status).Counter = 0;

                Boolean abort = false;

                // A helper thread copies Counter into the progress every 10 ms while Step3 runs on
                // this thread; setting the captured abort flag ends its loop, and Join waits for
                // its last update.
                thread = new Thread(delegate()
                {
                    while (!abort)
                    {
                        Thread.Sleep(10);
                        progress.SetValue((*this.Status).Counter);
                    }
                });
                thread.Start();

                fixed (StructHDR** p = &this._StructHDR)
                {
                    // Spins until Program.Init is true before tone mapping starts.
                    while (!Program.Init) { }
                    HDREngine.Step3(p);

                    // A non-default EXIF orientation is applied to the pixels here; Rotate also
                    // writes orientation 1 back into the metadata, so the saved tag matches the
                    // rotated pixels.
                    if (this.Orientation != 1)
                        this.Rotate((Rotate) this.Orientation);
                }


                abort = true;
                thread.Join();
            }
            // Step 4
            if ((*this.Status).Abort == 0)
            {
                // Step 4 builds the thumbnail that UpdateThumbnail and GetPresetBitmap rely on.
                this.CreateThumbnail();
            }

            // Close(true) reports success to the waiting progress.Show; any nonzero Abort closes
            // it with false.
            if ((*this.Status).Abort == 0)
            {
                progress.Close(true);
            }
            else
            {
                progress.Close(false);
            }
        }

        private unsafe void ThreadLoadHDR(IProgress progress)
        {
            // Loads a saved project instead of merging: seven progress ticks, the project read,
            // then the thumbnail, with the progress closed according to Abort.
            this._UseProfile = false;

            progress.Init(Language.Current.LoadingImageLabel + "...", 7);
            this.LoadBRIVAVIK(this._Files[0], progress);

            if ((*this.Status).Abort == 0)
            {
                this.CreateThumbnail();
                progress.Close(true);
            }
            else
            {
                progress.Close(false);
            }
        }

        /// <summary>
        /// Returns true only when the worker reported success and a colour profile could be
        /// installed. Abort is cleared before the worker starts and again before returning, so each
        /// call begins with a clean status.
        /// </summary>
        public virtual unsafe Boolean GenerateHDR(IProgress progress)
        {
            Process process = Process.GetCurrentProcess();
            (*this.Status).Abort = 0;

            // Generation or loading runs on a worker thread, and progress.Show supplies the
            // result. A single .brivavik file takes the load path.
            Thread thread = new Thread(delegate()
                                           {
                                               if (this.ImageType == ImageType.hdr_brivavik)
                                               {
                                                   this.ThreadLoadHDR(progress);
                                               }
                                               else
                                               {
                                                   this.ThreadGenerateHDR(progress);
                                               }
                                           }
		);
            thread.Start();

            Boolean result = progress.Show();

            // Abort codes map to messages: 3 gives a read error, 4 a size mismatch, 5 the engine's
            // exception text and any other value an undefined error. A SlaveProgress shows the
            // message, and any other progress type sends it to the console.
            if ((*this.Status).Abort != 0)
            {
                if ((*this.Status).Abort == 3)
                {
                    if (progress is SlaveProgress)
                        ((SlaveProgress) progress).ErrorMessage(Language.Current.ErrorReadingImageMessage);
                    else
                        Console.WriteLine("\n" + Language.Current.ErrorReadingImageMessage);
                }
                else if ((*this.Status).Abort == 4)
                {
                    if (progress is SlaveProgress)
                        ((SlaveProgress)progress).ErrorMessage(Language.Current.WrongImageSizeMessage);
                    else
                        Console.WriteLine("\n" + Language.Current.WrongImageSizeMessage);
                }
                else if ((*this.Status).Abort == 5)
                {
                    // The engine copies its last exception text into a builder with a capacity of
                    // 1024 characters.
                    StringBuilder sb = new StringBuilder(1024);
                    HDREngine.GetException(sb);

                    if (progress is SlaveProgress)
                        ((SlaveProgress) progress).ErrorMessage("Exception: " + sb.ToString());
                    else
                        Console.WriteLine("\nException: " + sb.ToString());
                }
                else
                {
                    if (progress is SlaveProgress)
                        ((SlaveProgress) progress).ErrorMessage(Language.Current.UndefinedErrorMessage);
                    else
                        Console.WriteLine("\n" + Language.Current.UndefinedErrorMessage);
                }
            }

            if (result)
            {
                try
                {
                    // Installs the chosen profile; if it is rejected, sRGB IEC 61966-2-1 replaces
                    // it, and the call returns false only when that fallback fails as well.
                    ICC.SetColorProfile(this.ColorProfileData);
                }
                catch
                {
                    this.ColorProfileData = ICC.sRGB_IEC61966_2_1.Data;
                    try
                    {
                        ICC.SetColorProfile(this.ColorProfileData);
                    }
                    catch (Exception ex)
                    {
                        if (progress is SlaveProgress)
                            ((SlaveProgress) progress).ErrorMessage(ex.Message);
                        else
                            Console.WriteLine("\n" + ex.Message);
                        result = false;
                    }
                }
            }

            (*this.Status).Abort = 0;
            return result;
        }

        public unsafe void CopyToHDRFile(IntPtr destination)
        {
            // Copies the current HDR's full-size buffer to destination; this and CopyFromHDRFile
            // both require the HDR to exist.
            HDREngine.CopyToHDRFile(new IntPtr((*this._StructHDR).Buffer), destination);
        }

        public unsafe void CopyFromHDRFile(IntPtr source)
        {
            HDREngine.CopyFromHDRFile(source, new IntPtr((*this._StructHDR).Buffer));
        }

        public unsafe void Rotate(Rotate rotate)
        {
            // When metadata exists, the EXIF orientation is set to 1 so the tag no longer calls
            // for a rotation that is already in the pixels.
            if (this.Metadata != null)
            {
                this.Orientation = 1;
                ExifTool.SetOrientation(ref this.Metadata, 1);
            }

            fixed (StructHDR** p = &this._StructHDR)
            {
                // The Rotate value is passed to the engine as its integer code.
                HDREngine.RotateHDR(p, (int) rotate, Environment.ProcessorCount);
            }
        }

        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            // Returns the first codec in the installed decoder list whose FormatID matches the
            // format's Guid, or null when none matches.
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        private unsafe BufferHDR* GetBuffer(Parameters parameters)
        {
            // Applies the given curves to the HDR's full-size buffer and returns that buffer for
            // export. The nine curve tables come from parameters, while the base settings, the RGB
            // curves and the masks come from the static Parameters state.
            float[] BrightnessTable = new float[360];
            float[] LightsBrightnessTable = new float[360];

            float[] MicrodetailsTable = new float[360];
            float[] MicrocontrastTable = new float[360];
            float[] LightsMicrodetailsTable = new float[360];

            float[] SaturationTable = new float[360];
            float[] LightsSaturationTable = new float[360];

            float[] HueTable = new float[360];
            float[] LightsHueTable = new float[360];

            ResamplingService.Resample(parameters.BrightnessPoints, BrightnessTable);
            ResamplingService.Resample(parameters.LightsBrightnessPoints, LightsBrightnessTable);
            ResamplingService.Resample(parameters.MicrodetailsPoints, MicrodetailsTable);
            
            ResamplingService.Resample(parameters.MicrocontrastPoints, MicrocontrastTable);
            ResamplingService.Resample(parameters.LightsMicrodetailsPoints, LightsMicrodetailsTable);

            ResamplingService.Resample(parameters.SaturationPoints, SaturationTable);
            ResamplingService.Resample(parameters.LightsSaturationPoints, LightsSaturationTable);
            
            ResamplingService.Resample(parameters.HuePoints, HueTable);
            ResamplingService.Resample(parameters.LightsHuePoints, LightsHueTable);

            // ptr is a local copy of the buffer pointer, so the engine receives the address of
            // this copy rather than of a field.
            BufferHDR* ptr = (*this._StructHDR).Buffer;

            fixed (float* btptr = BrightnessTable,
                mtptr = MicrodetailsTable,
                mctptr = MicrocontrastTable,
                stptr = SaturationTable,
                htptr = HueTable,
                lbtptr = LightsBrightnessTable,
                lmtptr = LightsMicrodetailsTable,
                lstptr = LightsSaturationTable,
                lhtptr = LightsHueTable)
            fixed (int* ctptr = Parameters.SCurveTable,
                ctrptr = Parameters.SCurveTableR,
                ctgptr = Parameters.SCurveTableG,
                ctbptr = Parameters.SCurveTableB)
            {
                ImageParameters ip = Parameters.Current.ImageParameters;

                ip.BrightnessTable = btptr;
                ip.MicrodetailsTable = mtptr;
                ip.MicrocontrastTable = mctptr;
                ip.SaturationTable = stptr;
                ip.HueTable = htptr;
                ip.LightsBrightnessTable = lbtptr;
                ip.LightsMicrodetailsTable = lmtptr;
                ip.LightsSaturationTable = lstptr;
                ip.LightsHueTable = lhtptr;
                ip.CurveTable = ctptr;
                ip.CurveTableR = ctrptr;
                ip.CurveTableG = ctgptr;
                ip.CurveTableB = ctbptr;

                ImageParameters ipMask1 = Parameters.MaskImageParameters(1);
                ImageParameters ipMask2 = Parameters.MaskImageParameters(2);
                ImageParameters ipMask3 = Parameters.MaskImageParameters(3);
                ImageParameters ipMask4 = Parameters.MaskImageParameters(4);
                ImageParameters ipMask5 = Parameters.MaskImageParameters(5);
                ImageParameters ipMask6 = Parameters.MaskImageParameters(6);
                ImageParameters ipMask7 = Parameters.MaskImageParameters(7);
                ImageParameters ipMask8 = Parameters.MaskImageParameters(8);
                ImageParameters ipMask9 = Parameters.MaskImageParameters(9);

                HDREngine.UpdateParameters(&ptr, ip, ipMask1, ipMask2, ipMask3, ipMask4, ipMask5, ipMask6, ipMask7, ipMask8, ipMask9, 0, Environment.ProcessorCount);
            }

            return (*this._StructHDR).Buffer;
        }

        private Bitmap DrawWatermark(int width, int height)
        {
            // Draws the watermark used by every Save method: the text centred on a red background
            // at width * 110 / 1400 points, four black copies at alpha 32 shifted diagonally by d
            // pixels, then one white copy at alpha 32 in the centre. For a width of 7000 the font
            // size is 550 and d is 10.
            string watermarkText = "BRIVAVIK-HDR Pro";


            // Blank text throws before any drawing happens.
            if (watermarkText.Trim().Length == 0) throw new Exception();

            Bitmap bitmap = new Bitmap(width, height);
            Font font = new Font("Tahoma", width * 110 / 1400, FontStyle.Bold);

            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(System.Drawing.Color.Red);
                g.TextRenderingHint = TextRenderingHint.AntiAlias;

                using (StringFormat sf = new StringFormat(StringFormatFlags.NoWrap))
                {
                    sf.LineAlignment = StringAlignment.Center;
                    sf.Alignment = StringAlignment.Center;

                    float d = width * 2f / 1400f;

                    using (SolidBrush brush = new SolidBrush(System.Drawing.Color.FromArgb(32, 0, 0, 0)))
                    {
                        g.DrawString(watermarkText, font, brush, new RectangleF(-d, -d, width, height), sf);
                        g.DrawString(watermarkText, font, brush, new RectangleF(+d, -d, width, height), sf);
                        g.DrawString(watermarkText, font, brush, new RectangleF(-d, +d, width, height), sf);
                        g.DrawString(watermarkText, font, brush, new RectangleF(+d, +d, width, height), sf);
                    }

                    using (SolidBrush brush = new SolidBrush(System.Drawing.Color.FromArgb(32, 255, 255, 255)))
                    {
                        g.DrawString(watermarkText, font, brush, new RectangleF(0, 0, width, height), sf);
                    }
                }
            }

            font.Dispose();

            return bitmap;
        }

        public unsafe void SaveJpeg(String file, Int32 quality, Boolean convertProfile, Parameters parameters)
        {
            // Exports at 300 dpi: the full-size buffer is rendered with the watermark into packed
            // 24-bit BGR memory, encoded to file + ".tmp", given metadata or an ICC profile, and
            // then moved over file. A leftover temporary file is deleted in the finally block.
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            // A quality of exactly 75 is saved as 76; every other value passes through unchanged.
            encoder.QualityLevel = (quality != 75) ? quality : 76;

            IntPtr dataPtr = IntPtr.Zero;

            try
            {
                byte[] dstProfile;

                // sRGB output is used when requested, when RAW input was decoded in sRGB, or when
                // _sRGB is set, and the EXIF ColorSpace tag is then set to 1 if metadata exists;
                // otherwise the working profile is kept.
                if (convertProfile || (this.ImageType == ImageType.RAW && this.RAWColorSpace == ColorSpace.sRGB) || this._sRGB)
                {
                    if (this.Metadata != null)
                        ExifTool.SetColorSpace(ref this.Metadata, 1);
                    dstProfile = ICC.sRGB_IEC61966_2_1.Data;
                }
                else
                    dstProfile = this.ColorProfileData;

                // Sets up conversion from the working profile to the output profile before the
                // buffer is rendered.
                ICC.SetDestinationProfile(this.ColorProfileData, dstProfile);

                BufferHDR* ptr = this.GetBuffer(parameters);

                BitmapSource source;

                try
                {
                    // Rows are packed with a stride of width * 3 and no padding, so a 6000 by 4000
                    // image needs 72,000,000 bytes.
                    dataPtr = Marshal.AllocHGlobal((*ptr).Width * (*ptr).Height * 3);

                    Bitmap watermark = this.DrawWatermark((*ptr).Width, (*ptr).Height);
                    GraphicsUnit gu = GraphicsUnit.Pixel;
                    BitmapData bitmapData = watermark.LockBits(Rectangle.Round(watermark.GetBounds(ref gu)), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    // Writes 8-bit pixels from the HDR buffer together with the watermark bitmap,
                    // which is read at its own stride.
                    HDREngine.WriteBitmapW8(&ptr, (byte*)dataPtr.ToPointer(), (*ptr).Width * 3, (byte*)bitmapData.Scan0.ToPointer(), bitmapData.Stride, Environment.ProcessorCount);
                    watermark.UnlockBits(bitmapData);
                    watermark.Dispose();
                    watermark = null;
                    GC.Collect();


                    source = BitmapSource.Create((*ptr).Width, (*ptr).Height, 300, 300, PixelFormat.Bgr24, null, dataPtr, (*ptr).Width * (*ptr).Height * 3, (*ptr).Width * 3);
                }
                finally
                {
                    // The unmanaged buffer is freed right after BitmapSource.Create, before the
                    // frame is encoded.
                    if (dataPtr != IntPtr.Zero)
                        Marshal.FreeHGlobal(dataPtr);

                    GC.Collect();
                }

                BitmapFrame frame = BitmapFrame.Create(source);
                encoder.Frames.Add(frame);

                // The target is deleted before encoding, so a failure after this point leaves no
                // old or new file, only the temporary file that finally removes.
                if (File.Exists(file))
                    File.Delete(file);


                using (Stream stream = File.Open(file + ".tmp", FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(stream);
                }

                if (this.Metadata != null)
                {
                    // The metadata, the output profile and Program.Name are written into the
                    // temporary file before it is renamed.
                    ExifTool.WriteMetadata(this.Metadata, dstProfile, file + ".tmp", Program.Name);
                }
                else
                {
                    ExifTool.WriteICCProfile(dstProfile, file + ".tmp", Program.Name);
                }


                File.Move(file + ".tmp", file);
            }
            finally
            {
                if (File.Exists(file + ".tmp"))
                    File.Delete(file + ".tmp");

                GC.Collect();
            }
        }

        public unsafe void SaveTiff8(String file, Boolean convertProfile, Parameters parameters)
        {
            // Follows the same path as SaveJpeg, using a TIFF encoder with default compression.
            TiffBitmapEncoder encoder = new TiffBitmapEncoder();
            encoder.Compression = TiffCompressOption.Default;

            IntPtr dataPtr = IntPtr.Zero;

            try
            {
                byte[] dstProfile;

                if (convertProfile || (this.ImageType == ImageType.RAW && this.RAWColorSpace == ColorSpace.sRGB) || this._sRGB)
                {
                    if (this.Metadata != null)
                        ExifTool.SetColorSpace(ref this.Metadata, 1);
                    dstProfile = ICC.sRGB_IEC61966_2_1.Data;
                }
                else
                    dstProfile = this.ColorProfileData;

                ICC.SetDestinationProfile(this.ColorProfileData, dstProfile);

                BufferHDR* ptr = this.GetBuffer(parameters);

                BitmapSource source;

                try
                {
                    // Uses the same packed 3-byte layout as SaveJpeg, with width * height * 3
                    // bytes.
                    dataPtr = Marshal.AllocHGlobal((*ptr).Width * (*ptr).Height * 3);

                    Bitmap watermark = this.DrawWatermark((*ptr).Width, (*ptr).Height);
                    GraphicsUnit gu = GraphicsUnit.Pixel;
                    BitmapData bitmapData = watermark.LockBits(Rectangle.Round(watermark.GetBounds(ref gu)), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    HDREngine.WriteBitmapW8(&ptr, (byte*)dataPtr.ToPointer(), (*ptr).Width * 3, (byte*)bitmapData.Scan0.ToPointer(), bitmapData.Stride, Environment.ProcessorCount);
                    watermark.UnlockBits(bitmapData);
                    watermark.Dispose();
                    watermark = null;
                    GC.Collect();

                    source = BitmapSource.Create((*ptr).Width, (*ptr).Height, 300, 300, PixelFormat.Bgr24, null, dataPtr, (*ptr).Width * (*ptr).Height * 3, (*ptr).Width * 3);
                }
                finally
                {
                    if (dataPtr != IntPtr.Zero)
                        Marshal.FreeHGlobal(dataPtr);

                    GC.Collect();
                }

                BitmapFrame frame = BitmapFrame.Create(source);
                encoder.Frames.Add(frame);

                if (File.Exists(file))
                    File.Delete(file);




                using (Stream stream = File.Open(file + ".tmp", FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(stream);
                }

                if (this.Metadata != null)
                {
                    ExifTool.WriteMetadata(this.Metadata, dstProfile, file + ".tmp", Program.Name);
                }
                else
                {
                    ExifTool.WriteICCProfile(dstProfile, file + ".tmp", Program.Name);
                }

                File.Move(file + ".tmp", file);
            }
            finally
            {
                if (File.Exists(file + ".tmp"))
                    File.Delete(file + ".tmp");

                GC.Collect();
            }
        }

        public unsafe void SaveTiff16(String file, Boolean convertProfile, Parameters parameters)
        {

            // 16-bit variant: the engine fills a TiffImage frame of 48-bit RGB, 6 bytes per pixel
            // with a stride of width * 6, and the TIFF is written uncompressed.
            try
            {
                BitmapSource source;
                TiffImage tiff = default(TiffImage);
                TiffBitmapEncoder encoder = new TiffBitmapEncoder();
                encoder.Compression = TiffCompressOption.None;

                byte[] dstProfile;

                try
                {
                    if (convertProfile || (this.ImageType == ImageType.RAW && this.RAWColorSpace == ColorSpace.sRGB) || this._sRGB)
                    {
                        if (this.Metadata != null)
                            ExifTool.SetColorSpace(ref this.Metadata, 1);
                        dstProfile = ICC.sRGB_IEC61966_2_1.Data;
                    }
                    else
                        dstProfile = this.ColorProfileData;

                    ICC.SetDestinationProfile(this.ColorProfileData, dstProfile);

                    BufferHDR* ptr = this.GetBuffer(parameters);
                    HDREngine.CreateTiffImage(&tiff, (*ptr).Width, (*ptr).Height);

                    Bitmap watermark = this.DrawWatermark((*ptr).Width, (*ptr).Height);
                    GraphicsUnit gu = GraphicsUnit.Pixel;
                    BitmapData bitmapData = watermark.LockBits(Rectangle.Round(watermark.GetBounds(ref gu)), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    // Unlike the 8-bit path, the watermark is combined while the engine writes the
                    // 16-bit frame.
                    HDREngine.GetTiffFrameW1(ptr, &tiff, (byte*)bitmapData.Scan0.ToPointer(), bitmapData.Stride);
                    watermark.UnlockBits(bitmapData);
                    watermark.Dispose();
                    watermark = null;
                    GC.Collect();
                    
                    source = BitmapSource.Create((*ptr).Width, (*ptr).Height, 300, 300, PixelFormat.Rgb48, null, new IntPtr(tiff.Frame), (*ptr).Width * (*ptr).Height * 6, (*ptr).Width * 6);
                }
                finally
                {
                    // The engine-side frame is released here, right after BitmapSource.Create,
                    // whether or not rendering succeeded.
                    HDREngine.DeleteTiffImage(&tiff);
                    GC.Collect();
                }

                BitmapFrame frame = BitmapFrame.Create(source);
                encoder.Frames.Add(frame);

                if (File.Exists(file))
                    File.Delete(file);

                using (Stream stream = File.Open(file + ".tmp", FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(stream);
                }


                if (this.Metadata != null)
                {
                    ExifTool.WriteMetadata(this.Metadata, dstProfile, file + ".tmp", Program.Name);
                }
                else
                {
                    ExifTool.WriteICCProfile(dstProfile, file + ".tmp", Program.Name);
                }

                File.Move(file + ".tmp", file);
            }
            finally
            {
                if (File.Exists(file + ".tmp"))
                    File.Delete(file + ".tmp");
                GC.Collect();
            }
        }

        private void Decompress(byte[] src, byte[] dst, Int32 offset, Int32 size)
        {
            // Opens src as a zip archive, moves to its first entry and reads up to size bytes of
            // it into dst at offset, using a single Read call.
            using (MemoryStream stream = new MemoryStream(src))
            {
                ZipInputStream iZipStream = new ZipInputStream(stream);
                iZipStream.GetNextEntry();

                iZipStream.Read(dst, offset, size);

                iZipStream.Close();
            }
        }

        private byte[] Compress(byte[] buffer, Int32 offset, Int32 size)
        {
            // Packs size bytes from buffer at offset into a zip archive with one entry named
            // sector at compression level 1, the fastest setting, and returns the archive bytes.
            MemoryStream MS = new MemoryStream();
            ZipOutputStream oZipStream = new ZipOutputStream(MS);
            oZipStream.SetLevel(1);

            ZipEntry entry = new ZipEntry("sector");
            oZipStream.PutNextEntry(entry);

            oZipStream.Write(buffer, offset, size);
            oZipStream.Finish();

            // ToArray runs after Finish has completed the archive and before Close.
            Byte[] output = MS.ToArray();
            
            oZipStream.Close();
            return output;
        }

        

        public void Dispose()
        {
            // Releases managed and native resources and suppresses finalization.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private unsafe void Dispose(Boolean disposing)
        {
            // _Disposed makes every call after the first do nothing.
            if (!this._Disposed)
            {
                // _Buffer and ThumbnailBitmap are released only when disposing is true, while the
                // three native allocations below are released in both cases.
                if (disposing)
                {
                    if (this._Buffer != null)
                    {
                        this._Buffer.Dispose();
                        this._Buffer = null;
                    }

                    if (this.ThumbnailBitmap != null)
                        this.ThumbnailBitmap.Dispose();
                }

                // Both native buffers are deleted before the HDR struct.
                fixed (BufferHDR** p = &this.ThumbnailBuffer)
                {
                    HDREngine.DeleteBufferHDR(p);
                }

                fixed (BufferHDR** p = &this._BufferHDR)
                {
                    HDREngine.DeleteBufferHDR(p);
                }

                fixed (StructHDR** p = &this._StructHDR)
                {
                    HDREngine.DeleteHDR(p);
                }

                this._Disposed = true;
            }
        }
    }
}
