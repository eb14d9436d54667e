/*
 * Turns a list of points into a 360-entry curve whose positions wrap. Resample builds a triangle
 * per point with UpdateTmpBuffer, lays three copies side by side, drops vertices where triangles
 * overlap, stretches the vertex heights to 360 samples with _Resample, and maps them back onto x
 * positions. Every step goes through four static 1024-entry arrays, so each call overwrites the
 * previous call's state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace WELLEVIK
{
	public class ResamplingService
	{
        /// <summary>
        /// One input index with its weight; ContributorEntry holds up to four, their count n and
        /// total wsum.
        /// </summary>
        internal struct Contributor
        {
            public int pixel;
            public double weight;
        }
        internal struct ContributorEntry
        {
            public int n;
            public Contributor[] p;
            public double wsum;
        }

        private static float[] _Buffer = new float[1024];
        private static float[] _Input = new float[1024];
        private static PointF[] _Points = new PointF[1024];
        private static PointF[] _TmpBuffer = new PointF[1024];

        /// <summary>
        /// Stretches the first iWidth values of _Input to nWidth values in _Buffer, treating input
        /// as circular. Example, 12 to 360: output 0 centres at 0.5/30; input -1 (wrapped to 11)
        /// gets weight about 0.474, input 0 about 0.526, others 0.
        /// </summary>
        static void _Resample(int iWidth, int nWidth)
        {
            int j;
            if (_Input == null || _Input.Length == 0 || nWidth <= 1)
            {
                return;
            }

            double scale = (double)nWidth / iWidth;
            double width = 1.0;

            ContributorEntry[] contributor = new ContributorEntry[nWidth];


            // pre-calculate filter contributions for a row
            double end = 0.0;
            double radius = 0.0;
            double weight = 0.0;
            int left = 0;
            int right = 0;
            for (int i = 0; i < nWidth; i++)
            {
                contributor[i].n = 0;
                contributor[i].p = new Contributor[4];

                // determine first and last original pixels this new pixel relates to.
                contributor[i].wsum = 0.0;
                end = (i + 0.5) / scale;
                // floor(end-1) to ceil(end+1) is at most four indices, fitting the 4-slot p array.
                left = (int)(Math.Floor(end - width));
                right = (int)(Math.Ceiling(end + width));

                for (j = left; j <= right; j++)
                {
                    // find weight for original pixel j which will contribute to new pixel i
                    radius = end - j - 0.5;
                    if ((radius >= -1.0) && (radius <= 1.0))
                    {
                        weight = (Math.Cos(radius * Math.PI) + 1) / 2;
                    }
                    else
                    {
                        weight = 0.0;
                    }

                    if (weight == 0.0)
                    {
                        continue;
                    }

                    int jj = j;
                    // Wrapping is one step: below 0 becomes the last input, at or past iWidth
                    // becomes the first.
                    if (j < 0)
                    {
                        jj = iWidth - 1;
                    }
                    else if (j >= iWidth)
                    {
                        jj = 0;
                    }
                    contributor[i].p[contributor[i].n].pixel = jj;
                    contributor[i].p[contributor[i].n].weight = weight;
                    contributor[i].wsum += weight;
                    contributor[i].n++;
                }
            }

            for (int i = 0; i < nWidth; i++)
            {
                double sum = 0.0;
                for (j = 0; j < contributor[i].n; j++)
                {
                    sum += _Input[contributor[i].p[j].pixel] * contributor[i].p[j].weight;
                }
                // Rotates the output left by nWidth / (2 * iWidth) in integer division; 12 inputs
                // to 360 shift by 15. Negative indices wrap to the end.
                int x = i - nWidth / (iWidth * 2);
                if (x < 0)
                    x += nWidth;
                _Buffer[x] =
                    (float)(sum / contributor[i].wsum);
            }
        }

        /// <summary>
        /// Writes a triangle per point: feet at X minus and plus r, apex at (X, Y), a zero Y
        /// becoming 0.1. Returns the vertex count.
        /// </summary>
        static int UpdateTmpBuffer(List<PointLCH> points)
        {
            int j = 0;

            if (points.Count == 0 || points[points.Count - 1].X <= 359)
            {
                _TmpBuffer[j++] = new Point(0, 0);
            }

            for (int i = 0; i < points.Count; i++)
            {
                int radius = points[i].Radius;

                radius = radius + 1;
                // Integer math: Radius 100 gives 180, Radius 0 gives 1.
                radius = radius * 180 / 101;

                int x1 = points[i].X - radius;
                // A negative first left foot drops the origin vertex, which is then overwritten.
                if (i == 0 && x1 < 0 && j > 0)
                    j--;
                int x2 = points[i].X;
                int x3 = points[i].X + radius;


                _TmpBuffer[j++] = new PointF(x1, 0);
                _TmpBuffer[j++] = new PointF(x2, points[i].Y != 0 ? points[i].Y : 0.1f);
                _TmpBuffer[j++] = new PointF(x3, 0);
            }
            return j;
        }

        /// <summary>
        /// Zwraca tablicę punktów uzyskaną poprzez przeprowadzenie resamplingu przekazanych punktów
        /// </summary>
        /// <param name="points">Punkty wejściowe</param>
        /// <param name="output">Tablica wyjściowa</param>
        public static void Resample(List<PointLCH> points, float[] output)
        {
            int j = UpdateTmpBuffer(points);

            int width = 360;

            int i;
            // Adds copies shifted by 360 and 720. The merge reads up to index 3j+1, so j must stay
            // at most 340.
            for (i = 1; i < 3; i++)
#pragma warning disable
                for (int r = 0; r < j; r++)
                    _TmpBuffer[i * j + r] = new PointF(_TmpBuffer[r].X + i * width, _TmpBuffer[r].Y);
#pragma warning restore

            // Vertices are kept only when the next x is larger; where x falls back, the next x is
            // raised or the next vertex skipped.
            if (j > 4)
            {
                int count = 0;
                for (i = 0; i < j * 3; i++)
                {
                    if (_TmpBuffer[i].X > _TmpBuffer[i + 1].X)
                    {
                        if (_TmpBuffer[i + 1].Y == 0 && _TmpBuffer[i + 2].Y == 0 &&
                            _TmpBuffer[i].X % width > _TmpBuffer[i + 1].X % width)
                        {
                            _TmpBuffer[i + 1].X = _TmpBuffer[i].X;
                        }
                        else
                        {
                            i++;
                        }
                    }
                    else if (_TmpBuffer[i].X < _TmpBuffer[i + 1].X)
                    {
                        _Points[count++] = _TmpBuffer[i];
                    }
                }
                j = count;
            }
            else
            {
                for (i = 0; i < j; i++)
                    _Points[i] = _TmpBuffer[i];
            }

            for (i = 0; i < j; i++)
                _Input[i] = _Points[i].Y;

            _Resample(j, width);

            // int.MinValue marks cells no span has written.
            for (i = 0; i < width; i++)
                output[i] = int.MinValue;

            // Vertex n1 owns buffer cells n1*scale to (n1+1)*scale, spread linearly over its real
            // x span, interpolating between cells and wrapping after 359.
            float scale = width / (float)(j);

            for (int n1 = 0; n1 < j; n1++)
            {
                int x1 = (int)_Points[n1].X;
                int x2 = (n1 + 1) < j ? (int)_Points[n1 + 1].X : width;
                float scaleTmp = scale / (x2 - x1);
                for (int n2 = x1; n2 < x2; n2++)
                {
                    float tmp = scaleTmp * (n2 - x1) + scale * n1;
                    int tmpX = (int)tmp;
                    int tmpX2 = tmpX + 1 < width ? tmpX + 1 : 0;
                    var t2 = tmp - tmpX;
                    var t1 = 1 - t2;

                    // Only the middle copy, x 360 to 719, is written, shifted down by 360.
                    if (j > 4)
                    {
                        if (n2 >= width && n2 < width * 2)
                            output[n2 - width] = t1 * _Buffer[tmpX] + t2 * _Buffer[tmpX2];
                    }
                    else
                    {
                        // Wrapped positions overwrite; in-range ones fill only unwritten cells.
                        int idx = n2;
                        if (idx < 0)
                        {
                            idx = idx + width;
                            output[idx] = t1 * _Buffer[tmpX] + t2 * _Buffer[tmpX2];
                        }
                        else if (idx >= width)
                        {
                            idx = idx - width;
                            output[idx] = t1 * _Buffer[tmpX] + t2 * _Buffer[tmpX2];
                        }
                        else if (output[idx] == int.MinValue)
                        {
                            output[idx] = t1 * _Buffer[tmpX] + t2 * _Buffer[tmpX2];
                        }
                    }
                }
            }
        }
	}
}
