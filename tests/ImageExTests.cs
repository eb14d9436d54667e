using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace WELLEVIK.Tests
{
    public class ImageExTests
    {
        [Fact]
        public void GetImageFitsTheBitmapIntoTheBoxKeepingItsColours()
        {
            using (Bitmap source = new Bitmap(200, 100, PixelFormat.Format24bppRgb))
            {
                using (Graphics graphics = Graphics.FromImage(source))
                {
                    graphics.Clear(Color.FromArgb(200, 40, 30));
                    graphics.FillRectangle(new SolidBrush(Color.FromArgb(20, 60, 220)), 100, 0, 100, 100);
                }

                // 200x100 fitted into 80x80 keeps the 2:1 ratio, giving 80x40. The pixels at x 20
                // and x 60 are far from the colour boundary, so scaling leaves them exact.
                using (Bitmap image = ImageEx.GetImage(source, new Configuration(80, 80), false))
                {
                    Assert.Equal(new Size(80, 40), image.Size);
                    Assert.Equal(Color.FromArgb(200, 40, 30), image.GetPixel(20, 20));
                    Assert.Equal(Color.FromArgb(20, 60, 220), image.GetPixel(60, 20));
                }
            }
        }
    }
}
