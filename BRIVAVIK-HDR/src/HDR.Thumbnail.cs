using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace WELLEVIK
{
    public unsafe partial class HDR
    {
        /// <summary>
        /// The box that a thumbnail fits into.
        /// </summary>
        private static readonly Configuration _ThumbnailBox = new Configuration(200, 200);

        /// <summary>
        /// Makes the thumbnail buffer of the HDR's size fitted into the thumbnail box (the full
        /// size when the HDR is smaller) and fills it from the HDR; returns its size.
        /// </summary>
        internal static Size NewThumbnailBuffer(StructHDR** hdr, BufferHDR** thumbnail)
        {
            Size size = new Size((*hdr)->Width, (*hdr)->Height);
            Rectangle rect = _ThumbnailBox.GetRectangle(size.Width, size.Height) ?? new Rectangle(Point.Empty, size);
            int rpx, rpy, rsx, rsy;

            HDREngine.DeleteBufferHDR(thumbnail);
            HDREngine.NewBufferHDR(thumbnail, rect.Width, rect.Height);
            HDREngine.UpdatePosition(hdr, 0, 0, rect.Width, rect.Height, (float)rect.Width / size.Width, thumbnail,
                &rpx, &rpy, &rsx, &rsy, true, true, Environment.ProcessorCount);
            return rect.Size;
        }

        /// <summary>
        /// Makes ThumbnailBitmap, rendered with the current parameters.
        /// </summary>
        private void CreateThumbnail()
        {
            Size size;
            fixed (StructHDR** structPtr = &_StructHDR)
            fixed (BufferHDR** thumbnailPtr = &ThumbnailBuffer)
                size = NewThumbnailBuffer(structPtr, thumbnailPtr);

            ThumbnailBitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb);
            using (Bitmap bitmap = GetPresetBitmap(Parameters.Current))
            using (Graphics graphics = Graphics.FromImage(ThumbnailBitmap))
                graphics.DrawImageUnscaled(bitmap, 0, 0);
        }
    }
}
