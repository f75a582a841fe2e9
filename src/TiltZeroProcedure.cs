/*
 * Judges batches of tilt readings taken around a zero of the Fredericks sensor. Both public checks
 * start from Summarize, which refuses an empty batch or one with any NaN raw count, then computes
 * per-axis means and max-minus-min spreads in counts, plus a mean of only the usable temperatures.
 * SummarizeForZero then tests stillness, offset from level and temperature in that order, stopping
 * at the first failure. SummarizeForVerify tests only that the means sit within tolerance of
 * level. Problem left null means the batch is usable.
 */
using System;
using System.Collections.Generic;

namespace AllaVia
{
    /// <summary>
    /// Checks on the readings taken before and after zeroing the Fredericks
    /// tilt sensor.
    /// </summary>
    public static class TiltZeroProcedure
    {
        /// <summary>Date standing for "no zero recorded".</summary>
        public static readonly DateTime NoZeroRecorded = new DateTime(2001, 1, 1);

        public const int SampleCount = 10;
        public const int SampleIntervalMs = 1000;

        /// <summary>
        /// Largest spread across the readings accepted as "still".
        /// </summary>
        public const double MaxSpreadCounts = 100;

        /// <summary>
        /// Largest accepted offset from level.  1420 counts is 5 degrees.
        /// </summary>
        public const double MaxOffsetCounts = 1420;

        public const int SettleMs = 1000;

        /// <summary>After zeroing, the sensor should read ~32768 again.</summary>
        public const int VerifySampleCount = 3;
        /// <summary>
        /// At 284 counts per degree, 100 counts is about 0.35 degrees.
        /// </summary>
        public const double VerifyToleranceCounts = 100;

        /// <summary>
        /// When Summarize refuses a batch, only Count and Problem are filled in.
        /// </summary>
        public sealed class SampleSummary
        {
            public int Count;
            public double MeanX, MeanY;          // counts
            public double MeanTemperatureC;
            public double SpreadX, SpreadY;
            public string Problem;               // set if the run cannot be used
        }

        /// <summary>
        /// Readings taken with the instrument held still: if they have moved
        /// more than MaxSpreadCounts the run is refused rather than averaged,
        /// the offset must be small enough to be a zero, and the temperature
        /// must be readable.
        /// </summary>
        public static SampleSummary SummarizeForZero(IList<TiltValues> samples)
        {
            SampleSummary s = Summarize(samples);
            if (s.Problem != null) return s;

            // X readings ranging from 32700 to 32820 give a spread of 120, so the batch is refused
            // even if its mean is near level.
            if (s.SpreadX > MaxSpreadCounts || s.SpreadY > MaxSpreadCounts)
            {
                s.Problem = string.Format(
                    "The instrument is not still: readings varied by {0:0} counts on X and "
                    + "{1:0} counts on Y (limit {2:0}). Wait for it to settle and try again.",
                    s.SpreadX, s.SpreadY, MaxSpreadCounts);
                return s;
            }

            // A mean X of 33900 is 1132 counts off level, about 3.99 degrees, and is accepted. A
            // mean of 34300 is 1532 counts off and is refused, with the message showing 5.39
            // degrees.
            double offsetX = s.MeanX - TiltCompensation.CountsAtLevel;
            double offsetY = s.MeanY - TiltCompensation.CountsAtLevel;
            if (Math.Abs(offsetX) > MaxOffsetCounts || Math.Abs(offsetY) > MaxOffsetCounts)
            {
                s.Problem = string.Format(
                    "The sensor reads X {0:0.00}° and ", TiltCompensation.CountsToDegrees(s.MeanX))
                    + string.Format("Y {0:0.00}° from level, beyond the ±5° a zero ",
                        TiltCompensation.CountsToDegrees(s.MeanY))
                    + "can correct. Check the instrument is level and the sensor is mounted "
                    + "and wired correctly. If the sensor was previously zeroed off level, "
                    + "use Clear Zero first.";
                return s;
            }

            // Passes if even one sample had a usable temperature; Summarize leaves NaN when none
            // did, and NaN is rejected.
            if (!TiltCompensation.IsUsableTemperature(s.MeanTemperatureC))
            {
                s.Problem = "The sensor temperature could not be read, and it is needed to record the zero.";
                return s;
            }

            return s;
        }

        /// <summary>
        /// Readings taken AFTER the zero command, which is expected to have put
        /// the level reading back at 32768 +- 100.
        /// </summary>
        public static SampleSummary SummarizeForVerify(IList<TiltValues> samples)
        {
            SampleSummary s = Summarize(samples);
            if (s.Problem != null) return s;

            // No spread check is made after zeroing, only the means.
            double offsetX = s.MeanX - TiltCompensation.CountsAtLevel;
            double offsetY = s.MeanY - TiltCompensation.CountsAtLevel;
            if (Math.Abs(offsetX) > VerifyToleranceCounts || Math.Abs(offsetY) > VerifyToleranceCounts)
            {
                s.Problem = string.Format(
                    "After zeroing the sensor reads X {0:0} and Y {1:0} counts; ", s.MeanX, s.MeanY)
                    + string.Format("expected {0:0} ± {1:0}.", TiltCompensation.CountsAtLevel,
                        VerifyToleranceCounts);
            }
            return s;
        }

        private static SampleSummary Summarize(IList<TiltValues> samples)
        {
            SampleSummary s = new SampleSummary();
            s.Count = samples.Count;

            // Array.Exists needs an array, so the list is copied first.
            if (samples.Count == 0 || Array.Exists(
                    new List<TiltValues>(samples).ToArray(),
                    delegate(TiltValues t) { return double.IsNaN(t.RawX) || double.IsNaN(t.RawY); }))
            {
                s.Problem = "The tilt sensor did not answer every reading.";
                return s;
            }

            s.MeanX = Average(samples, delegate(TiltValues t) { return t.RawX; });
            s.MeanY = Average(samples, delegate(TiltValues t) { return t.RawY; });
            s.SpreadX = Spread(samples, delegate(TiltValues t) { return t.RawX; });
            s.SpreadY = Spread(samples, delegate(TiltValues t) { return t.RawY; });

            List<double> temps = new List<TiltValues>(samples)
                .ConvertAll<double>(delegate(TiltValues v) { return v.TemperatureC; });
            // Out-of-range temperatures are dropped, so a single 85 C reading does not pull the
            // mean.
            temps.RemoveAll(delegate(double t) { return !TiltCompensation.IsUsableTemperature(t); });
            s.MeanTemperatureC = temps.Count > 0 ? Average(temps) : double.NaN;

            return s;
        }

        private delegate double AxisSelector(TiltValues t);

        private static double Average(IList<TiltValues> samples, AxisSelector pick)
        {
            double sum = 0;
            foreach (TiltValues t in samples) sum += pick(t);
            return sum / samples.Count;
        }

        private static double Average(IList<double> values)
        {
            double sum = 0;
            foreach (double v in values) sum += v;
            return sum / values.Count;
        }

        private static double Spread(IList<TiltValues> samples, AxisSelector pick)
        {
            // Summarize only calls this with at least one sample, so min and max are always
            // replaced.
            double min = double.MaxValue, max = double.MinValue;
            foreach (TiltValues t in samples)
            {
                double v = pick(t);
                if (v < min) min = v;
                if (v > max) max = v;
            }
            return max - min;
        }
    }
}
