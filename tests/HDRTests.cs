using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Xunit;

namespace WELLEVIK.Tests
{
    /// <summary>
    /// The view class over the engine stand-in, built from a buffer of RGB floats: red on the
    /// left half, blue on the right, brighter towards the bottom.
    /// </summary>
    public class HDRTests : IDisposable
    {
        private static readonly float[] Red = { 0.8f, 0.2f, 0.1f };
        private static readonly float[] Blue = { 0.1f, 0.3f, 0.7f };
        private readonly HDR _HDR;

        public HDRTests()
        {
            // Interleaved RGB, 300 by 200. Each value is the colour times (0.5 + y / 400), so row
            // 0 is at 0.5 and row 199 is at about 1.0.
            float[] data = new float[300 * 200 * 3];
            for (int y = 0; y < 200; y++)
                for (int x = 0; x < 300; x++)
                    for (int c = 0; c < 3; c++)
                        data[(y * 300 + x) * 3 + c] = (x < 150 ? Red[c] : Blue[c]) * (0.5f + y / 400f);

            // Neutral values make the drawn colours equal the input. Parameters is shared static
            // state, so Dispose puts the defaults back.
            Parameters.SetValues(Parameters.Neutral);
            // The buffer stays pinned only for the constructor call.
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            _HDR = new HDR(handle.AddrOfPinnedObject(), 300, 200);
            handle.Free();
        }

        /// <summary>
        /// Masks and the mask number are static too. They are cleared so the next test starts
        /// without masks.
        /// </summary>
        public void Dispose()
        {
            _HDR.Dispose();
            Parameters.Masks.Clear();
            Parameters.Source.MaskNumber = 0;
            Parameters.SetValues(Parameters.Default);
        }

        private static void AssertColor(float[] expected, float scale, Color actual)
        {
            // A tolerance of ±3 levels out of 255 absorbs rounding in the float-to-byte
            // conversion.
            Assert.InRange(actual.R, expected[0] * scale * 255 - 3, expected[0] * scale * 255 + 3);
            Assert.InRange(actual.G, expected[1] * scale * 255 - 3, expected[1] * scale * 255 + 3);
            Assert.InRange(actual.B, expected[2] * scale * 255 - 3, expected[2] * scale * 255 + 3);
        }

        private Bitmap Update(Point position, float scale, out Rectangle area)
        {
            int rpx = 0, rpy = 0, rsx = 0, rsy = 0;
            Bitmap bitmap = new Bitmap(30, 20, PixelFormat.Format24bppRgb);
            _HDR.Update(position, bitmap.Size, scale, ref rpx, ref rpy, ref rsx, ref rsy);
            _HDR.UpdateBitmap(bitmap, 1, false);
            area = new Rectangle(rpx, rpy, rsx, rsy);
            return bitmap;
        }

        [Fact]
        public void ItHasAThumbnailOfTheImage()
        {
            Assert.Equal(new Size(300, 200), _HDR.Size);
            // 300x200 fitted to a width of 200 gives a scale of 2/3, so the height is 133.
            // Thumbnail row 66 maps to source row 100, which gives a brightness of 0.75.
            Assert.Equal(new Size(200, 133), _HDR.ThumbnailBitmap.Size);
            AssertColor(Red, 0.5f + 100 / 400f, _HDR.ThumbnailBitmap.GetPixel(20, 66));
            AssertColor(Blue, 0.5f + 100 / 400f, _HDR.ThumbnailBitmap.GetPixel(180, 66));
        }

        [Fact]
        public void UpdateDrawsTheImageAtItsPositionWithTheParameters()
        {
            Rectangle area;
            using (Bitmap bitmap = Update(new Point(0, 0), 0.1f, out area))
            {
                // At scale 0.1 the 30x20 view covers the whole image. View row 10 stands for
                // source rows 100-109, about 105 on average.
                Assert.Equal(new Rectangle(0, 0, 30, 20), area);
                AssertColor(Red, 0.5f + 105 / 400f, bitmap.GetPixel(5, 10));
                AssertColor(Blue, 0.5f + 105 / 400f, bitmap.GetPixel(25, 10));
            }

            using (Bitmap bitmap = Update(new Point(290, 100), 1, out area))
            {
                // At scale 1 from x 290 only 10 source columns remain. The area is therefore 10
                // wide, and the columns to its right stay black.
                Assert.Equal(new Rectangle(0, 0, 10, 20), area);
                AssertColor(Blue, 0.5f + 110 / 400f, bitmap.GetPixel(5, 10));
                Assert.Equal(Color.FromArgb(0, 0, 0), bitmap.GetPixel(20, 10));
            }

            // Both red balances are halved, and the check expects red at half its input.
            Parameters.Current.WhiteBalanceR = 0.5f;
            Parameters.Current.LightsWhiteBalanceR = 0.5f;
            using (Bitmap bitmap = Update(new Point(0, 0), 0.1f, out area))
                AssertColor(new[] { Red[0] / 2, Red[1], Red[2] }, 0.5f + 105 / 400f, bitmap.GetPixel(5, 10));

            // GetColor reflects the current parameters. GetWhiteColor still returns the unbalanced
            // red.
            ColorRGB color = _HDR.GetColor(5, 10);
            Assert.Equal(Red[0] / 2 * (0.5f + 105 / 400f), color.R, 0.01);
            Assert.Equal(Red[1] * (0.5f + 105 / 400f), color.G, 0.01);
            Assert.Equal(Red[0] * (0.5f + 105 / 400f), _HDR.GetWhiteColor(5, 10).R, 0.01);
        }

        [Fact]
        public void APaintedMaskShowsAndTakesItsOwnParameters()
        {
            Rectangle area;
            // The view sits at the origin at scale 1 before painting, so view and image pixels
            // coincide here.
            Update(new Point(0, 0), 1, out area).Dispose();
            _HDR.SetMask(8, 10, 12, 10, 0, 0, 0, 4, 1, false, false);
            _HDR.UpdateMask(1);

            Parameters mask = Parameters.Neutral;
            mask.WhiteBalanceG = mask.LightsWhiteBalanceG = 0;
            // The curve ends at (255, 127), which halves every channel. Together with green
            // balance 0, a masked red pixel becomes (R/2, 0, B/2).
            mask.CurvePoints = new List<Point> { new Point(0, 0), new Point(255, 127) };
            Parameters.Masks.Add(mask);
            Parameters.Source.MaskNumber = 1;
            using (Bitmap bitmap = Update(new Point(0, 0), 1, out area))
            {
                AssertColor(new[] { Red[0] / 2, 0, Red[2] / 2 }, 0.5f + 10 / 400f, bitmap.GetPixel(10, 10));
                // This pixel lies outside the painted mask and keeps the base parameters.
                AssertColor(Red, 0.5f + 18 / 400f, bitmap.GetPixel(25, 18));
            }

            using (Bitmap bitmap = new Bitmap(30, 20, PixelFormat.Format24bppRgb))
            {
                // With the last argument true the mask itself is drawn: white where painted, black
                // elsewhere. InvertMask swaps the two.
                _HDR.UpdateBitmap(bitmap, 1, true);
                Assert.Equal(Color.FromArgb(255, 255, 255), bitmap.GetPixel(10, 10));
                Assert.Equal(Color.FromArgb(0, 0, 0), bitmap.GetPixel(25, 18));

                _HDR.InvertMask(1);
                _HDR.UpdateBitmap(bitmap, 1, true);
                Assert.Equal(Color.FromArgb(0, 0, 0), bitmap.GetPixel(10, 10));
                Assert.Equal(Color.FromArgb(255, 255, 255), bitmap.GetPixel(25, 18));
            }
        }

        [Fact]
        public void PresetsGiveDifferentPictures()
        {
            using (Bitmap dramatic = _HDR.GetPresetBitmap(Parameters.Dramatic))
            using (Bitmap soft = _HDR.GetPresetBitmap(Parameters.Soft))
            {
                Assert.Equal(_HDR.ThumbnailBitmap.Size, dramatic.Size);
                Color d = dramatic.GetPixel(20, 120), s = soft.GetPixel(20, 120);
                // Pixel (20, 120) is in the red half. Dramatic should widen the red-minus-green
                // gap by more than 10 levels over Soft.
                Assert.True(d.R - d.G > s.R - s.G + 10, d + " " + s);
            }
        }
    }
}
