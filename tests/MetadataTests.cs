using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace WELLEVIK.Tests
{
    public class MetadataTests
    {
        private static string ExifTool(string arguments)
        {
            // The exit code is ignored; only the output text matters.
            int exitCode;
            return TestFiles.Run("exiftool", arguments, out exitCode);
        }

        [Fact]
        public void TheLoaderReadsTheMetadataAndProfileOfAnImage()
        {
            string file = TestFiles.Pattern("exif.jpg", 32, 24, 1);
            string profile = Path.Combine(TestFiles.Folder, "adobe.icc");
            File.WriteAllBytes(profile, ICC.AdobeRGB.Data);
            // "#=" makes exiftool write the number as is. The loader must return exactly the
            // embedded profile bytes.
            ExifTool("-q -overwrite_original -Orientation#=6 \"-ICC_Profile<=" + profile + "\" \"" + file + "\"");

            using (LoadersManager manager = new LoadersManager(new[] { file }, ColorSpace.sRGB, 0))
            {
                manager.LoadImages();

                Assert.Equal(OperationStatus.Success, manager.Status);
                Assert.Equal(6, WELLEVIK.ExifTool.GetOrientation(manager.Metadata));
                Assert.Equal(ICC.AdobeRGB.Data, manager.ColorProfileData);
            }
        }

        [Theory]
        [InlineData("II")]
        [InlineData("MM")]
        public void TagsChangeInEitherByteOrderAndWriteBack(string byteOrder)
        {
            string file = TestFiles.Pattern("order-" + byteOrder + ".jpg", 16, 16, 1);
            string copy = TestFiles.Pattern("copy-" + byteOrder + ".jpg", 16, 16, 1);
            ExifTool("-q -overwrite_original -ExifByteOrder=" + byteOrder + " -Orientation#=8 -ColorSpace#=65535 \"" + file + "\"");

            byte[] metadata = WELLEVIK.ExifTool.ReadMetadata(file);
            // The first metadata byte is the TIFF byte-order mark, 'I' or 'M'.
            Assert.Equal((byte)byteOrder[0], metadata[0]);
            Assert.Equal(8, WELLEVIK.ExifTool.GetOrientation(metadata));

            // The edits work on the array through ref, then go to a separate copy with the
            // ProPhoto profile and a Software tag.
            WELLEVIK.ExifTool.SetOrientation(ref metadata, 3);
            WELLEVIK.ExifTool.SetColorSpace(ref metadata, 1);
            Assert.Equal(3, WELLEVIK.ExifTool.GetOrientation(metadata));

            WELLEVIK.ExifTool.WriteMetadata(metadata, ICC.ProPhoto.Data, copy, "Test Software");

            // -s3 -n prints bare numeric values, one per line, in the order asked.
            Assert.Equal("3\n1\nTest Software", ExifTool("-s3 -n -Orientation -ColorSpace -Software \"" + copy + "\""));
            Assert.Equal(3, WELLEVIK.ExifTool.GetOrientation(WELLEVIK.ExifTool.ReadMetadata(copy)));
            Assert.Equal(ICC.ProPhoto.Data, WELLEVIK.ExifTool.ReadICCProfile(copy));
        }

        [Fact]
        public void AnImageWithoutMetadataHasNoneAndOrientationOne()
        {
            string file = TestFiles.Pattern("plain.png", 16, 16, 1);

            // No metadata gives null, not an empty array, and a null block reads as orientation 1.
            Assert.Null(WELLEVIK.ExifTool.ReadMetadata(file));
            Assert.Null(WELLEVIK.ExifTool.ReadICCProfile(file));
            Assert.Equal(1, WELLEVIK.ExifTool.GetOrientation(null));
        }

        [Fact]
        public void ProfilesAreCheckedBeforeTheEngineTakesThem()
        {
            byte[] truncated = (byte[])ICC.sRGB.Data.Clone();
            System.Array.Resize(ref truncated, truncated.Length - 4);
            byte[] gray = (byte[])ICC.sRGB.Data.Clone();
            // In an ICC header the data colour space sits at offset 16. This makes a gray profile
            // that the destination check must refuse.
            System.Text.Encoding.ASCII.GetBytes("GRAY").CopyTo(gray, 16);

            // A zero-filled buffer, null and a short copy are all refused.
            Assert.Throws<System.ArgumentException>(() => ICC.SetColorProfile(new byte[200]));
            Assert.Throws<System.ArgumentException>(() => ICC.SetColorProfile(null));
            Assert.Throws<System.ArgumentException>(() => ICC.SetColorProfile(truncated));
            Assert.Throws<System.ArgumentException>(() => ICC.SetDestinationProfile(ICC.sRGB.Data, gray));
            // Each built-in profile must pass as both source and destination.
            foreach (ICC profile in new[] { ICC.sRGB, ICC.AdobeRGB, ICC.ProPhoto, ICC.sRGB_IEC61966_2_1 })
                ICC.SetDestinationProfile(profile.Data, profile.Data);
        }

        [Theory]
        [InlineData("sRGB", "sRGB", 0.4361, 0.2225, 0.0139)]
        [InlineData("AdobeRGB", "Adobe RGB (1998)", 0.6097, 0.3111, 0.0195)]
        [InlineData("ProPhoto", "ProPhoto RGB", 0.7977, 0.2880, 0.0000)]
        [InlineData("sRGB_IEC61966_2_1", "sRGB IEC61966-2.1", 0.4361, 0.2225, 0.0139)]
        public void ExifToolReadsEachProfile(string name, string description, double x, double y, double z)
        {
            // The profile is read by field name, so the first InlineData value must match an ICC
            // field exactly.
            ICC profile = (ICC)typeof(ICC).GetField(name).GetValue(null);
            string file = Path.Combine(TestFiles.Folder, name + ".icc");
            File.WriteAllBytes(file, profile.Data);

            string[] tags = ExifTool("-s3 -ProfileDescription -ColorSpaceData -ProfileClass -RedMatrixColumn \"" + file + "\"").Split('\n');

            Assert.Equal(new[] { description, "RGB", "Display Device Profile" }, tags.Take(3));
            double[] red = tags[3].Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            // The red matrix column is compared as XYZ within 0.001.
            Assert.Equal(new[] { x, y, z }, red, new ToleranceComparer(0.001));
        }

        private class ToleranceComparer : IEqualityComparer<double>
        {
            private readonly double _Tolerance;
            public ToleranceComparer(double tolerance) { _Tolerance = tolerance; }
            public bool Equals(double a, double b) { return System.Math.Abs(a - b) <= _Tolerance; }
            /// <summary>
            /// A constant hash keeps values that compare equal within the tolerance in the same
            /// bucket.
            /// </summary>
            public int GetHashCode(double value) { return 0; }
        }
    }
}
