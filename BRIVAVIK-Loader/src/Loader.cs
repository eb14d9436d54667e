/*
 * Runs an image loader that talks to a parent process over its console streams. Messenger reads
 * serialized CommandData objects from standard input, runs each one and writes back an
 * OperationStatus, followed by ImageData after a successful load, resize or rotate. Loading picks
 * a decoder from the file extension: JPEG, PNG and TIFF go through WPF decoders, and RAW files are
 * developed by two parallel dcraw runs whose 16-bit TIFF output is read from their standard
 * output. HDR and EXR files are read by HDREngine, and System.Drawing serves as the fallback.
 * Every load path ends in an HDREngine call that fills the shared _Image, from which ImageData's
 * size and averages are copied. Resize, rotate and copy commands then act on whatever _Image holds
 * from the last load.
 */
using System;
using System.IO;
using System.Windows;
using System.Drawing;
using System.Windows.Media;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using System.Runtime.Serialization.Formatters.Binary;

namespace WELLEVIK
{

    /// <summary>
    /// Holds one image at a time in _Image and answers commands about it; Status, ImageData and
    /// RAWType carry state from one command to the next.
    /// </summary>
    class Loader
    {
        /// <summary>
        /// Unmanaged buffers for the two dcraw passes: _Buffer1 gets the first pass's 16-bit RGB
        /// pixels and _Buffer2 the second pass's (run with -s 1). Both are allocated in
        /// _GetExposureFromRawFile and released in _LoadRAWImage.
        /// </summary>
        private IntPtr _Buffer1;
        private IntPtr _Buffer2;
        /// <summary>
        /// Pixel sizes of the frames held in _Buffer1 and _Buffer2, passed with the buffers to
        /// HDREngine.LoaderCreateImage16.
        /// </summary>
        private int _Width1;
        private int _Height1;
        private int _Width2;
        private int _Height2;
        /// <summary>
        /// Set from each LoadImage command and read only by _CreateRawProcess, so these options
        /// affect RAW files alone.
        /// </summary>
        private ColorSpace RAWColorSpace;
        private int NoiseReduction;
        /// <summary>
        /// When true, the dcraw -H argument becomes 2+ instead of 0.
        /// </summary>
        public readonly bool Recovery;

        /// <summary>
        /// Native image state shared by every HDREngine call. Each call pins it with fixed and
        /// passes its address, and ImageData's width, height and averages are read back from it
        /// afterwards.
        /// </summary>
        private unsafe UnsafeImage _Image = new UnsafeImage();

        /// <summary>
        /// Command channel: requests arrive on standard input and replies leave on standard output,
        /// both encoded by the single BinaryFormatter below.
        /// </summary>
        private Stream _Input = Console.OpenStandardInput();
        private Stream _Output = Console.OpenStandardOutput();
        private BinaryFormatter _Formatter = new BinaryFormatter();

        /// <summary>
        /// Starts with Success status, an ImageData of type Unknown and RAWType.Error; no file is
        /// read until a LoadImage command arrives.
        /// </summary>
        public Loader(string fileName, bool recovery)
        {
            Status = OperationStatus.Success;
            ImageData = new ImageData { ImageType = ImageType.Unknown };
            RAWType = RAWType.Error;
            FileName = fileName;
            Recovery = recovery;
        }

        public OperationStatus Status { get; private set; }
        public ImageData ImageData { get; private set; }
        public string FileName { get; private set; }
        public ImageType ImageType { get; private set; }
        public RAWType RAWType { get; private set; }

        /// <summary>
        /// Serializes one reply to standard output; any serialization error is swallowed and not
        /// reported.
        /// </summary>
        private void Send<T>(T data)
        {
            try
            {
                _Formatter.Serialize(_Output, data);
            }
            catch { }
        }

        /// <summary>
        /// Reads the next object only while Status is Success. If Status is Error or
        /// deserialization throws, it returns default(T) for value types and a new T() for
        /// reference types, so Messenger gets a CommandData with default fields instead of an
        /// exception.
        /// </summary>
        private T Receive<T>() where T: new()
        {
            if(Status == OperationStatus.Success)
            {
                try
                {
                    return (T)_Formatter.Deserialize(_Input);
                } catch { }
            }
            if(default(T) != null)
                return default(T);
            return new T();
        }

        /// <summary>
        /// Returns the profile built from the first frame's first color context, or null when there
        /// is no decoder, no color contexts, or any exception.
        /// </summary>
        public byte[] ICCProfile(BitmapDecoder bitmapDecoder)
        {
            try
            {
                if (bitmapDecoder != null && bitmapDecoder.Frames[0].ColorContexts != null && bitmapDecoder.Frames[0].ColorContexts.Count > 0)
                    return ICCProfile(bitmapDecoder.Frames[0].ColorContexts[0]);
                return null;
            }
            catch{
                return null;
            }
        }
        /// <summary>
        /// Wraps the profile in a tiny document: a 1x1 Rgb24 bitmap made from a zeroed 4-byte array
        /// with stride 3, carrying the color context, encoded as uncompressed TIFF in memory. The
        /// returned bytes are that whole TIFF file, not the bare profile, and the result is null on
        /// any failure.
        /// </summary>
        public static byte[] ICCProfile(ColorContext profile)
        {
            byte[] ICC = new byte[4];
            try
            {
                BitmapSource bitmapSource = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Rgb24, null, ICC, 3);

                var colorContextsLst = new List<ColorContext> { profile };
                var colorContexts = new ReadOnlyCollection<ColorContext>(colorContextsLst);

                var encoder = new TiffBitmapEncoder();
                var frame = BitmapFrame.Create(bitmapSource, null, null, colorContexts);
                encoder.Compression = TiffCompressOption.None;
                encoder.Frames.Add(frame);

                using (var ms = new MemoryStream())
                {
                    encoder.Save(ms);
                    ICC = ms.ToArray();
                }
            }
            catch
            {
                ICC = null;
            }
            return ICC;
        }
        /// <summary>
        /// Command loop where each pass reads one command, runs it and replies. Load, resize and
        /// rotate reply with Status and, on Success, ImageData; the copy commands reply with Status
        /// only; AsyncCancel replies Error; Close ends the loop. A command not listed in the switch
        /// gets no reply.
        /// </summary>
        public void Messenger()
        {
            while (true)
            {
            try {
                var command = Receive<CommandData>();

                switch (command.Command)
                {
                    case LoaderCommand.LoadImage:
                        // The RAW options are stored before loading because _CreateRawProcess
                        // reads them from fields rather than parameters.
                        RAWColorSpace = command.RAWColorSpace; 
                        NoiseReduction = command.NoiseReduction; 
                        this.LoadImage();
                        this.Send(Status);
                        if (Status == OperationStatus.Success)
                            this.Send(ImageData);
                        break;
                    case LoaderCommand.ResizeImage:
                        this.Resize(command.Scale);
                        this.Send(Status);
                        if (Status == OperationStatus.Success)
                            this.Send(ImageData);
                        break;
                    case LoaderCommand.RotateImage:
                        this.Rotate(command.Coordinates);
                        this.Send(Status);
                        if (Status == OperationStatus.Success)
                            this.Send(ImageData);
                        break;
                    case LoaderCommand.CopyImageTo:
                        this.CopyImageTo(command.FileName, command.SelectedImage);
                        this.Send(Status);
                        break;
                    case LoaderCommand.CopyImageFrom:
                        this.CopyImageFrom(command.FileName, command.SelectedImage);
                        this.Send(Status);
                        break;
                    case LoaderCommand.CopyImageToUS:
                        this.CopyImageToUS(command.FileName, command.SelectedImage);
                        this.Send(Status);
                        break;
                    case LoaderCommand.CopyImageFromUS:
                        this.CopyImageFromUS(command.FileName, command.SelectedImage);
                        this.Send(Status);
                        break;
                    case LoaderCommand.CopyImageYTo:
                        this.CopyImageYTo(command.FileName, command.SelectedImage);
                        this.Send(Status);
                        break;
                    case LoaderCommand.CopyImageYFrom:
                        this.CopyImageYFrom(command.FileName, command.SelectedImage);
                        this.Send(Status);
                        break;
                    // Nothing is cancelled here; the request is answered with Error straight away.
                    case LoaderCommand.AsyncCancel:
                        this.Send(OperationStatus.Error);
                        break;
                    case LoaderCommand.Close:
                        return;
                }
            }
            catch (Exception)
            {
                // Any exception from a command becomes one Error reply, and the loop goes on to
                // the next command.
                this.Send(OperationStatus.Error);
            }
            }
        }

        /// <summary>
        /// Classifies by extension only, ignoring case; any extension not listed, including none at
        /// all, is treated as RAW and handed to dcraw.
        /// </summary>
        private ImageType _GetImageType()
        {
            var file = new FileInfo(this.FileName);
            string ext = file.Extension.ToLowerInvariant();
            if(ext == ".tif" || ext == ".tiff" )
                return ImageType.TIFF;
            if (ext == ".jpg" || ext == ".jpeg" || ext == ".jpe" || ext == ".jfif")
                return ImageType.JPEG;
            if (ext == ".png")
                return ImageType.PNG;
            if (ext == ".exr")
                return ImageType.EXR;
            if (ext == ".hdr")
                return ImageType.HDR;
            return ImageType.RAW; 
        }
        /// <summary>
        /// Decodes the first frame into an unmanaged buffer, passes it to the HDREngine creator
        /// that matches its pixel format, and fills ImageData. The buffer is freed in finally
        /// whether or not a step throws.
        /// </summary>
        private unsafe void _LoadImage(BitmapDecoder bd)
        {

            BitmapFrame frame = bd.Frames[0];
            // Row size in bytes with no padding; for example, 1000 pixels of Bgr24 (24 bits each)
            // give 3000 bytes.
            int stride = frame.PixelWidth * frame.Format.BitsPerPixel / 8;
            int PixelSize = frame.PixelHeight * stride;
            IntPtr Buffer = Marshal.AllocHGlobal(PixelSize);

            try
            {
                // Pixels are copied in bands of about 64 MiB, so lines = 67108864 / stride, at
                // least 1. A 36000-byte stride gives 1864 rows per band, and a 4000-row image
                // takes two full bands (3728 rows) and then one band of 272 rows.
                int lines = Math.Max(67108864 / stride, 1);
                int cycles = frame.PixelHeight / lines;
                for (int i = 0; i < cycles; i++)
                {
                    frame.CopyPixels(new Int32Rect(0, i * lines, frame.PixelWidth, lines), new IntPtr(Buffer.ToInt64() + stride * lines * i), PixelSize, stride);
                }
                // Copies the leftover rows that do not fill a whole band.
                if(cycles * lines < frame.PixelHeight)
                {
                    int l = frame.PixelHeight - cycles * lines;
                     frame.CopyPixels(new Int32Rect(0, cycles * lines, frame.PixelWidth, l), new IntPtr(Buffer.ToInt64() + stride * lines * cycles), PixelSize, stride);
                }

                fixed(UnsafeImage* img = &_Image)
                {
                    // Each branch matches one WPF pixel format. A TIFF source is narrowed to TIFF8
                    // or TIFF16 by channel depth, and formats with no branch make no HDREngine
                    // call.
                    if (frame.Format == PixelFormats.Bgr24) 
                    {
                        HDREngine.LoaderCreateImageBgr24(Buffer, frame.PixelWidth, frame.PixelHeight, img);
                        if(ImageData.LoadImageType == ImageType.TIFF)
                           ImageData.LoadImageType = ImageType.TIFF8;
                    }
                    else if (frame.Format == PixelFormats.Bgr32 || frame.Format == PixelFormats.Bgra32)
                    {
                        HDREngine.LoaderCreateImageBgr32(Buffer, frame.PixelWidth, frame.PixelHeight, img);
                        if(ImageData.LoadImageType == ImageType.TIFF)
                             ImageData.LoadImageType = ImageType.TIFF8;
                    }
                    else if (frame.Format == PixelFormats.Rgb24)
                    {
                        HDREngine.LoaderCreateImageRgb24(Buffer, frame.PixelWidth, frame.PixelHeight, img);
                        if(ImageData.LoadImageType == ImageType.TIFF)
                            ImageData.LoadImageType = ImageType.TIFF8;
                    }
                    else if (frame.Format == PixelFormats.Rgb48)
                    {
                        HDREngine.LoaderCreateImageRgb48(Buffer, frame.PixelWidth, frame.PixelHeight, img);
                        if(ImageData.LoadImageType == ImageType.TIFF)
                            ImageData.LoadImageType = ImageType.TIFF16;
                    }
                    else if (frame.Format == PixelFormats.Rgba64)
                    {
                        HDREngine.LoaderCreateImageRgb64(Buffer, frame.PixelWidth, frame.PixelHeight, img);
                        if(ImageData.LoadImageType == ImageType.TIFF)
                            ImageData.LoadImageType = ImageType.TIFF16;
                    }
                    else if (frame.Format == PixelFormats.Rgb128Float || frame.Format == PixelFormats.Rgba128Float)
                    {
                        // Float formats keep their LoadImageType and are reported as HDR below.
                        HDREngine.LoaderCreateImageRgb128(Buffer, frame.PixelWidth, frame.PixelHeight, img);
                    }
                    else if (frame.Format == PixelFormats.Gray8)
                    {
                        HDREngine.LoaderCreateImageGray8(Buffer, frame.PixelWidth, frame.PixelHeight, img);
                        if(ImageData.LoadImageType == ImageType.TIFF)
                            ImageData.LoadImageType = ImageType.TIFF8;
                    }
                    else if (frame.Format == PixelFormats.Gray16)
                    {
                        HDREngine.LoaderCreateImageGray16(Buffer, frame.PixelWidth, frame.PixelHeight, img);
                        if(ImageData.LoadImageType == ImageType.TIFF)
                            ImageData.LoadImageType = ImageType.TIFF16;
                    }
                    // Decoded bitmaps are reported as TIFF unless their pixels are floating point.
                    if (frame.Format == PixelFormats.Rgb128Float || frame.Format ==PixelFormats.Rgba128Float)
                        ImageData.ImageType = ImageType.HDR;
                    else
                        ImageData.ImageType = ImageType.TIFF;

                    ImageData.Width = _Image.Width;
                    ImageData.Height= _Image.Height;
                    ImageData.ImagesCount = 1;
                    // A single image has only the first average; the second is zeroed.
                    ImageData.Average[0] = _Image.Average1;
                    ImageData.Average[1] = 0;
                    // ColorProfile holds the TIFF wrapper from ICCProfile, while ColorProfileData
                    // below is read from the file itself by ExifTool.
                    ImageData.ColorProfile = ICCProfile(bd);
                }
                ImageData.ColorProfileData = ExifTool.ReadICCProfile(this.FileName);
                ImageData.Metadata = ExifTool.ReadMetadata(this.FileName);
            }
            finally
            {
                Marshal.FreeHGlobal(Buffer);
            }
        }

        /// <summary>
        /// The JPEG is opened read-only with read sharing and decoded with OnLoad caching, its
        /// stored pixel format kept and color management skipped (IgnoreColorProfile).
        /// </summary>
        private void _LoadJPEGImage()
        {
            using(Stream s = new FileStream(this.FileName,FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                ImageData.LoadImageType = ImageType.JPEG;
                var bd  = new JpegBitmapDecoder(s ,BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                _LoadImage(bd);
            }
            // Once the pixels are loaded, the orientation tag in the metadata read by _LoadImage
            // is set to 1.
            if(ImageData.Metadata != null)
                ExifTool.SetOrientation(ref ImageData.Metadata, 1);
            // Forces a collection once the decoder and its cached pixels are no longer referenced.
            GC.Collect();
        }
        /// <summary>
        /// Same path as JPEG, except that PNG sources are recorded with LoadImageType Other.
        /// </summary>
        private void _LoadPNGImage()
        {
            using(Stream s = new FileStream(this.FileName,FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                ImageData.LoadImageType = ImageType.Other;
                var bd  = new PngBitmapDecoder(s ,BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                _LoadImage(bd);
            }
            if(ImageData.Metadata != null)
                ExifTool.SetOrientation(ref ImageData.Metadata, 1);
            GC.Collect();
        }

        private void _LoadTIFFImage()
        {
            using(Stream s = new FileStream(this.FileName,FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // LoadImageType starts as TIFF so that _LoadImage can narrow it to TIFF8 or TIFF16
                // by bit depth.
                ImageData.LoadImageType = ImageType.TIFF;
                var bd  = new TiffBitmapDecoder(s ,BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                _LoadImage(bd);
            }
            if(ImageData.Metadata != null)
                ExifTool.SetOrientation(ref ImageData.Metadata, 1);
            GC.Collect();
        }
        /// <summary>
        /// Fallback loader through System.Drawing: LockBits converts whatever GDI+ opens to 24bpp
        /// RGB, and HDREngine reads the rows using the bitmap's stride. ImageData is reported as
        /// TIFF, while this.ImageType becomes Other.
        /// </summary>
        private unsafe void _LoadOtherImage()
        {
            ImageData.LoadImageType = ImageType.Other;

            using (Bitmap bmp = new Bitmap(this.FileName))
            {
                var u = GraphicsUnit.Pixel;
                System.Drawing.Imaging.BitmapData b = bmp.LockBits(Rectangle.Round(bmp.GetBounds(ref u)), 
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, 
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                fixed(UnsafeImage* img = &_Image)
                    HDREngine.LoaderCreateOtherImage(b.Scan0, b.Width, bmp.Height, b.Stride, img);
                bmp.UnlockBits(b);
            }
            // Profile and metadata are read from the file after the bitmap has been disposed.
            ImageData.ColorProfileData = ExifTool.ReadICCProfile(this.FileName);
            ImageData.Metadata = ExifTool.ReadMetadata(this.FileName);
            ImageData.Width = _Image.Width;
            ImageData.Height= _Image.Height;
            ImageData.ImagesCount = 1;
            ImageData.Average[0] = _Image.Average1;
            ImageData.Average[1] = 0;
            ImageData.ImageType = ImageType.TIFF;
            this.ImageType = ImageType.Other;
        }

        // RAW UTILS //

        private Process _CreateRawProcess(string fileName, bool second)
        {
            // Builds, but does not start, a dcraw process from the program folder. sRGB, AdobeRGB
            // and ProPhotoRGB become -o 1, 2 and 4; any other value leaves the -o argument empty.
            string dcraw = Program.Path + "\\dcraw.exe";
            Process process = new Process();
            process.StartInfo.FileName = dcraw;
            FileInfo fileInfo = new FileInfo(fileName);
            string colourSpace = string.Empty;
            switch(this.RAWColorSpace)
            {
                case ColorSpace.sRGB:
                    colourSpace = "1";
                    break;
                case ColorSpace.AdobeRGB:
                    colourSpace = "2";
                    break;
                case ColorSpace.ProPhotoRGB:
                    colourSpace = "4";
                    break;
            }
            // Noise threshold NR = n*50 + (k-1)*10*k/2 with k = max(0, n-2). So n=1 gives 50, n=2
            // gives 100, n=3 gives 150, n=4 gives 200+10 = 210 and n=5 gives 250+30 = 280; n=0
            // leaves out -n entirely.
            int NR = Math.Max(0, NoiseReduction - 2);
            NR = NoiseReduction * 50 + (NR - 1) * 10 * NR / 2;
            // The second pass differs only by -s 1. In both passes, -c, -T and -6 send a 16-bit
            // TIFF to standard output, which _GetExposureFromRawFile decodes; the file name is
            // quoted so paths with spaces stay one argument.
            if(second)
                process.StartInfo.Arguments = $"-o {colourSpace} -W -H {(Recovery ? "2+":"0")}{(NoiseReduction > 0 ? $" -n {NR}":"")} -g 3 12 -w -q 3 -c -T -6 -s 1 \"{fileName}\"";
            else
                process.StartInfo.Arguments = $"-o {colourSpace} -W -H {(Recovery ? "2+":"0")}{(NoiseReduction > 0 ? $" -n {NR}":"")} -g 3 12 -w -q 3 -c -T -6 \"{fileName}\"";

            return process;
        }
        /// <summary>
        /// Runs one dcraw pass on its own thread and stores its pixels. With second=false it fills
        /// _Buffer1 and reads the metadata; with second=true it fills _Buffer2 and, on success,
        /// sets RAWType to HLG.
        /// </summary>
        private void _GetExposureFromRawFile(bool second)
        {
            Process p = null;

            try
            {
                p = _CreateRawProcess(FileName, second);
                // Shell execution must be off to redirect output, so the TIFF can be read from
                // p.StandardOutput. Standard error is drained asynchronously so that a full error
                // pipe cannot block dcraw.
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WorkingDirectory = Program.Path;

                p.Start();
                p.BeginErrorReadLine();

                // Set after Start, because PriorityClass applies to a running process.
                p.PriorityClass = ProcessPriorityClass.BelowNormal;
                // With OnLoad caching, the decoder reads dcraw's output stream before Frames is
                // used.
                var bd  = new TiffBitmapDecoder(p.StandardOutput.BaseStream ,
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, 
                    BitmapCacheOption.OnLoad);

                BitmapFrame frame = bd.Frames[0];
                if(!second)
                {
                    ImageData.Metadata = ExifTool.ReadMetadata(this.FileName);
                    if(ImageData.Metadata != null)
                        ExifTool.SetOrientation(ref ImageData.Metadata, 1);
                }
                // Fixed at 6 bytes per pixel because the -6 -T output is 16-bit RGB; the bands
                // follow the same 64 MiB rule as in _LoadImage.
                int stride = frame.PixelWidth * 6;
                int PixelSize = frame.PixelHeight * stride;
                
                int lines = Math.Max(67108864 / stride, 1);
                if(!second){                
                    _Width1 = frame.PixelWidth;
                    _Height1 = frame.PixelHeight;
                    _Buffer1 = Marshal.AllocHGlobal(PixelSize);

                    int cycles = frame.PixelHeight / lines;
                    for (int i = 0; i < cycles; i++)
                    {
                        frame.CopyPixels(new Int32Rect(0, i * lines, frame.PixelWidth, lines), new IntPtr(_Buffer1.ToInt64() + stride * lines * i), PixelSize, stride);
                    }
                    if(cycles * lines < frame.PixelHeight)
                    {
                        int l = frame.PixelHeight - cycles * lines;
                        frame.CopyPixels(new Int32Rect(0, cycles * lines, frame.PixelWidth, l), new IntPtr(_Buffer1.ToInt64() + stride * lines * cycles), PixelSize, stride);
                    }
                } 
                else
                {
                    _Width2 = frame.PixelWidth;
                    _Height2 = frame.PixelHeight;
                    _Buffer2 = Marshal.AllocHGlobal(PixelSize);

                    int cycles = frame.PixelHeight / lines;
                    for (int i = 0; i < cycles; i++)
                    {
                        frame.CopyPixels(new Int32Rect(0, i * lines, frame.PixelWidth, lines), new IntPtr(_Buffer2.ToInt64() + stride * lines * i), PixelSize, stride);
                    }
                    if(cycles * lines < frame.PixelHeight)
                    {
                        int l = frame.PixelHeight - cycles * lines;
                        frame.CopyPixels(new Int32Rect(0, cycles * lines, frame.PixelWidth, l), new IntPtr(_Buffer2.ToInt64() + stride * lines * cycles), PixelSize, stride);
                    }
                    RAWType = RAWType.HLG;
                }
            }
            catch
            {
                // Only a failure of the first pass marks the load as failed. A failed second pass
                // leaves RAWType at Error, which _LoadRAWImage treats as a file with one image.
                if(!second)
                    Status = OperationStatus.Error;
            }
            finally
            {
                // Disposing releases the process object's handle; the forced collection drops the
                // decoder's cached pixels.
                if (p != null )
                    p.Dispose();
                GC.Collect();
            }
        }

        /// <summary>
        /// Develops a RAW file with two dcraw passes on separate STA threads and waits for both.
        /// With both outputs, HDREngine receives both buffers and ImagesCount is 2; with only the
        /// first, it builds from _Buffer1 alone and RAWType becomes PREFERENCE.
        /// </summary>
        private unsafe void _LoadRAWImage()
        {
            try
            {
                RAWType = RAWType.Error;
                // Both buffers start at zero, so freeing one that was never allocated does
                // nothing.
                _Buffer1 = _Buffer2 = IntPtr.Zero;
                Thread th1 = new Thread(()=>
                {
                    _GetExposureFromRawFile(false);
                });
                Thread th2 = new Thread(()=>
                {
                    _GetExposureFromRawFile(true);
                });

                th1.SetApartmentState(ApartmentState.STA);
                th2.SetApartmentState(ApartmentState.STA);

                th1.Start();
                th2.Start();

                th1.Join();
                th2.Join();

                // The first pass failed: both buffers are released, and LoadImage then falls back
                // to _LoadOtherImage.
                if(Status == OperationStatus.Error)
                {
                    Marshal.FreeHGlobal(_Buffer1);
                    Marshal.FreeHGlobal(_Buffer2);
                    return;
                }

                // RAWType is still Error only when the second pass did not succeed; the engine
                // then gets null and zero sizes for the second image.
                if(RAWType == RAWType.Error)
                {           
                    RAWType = RAWType.PREFERENCE;
                    fixed(UnsafeImage* img = &_Image)
                        HDREngine.LoaderCreateImage16(_Buffer1.ToPointer(), _Width1, _Height1, null, 0, 0, img);
                    Marshal.FreeHGlobal(_Buffer1);
                }
                else
                {
                    fixed(UnsafeImage* img = &_Image)
                    HDREngine.LoaderCreateImage16(_Buffer1.ToPointer(), _Width1, _Height1, _Buffer2.ToPointer(), _Width2, _Height2, img);
                    
                    Marshal.FreeHGlobal(_Buffer1);
                    Marshal.FreeHGlobal(_Buffer2);
                }
                
                    ImageData.ImageType = ImageType.RAW;
                    ImageData.Width = _Image.Width;
                    ImageData.Height = _Image.Height;
                    // HLG means both passes were combined, so two images and both averages are
                    // reported.
                    ImageData.ImagesCount = RAWType == RAWType.HLG? 2 : 1;
                    ImageData.Average[0] = _Image.Average1;
                    ImageData.Average[1] = _Image.Average2;
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Reads HDR or EXR data through HDREngine, choosing the reader from the extension-based
        /// ImageType, then builds _Image from the returned pointer.
        /// </summary>
        private unsafe void _LoadHDRImage()
        {
            IntPtr expData;

            if(this.ImageType == ImageType.HDR)
                expData = HDREngine.GetExposureFromHdrFile(this.FileName, 1);
            else
                expData = HDREngine.GetExposureFromExrFile(this.FileName, 1);
            fixed(UnsafeImage* img = &_Image)
                HDREngine.LoaderCreateImage32(expData, img);
                
                ImageData.ImageType = ImageType.HDR;
                ImageData.Width = _Image.Width;
                ImageData.Height = _Image.Height;
                ImageData.ImagesCount = 1;
                ImageData.Average[0] = _Image.Average1;
                ImageData.Average[1] = 0;
            
        }


        /// <summary>
        /// Chooses the loader from the extension. A RAW load whose first dcraw pass fails resets
        /// Status and retries through System.Drawing. Any exception from the other loaders also
        /// falls back to _LoadOtherImage, and if that fallback throws, the exception reaches
        /// Messenger, which replies Error.
        /// </summary>
        public void LoadImage()
        {

                ImageType = _GetImageType();
                try{
                switch (this.ImageType)
                {
                    case ImageType.JPEG:          
                        this._LoadJPEGImage();              
                        break;
                    case ImageType.PNG:
                        this._LoadPNGImage();
                        break;
                    case ImageType.TIFF:
                        this._LoadTIFFImage();
                        break;
                    case ImageType.RAW:
                        this._LoadRAWImage();
                        if(Status == OperationStatus.Error)
                        {
                            // Status is reset first because Receive stops reading commands while
                            // Status is Error.
                            Status = OperationStatus.Success;
                            _LoadOtherImage();
                        }
                        break;
                     case ImageType.EXR:
                     case ImageType.HDR:
                        this._LoadHDRImage();
                        break;
                }
                }catch(Exception)
                {
                    _LoadOtherImage();
                }
        }

        /// <summary>
        /// Resizes the held image in native code by the given scale; only width and height are
        /// copied back into ImageData.
        /// </summary>
        public unsafe void Resize(int scale)
        {
            fixed(UnsafeImage* img = &_Image)
                HDREngine.LoaderResizeImage(img, scale);
            ImageData.Width = _Image.Width;
            ImageData.Height= _Image.Height;
        }
        /// <summary>
        /// Passes the address of the local copy of the coordinates; the size is read back
        /// afterwards so ImageData matches the rotated image.
        /// </summary>
        public unsafe void Rotate(Coordinates coordinates)
        {
            fixed(UnsafeImage* img = &_Image)
                HDREngine.LoaderRotateImage(img, &coordinates);
            ImageData.Width = _Image.Width;
            ImageData.Height= _Image.Height;
        }
        /// <summary>
        /// Passes SelectedImage as an int, together with the file name, to the matching HDREngine
        /// routine. The To/From, US and Y variants differ only in the native function they call,
        /// and none of them changes ImageData, so Messenger replies with Status alone.
        /// </summary>
        public unsafe void CopyImageTo(string fileName, SelectedImage selectedImage)
        {
            fixed(UnsafeImage* img = &_Image)
                HDREngine.LoaderCopyImage(img, (int)selectedImage, fileName);
        }
        public unsafe void CopyImageFrom(string fileName, SelectedImage selectedImage)
        {
            fixed(UnsafeImage* img = &_Image)
                HDREngine.LoaderCopyImageFrom(img, (int)selectedImage, fileName);
        }
        public unsafe void CopyImageToUS(string fileName, SelectedImage selectedImage)
        {
            fixed(UnsafeImage* img = &_Image)
                HDREngine.LoaderCopyImageUS(img, (int)selectedImage, fileName);
        }
        public unsafe void CopyImageFromUS(string fileName, SelectedImage selectedImage)
        {
            fixed(UnsafeImage* img = &_Image)
                HDREngine.LoaderCopyImageFromUS(img, (int)selectedImage, fileName);
        }
        public unsafe void CopyImageYTo(string fileName, SelectedImage selectedImage)
        {
            fixed(UnsafeImage* img = &_Image)
                HDREngine.LoaderCopyImageY(img, (int)selectedImage, fileName);
        }
        public unsafe void CopyImageYFrom(string fileName, SelectedImage selectedImage)
        {
            fixed(UnsafeImage* img = &_Image)
                HDREngine.LoaderCopyImageYFrom(img, (int)selectedImage, fileName);
        }

    }
}
