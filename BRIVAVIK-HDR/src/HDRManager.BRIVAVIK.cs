/*
 * Saves and loads project files, and rebuilds the thumbnail buffer and bitmap. Saving copies the
 * HDR into one unmanaged block of width × height × 3 floats. It then writes the header and three
 * length-prefixed byte blocks, and splits the float block into 4 MiB sectors, each compressed and
 * written with its length. Loading reads the same layout in the same order, decompresses the
 * sectors into a new block and hands it to CreateHDRFromFile. Any failure is caught and recorded
 * in the shared status block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace WELLEVIK
{
    /// <summary>
    /// Project files and the thumbnail. A project file holds a header (the format mark, width,
    /// height, LoadImageType and Orientation), the colour profile, the metadata and the
    /// parameters, each with its length (-1 for none), then the HDR's data in compressed sectors.
    /// </summary>
    public partial class HDRManager
    {
        /// <summary>
        /// BinaryWriter stores this as a length-prefixed string, and loading compares it exactly,
        /// so a file with any other mark is rejected.
        /// </summary>
        private const string _BRIVAVIKMark = "BRIVAVIK-HDR project 1";
        /// <summary>
        /// 1 &lt;&lt; 22 = 4,194,304 bytes. For a 6000 × 4000 HDR (288,000,000 bytes) that makes 69
        /// sectors: 68 full ones and a last one of 2,787,328 bytes.
        /// </summary>
        private const int _SectorSize = 1 << 22;

        /// <summary>
        /// Unlike HDR.CreateThumbnail, this also disposes any earlier bitmap before making a new
        /// one.
        /// </summary>
        public unsafe void CreateThumbnail()
        {
            Size size;
            fixed (StructHDR** structPtr = &this._StructHDR)
            fixed (BufferHDR** thumbnailPtr = &this.ThumbnailBuffer)
                size = HDR.NewThumbnailBuffer(structPtr, thumbnailPtr);

            if (this.ThumbnailBitmap != null)
                this.ThumbnailBitmap.Dispose();
            this.ThumbnailBitmap = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            this.UpdateThumbnail();
        }

        public unsafe void SaveBRIVAVIK(string file, Parameters parameters)
        {
            Size size = this.Size;
            // The product is computed in long because width × height × 12 passes int.MaxValue
            // above about 179 million pixels.
            long length = (long)size.Width * size.Height * 3 * sizeof(float);
            IntPtr data = Marshal.AllocHGlobal(new IntPtr(length));

            try
            {
                this.CopyToHDRFile(data);

                using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
                {
                    writer.Write(_BRIVAVIKMark);
                    writer.Write(size.Width);
                    writer.Write(size.Height);
                    writer.Write((int)this.LoadImageType);
                    writer.Write(this.Orientation);
                    WriteBytes(writer, this.ColorProfileData);
                    WriteBytes(writer, this.Metadata);
                    WriteBytes(writer, parameters.ToArray());

                    byte[] sector = new byte[_SectorSize];
                    // This loop must give the same sector count as the one in LoadBRIVAVIK for the
                    // same size, or the file cannot be read back.
                    for (long offset = 0; offset < length; offset += _SectorSize)
                    {
                        // Every sector is full except possibly the last, which holds only the
                        // bytes that remain.
                        int count = (int)Math.Min(_SectorSize, length - offset);
                        Marshal.Copy(new IntPtr(data.ToInt64() + offset), sector, 0, count);
                        // Compressed sizes differ from sector to sector, so each gets its own
                        // length prefix instead of a fixed size.
                        WriteBytes(writer, this.Compress(sector, 0, count));
                    }
                }
            }
            finally
            {
                // The unmanaged block is released even when copying or writing throws.
                Marshal.FreeHGlobal(data);
            }
        }

        /// <summary>
        /// Reads a project file in seven steps; a file that cannot be read, or is not a project,
        /// sets Abort to 3.
        /// </summary>
        private unsafe void LoadBRIVAVIK(string file, IProgress progress)
        {
            IntPtr data = IntPtr.Zero;

            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
                {
                    // A wrong mark, like any read error, ends in the catch block below.
                    if (reader.ReadString() != _BRIVAVIKMark)
                        throw new InvalidDataException();
                    int width = reader.ReadInt32();
                    int height = reader.ReadInt32();
                    // The stored integer is cast without a range check.
                    this.LoadImageType = (ImageType)reader.ReadInt32();
                    this.Orientation = reader.ReadInt32();
                    progress.Increase();

                    this.ColorProfileData = ReadBytes(reader);
                    progress.Increase();
                    this.Metadata = ReadBytes(reader);
                    progress.Increase();
                    this.DParameters = ReadBytes(reader);
                    progress.Increase();

                    // The sector count comes from the stored width and height, not from the file
                    // length.
                    long length = (long)width * height * 3 * sizeof(float);
                    List<byte[]> sectors = new List<byte[]>();
                    for (long offset = 0; offset < length; offset += _SectorSize)
                        sectors.Add(ReadBytes(reader));
                    progress.Increase();

                    // The block is allocated only after all sectors are read, so a short file
                    // fails before any unmanaged memory is taken.
                    data = Marshal.AllocHGlobal(new IntPtr(length));
                    byte[] sector = new byte[_SectorSize];
                    for (int i = 0; i < sectors.Count; i++)
                    {
                        int count = (int)Math.Min(_SectorSize, length - (long)i * _SectorSize);
                        // The one sector array is reused for every sector; count limits the copy
                        // to the valid bytes of the last one.
                        this.Decompress(sectors[i], sector, 0, count);
                        Marshal.Copy(sector, 0, new IntPtr(data.ToInt64() + (long)i * _SectorSize), count);
                    }
                    progress.Increase();

                    fixed (StructHDR** p = &this._StructHDR)
                        HDREngine.CreateHDRFromFile(data, width, height, p, Environment.ProcessorCount);
                    progress.Increase();
                }
            }
            catch
            {
                (*this.Status).Abort = 3;
            }
            finally
            {
                // data is still zero when the failure came before the allocation, so nothing is
                // freed then.
                if (data != IntPtr.Zero)
                    Marshal.FreeHGlobal(data);
            }
        }

        private static void WriteBytes(BinaryWriter writer, byte[] bytes)
        {
            // A null array is written as -1 and read back as null; an empty array is written as 0
            // and read back as empty, not null.
            writer.Write(bytes == null ? -1 : bytes.Length);
            if (bytes != null)
                writer.Write(bytes);
        }

        private static byte[] ReadBytes(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0)
                return null;
            byte[] bytes = reader.ReadBytes(length);
            // A short read throws here, which LoadBRIVAVIK turns into Abort = 3.
            if (bytes.Length != length)
                throw new EndOfStreamException();
            return bytes;
        }
    }
}
