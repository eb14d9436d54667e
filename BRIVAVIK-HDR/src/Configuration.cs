using System.Drawing;

namespace WELLEVIK
{
    public class Configuration
    {
        public Configuration(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Fits the source aspect into Width by Height, width first and then height if too
        /// tall, each side at least 1. Example: 4000x3000 into 800x800 gives 800x600. Returns null
        /// for an empty box or a result not strictly smaller in both dimensions.
        /// </summary>
        Rectangle? _GetRectangle(int srcWidth, int srcHeight)
        {
            var w = Width;
            if (w <= 0) return null;
            var h = (int)((float)w * srcHeight / srcWidth + 0.5f);
            if (h == 0) h = 1;
            if (h > Height)
            {
                h = Height;
                if (h <= 0) return null;
                w = (int)((float)h * srcWidth / srcHeight + 0.5f);
                if (w == 0) w = 1;
            }

            if (w >= srcWidth || h >= srcHeight) return null;

            return new Rectangle(0, 0, w, h);
        }

        public Rectangle? GetRectangle(int srcWidth, int srcHeight)
        {
            return _GetRectangle(srcWidth, srcHeight);
        }
    }
}
