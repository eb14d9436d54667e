using System;
using System.Collections.Generic;
using System.IO;

namespace WELLEVIK
{
    /// <summary>
    /// Answer of a loader, a manager or the helper.
    /// </summary>
    public enum OperationStatus
    {
        Success = 0,
        Error = 1
    }

    /// <summary>
    /// Close is the zero value: the new CommandData that Receive hands back once the pipe is
    /// broken ends a messenger loop.
    /// </summary>
    public enum LoaderCommand
    {
        Close = 0,
        LoadImage,
        ResizeImage,
        RotateImage,
        CopyImageTo,
        CopyImageFrom,
        CopyImageToUS,
        CopyImageFromUS,
        CopyImageYTo,
        CopyImageYFrom,
        AsyncCancel,
        GenerateHDR,
        GetHDRImage,
        Rotate,
        Save,
        Exit
    }

    public enum ImageType
    {
        Unknown = 0,
        Error,
        JPEG,
        PNG,
        TIFF,
        TIFF8,
        TIFF16,
        EXR,
        HDR,
        Other,
        RAW,
        ARW,
        dng,
        hdr_brivavik,
        Jpeg,
        Tiff8,
        Tiff16,
        BRIVAVIK
    }

    public enum ColorSpace
    {
        sRGB = 0,
        AdobeRGB,
        ProPhotoRGB
    }

    /// <summary>
    /// Lightness and Color index ImageData.Average: the first and the second image a loader holds.
    /// </summary>
    public enum SelectedImage
    {
        Lightness = 0,
        Color = 1,
        MustDeghosting = 2
    }

    public enum RAWType
    {
        Error = 0,
        HLG,
        PREFERENCE
    }

    /// <summary>
    /// The EXIF orientation codes.
    /// </summary>
    public enum Rotate
    {
        Normal = 1,
        FlipHorizontal = 2,
        Rotate180 = 3,
        FlipVertical = 4,
        Transpose = 5,
        Rotate90 = 6,
        Transverse = 7,
        Rotate270 = 8
    }

    public static class Types
    {
        private static readonly string[] _RawExtensions =
        {
            ".3fr", ".ari", ".arw", ".bay", ".cr2", ".cr3", ".crw", ".dcr", ".dng", ".erf", ".fff", ".iiq", ".k25", ".kdc",
            ".mef", ".mos", ".mrw", ".nef", ".nrw", ".orf", ".pef", ".raf", ".raw", ".rw2", ".rwl", ".sr2", ".srf", ".srw", ".x3f"
        };

        /// <summary>
        /// True for the file extensions of camera RAW files, in any letter case.
        /// </summary>
        public static bool IsRaw(string fileName)
        {
            return Array.IndexOf(_RawExtensions, Path.GetExtension(fileName).ToLowerInvariant()) >= 0;
        }
    }

    public interface IProgress : IDisposable
    {
        event EventHandler Cancel;
        void Init(string label, int max);
        void SetValue(int value);
        void SetValue(string label, int maxValue, int value);
        void Increase();
        void Hide();
        bool Show();
        void Close(bool result);
    }

    public class LoaderPair
    {
        public Loader Loader;
        public SelectedImage SelectedImage = SelectedImage.Lightness;
        /// <summary>
        /// The slot of LoadersManager.ThreadsAction that works on this pair.
        /// </summary>
        public int Thread;

        public void CopyImageTo(string fileName)
        {
            Loader.CopyImageTo(fileName, SelectedImage);
        }

        public void CopyImageFrom(string fileName)
        {
            Loader.CopyImageFrom(fileName, SelectedImage);
        }
    }

    public struct ColorRGB
    {
        public float R;
        public float G;
        public float B;

        public ColorRGB(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }
    }

    /// <summary>
    /// A control point of a hue curve: X the hue in degrees, Y the amount, Radius its spread.
    /// </summary>
    [Serializable]
    public struct PointLCH
    {
        public int X;
        public float Y;
        public int Radius;

        public PointLCH(int x, float y, int radius)
        {
            X = x;
            Y = y;
            Radius = radius;
        }
    }

    [Serializable]
    public class CommandData
    {
        public LoaderCommand Command;
        public string FileName;
        public List<string> FileNames;
        public SelectedImage SelectedImage;
        public ColorSpace RAWColorSpace;
        public int NoiseReduction;
        public int Scale;
        public Coordinates Coordinates;
        public bool Align;
        public bool Deghosting;
        public bool Panorama;
        public byte[] HDRColorProfile;
        public Rotate Rotate;
        public ImageType ImageType;
        public int Quality;
        public bool ConvertProfile;
        public byte[] Parameters;
    }

    [Serializable]
    public class ImageData
    {
        public ImageType ImageType;
        public ImageType LoadImageType;
        public int Width;
        public int Height;
        public int ImagesCount;
        /// <summary>
        /// The mean luminance of the first and of the second image.
        /// </summary>
        public float[] Average = new float[2];
        public byte[] ColorProfile;
        public byte[] ColorProfileData;
        public byte[] Metadata;
    }

    [Serializable]
    public class StatusData
    {
        public OperationStatus Status;
        public bool Completed;
        public string Operation;
        public int MaxValue;
        public int Value;
        public string ErrorMessage;
        public int Width;
        public int Height;
        public ImageType ImageType;
        public ImageType LoadImageType;
        public byte[] ColorProfileData;
        public byte[] Parameters;
        public int Version;
    }

    [Serializable]
    public class HDRFile
    {
        public string FileName;
        public OperationStatus Status;
        public int Width;
        public int Height;
    }

    [Serializable]
    public class SaveStatus
    {
        public OperationStatus Status;
        public string Message;
    }
}
