using System.Drawing;
using Xunit;

namespace WELLEVIK.Tests
{
    /// <summary>
    /// LoadersManager with the real BRIVAVIK-Loader child and the engine stand-in.
    /// </summary>
    public unsafe class LoadersManagerTests
    {
        private static float Pixel(MapBuffer buffer, int width, int x, int y)
        {
            // Skips the first 8 bytes of the buffer. The +1 reads the green value of interleaved
            // RGB floats.
            return ((float*)(buffer.Pointer + 8))[(y * width + x) * 3 + 1];
        }

        [Fact]
        public void LoadsImagesAndSortsThemBrightestFirst()
        {
            string dark = TestFiles.Pattern("dark.png", 96, 64, 0.5f);
            string bright = TestFiles.Pattern("bright.jpg", 96, 64, 1);

            // The dark file is listed first. LoadImages alone must put the bright one at index 0.
            using (LoadersManager manager = new LoadersManager(new[] { dark, bright }, ColorSpace.sRGB, 0))
            {
                manager.LoadImages();

                Assert.Equal(OperationStatus.Success, manager.Status);
                Assert.Equal(2, manager.Count);
                Assert.Equal(new Size(96, 64), new Size(manager.Width, manager.Height));
                Assert.True(manager.CheckSize());
                Assert.Equal(bright, manager.Loaders[0].Loader.FileName);
                Assert.True(manager.Loaders[0].Loader.ImageData.Average[0] > 1.5f * manager.Loaders[1].Loader.ImageData.Average[0]);
            }
        }

        [Fact]
        public void ASingleRawFileGetsASecondLoaderWithRecovery()
        {
            // No file is opened here; the constructor alone decides the loaders. Only a single raw
            // file gets a second loader on the same file with Recovery set, while a single JPEG
            // stays at one.
            using (LoadersManager raw = new LoadersManager(new[] { "photo.ARW" }, ColorSpace.sRGB, 0))
            using (LoadersManager jpeg = new LoadersManager(new[] { "photo.jpg" }, ColorSpace.sRGB, 0))
            {
                Assert.Equal(2, raw.Count);
                Assert.Equal("photo.ARW", raw.Loaders[1].Loader.FileName);
                Assert.True(raw.Loaders[1].Loader.Recovery && !raw.Loaders[0].Loader.Recovery);
                Assert.Equal(1, jpeg.Count);
            }
        }

        [Fact]
        public void MissingFileFails()
        {
            using (LoadersManager manager = new LoadersManager(new[] { TestFiles.Folder + "/missing.jpg" }, ColorSpace.sRGB, 0))
            {
                // A missing file shows up as Error in Status rather than as an exception.
                manager.LoadImages();

                Assert.Equal(OperationStatus.Error, manager.Status);
            }
        }

        [Fact]
        public void AlignCropsToTheCommonFrameAndResizeHalves()
        {
            string bright = TestFiles.Pattern("align-bright.png", 128, 96, 1);
            // The dark frame is offset by 4 and 2. Aligning crops both frames to the shared 128-4
            // by 96-2 area, 124x94.
            string dark = TestFiles.Pattern("align-dark.png", 128, 96, 0.5f, 4, 2);

            using (LoadersManager manager = new LoadersManager(new[] { dark, bright }, ColorSpace.sRGB, 0))
            {
                manager.LoadImages();
                // Sorting comes before Align, so the bright frame is index 0 and the shifted dark
                // one is index 1.
                manager.Sort();
                manager.Align();

                Assert.Equal(OperationStatus.Success, manager.Status);
                Assert.Equal(new Size(124, 94), new Size(manager.Width, manager.Height));
                Assert.True(manager.CheckSize());
                Assert.Equal(4, manager.Loaders[1].Loader.Coordinates.X1);
                Assert.Equal(2, manager.Loaders[1].Loader.Coordinates.Y1);

                using (MapBuffer first = new MapBuffer(124, 94))
                using (MapBuffer second = new MapBuffer(124, 94))
                {
                    manager.Loaders[0].CopyImageTo(first.FileName);
                    manager.Loaders[1].CopyImageTo(second.FileName);
                    // Sampling every 7th row and 5th column keeps the test short. The dark frame
                    // is at half level, so twice its value matches the bright frame.
                    for (int y = 0; y < 94; y += 7)
                        for (int x = 0; x < 124; x += 5)
                            Assert.InRange(Pixel(second, 124, x, y) * 2 - Pixel(first, 124, x, y), -0.02f, 0.02f);
                }

                // A factor of 2 halves each side: 124x94 becomes 62x47.
                manager.Resize(2);
                Assert.Equal(new Size(62, 47), new Size(manager.Width, manager.Height));
            }
        }

        [Fact]
        public void DeghostingReplacesWhatMovedInTheDarkerFrame()
        {
            Rectangle ghost = new Rectangle(40, 24, 16, 16);
            string bright = TestFiles.Pattern("ghost-bright.png", 96, 64, 1);
            // Only the dark frame holds the moved square.
            string dark = TestFiles.Pattern("ghost-dark.png", 96, 64, 0.5f, 0, 0, ghost);

            using (LoadersManager manager = new LoadersManager(new[] { bright, dark }, ColorSpace.sRGB, 0))
            using (MapBuffer buffer = new MapBuffer(96, 64))
            {
                manager.LoadImages();
                manager.Sort();
                manager.Deghosting(false);

                Assert.Equal(OperationStatus.Success, manager.Status);
                manager.Loaders[1].CopyImageTo(buffer.FileName);
                // Inside the ghost the pixel should match the pattern at half level, with a looser
                // 0.03 tolerance. Outside it, 0.01 is allowed.
                Assert.InRange(Pixel(buffer, 96, 48, 32), TestFiles.Level(48 + 64, 32 + 64) / 255f / 2 - 0.03f, TestFiles.Level(48 + 64, 32 + 64) / 255f / 2 + 0.03f);
                Assert.InRange(Pixel(buffer, 96, 10, 10), TestFiles.Level(10 + 64, 10 + 64) / 255f / 2 - 0.01f, TestFiles.Level(10 + 64, 10 + 64) / 255f / 2 + 0.01f);
            }
        }
    }
}
