using System.Diagnostics;
using System.IO;

namespace WELLEVIK
{
    /// <summary>
    /// Reads and writes the EXIF block and the ICC profile of image files with the exiftool
    /// program found on PATH, and changes tags of an EXIF block in memory.
    /// </summary>
    public static class ExifTool
    {
        private const int OrientationTag = 0x0112;
        private const int ExifIFDTag = 0x8769;
        private const int ColorSpaceTag = 0xA001;

        /// <summary>
        /// The EXIF block of the file, a TIFF structure; null when it has none.
        /// </summary>
        public static byte[] ReadMetadata(string fileName)
        {
            return Read("-EXIF", fileName);
        }

        /// <summary>
        /// The ICC profile of the file; null when it has none.
        /// </summary>
        public static byte[] ReadICCProfile(string fileName)
        {
            return Read("-ICC_Profile", fileName);
        }

        /// <summary>
        /// Puts the tags of the EXIF block, the profile (when there is one) and the Software tag
        /// into the file.
        /// </summary>
        public static void WriteMetadata(byte[] metadata, byte[] profile, string fileName, string software)
        {
            string exif = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".exif");
            File.WriteAllBytes(exif, metadata);
            try
            {
                Write("-TagsFromFile " + Quote(exif) + " -all:all", profile, fileName, software);
            }
            finally
            {
                File.Delete(exif);
            }
        }

        public static void WriteICCProfile(byte[] profile, string fileName, string software)
        {
            Write("", profile, fileName, software);
        }

        public static int GetOrientation(byte[] metadata)
        {
            int offset = FindValue(metadata, OrientationTag, false);
            return offset < 0 ? 1 : ReadShort(metadata, offset);
        }

        public static void SetOrientation(ref byte[] metadata, int orientation)
        {
            WriteShort(metadata, FindValue(metadata, OrientationTag, false), orientation);
        }

        /// <summary>
        /// Sets the ColorSpace tag of the EXIF IFD; 1 means sRGB.
        /// </summary>
        public static void SetColorSpace(ref byte[] metadata, int colorSpace)
        {
            WriteShort(metadata, FindValue(metadata, ColorSpaceTag, true), colorSpace);
        }

        private static string Quote(string argument)
        {
            return "\"" + argument + "\"";
        }

        private static Process Start(string arguments)
        {
            Process process = new Process();
            process.StartInfo.FileName = "exiftool";
            process.StartInfo.Arguments = arguments;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            return process;
        }

        private static byte[] Read(string tag, string fileName)
        {
            using (Process process = Start("-b " + tag + " " + Quote(fileName)))
            using (MemoryStream stream = new MemoryStream())
            {
                process.StandardOutput.BaseStream.CopyTo(stream);
                process.WaitForExit();
                return stream.Length > 0 ? stream.ToArray() : null;
            }
        }

        private static void Write(string arguments, byte[] profile, string fileName, string software)
        {
            string icc = null;
            if (profile != null)
            {
                icc = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".icc");
                File.WriteAllBytes(icc, profile);
                arguments += " " + Quote("-ICC_Profile<=" + icc);
            }
            try
            {
                using (Process process = Start("-q -q -overwrite_original " + arguments + " " + Quote("-Software=" + software) + " " + Quote(fileName)))
                {
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new IOException("exiftool could not write " + fileName);
                }
            }
            finally
            {
                if (icc != null) File.Delete(icc);
            }
        }

        /// <summary>
        /// The offset of the value of a tag of IFD0, or of the EXIF IFD; -1 when it is not there.
        /// </summary>
        private static int FindValue(byte[] metadata, int tag, bool exifIFD)
        {
            if (metadata == null || metadata.Length < 8) return -1;
            int ifd = ReadInt(metadata, 4);
            if (exifIFD)
            {
                int pointer = FindEntry(metadata, ifd, ExifIFDTag);
                if (pointer < 0) return -1;
                ifd = ReadInt(metadata, pointer + 8);
            }
            int entry = FindEntry(metadata, ifd, tag);
            return entry < 0 ? -1 : entry + 8;
        }

        private static int FindEntry(byte[] metadata, int ifd, int tag)
        {
            if (ifd < 8 || ifd + 2 > metadata.Length) return -1;
            int count = ReadShort(metadata, ifd);
            for (int i = 0; i < count; i++)
            {
                int entry = ifd + 2 + i * 12;
                if (entry + 12 > metadata.Length) break;
                if (ReadShort(metadata, entry) == tag) return entry;
            }
            return -1;
        }

        /// <summary>
        /// Reads an unsigned value in the block's byte order: "II" little-endian, "MM" big-endian.
        /// </summary>
        private static int ReadValue(byte[] metadata, int offset, int size)
        {
            int value = 0;
            for (int i = 0; i < size; i++)
                value |= metadata[offset + i] << (8 * (metadata[0] == 'I' ? i : size - 1 - i));
            return value;
        }

        private static int ReadShort(byte[] metadata, int offset)
        {
            return ReadValue(metadata, offset, 2);
        }

        private static int ReadInt(byte[] metadata, int offset)
        {
            return ReadValue(metadata, offset, 4);
        }

        private static void WriteShort(byte[] metadata, int offset, int value)
        {
            if (offset < 0) return;
            bool little = metadata[0] == 'I';
            metadata[offset] = (byte)(little ? value : value >> 8);
            metadata[offset + 1] = (byte)(little ? value >> 8 : value);
        }
    }
}
