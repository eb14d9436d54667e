using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace WELLEVIK.Tests
{
    public class ParametersTests
    {
        [Fact]
        public void PresetsFillDifferentTables()
        {
            Parameters dramatic = Parameters.Dramatic;
            Parameters.SetValues(dramatic);
            // Clones keep the Dramatic values even if SetValues refills the same static arrays, so
            // the comparisons below never test a table against itself.
            float[] saturation = (float[])Parameters.SSaturationTable.Clone();
            int[] curve = (int[])Parameters.SCurveTable.Clone();

            Parameters.SetValues(Parameters.Soft);

            Assert.NotEqual(saturation, Parameters.SSaturationTable);
            Assert.NotEqual(curve, Parameters.SCurveTable);
            Assert.True(saturation.Average() > Parameters.SSaturationTable.Average());
            Assert.Equal(Enumerable.Range(0, 256), Parameters.SCurveTableR);

            // The tables are static, so Default is restored to keep later tests from seeing the
            // Soft values.
            Parameters.SetValues(Parameters.Default);
        }

        [Fact]
        public void ResamplingPutsAPointsPeakAtItsHue()
        {
            float[] table = new float[360];

            ResamplingService.Resample(new List<PointLCH> { new PointLCH(90, 50, 30) }, table);

            int peak = System.Array.IndexOf(table, table.Max());
            Assert.InRange(peak, 85, 95);
            // Hue 270 is opposite the only point at 90, so the table stays near zero there.
            Assert.InRange(table[270], -1, 1);

            // With a last point past 359 there is no zero point at hue 0 for the first point's foot below 0 to replace.
            ResamplingService.Resample(new List<PointLCH> { new PointLCH(10, 50, 30), new PointLCH(360, 20, 10) }, table);

            Assert.InRange(System.Array.IndexOf(table, table.Max()), 5, 15);
            Assert.InRange(table[359], 15, 21);
            Assert.InRange(table[180], -1, 1);
        }

        [Fact]
        public void MasksGiveTheirLayerAndAnEmptySetPastTheLast()
        {
            Parameters mask = new Parameters() { WhiteBalanceR = 2 };
            // This assumes Masks starts empty, so the added mask is layer 1.
            Parameters.Masks.Add(mask);
            try
            {
                Assert.Equal(1, Parameters.MaskImageParameters(1).MaskNumber);
                Assert.Equal(2, Parameters.MaskImageParameters(1).WhiteBalanceR);
                Assert.Equal(0, Parameters.MaskImageParameters(2).MaskNumber);
            }
            finally
            {
                // Clearing in finally keeps a failed assertion from leaving the mask in the shared
                // static list.
                Parameters.Masks.Clear();
            }
        }

        [Fact]
        public void ToArrayAndFromArrayKeepTheValues()
        {
            Parameters parameters = Parameters.Night;
            parameters.LocalMasks.Add(new Parameters() { ColorHue = 12 });

            Parameters copy = Parameters.FromArray(parameters.ToArray());

            Assert.Equal(parameters.BrightnessPoints, copy.BrightnessPoints);
            Assert.Equal(parameters.CurvePoints, copy.CurvePoints);
            Assert.Equal(parameters.LightsWhiteBalanceB, copy.LightsWhiteBalanceB);
            Assert.Equal(12, copy.LocalMasks[0].ColorHue);
        }
    }
}
