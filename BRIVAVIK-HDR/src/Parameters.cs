/*
 * Holds the tone settings of one image and turns them into the lookup tables the engine reads.
 * SetValues installs an object as Current and resamples its hue points and curve points into the
 * static arrays, which the static constructor first fills from the Default preset.
 * MaskImageParameters does the same for each entry of Masks, but into unmanaged blocks that
 * outlive the call. Create builds the presets from a few amounts, and ToArray and FromArray
 * round-trip a whole object through BinaryFormatter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;

namespace WELLEVIK
{
    /// <summary>
    /// The tone settings of an image: hue curves, white balance, tone curves and local masks. The
    /// static tables hold the resampled values of Current, which the engine reads through
    /// ImageParameters.
    /// </summary>
    [Serializable]
    public class Parameters
    {
        /// <summary>
        /// Hue curves are control points over hue in degrees. SetValues and MaskImageParameters
        /// resample each one into its own 360-entry table.
        /// </summary>
        public List<PointLCH> BrightnessPoints = new List<PointLCH>();
        public List<PointLCH> LightsBrightnessPoints = new List<PointLCH>();
        public List<PointLCH> MicrodetailsPoints = new List<PointLCH>();
        public List<PointLCH> MicrocontrastPoints = new List<PointLCH>();
        public List<PointLCH> LightsMicrodetailsPoints = new List<PointLCH>();
        public List<PointLCH> SaturationPoints = new List<PointLCH>();
        public List<PointLCH> LightsSaturationPoints = new List<PointLCH>();
        public List<PointLCH> HuePoints = new List<PointLCH>();
        public List<PointLCH> LightsHuePoints = new List<PointLCH>();

        /// <summary>
        /// Channel multipliers, where 1 leaves a channel unchanged. Create tilts the Lights set by
        /// warmth.
        /// </summary>
        public float WhiteBalanceR = 1;
        public float WhiteBalanceG = 1;
        public float WhiteBalanceB = 1;
        public float LightsWhiteBalanceR = 1;
        public float LightsWhiteBalanceG = 1;
        public float LightsWhiteBalanceB = 1;
        public float ColorHue;
        public float ColorLightsHue;

        /// <summary>
        /// Tone curves from input level to output level, both 0 to 255.
        /// </summary>
        public List<Point> CurvePoints = new List<Point>();
        /// <summary>
        /// The per-channel curves start empty, and FillCurve turns an empty list into the identity.
        /// A preset that sets only CurvePoints therefore leaves R, G and B unchanged.
        /// </summary>
        public List<Point> CurvePointsR = new List<Point>();
        public List<Point> CurvePointsG = new List<Point>();
        public List<Point> CurvePointsB = new List<Point>();

        /// <summary>
        /// Nested masks travel with the object through ToArray. MaskImageParameters reads the
        /// static Masks list instead and replaces MaskNumber with the layer number.
        /// </summary>
        public List<Parameters> LocalMasks = new List<Parameters>();
        public int MaskNumber;

        /// <summary>
        /// These arrays are created once and refilled in place by SetValues, so a reference to one
        /// of them keeps seeing the values of the latest SetValues call.
        /// </summary>
        public static float[] SBrightnessTable = new float[360];
        public static float[] SMicrodetailsTable = new float[360];
        public static float[] SMicrocontrastTable = new float[360];
        public static float[] SSaturationTable = new float[360];
        public static float[] SHueTable = new float[360];
        public static float[] SLightsBrightnessTable = new float[360];
        public static float[] SLightsMicrodetailsTable = new float[360];
        public static float[] SLightsSaturationTable = new float[360];
        public static float[] SLightsHueTable = new float[360];
        public static int[] SCurveTable = new int[256];
        public static int[] SCurveTableR = new int[256];
        public static int[] SCurveTableG = new int[256];
        public static int[] SCurveTableB = new int[256];

        public static List<Parameters> Masks = new List<Parameters>();

        /// <summary>
        /// The front end's settings.
        /// </summary>
        public static Parameters Source { get; set; } = new Parameters();

        public static Parameters Current { get; private set; }

        static Parameters()
        {
            // Runs before the class is first used, so Current is set and the tables hold Default's
            // values before any other member is reached.
            SetValues(Default);
        }

        /// <summary>
        /// Each getter builds a new object, so editing a returned preset does not change the next
        /// read. The arguments run brightness, lights brightness, saturation, lights saturation,
        /// microdetails, microcontrast, contrast, warmth.
        /// </summary>
        public static Parameters Default { get { return Create(0, -10, 10, 0, 20, 10, 10, 0); } }
        public static Parameters Natural { get { return Create(5, -5, 0, -5, 10, 5, 5, 0); } }
        public static Parameters Dramatic { get { return Create(-10, -30, 30, 10, 60, 40, 30, 0); } }
        public static Parameters Neutral { get { return Create(0, 0, 0, 0, 0, 0, 0, 0); } }
        public static Parameters Interior { get { return Create(20, -20, 5, 0, 20, 10, 5, -10); } }
        public static Parameters Night { get { return Create(-20, -40, -10, -20, 30, 20, 20, 15); } }
        public static Parameters LDR { get { return Create(10, 0, 20, 10, 0, 0, 15, 0); } }
        public static Parameters Soft { get { return Create(10, -15, -10, -10, -10, -10, -15, 5); } }

        /// <summary>
        /// A preset: amounts in percent, the same for every hue; contrast bends the tone curve;
        /// warmth tilts the white balance of the lights towards red or blue.
        /// </summary>
        private static Parameters Create(float brightness, float lightsBrightness, float saturation, float lightsSaturation,
            float microdetails, float microcontrast, int contrast, float warmth)
        {
            Parameters parameters = new Parameters();
            // Six points per curve, at hues 0, 60, 120, 180, 240 and 300, each with the same
            // amount and radius 50.
            for (int hue = 0; hue < 360; hue += 60)
            {
                parameters.BrightnessPoints.Add(new PointLCH(hue, brightness, 50));
                parameters.LightsBrightnessPoints.Add(new PointLCH(hue, lightsBrightness, 50));
                parameters.MicrodetailsPoints.Add(new PointLCH(hue, microdetails, 50));
                parameters.MicrocontrastPoints.Add(new PointLCH(hue, microcontrast, 50));
                parameters.LightsMicrodetailsPoints.Add(new PointLCH(hue, microdetails / 2, 50));
                parameters.SaturationPoints.Add(new PointLCH(hue, saturation, 50));
                parameters.LightsSaturationPoints.Add(new PointLCH(hue, lightsSaturation, 50));
                parameters.HuePoints.Add(new PointLCH(hue, 0, 50));
                parameters.LightsHuePoints.Add(new PointLCH(hue, 0, 50));
            }
            // Contrast pulls the point at 64 down and pushes the point at 192 up by the same
            // amount. Dramatic's 30 gives (64, 34) and (192, 222), while Soft's -15 gives (64, 79)
            // and (192, 177).
            parameters.CurvePoints.AddRange(new[] { new Point(0, 0), new Point(64, 64 - contrast), new Point(192, 192 + contrast), new Point(255, 255) });
            // Warmth is a percentage: Night's 15 gives a red factor of 1.15 and a blue factor of
            // 0.85. Because warmth is a float, the division does not truncate.
            parameters.LightsWhiteBalanceR = 1 + warmth / 100;
            parameters.LightsWhiteBalanceB = 1 - warmth / 100;
            return parameters;
        }

        /// <summary>
        /// The engine struct with these values; the callers set its table pointers.
        /// </summary>
        public ImageParameters ImageParameters
        {
            get
            {
                // Copies only the scalar values. The point lists, the curves and LocalMasks are
                // not carried.
                return new ImageParameters()
                {
                    WhiteBalanceR = WhiteBalanceR,
                    WhiteBalanceG = WhiteBalanceG,
                    WhiteBalanceB = WhiteBalanceB,
                    LightsWhiteBalanceR = LightsWhiteBalanceR,
                    LightsWhiteBalanceG = LightsWhiteBalanceG,
                    LightsWhiteBalanceB = LightsWhiteBalanceB,
                    ColorHue = ColorHue,
                    ColorLightsHue = ColorLightsHue,
                    MaskNumber = MaskNumber
                };
            }
        }

        /// <summary>
        /// The tables of each mask layer, in memory that does not move: the callers hand them to
        /// the engine without pinning them. Allocated on first use and kept while the process runs.
        /// </summary>
        private static readonly Dictionary<int, IntPtr> _MaskTables = new Dictionary<int, IntPtr>();

        /// <summary>
        /// The values and tables of mask n (from 1) for layer n; past the last mask, a set for no
        /// layer.
        /// </summary>
        public static unsafe ImageParameters MaskImageParameters(int n)
        {
            // Layers count from 1. For 0, negatives and any n past Masks.Count (every n when Masks
            // is empty), the result is a fresh ImageParameters with no tables set.
            if (n < 1 || n > Masks.Count) return new ImageParameters();
            Parameters mask = Masks[n - 1];
            ImageParameters parameters = mask.ImageParameters;
            parameters.MaskNumber = n;

            IntPtr tables;
            // There is one block per layer number, made on the first call for n and reused after
            // that. A later call for the same n overwrites the block, so an earlier result for
            // that n then reads the new values.
            if (!_MaskTables.TryGetValue(n, out tables))
                _MaskTables[n] = tables = Marshal.AllocHGlobal((9 * 360 + 4 * 256) * sizeof(float));
            float* table = (float*)tables;
            parameters.BrightnessTable = HueTable(mask.BrightnessPoints, table);
            parameters.MicrodetailsTable = HueTable(mask.MicrodetailsPoints, table + 360);
            parameters.MicrocontrastTable = HueTable(mask.MicrocontrastPoints, table + 2 * 360);
            parameters.SaturationTable = HueTable(mask.SaturationPoints, table + 3 * 360);
            parameters.HueTable = HueTable(mask.HuePoints, table + 4 * 360);
            parameters.LightsBrightnessTable = HueTable(mask.LightsBrightnessPoints, table + 5 * 360);
            parameters.LightsMicrodetailsTable = HueTable(mask.LightsMicrodetailsPoints, table + 6 * 360);
            parameters.LightsSaturationTable = HueTable(mask.LightsSaturationPoints, table + 7 * 360);
            parameters.LightsHueTable = HueTable(mask.LightsHuePoints, table + 8 * 360);

            int* curve = (int*)(table + 9 * 360);
            parameters.CurveTable = CurveTable(mask.CurvePoints, curve);
            parameters.CurveTableR = CurveTable(mask.CurvePointsR, curve + 256);
            parameters.CurveTableG = CurveTable(mask.CurvePointsG, curve + 2 * 256);
            parameters.CurveTableB = CurveTable(mask.CurvePointsB, curve + 3 * 256);
            return parameters;
        }

        /// <summary>
        /// Resamples into a managed array, copies it into the unmanaged slot and returns the slot's
        /// start so the caller can store it.
        /// </summary>
        private static unsafe float* HueTable(List<PointLCH> points, float* table)
        {
            float[] values = new float[360];
            ResamplingService.Resample(points, values);
            Marshal.Copy(values, 0, (IntPtr)table, values.Length);
            return table;
        }

        private static unsafe int* CurveTable(List<Point> points, int* table)
        {
            int[] values = new int[256];
            FillCurve(points, values);
            Marshal.Copy(values, 0, (IntPtr)table, values.Length);
            return table;
        }

        /// <summary>
        /// Makes parameters Current and fills every static table from it.
        /// </summary>
        public static void SetValues(Parameters parameters)
        {
            // Keeps the object itself, so later edits to its lists show in Current but reach the
            // tables only on the next SetValues call.
            Current = parameters;

            ResamplingService.Resample(parameters.BrightnessPoints, SBrightnessTable);
            ResamplingService.Resample(parameters.MicrodetailsPoints, SMicrodetailsTable);
            ResamplingService.Resample(parameters.MicrocontrastPoints, SMicrocontrastTable);
            ResamplingService.Resample(parameters.SaturationPoints, SSaturationTable);
            ResamplingService.Resample(parameters.HuePoints, SHueTable);
            ResamplingService.Resample(parameters.LightsBrightnessPoints, SLightsBrightnessTable);
            ResamplingService.Resample(parameters.LightsMicrodetailsPoints, SLightsMicrodetailsTable);
            ResamplingService.Resample(parameters.LightsSaturationPoints, SLightsSaturationTable);
            ResamplingService.Resample(parameters.LightsHuePoints, SLightsHueTable);

            FillCurve(parameters.CurvePoints, SCurveTable);
            FillCurve(parameters.CurvePointsR, SCurveTableR);
            FillCurve(parameters.CurvePointsG, SCurveTableG);
            FillCurve(parameters.CurvePointsB, SCurveTableB);
        }

        /// <summary>
        /// Joins the points by straight lines; a curve with no points is the identity.
        /// </summary>
        private static void FillCurve(List<Point> points, int[] table)
        {
            // Works on a copy, so sorting leaves the caller's list in its order.
            List<Point> sorted = new List<Point>(points);
            if (sorted.Count == 0) sorted.AddRange(new[] { new Point(0, 0), new Point(255, 255) });
            sorted.Sort((p1, p2) => p1.X.CompareTo(p2.X));

            int n = 0;
            for (int x = 0; x < table.Length; x++)
            {
                while (n < sorted.Count - 1 && sorted[n + 1].X <= x) n++;
                Point p1 = sorted[n];
                // Past the last point, p2 is p1, and the output holds flat at the last point's
                // level.
                Point p2 = sorted[Math.Min(n + 1, sorted.Count - 1)];
                // Left of the first point, the output stays at that point's level, and the equal-X
                // test guards the division. The integer math truncates: for Default's (64, 54) and
                // (192, 202), x = 100 gives 54 + 148 * 36 / 128 = 54 + 41 = 95.
                int y = (p2.X == p1.X || x <= p1.X) ? p1.Y : p1.Y + (p2.Y - p1.Y) * (x - p1.X) / (p2.X - p1.X);
                table[x] = Math.Max(0, Math.Min(255, y));
            }
        }

        public static Parameters FromArray(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                // Static members such as the tables, Masks and Current are not part of the stream.
                // The result reaches the tables only through SetValues.
                return (Parameters)new BinaryFormatter().Deserialize(stream);
            }
        }

        public byte[] ToArray()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, this);
                return stream.ToArray();
            }
        }
    }
}
