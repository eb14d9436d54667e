using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace WELLEVIK
{
    /// <summary>
    /// One RGB image of float values in a file of the temp folder, mapped into memory, so that a
    /// loader process and the engine can reach it by name. The file starts with the width and the
    /// height as two ints; Pointer is the mapped address of that header.
    /// </summary>
    public unsafe class MapBuffer : IDisposable
    {
        private MemoryMappedFile _File;
        private MemoryMappedViewAccessor _View;

        public MapBuffer(int width, int height) : this(width, height, 3)
        {
        }

        protected MapBuffer(int width, int height, int channels)
        {
            FileName = Path.Combine(Path.GetTempPath(), "BRIVAVIK-" + Guid.NewGuid());
            long size = 2 * sizeof(int) + (long)width * height * channels * sizeof(float);
            _File = MemoryMappedFile.CreateFromFile(FileName, FileMode.CreateNew, null, size, MemoryMappedFileAccess.ReadWrite);
            _View = _File.CreateViewAccessor();

            byte* pointer = null;
            _View.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            ((int*)pointer)[0] = width;
            ((int*)pointer)[1] = height;
            Pointer = new IntPtr(pointer);
        }

        public string FileName { get; private set; }

        public IntPtr Pointer { get; private set; }

        public void Dispose()
        {
            if (_View == null) return;
            _View.SafeMemoryMappedViewHandle.ReleasePointer();
            _View.Dispose();
            _File.Dispose();
            _View = null;
            Pointer = IntPtr.Zero;
            File.Delete(FileName);
        }
    }

    /// <summary>
    /// One luminance plane of float values, mapped as MapBuffer maps an RGB image.
    /// </summary>
    public class MapBufferY : MapBuffer
    {
        public MapBufferY(int width, int height) : base(width, height, 1)
        {
        }
    }
}
