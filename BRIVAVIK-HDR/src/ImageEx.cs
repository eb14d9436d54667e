/*
 * Resizes a 24-bit bitmap to the size Configuration picks, one colour channel per thread,
 * optionally sharpening first. GetImage locks both bitmaps and runs Convert three times in
 * parallel; each call copies one byte lane of the interleaved pixels into a byte[,] plane. Sharpen
 * works on that plane in 10-row bands: each band is upscaled 4x by two Interpolation passes,
 * sharpened by Sharp, and reduced back by taking the median of every 4x4 block. The plane is then
 * resized by Shrink (area averaging) or Enlarge (bilinear) and written back into the same lane.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;

namespace WELLEVIK
{
    public static class ImageEx
    {
        /// <summary>
        /// Ascending in-place sort; Sharpen uses it on the 16 samples of one 4x4 block so sorted
        /// indices 7 and 8 give the median.
        /// </summary>
        static unsafe void InsertionSort(float* buffer, int size)
        {
            for (int i = 1; i < size; i++)
            {
                int j = i - 1;
                float tmp = buffer[i];
                while (j >= 0 && tmp < buffer[j])
                {
                    buffer[j + 1] = buffer[j];
                    j--;
                }
                buffer[j + 1] = tmp;
            }
        }
        /// <summary>
        /// Same ascending insertion sort, on bytes.
        /// </summary>
        static unsafe void InsertionSort2(byte* buffer, int size)
        {
            for (int i = 1; i < size; i++)
            {
                int j = i - 1;
                byte tmp = buffer[i];
                while (j >= 0 && tmp < buffer[j])
                {
                    buffer[j + 1] = buffer[j];
                    j--;
                }
                buffer[j + 1] = tmp;
            }
        }
        /// <summary>
        /// Returns a plane 8 rows shorter and just as wide, where output row k comes from input row
        /// k+2, so callers must shift their row mapping by 2. Columns 0 and width-1 of the result
        /// stay 0.
        /// </summary>
        static unsafe float[,] Sharp(float[,] src, float strength)
        {
            int srcHeight = src.GetLength(0);
            int srcWidth = src.GetLength(1);

            float[,] dst = new float[srcHeight - 8, srcWidth];

            // With strength 1, as GetImage passes, factor is 1.7.
            var factor = (float) Math.Pow(strength, 1.3) * 1.7f;

            for (int y = 2; y < srcHeight - 6; y++)
            {
                fixed (float* pSrc0 = &src[y - 1, 0])
                fixed (float* pSrc1 = &src[y, 0])
                fixed (float* pSrc2 = &src[y + 1, 0])
                fixed (float* pDst = &dst[y - 2, 0])
                {
                    for (int x = 1; x < srcWidth - 1; x++)
                    {
                        var v1 = pSrc0[x - 1];
                        var v2 = pSrc0[x];
                        var v3 = pSrc0[x + 1];
                        var v4 = pSrc1[x - 1];
                        var v5 = pSrc1[x];
                        var v6 = pSrc1[x + 1];
                        var v7 = pSrc2[x - 1];
                        var v8 = pSrc2[x];
                        var v9 = pSrc2[x + 1];

                        // Adds both diagonal second differences times factor. Example: centre 100
                        // with all four diagonals 80 gives 100 + 20*1.7 + 20*1.7 = 168.
                        var a = v5;
                        a += (v5 - (v1 + v9) / 2) * factor;
                        a += (v5 - (v3 + v7) / 2) * factor;

                        var min = v2;
                        if (v4 < min) min = v4;
                        if (v5 < min) min = v5;
                        if (v6 < min) min = v6;
                        if (v8 < min) min = v8;

                        var max = v2;
                        if (v4 > max) max = v4;
                        if (v5 > max) max = v5;
                        if (v6 > max) max = v6;
                        if (v8 > max) max = v8;

                        // The clamp range comes from the plus-shaped neighbours only and is
                        // widened to five times its distance from the centre, so overshoot is
                        // limited rather than removed. Continuing with cross values 90..100: min
                        // becomes (90-100)*5+100 = 50, max stays 100, and 168 is clamped to 100.
                        min = (min - v5) * 5f + v5;
                        max = (max - v5) * 5f + v5;

                        if (a < min) a = min;
                        if (a > max) a = max;

                        pDst[x] = a;
                    }
                }
            }
            return dst;
        }

        /// <summary>
        /// For each column i of the centre row src2 writes a 2x2 block at columns 2i and 2i+1 of
        /// dst0 and dst1, from the 3x3 neighbourhood of src1 (above), src2 and src3 (below). The
        /// block's mean is v5 without sharpening, and the clamping below keeps that mean.
        /// </summary>
        static unsafe void Interpolation(float* src1, float* src2, float* src3,
                                         float* dst0, float* dst1, int sizeX, bool sharpen)
        {
            for (int i = 0; i < sizeX; i++)
            {
                int x = i * 2;
                int xl = i > 0 ? i - 1 : 0;
                int xr = i + 1 < sizeX ? i + 1 : i;

                var v1 = src1[xl];
                var v2 = src1[i];
                var v3 = src1[xr];
                var v4 = src2[xl];
                var v5 = src2[i];
                var v6 = src2[xr];
                var v7 = src3[xl];
                var v8 = src3[i];
                var v9 = src3[xr];

                // The +1 keeps these averages positive for non-negative input, so the ratios below
                // never divide by zero.
                var v01 = (v4 + v2 + v9) / 3 + 1;
                var v10 = (v2 + v6 + v7) / 3 + 1;
                var v30 = (v6 + v8 + v1) / 3 + 1;
                var v03 = (v8 + v4 + v3) / 3 + 1;

                float a1, a3, a6, a8;
                // Each pair of second differences (diagonal a1/a3, axis a6/a8) is ordered so the
                // first has the smaller magnitude; the block total becomes 4*v5 plus the
                // larger-magnitude differences minus the smaller ones.
                if (sharpen)
                {
                    a1 = v5 - (v1 + v9) / 2;
                    a3 = v5 - (v3 + v7) / 2;
                    float tmp;

                    var av = a1 > 0 ? a1 : -a1;
                    var ah = a3 > 0 ? a3 : -a3;
                    if (ah < av) { tmp = a1; a1 = a3; a3 = tmp; }

                    a6 = v5 - (v2 + v8) / 2;
                    a8 = v5 - (v4 + v6) / 2;

                    av = a6 > 0 ? a6 : -a6;
                    ah = a8 > 0 ? a8 : -a8;
                    if (ah < av) { tmp = a6; a6 = a8; a8 = tmp; }

                    a1 = (v5 - (a1 + a6 - (a3 + a8)) / 4) * 4;
                }
                else
                    a1 = v5 * 4;
                // These ratios split the total a1 among the four subpixels with weights that add
                // to 1. Example: a flat area gives r1 = r2 = r3 = 1, a = 4, so each subpixel gets
                // a1/4 = v5.
                var r1 = v01/v10;
                var r2 = v01/v30;
                var r3 = v10/v03;
                var a = r2 + r1 * r3 + r2 * r3 + r1 * r2 * r3;

                var m = a1 / 4;
                a3 = a1 * r2 * r3 / a;
                a6 = a1 * r1 * r3 / a;
                a8 = a1 * r2 / a;
                a1 = a1 * r1 * r2 * r3 / a;

                var min = v1;
                if (v2 < min) min = v2;
                if (v3 < min) min = v3;
                if (v4 < min) min = v4;
                if (v5 < min) min = v5;
                if (v6 < min) min = v6;
                if (v7 < min) min = v7;
                if (v8 < min) min = v8;
                if (v9 < min) min = v9;
                
                var max = v1;
                if (v2 > max) max = v2;
                if (v3 > max) max = v3;
                if (v4 > max) max = v4;
                if (v5 > max) max = v5;
                if (v6 > max) max = v6;
                if (v7 > max) max = v7;
                if (v8 > max) max = v8;
                if (v9 > max) max = v9;

                var rm = a1;
                if (a3 > rm) rm = a3;
                if (a6 > rm) rm = a6;
                if (a8 > rm) rm = a8;
                // If a subpixel exceeds the 3x3 maximum, all four are scaled about their mean m so
                // the largest lands on max; the next block does the same for the minimum. Scaling
                // about m leaves their sum unchanged, and a zero factor when rm equals m avoids
                // dividing by zero.
                if (rm > max)
                {
                    a = (m != rm ? (max - m)/(rm - m) : 0);
                    a1 = (a1 - m) * a + m;
                    a3 = (a3 - m) * a + m;
                    a6 = (a6 - m) * a + m;
                    a8 = (a8 - m) * a + m;
                }
                rm = a1;
                if (a3 < rm) rm = a3;
                if (a6 < rm) rm = a6;
                if (a8 < rm) rm = a8;
                if (rm < min)
                {
                    a = (m != rm ? (min - m) / (rm - m) : 0);
                    a1 = (a1 - m) * a + m;
                    a3 = (a3 - m) * a + m;
                    a6 = (a6 - m) * a + m;
                    a8 = (a8 - m) * a + m;
                }

                // Placement: a1 top-left, a3 top-right, a8 bottom-left, a6 bottom-right.
                dst0[x] = a1;
                dst0[x + 1] = a3;
                dst1[x + 1] = a6;
                dst1[x] = a8;
            }
        }

        /// <summary>
        /// Sharpens one band rect into dst, writing only pixels inside rect so bands can fill the
        /// same dst independently.
        /// </summary>
        static unsafe void Sharpen(byte[,] src, int srcWidth, int srcHeight, Rectangle rect, byte[,] dst, float strength)
        {
            // A 2-pixel margin on every side feeds the neighbourhoods at the band edges; tmp is
            // rect.Width+4 by rect.Height+4.
            int sy = rect.Top - 2;
            int ey = rect.Bottom + 2;
            int sx = rect.Left - 2;
            int ex = rect.Right + 2;
            int w = rect.Width + 2;
            int h = rect.Height + 2;

            int maxy = srcHeight - 1;
            int maxx = srcWidth - 1;

            int tmpWidth = w + 2;
            int tmpHeight = h + 2;

            float[,] tmp = new float[tmpHeight, tmpWidth];
            // Coordinates outside the image are clamped to the nearest edge row or column,
            // repeating border pixels.
            for (int y = sy; y < ey; y++)
            {
                int py = y;
                if (py < 0) py = 0;
                else if (py > maxy) py = maxy;
                fixed (byte* pSrc = &src[py, 0])
                fixed (float* pTmp = &tmp[y - sy, 0])
                    for (int x = sx; x < ex; x++)
                    {
                        int px = x;
                        if (px < 0) px = 0;
                        else if (px > maxx) px = maxx;
                        pTmp[x - sx] = pSrc[px];
                    }
            }

            float[,] tmp2 = new float[tmpHeight * 2 - 4, tmpWidth * 2];
            float[,] tmp3 = new float[tmpHeight * 4 - 8, tmpWidth * 4];

            int ch = tmpHeight;

            // First pass, no sharpening: tmp row y becomes tmp2 rows 2y-2 and 2y-1, columns
            // doubled; the first and last tmp rows serve only as neighbours.
            for (int y = 1; y < ch - 1; y++)
            {
                int y2 = y * 2 - 2;
                fixed (float* pTmp0 = &tmp[y, 0])
                fixed (float* pTmp1 = &tmp[y + 1, 0])
                fixed (float* pTmp2 = &tmp[y - 1, 0])
                    fixed (float* pDst0 = &tmp2[y2, 0])
                    fixed (float* pDst1 = &tmp2[y2 + 1, 0])
                        Interpolation(pTmp2, pTmp0, pTmp1, pDst0, pDst1, tmpWidth, false);
            }

            ch = tmpHeight * 2;
            // Second pass, with sharpening: tmp2 row y-2 becomes tmp3 rows 2y-6 and 2y-5. Chained,
            // tmp pixel (y, x) ends up in tmp3 rows 4y-6 to 4y-3 and columns 4x to 4x+3.
            for (int y = 3; y < ch - 3; y++)
            {
                int y2 = y * 2 - 6;
                fixed (float* pTmp0 = &tmp2[y - 2, 0])
                fixed (float* pTmp1 = &tmp2[y - 1, 0])
                fixed (float* pTmp2 = &tmp2[y - 3, 0])
                    fixed (float* pDst0 = &tmp3[y2, 0])
                    fixed (float* pDst1 = &tmp3[y2 + 1, 0])
                        Interpolation(pTmp2, pTmp0, pTmp1, pDst0, pDst1, tmpWidth * 2, true);
            }
            // Sharp drops 2 top rows, moving that block to rows 4y-8 to 4y-5, exactly where the
            // loop below reads.
            tmp3 = Sharp(tmp3, strength);

            float[] buffer = new float[16];

            // Loops over tmp pixels past the 2-pixel margin, which are exactly rect's pixels,
            // gathering the 16 subpixels each produced and writing to dst at (y+sy, x+sx).
            for (int y = 2; y < h; y++)
            {
                int y4 = y * 4 - 8;
                fixed (float* pSrc0 = &tmp3[y4, 0])
                fixed (float* pSrc1 = &tmp3[y4 + 1, 0])
                fixed (float* pSrc2 = &tmp3[y4 + 2, 0])
                fixed (float* pSrc3 = &tmp3[y4 + 3, 0])
                fixed (byte* pSrc = &src[y + sy, 0])
                fixed (byte* pDst = &dst[y + sy, 0])
                fixed (float* pBuffer = buffer)
                    for (int x = 2; x < w; x++)
                    {
                        int x4 = x * 4;
                        pBuffer[0] = pSrc0[x4];
                        pBuffer[1] = pSrc0[x4 + 1];
                        pBuffer[2] = pSrc0[x4 + 2];
                        pBuffer[3] = pSrc0[x4 + 3];
                        pBuffer[4] = pSrc1[x4];
                        pBuffer[5] = pSrc1[x4 + 1];
                        pBuffer[6] = pSrc1[x4 + 2];
                        pBuffer[7] = pSrc1[x4 + 3];
                        pBuffer[8] = pSrc2[x4];
                        pBuffer[9] = pSrc2[x4 + 1];
                        pBuffer[10] = pSrc2[x4 + 2];
                        pBuffer[11] = pSrc2[x4 + 3];
                        pBuffer[12] = pSrc3[x4];
                        pBuffer[13] = pSrc3[x4 + 1];
                        pBuffer[14] = pSrc3[x4 + 2];
                        pBuffer[15] = pSrc3[x4 + 3];

                        InsertionSort(pBuffer, 16);

                        // Median of 16 is the mean of the 8th and 9th sorted values; clamping to
                        // 0..255 absorbs sharpening overshoot before the byte cast.
                        var a = (pBuffer[7] + pBuffer[8]) / 2;
                        if (a < 0) a = 0;
                        if (a > 255) a = 255;

                        pDst[x + sx] = (byte)a;
                    }
            }
        }
        /// <summary>
        /// Cuts the plane into 10-row bands plus a shorter last band. Example: height 25 gives
        /// bands at rows 0 and 10 and a 5-row band at row 20.
        /// </summary>
        public static byte[,] Sharpen(byte[,] src, int srcWidth, int srcHeight, float strength)
        {
            byte[,] dst = new byte[srcHeight, srcWidth];
            var r = srcHeight / 10;
            for (int i = 0; i < r; i++)
            {
                var rect = new Rectangle(0, i * 10, srcWidth, 10);
                Sharpen(src, srcWidth, srcHeight, rect, dst, strength);
            }
            if (r * 10 < srcHeight)
            {
                var rect = new Rectangle(0, r * 10, srcWidth, srcHeight - r * 10);
                Sharpen(src, srcWidth, srcHeight, rect, dst, strength);
            }
            return dst;
        }

        /// <summary>
        /// Bilinear resize. Source position x*(srcWidth-1)/dstWidth stays below srcWidth-1, so xc+1
        /// and yc+1 stay inside the source. Example: 100 to 400 wide gives step 0.2475; x = 399
        /// maps to 98.75 and blends columns 98 and 99 with weights 0.25 and 0.75.
        /// </summary>
        unsafe static byte[,] Enlarge(byte[,] src, int srcWidth, int srcHeight, int dstWidth, int dstHeight)
        {
            byte[,] dst = new byte[dstHeight, dstWidth];

            var deltax = (float)(srcWidth - 1) / dstWidth;
            var deltay = (float)(srcHeight - 1) / dstHeight;
            for (int y = 0; y < dstHeight; y++)
            {
                var ynew = y * deltay;
                var yc = (int)ynew;
                var rounddy = ynew - yc;
                fixed (byte* p1 = &src[yc, 0])
                fixed (byte* p2 = &src[yc + 1, 0])
                fixed (byte* dp = &dst[y, 0])
                    for (int x = 0; x < dstWidth; x++)
                    {
                        var xnew = x * deltax;
                        var xc = (int)xnew;
                        var roundx = xnew - xc;

                        var v = p1[xc] * (1 - roundx) * (1 - rounddy);
                        v += p1[xc + 1] * (roundx) * (1 - rounddy);
                        v += p2[xc] * (1 - roundx) * rounddy;
                        v += p2[xc + 1] * (roundx) * rounddy;

                        dp[x] = (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
                    }
            }
            return dst;
        }
        /// <summary>
        /// Ascending in-place insertion sort on bytes, same effect as InsertionSort2.
        /// </summary>
        static unsafe void InsertionSort(byte* buffer, int size)
        {
            for (int i = 1; i < size; i++)
            {
                int j = i - 1;
                byte tmp = buffer[i];
                while (j >= 0 && tmp < buffer[j])
                {
                    buffer[j + 1] = buffer[j];
                    j--;
                }
                buffer[j + 1] = tmp;
            }
        }

        /// <summary>
        /// Resamples src_len values to dest_len using sin(x)/x weights cut to the central lobe.
        /// Output n centres at n/fs; the radius fscale grows as the ratio falls. Example: 100 to 50
        /// gives fw 0.425 and fscale about 2.35; n = 10 centres at 20 and weighs inputs 18 to 22 at
        /// offsets -2..2.
        /// </summary>
        static void Resample(float[] source, int src_len, float[] result, int dest_len)
        {
            const float t_width = 1.0f;
            float fs = (float)dest_len / (float)src_len;
            float[] weights = new float[dest_len];
            float fw = Math.Min(fs, 1.0f) * t_width * 0.85f;
            float fscale = t_width / fw;
            if (fscale <= 0.5f)
            {
                fscale = 0.5f;
                fw = 1.0f;
            }
            for (int n = 0; n < dest_len; n++)
            {
                float fcenter = n / fs;
                float left = Math.Max(fcenter - fscale, 0f);
                float right = Math.Min(fcenter + fscale, (float)src_len);
                float ftotal = 0f;
                int weightsLen = (int)(right - left + 0.5f);
                float f = (int)(left + 0.5f) - (int)(fcenter + 0.5f);
                for (int i = 0; i < weightsLen; i++)
                {
                    float fc = f * fw;
                    float d;
                    float fa;
                    if (fc == 0f)
                    {
                        weights[i] = 1;
                    }
                    else
                    {
                        if (fc > -t_width && fc < t_width)
                        {
                            d = fc * (float)Math.PI;
                            fa = d / t_width;
                            weights[i] = (float)(Math.Sin(fa) / fa);
                        }
                        else
                        {
                            weights[i] = 0;
                        }
                    }
                    ftotal += weights[i];
                    ++f;
                }
                // Normalising to a sum of 1 keeps flat input flat.
                if (ftotal != 0 && ftotal != 1)
                {
                    for (int i = 0; i < weightsLen; ++i)
                        weights[i] /= ftotal;
                }
                result[n] = 0;
                for (int i = 0; i < weightsLen; i++)
                    result[n] += source[(int)(left + i + 0.5f)] * weights[i];
            }
        }

        /// <summary>
        /// Separable resize: each row goes to the new width into t, then each column of t to the
        /// new height. Both sizes come from the width ratio, keeping the aspect; the extra last row
        /// and column stay 0.
        /// </summary>
        static byte[,] ShrinkResampled(byte[,] src, int sizeX, int sizeY, int dstWidth, int dstHeight)
        {
            var r = (float)dstWidth / sizeX;
            var width = (int)(sizeX * r + 0.5f);
            var height = (int)(sizeY * r + 0.5f);

            byte[,] dst = new byte[height + 1, width + 1];
            byte[,] t = new byte[sizeY, width + 1];

            float[] source = new float[Math.Max(sizeX, sizeY)];
            float[] result = new float[Math.Max(width, height)];

            for (int h = 0; h < sizeY; h++)
            {
                for (int w = 0; w < sizeX; w++)
                    source[w] = src[h, w];

                Resample(source, sizeX, result, width);
                for (int w = 0; w < width; w++)
                    t[h, w] = (byte)result[w];
            }

            for (int w = 0; w < width; w++)
            {
                for (int h = 0; h < sizeY; h++)
                    source[h] = t[h, w];

                Resample(source, sizeY, result, height);
                for (int h = 0; h < height; h++)
                    dst[h, w] = (byte)result[h];
            }
            return dst;
        }

        /// <summary>
        /// Area-averaging shrink: each destination pixel gets the mean of the source pixels under
        /// its span, each weighted by the fraction of it that is covered.
        /// </summary>
        static unsafe byte[,] Shrink(byte[,] src, int srcWidth, int srcHeight, int dstWidth, int dstHeight)
        {
            byte[,] dst = new byte[dstHeight, dstWidth];

            for (int dy = 0; dy < dstHeight; dy++)
            {
                // cy is the first source row touched and ay its covered fraction; me and ny are
                // the last row and its fraction.
                float fh = (float)(dy * srcHeight) / dstHeight;
                float ih = (int)fh;
                float ay = (1 - (fh - ih));

                int cy = (int)ih;
                float dh = (float)((dy + 1) * srcHeight) / dstHeight;

                // The 0.00001 keeps an end exactly on a boundary from pointing at the next row.
                // Example, 3 rows into 2: dy 0 gives cy 0, ay 1, me 1, ny 0.5; dy 1 gives cy 1, ay
                // 0.5, me 2, ny 1, so row 1 counts half in each.
                float v = (int)(dh - 0.00001);
                float ny = (dh - v);
                int me = (int)(v);

                fixed (byte* cp = &dst[dy, 0])
                for (int dx = 0; dx < dstWidth; dx++)
                {
                    float fw = (float)(dx * srcWidth) / dstWidth;
                    float iw = (int)fw;
                    float ax = (1 - (fw - iw));

                    int cx = (int)iw;
                    float dw = (float)((dx + 1) * srcWidth) / dstWidth;

                    float d = (int)(dw - 0.00001);
                    float nx = (dw - d);
                    int mx = (int)d;

                    float pi = 0;
                    float pavg = 0;
                    // Edge strips weighted by partial coverage; fully covered interior pixels
                    // below count with weight 1.
                    for (int iy = cy + 1; iy < me; iy++)
                    {
                        pi += src[iy, cx] * ax;
                        pavg += ax;
                    }
                    for (int iy = cy + 1; iy < me; iy++)
                    {
                        pi += src[iy, mx] * nx;
                        pavg += nx;
                    }
                    fixed (byte* pcy = &src[cy, 0])
                    for (int ix = cx + 1; ix < mx; ix++)
                    {
                        pi += pcy[ix] * ay;
                        pavg += ay;
                    }
                    fixed (byte* pme = &src[me, 0])
                    for (int ix = cx + 1; ix < mx; ix++)
                    {
                        pi += pme[ix] * ny;
                        pavg += ny;
                    }
                    
                    for (int iy = cy + 1; iy < me; iy++)
				    fixed (byte* pi2 = &src[iy, 0])
                    for (int ix = cx + 1; ix < mx; ix++)
					{
                        pi += pi2[ix];
                        pavg += 1;
					}

                    // Corners take both partial coverages. When a span lies inside one row or
                    // column, the strip loops run zero times and the corners weigh the same
                    // pixels, still giving their weighted mean.
                    pi += src[cy, cx] * (ay * ax);
                    pi += src[cy, mx] * (ay * nx);
                    pi += src[me, cx] * (ny * ax);
                    pi += src[me, mx] * (ny * nx);

                    pavg += ay * ax;
                    pavg += ay * nx;
                    pavg += ny * ax;
                    pavg += ny * nx;
                    
                    int v1 = (int) (pi / pavg + 0.5f);
                    
					cp[dx] = (byte)v1;
                }
            }
            return dst;
        }

        /// <summary>
        /// Handles one channel. color1 0, 1 or 2 selects byte offset 2, 1 or 0 of each 3-byte
        /// pixel, red, green or blue in Format24bppRgb's blue-green-red order, so three calls with
        /// different color1 read and write disjoint bytes.
        /// </summary>
        static void Convert(BitmapData srcData, BitmapData dstData, Rectangle rect, int color1, float strength, BitmapData wmData, Rectangle wmRect, int wmcol1, int wmcol2, int wmcol3, bool sharpen = true)
        {
            unsafe
            {
                var colorPtr = srcData.Scan0.ToPointer();
                switch (color1)
                {
                    case 0:
                        colorPtr = (byte*)colorPtr + 2;
                        break;
                    case 1:
                        colorPtr = (byte*)colorPtr + 1;
                        break;
                    case 2:
                        colorPtr = (byte*)colorPtr + 0;
                        break;
                }
                // Stride includes row padding; after Width pixels the pointer skips the rest to
                // reach the next row.
                int srcStride = srcData.Stride - srcData.Width * 3;
                var tempSrc = new byte[srcData.Height, srcData.Width];
                for (int y = 0; y < srcData.Height; y++)
                {
                    for (int x = 0; x < srcData.Width; x++)
                    {
                        tempSrc[y, x] = *(byte*)colorPtr;
                        colorPtr = (byte*)colorPtr + 3;
                    }
                    colorPtr = (byte*)colorPtr + srcStride;
                }

                var sharpenedImage = sharpen ? Sharpen(tempSrc, srcData.Width, srcData.Height, strength) : tempSrc;

                var dstPtr = dstData.Scan0.ToPointer();
                switch (color1)
                {
                    case 0:
                        dstPtr = (byte*)dstPtr + 2;
                        break;
                    case 1:
                        dstPtr = (byte*)dstPtr + 1;
                        break;
                    case 2:
                        dstPtr = (byte*)dstPtr + 0;
                        break;
                }
                var dstStride = dstData.Stride - rect.Width * 3;

                // Enlarge is used only when rect is at least the source size in both dimensions;
                // rects from GetRectangle are strictly smaller, so GetImage always shrinks.
                bool shrink = true;
                if (rect.Width >= srcData.Width && rect.Height >= srcData.Height)
                    shrink = false;
                byte[,] tempDst;
                if (shrink)
                    tempDst = Shrink(sharpenedImage, srcData.Width, srcData.Height, rect.Width, rect.Height);
                else
                    tempDst = Enlarge(sharpenedImage, srcData.Width, srcData.Height, rect.Width, rect.Height);
                
                // With a watermark, the wmData lane is added to resized values, clamped to 0..255,
                // and the destination byte is lowered to it only where higher. GetImage always
                // passes null.
                if (wmData != null)
                {
                    var wmPtr = wmData.Scan0.ToPointer();
                    switch (wmcol1)
                    {
                        case 0:
                            wmPtr = (byte*)wmPtr + 2;
                            break;
                        case 1:
                            wmPtr = (byte*)wmPtr + 1;
                            break;
                        case 2:
                            wmPtr = (byte*)wmPtr + 0;
                            break;
                    }
                    var wmStride = wmData.Stride - wmData.Width * 3;

                    fixed (byte* pDst = &tempDst[wmRect.Top, wmRect.Left])
                    {
                        for (int y = wmRect.Top; y < wmRect.Bottom; y++)
                        {
                            for (int x = wmRect.Left; x < wmRect.Right; x++)
                            {
                                var v = *(byte*)wmPtr;
                                wmPtr = (byte*)wmPtr + 3;
                                var wm = pDst[x - wmRect.Left] + v;
                                if (wm > 255) wm = 255;
                                if (wm < 0) wm = 0;
                                if ((int)*(byte*)dstPtr > wm)
                                    *(byte*)dstPtr = (byte)wm;
                                dstPtr = (byte*)dstPtr + 3;
                            }
                            dstPtr = (byte*)dstPtr + dstStride;
                            wmPtr = (byte*)wmPtr + wmStride;
                        }
                    }
                }
                else
                {
                    for (int y = rect.Top; y < rect.Bottom; y++)
                    {
                        for (int x = rect.Left; x < rect.Right; x++)
                        {
                            *(byte*)dstPtr = tempDst[y - rect.Top, x - rect.Left];
                            dstPtr = (byte*)dstPtr + 3;
                        }
                        dstPtr = (byte*)dstPtr + dstStride;
                    }
                }
            }
        }
        /// <summary>
        /// Strength is fixed at 1 and no watermark is applied.
        /// </summary>
        public static Bitmap GetImage(Bitmap srcBitmap, Configuration config, bool sharpen)
        {
            // The nullable cast throws InvalidOperationException when GetRectangle returns null.
            // Example: 4000x3000 into 800x800 gives 800x600.
            var rect = (Rectangle)(config.GetRectangle(srcBitmap.Width, srcBitmap.Height));
            float strength = 1;
            Rectangle wmRect = new Rectangle();

            var unit = GraphicsUnit.Pixel;
            // Locking as Format24bppRgb gives every pixel 3 bytes whatever the stored format, as
            // Convert's pointer steps assume.
            var srcData = srcBitmap.LockBits(Rectangle.Round(srcBitmap.GetBounds(ref unit)), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            var destBitmap = new Bitmap(rect.Width, rect.Height, PixelFormat.Format24bppRgb);
            unit = GraphicsUnit.Pixel;
            var dstData = destBitmap.LockBits(Rectangle.Round(destBitmap.GetBounds(ref unit)), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

            BitmapData wmData = null;

            // The threads only read the source and each writes a different byte of every
            // destination pixel, so their writes never overlap.
            var t = new Thread(() => Convert(srcData, dstData, rect, 0, strength, wmData, wmRect, 0, 0, 0, sharpen));
            var t2 = new Thread(() => Convert(srcData, dstData, rect, 1, strength, wmData, wmRect, 0, 0, 0, sharpen));
            var t3 = new Thread(() => Convert(srcData, dstData, rect, 2, strength, wmData, wmRect, 0, 0, 0, sharpen));

            t.Start();
            t2.Start();
            t3.Start();
            t.Join();
            t2.Join();
            t3.Join();

            // Unlocking after all joins keeps Scan0 valid while threads use it.
            srcBitmap.UnlockBits(srcData);
            destBitmap.UnlockBits(dstData);
            return destBitmap;
        }
    }
}
