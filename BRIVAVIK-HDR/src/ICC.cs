/*
 * Builds version 2.1 ICC display profiles in memory and checks profile bytes before passing them
 * to the engine. From the chromaticities of the primaries and white, the class derives an RGB to
 * XYZ matrix whose RGB white maps to the white point. It adapts the matrix to D50 with Bradford
 * and writes its columns as colorant tags. A header, a tag table and nine tags follow, all
 * big-endian. The four static profiles are built once, when the class is first used.
 */
using System;
using System.IO;
using System.Text;

namespace WELLEVIK
{
    /// <summary>
    /// ICC RGB display profiles, built from each colour space's primaries, white point and tone
    /// curve, and the profiles that the engine converts with.
    /// </summary>
    public class ICC
    {
        /// <summary>
        /// XYZ of the D50 white with Y = 1; it is the header's illuminant and the wtpt tag's value.
        /// </summary>
        private static readonly double[] D50 = { 0.9642, 1.0, 0.8249 };

        /// <summary>
        /// The same primaries and white as the next profile, but with a single 2.2 gamma instead of
        /// the piecewise curve.
        /// </summary>
        public static readonly ICC sRGB = new ICC("sRGB", new[] { 0.64, 0.33, 0.30, 0.60, 0.15, 0.06 }, 0.3127, 0.3290, 2.2);
        public static readonly ICC sRGB_IEC61966_2_1 = new ICC("sRGB IEC61966-2.1", new[] { 0.64, 0.33, 0.30, 0.60, 0.15, 0.06 }, 0.3127, 0.3290, 0);
        /// <summary>
        /// 563/256 = 2.19921875, which the curve's 8.8 fixed-point value stores exactly as 563.
        /// </summary>
        public static readonly ICC AdobeRGB = new ICC("Adobe RGB (1998)", new[] { 0.64, 0.33, 0.21, 0.71, 0.15, 0.06 }, 0.3127, 0.3290, 563 / 256.0);
        /// <summary>
        /// The white point here is close to D50, so the adaptation step barely changes this matrix.
        /// </summary>
        public static readonly ICC ProPhoto = new ICC("ProPhoto RGB", new[] { 0.7347, 0.2653, 0.1596, 0.8404, 0.0366, 0.0001 }, 0.3457, 0.3585, 1.8);

        public byte[] Data { get; private set; }

        /// <summary>
        /// primaries holds x and y of red, green and blue; a gamma of 0 is the piecewise curve of
        /// IEC 61966-2.1.
        /// </summary>
        private ICC(string description, double[] primaries, double whiteX, double whiteY, double gamma)
        {
            // Column c of colorants is the D50 XYZ of primary c: red, green, blue.
            double[,] colorants = AdaptToD50(RgbToXyz(primaries, whiteX, whiteY), whiteX, whiteY);

            // The tag offsets are computed from this count, so it must equal the number of addTag
            // calls below.
            const int tagCount = 9;
            MemoryStream tags = new MemoryStream();
            MemoryStream table = new MemoryStream();
            Action<string, byte[]> addTag = (signature, data) =>
            {
                WriteText(table, signature);
                // The offset is 128 (header) + 4 (tag count) + 12 per table entry + the tag bytes
                // so far. The first tag lands at 240; "sRGB" makes a 95-byte description padded to
                // 96, so the next tag lands at 336.
                WriteInt(table, 128 + 4 + tagCount * 12 + (int)tags.Length);
                // The recorded size is the unpadded length; the padding only aligns the next tag
                // to 4 bytes.
                WriteInt(table, data.Length);
                tags.Write(data, 0, data.Length);
                while (tags.Length % 4 != 0) tags.WriteByte(0);
            };

            addTag("desc", Description(description));
            addTag("cprt", Text("No copyright, use freely"));
            addTag("wtpt", Xyz(D50[0], D50[1], D50[2]));
            addTag("rXYZ", Xyz(colorants[0, 0], colorants[1, 0], colorants[2, 0]));
            addTag("gXYZ", Xyz(colorants[0, 1], colorants[1, 1], colorants[2, 1]));
            addTag("bXYZ", Xyz(colorants[0, 2], colorants[1, 2], colorants[2, 2]));
            // One curve array serves all three channels and is written three times, since addTag
            // copies it into tags each time.
            byte[] curve = Curve(gamma);
            addTag("rTRC", curve);
            addTag("gTRC", curve);
            addTag("bTRC", curve);

            MemoryStream profile = new MemoryStream();
            // The header's writes add up to exactly 128 bytes, so this value equals the final
            // array length.
            WriteInt(profile, 128 + 4 + tagCount * 12 + (int)tags.Length);
            WriteInt(profile, 0);
            WriteInt(profile, 0x02100000);
            // Device class "mntr", colour space "RGB " at offset 16 (the bytes Check tests) and
            // connection space "XYZ ", written as one 12-character string.
            WriteText(profile, "mntrRGB XYZ ");
            profile.Write(new byte[12], 0, 12);
            // This lands at offset 36, where Check looks for the signature.
            WriteText(profile, "acsp");
            profile.Write(new byte[24], 0, 24);
            // Rendering intent 0, at offset 64; the D50 illuminant follows at 68.
            WriteInt(profile, 0);
            WriteXyz(profile, D50[0], D50[1], D50[2]);
            profile.Write(new byte[48], 0, 48);
            WriteInt(profile, tagCount);
            table.WriteTo(profile);
            tags.WriteTo(profile);
            Data = profile.ToArray();
        }

        /// <summary>
        /// Sets the profile of the HDR's colours. Throws on data that is not an RGB profile.
        /// </summary>
        public static void SetColorProfile(byte[] data)
        {
            // Check runs first, so the engine receives only data with a valid signature, size and
            // RGB colour space.
            Check(data);
            HDREngine.SetColorProfile(data, data.Length);
        }

        /// <summary>
        /// Sets the profiles that saving converts from and to. Throws on data that is not an RGB
        /// profile.
        /// </summary>
        public static void SetDestinationProfile(byte[] source, byte[] destination)
        {
            Check(source);
            Check(destination);
            HDREngine.SetDestinationProfile(source, source.Length, destination, destination.Length);
        }

        private static void Check(byte[] data)
        {
            // 132 is the 128-byte header plus the 4-byte tag count.
            if (data == null || data.Length < 132 || Encoding.ASCII.GetString(data, 36, 4) != "acsp")
                throw new ArgumentException("The data is not an ICC profile.");
            // The size is read as big-endian. Using long keeps a set high bit from turning it
            // negative. A size smaller than the array passes; only a larger one counts as
            // truncated.
            long size = (long)data[0] << 24 | (long)data[1] << 16 | (long)data[2] << 8 | data[3];
            if (size < 132 || size > data.Length)
                throw new ArgumentException("The ICC profile is truncated.");
            if (Encoding.ASCII.GetString(data, 16, 4) != "RGB ")
                throw new ArgumentException("The ICC profile is not an RGB profile.");
        }

        /// <summary>
        /// The RGB to XYZ matrix of the primaries, whose white is Y = 1 at the white point.
        /// </summary>
        private static double[,] RgbToXyz(double[] primaries, double whiteX, double whiteY)
        {
            double[,] m = new double[3, 3];
            for (int c = 0; c < 3; c++)
            {
                // The column becomes the primary's XYZ with Y = 1: x/y, 1, (1 − x − y)/y.
                double x = primaries[2 * c], y = primaries[2 * c + 1];
                m[0, c] = x / y;
                m[1, c] = 1;
                m[2, c] = (1 - x - y) / y;
            }
            // The white's XYZ with Y = 1; for 0.3127, 0.3290 this is about 0.9505, 1, 1.0891.
            double[] white = { whiteX / whiteY, 1, (1 - whiteX - whiteY) / whiteY };
            // s solves m · s = white. Scaling each column by s maps R = G = B = 1 to the white
            // point, and for sRGB it makes the Y row about 0.2126, 0.7152, 0.0722.
            double[] s = Multiply(Invert(m), white);
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r, c] *= s[c];
            return m;
        }

        /// <summary>
        /// Bradford adaptation of the matrix from its white point to D50.
        /// </summary>
        private static double[,] AdaptToD50(double[,] m, double whiteX, double whiteY)
        {
            // Bradford matrix that takes XYZ into cone responses.
            double[,] bradford = { { 0.8951, 0.2664, -0.1614 }, { -0.7502, 1.7135, 0.0367 }, { 0.0389, -0.0685, 1.0296 } };
            double[] source = Multiply(bradford, new[] { whiteX / whiteY, 1, (1 - whiteX - whiteY) / whiteY });
            double[] destination = Multiply(bradford, D50);
            double[,] scale = new double[3, 3];
            // Each cone response is scaled by its D50 value divided by its value at the source
            // white.
            for (int i = 0; i < 3; i++) scale[i, i] = destination[i] / source[i];
            // Bradford inverse × scale × Bradford maps the source white to D50 and is then applied
            // to the colour matrix.
            return Multiply(Multiply(Invert(bradford), Multiply(scale, bradford)), m);
        }

        private static double[] Multiply(double[,] m, double[] v)
        {
            double[] result = new double[3];
            for (int r = 0; r < 3; r++)
                result[r] = m[r, 0] * v[0] + m[r, 1] * v[1] + m[r, 2] * v[2];
            return result;
        }

        private static double[,] Multiply(double[,] a, double[,] b)
        {
            double[,] result = new double[3, 3];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    result[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c];
            return result;
        }

        private static double[,] Invert(double[,] m)
        {
            // Determinant by expansion along the first row; primaries on one line would make it 0
            // and the result non-finite.
            double det = m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                       - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                       + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
            double[,] result = new double[3, 3];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    result[c, r] = (m[(r + 1) % 3, (c + 1) % 3] * m[(r + 2) % 3, (c + 2) % 3]
                                  - m[(r + 1) % 3, (c + 2) % 3] * m[(r + 2) % 3, (c + 1) % 3]) / det;
            return result;
        }

        private static void WriteInt(Stream stream, int value)
        {
            // Big-endian, as every number in an ICC profile is stored.
            stream.WriteByte((byte)(value >> 24));
            stream.WriteByte((byte)(value >> 16));
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }

        private static void WriteText(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteXyz(Stream stream, double x, double y, double z)
        {
            // Signed 16.16 fixed point; for example, 0.9642 × 65536 = 63189.81 is stored as 63190.
            WriteInt(stream, (int)Math.Round(x * 65536));
            WriteInt(stream, (int)Math.Round(y * 65536));
            WriteInt(stream, (int)Math.Round(z * 65536));
        }

        private static byte[] Xyz(double x, double y, double z)
        {
            MemoryStream stream = new MemoryStream();
            // An XYZType tag: the signature, 4 reserved zero bytes and one XYZ value, 20 bytes in
            // all.
            WriteText(stream, "XYZ ");
            WriteInt(stream, 0);
            WriteXyz(stream, x, y, z);
            return stream.ToArray();
        }

        private static byte[] Text(string text)
        {
            MemoryStream stream = new MemoryStream();
            WriteText(stream, "text");
            WriteInt(stream, 0);
            // The text is stored with a NUL terminator.
            WriteText(stream, text + "\0");
            return stream.ToArray();
        }

        /// <summary>
        /// A textDescriptionType with the ASCII text and empty Unicode and ScriptCode parts.
        /// </summary>
        private static byte[] Description(string text)
        {
            MemoryStream stream = new MemoryStream();
            WriteText(stream, "desc");
            WriteInt(stream, 0);
            // The ASCII count includes the terminating NUL.
            WriteInt(stream, text.Length + 1);
            WriteText(stream, text + "\0");
            // The 78 zero bytes are the Unicode language code and count (8), the ScriptCode code
            // and count (3) and the 67-byte ScriptCode field.
            stream.Write(new byte[8 + 3 + 67], 0, 78);
            return stream.ToArray();
        }

        private static byte[] Curve(double gamma)
        {
            MemoryStream stream = new MemoryStream();
            WriteText(stream, "curv");
            WriteInt(stream, 0);
            // With one entry, the curve is a single 8.8 gamma: 2.2 gives round(563.2) = 563 and
            // 1.8 gives 461.
            if (gamma > 0)
            {
                WriteInt(stream, 1);
                int value = (int)Math.Round(gamma * 256);
                stream.WriteByte((byte)(value >> 8));
                stream.WriteByte((byte)value);
            }
            else
            {
                // A 1024-entry table sampled evenly from 0 to 1; entry 1023 is 65535.
                WriteInt(stream, 1024);
                for (int i = 0; i < 1024; i++)
                {
                    double v = i / 1023.0;
                    // Below the 0.04045 threshold the curve is linear. For example, i = 10 gives
                    // 0.009775 / 12.92 × 65535 ≈ 49.6, stored as 50.
                    v = v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
                    int value = (int)Math.Round(v * 65535);
                    stream.WriteByte((byte)(value >> 8));
                    stream.WriteByte((byte)value);
                }
            }
            return stream.ToArray();
        }
    }
}
