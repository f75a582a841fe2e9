/*
 * Tests the rules that need no device: ScheduleSelfTest's own checks, CaptureRate's frame counts,
 * video rate and input checks, TiltCompensation's conversion from counts, and TiltZeroProcedure's
 * acceptance of samples for zeroing and verifying. The culture is restored after use, and each
 * case builds its own TiltCompensation, so cases stay independent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xunit;

namespace AllaVia.Tests
{
    /// <summary>
    /// The rules the experiments rest on: the schedule, the capture rate, the tilt temperature
    /// compensation and the tilt zero checks.
    /// </summary>
    [Collection("Settings")]
    public class RuleTests
    {
        [Fact]
        public void ScheduleSelfTestPassesEveryCheck()
        {
            int run = 0;
            List<string> failed = new List<string>();
            // The text sink is ignored, and each check's result comes to the second callback.
            // Failures are collected so one run reports every failing label, and a run with no
            // checks also fails.
            ScheduleSelfTest.Run(
                delegate(string text) { },
                delegate(bool ok, string label, string detail)
                {
                    run++;
                    if (!ok) failed.Add(label + " (" + detail + ")");
                });

            Assert.True(run > 0, "the schedule self-test ran no checks");
            Assert.True(failed.Count == 0, "failed schedule checks:\n" + string.Join("\n", failed));
        }

        [Fact]
        public void CaptureRateFramesVideoRateAndValidity()
        {
            CultureInfo saved = CultureInfo.CurrentCulture;
            // Fixes parsing for the first cases; finally restores the caller's culture even when
            // an assertion fails.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // Fractional rates round up; 0.3f * 10 is 3.0000001 and is snapped to 3, not 4.
                Assert.Equal(25, CaptureRate.ScheduledFrameCount("2.5", 10));
                Assert.Equal(143, CaptureRate.ScheduledFrameCount("14.29", 10));
                Assert.Equal(3, CaptureRate.ScheduledFrameCount("0.3", 10));

                // 0.1 gives 1 and 500 is held at 99.
                Assert.Equal(1, CaptureRate.VideoFrameRate("0.1"));
                Assert.Equal(99, CaptureRate.VideoFrameRate("500"));

                Assert.False(CaptureRate.IsValid("abc"));
                Assert.False(CaptureRate.IsValid("-1"));
                Assert.False(CaptureRate.IsValid("1e9"));
                // Blank input counts as valid, while non-numbers, negatives and 1e9 do not.
                Assert.True(CaptureRate.IsValid(" "));
                Assert.True(CaptureRate.IsValid("30"));

                // The stored rate keeps its dot where the regional settings use a decimal comma.
                CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                comma.NumberFormat.NumberDecimalSeparator = ",";
                comma.NumberFormat.NumberGroupSeparator = ".";
                CultureInfo.CurrentCulture = comma;
                Assert.Equal(143, CaptureRate.ScheduledFrameCount("14.29", 10));
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        private static TiltCompensation Compensation()
        {
            // Low coefficients apply below CoefficientSplitTempC and High ones from it upward, as
            // the split test shows.
            return new TiltCompensation
            {
                Enabled = true,
                NullCoeffXLow = -1, NullCoeffXHigh = -2,
                NullCoeffYLow = 3, NullCoeffYHigh = 4,
                CoefficientSplitTempC = 20,
                ReferenceTempC = 25,
                ZeroTempC = 25,
                ScaleCoeffPercentPerC = 0.1
            };
        }

        [Theory]
        [InlineData(false, 35.0)]
        [InlineData(true, 80.0)]
        [InlineData(true, double.NaN)]
        public void TiltIsLeftUncompensatedWhenOffOrTemperatureUnusable(bool enabled, double temperatureC)
        {
            TiltCompensation c = Compensation();
            c.Enabled = enabled;

            // Disabled compensation ignores even a good 35 C, and 80 C or NaN is refused, so
            // degrees are the plain conversion.
            double degrees = c.ToDegrees(33000, temperatureC, TiltCompensation.Axis.X, out bool compensated);

            Assert.False(compensated);
            Assert.Equal(TiltCompensation.CountsToDegrees(33000), degrees, 6);
        }

        [Fact]
        public void TiltCompensationFollowsTheWorkedExample()
        {
            // The example in CompensateCounts: reference and zero 25 C, T 35 C, coefficient -2,
            // scale 0.1 %/C, raw 33000 gives 33022.52.
            double degrees = Compensation().ToDegrees(33000, 35, TiltCompensation.Axis.X, out bool compensated);

            Assert.True(compensated);
            Assert.Equal(TiltCompensation.CountsToDegrees(33022.52), degrees, 6);
        }

        [Theory]
        [InlineData(TiltCompensation.Axis.X, 20.0, 32768 + 5 * -2)]
        [InlineData(TiltCompensation.Axis.X, 19.9, 32768 + 5.1 * -1)]
        [InlineData(TiltCompensation.Axis.Y, 20.0, 32768 + 5 * 4)]
        [InlineData(TiltCompensation.Axis.Y, 19.9, 32768 + 5.1 * 3)]
        public void TiltNullCoefficientSwitchesAtTheSplitTemperature(TiltCompensation.Axis axis, double temperatureC, double expected)
        {
            // No scale term and a level raw reading, so only the null term shows.
            TiltCompensation c = Compensation();
            c.ScaleCoeffPercentPerC = 0;

            Assert.Equal(expected, c.CompensateCounts(TiltCompensation.CountsAtLevel, temperatureC, axis), 6);
        }

        /// <summary>Ten samples alternating between level + offset and level + offset + step.</summary>
        private static List<TiltValues> Samples(double offX, double offY, double stepX, double stepY, double temperatureC)
        {
            List<TiltValues> samples = new List<TiltValues>();
            for (int i = 0; i < TiltZeroProcedure.SampleCount; i++)
            {
                samples.Add(new TiltValues
                {
                    RawX = TiltCompensation.CountsAtLevel + offX + (i % 2) * stepX,
                    RawY = TiltCompensation.CountsAtLevel + offY + (i % 2) * stepY,
                    TemperatureC = temperatureC
                });
            }
            return samples;
        }

        [Theory]
        [InlineData(0, 0, 0, 0, 25.0, true, "did not answer")]
        [InlineData(0, 0, 0, 101, 25.0, false, "not still")]
        [InlineData(1421, 0, 0, 0, 25.0, false, "from level")]
        [InlineData(0, -1421, 0, 0, 25.0, false, "from level")]
        [InlineData(0, 0, 0, 0, double.NaN, false, "temperature")]
        [InlineData(0, 0, 0, 0, 80.0, false, "temperature")]
        [InlineData(1370, -1370, 100, -100, 25.0, false, null)]
        public void ZeroIsRefusedUnlessStillLevelAndWithTemperature(double offX, double offY, double stepX, double stepY,
            double temperatureC, bool oneMissing, string problem)
        {
            List<TiltValues> samples = Samples(offX, offY, stepX, stepY, temperatureC);
            // Replacing one sample with TiltValues.Unavailable gives a run with one unanswered
            // reading.
            if (oneMissing) samples[4] = TiltValues.Unavailable;

            TiltZeroProcedure.SampleSummary s = TiltZeroProcedure.SummarizeForZero(samples);

            if (problem == null) Assert.Null(s.Problem);
            else Assert.Contains(problem, s.Problem ?? "(no problem reported)");
        }

        [Fact]
        public void VerifyAcceptsOneHundredCountsOffAndNoMore()
        {
            // Verification allows a mean up to 100 counts from level on each axis; 101 on either X
            // or Y is reported.
            Assert.Null(TiltZeroProcedure.SummarizeForVerify(Samples(100, -100, 0, 0, 25)).Problem);
            Assert.NotNull(TiltZeroProcedure.SummarizeForVerify(Samples(101, 0, 0, 0, 25)).Problem);
            Assert.NotNull(TiltZeroProcedure.SummarizeForVerify(Samples(0, -101, 0, 0, 25)).Problem);
        }
    }
}
