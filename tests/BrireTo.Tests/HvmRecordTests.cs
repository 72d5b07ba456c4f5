/*
 * Checks how an HvmRecord's selected units and an integration method together choose a unit label.
 * It also checks how raw meter values convert to m/s² and then into the selected units, including
 * the overload threshold.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using Xunit;

namespace BrireTo.Tests
{
    public class HvmRecordTests
    {
        /// <summary>
        /// With integration, the label follows the integrated quantity: g under Single becomes m/s
        /// and fps under ZC becomes ft, while dB keeps its own label.
        /// </summary>
        [Theory]
        [InlineData(HvmUnits.m_Per_s2_, IntMethod.Linear, "m/s\u00b2")]
        [InlineData(HvmUnits.SelectUnitsCms, IntMethod.Real, "cm/s")]
        [InlineData(HvmUnits.SelectUnitsFps, IntMethod.ZC, "ft")]
        [InlineData(HvmUnits.SelectUnitsG, IntMethod.None, "g")]
        [InlineData(HvmUnits.SelectUnitsG, IntMethod.Single, "m/s")]
        [InlineData(HvmUnits.SelectUnitsDb, IntMethod.Double, "dB")]
        public void PreferredUnitTextFollowsUnitsAndIntegration(HvmUnits units, IntMethod integration, string expected)
        {
            Assert.Equal(expected, new HvmRecord { SelectedUnits = units }.GetPreferredUnits(integration));
        }

        [Fact]
        public void MeterLevelsConvertToTheSelectedUnits()
        {
            // 5120 is 2^10 steps: 1024, a tenth of it with single integration, a hundredth with
            // double; a capped level is never divided.
            Assert.Equal(1024f, HvmConvert.GetLevelInMeters(5120));
            Assert.Equal(102.4f, HvmConvert.GetLevelInMeters(5120, IntMethod.Single), 3);
            Assert.Equal(10.24f, HvmConvert.GetLevelInMeters(5120, IntMethod.ZC), 3);
            // 512 × 40 = 20480 maps to the capped level 1,842,000,000, which Single integration
            // leaves undivided.
            Assert.Equal(1842000000f, HvmConvert.GetLevelInMeters(512 * 40, IntMethod.Single));

            var rec = new HvmRecord { SelectedUnits = HvmUnits.SelectUnitsCms };
            // 102.4 m/s shown in cm/s is 10240.
            Assert.Equal(10240, rec.GetPreferredUnits(HvmConvert.GetLevelInMeters(5120, IntMethod.Single)), 1);
            rec.SelectedUnits = HvmUnits.SelectUnitsFps;
            // 9.80665 m/s² is 1 g, which is about 32.174 ft/s².
            Assert.Equal(32.174, rec.GetPreferredUnits(9.80665f), 4);
            rec.SelectedUnits = HvmUnits.SelectUnitsIps;
            Assert.Equal(39.3701, rec.GetPreferredUnits(1f), 4);
            rec.SelectedUnits = HvmUnits.SelectUnitsG;
            // 19.6133 is 2 × 9.80665, so the result is 2 g.
            Assert.Equal(2.0, rec.GetPreferredUnits(19.6133f), 4);
            Assert.Equal(1e9, rec.OverloadThreshold);
            // dB values stay in m/s² for the caller; its readings end 1e9 m/s² over 1e-6.
            rec.SelectedUnits = HvmUnits.dB;
            Assert.Equal(0.5, rec.GetPreferredUnits(0.5f), 6);
            // 20·log10(1e9 / 1e-6) = 20·15, which gives a threshold of 300 dB.
            Assert.Equal(300, rec.OverloadThreshold, 6);
        }
    }
}
