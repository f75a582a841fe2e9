using System;
using System.Globalization;

namespace AllaVia
{
    /// <summary>
    /// Parsing and validation helpers for the capture frame rate: a requested
    /// capture rate in frames per second, stored as a decimal string (for example
    /// "30" or "14.29"), where blank means as fast as possible.
    ///
    /// An experiment lasts for a requested number of seconds, and this is the shared
    /// vocabulary for turning that duration into a number of frames. The frame count is
    /// that duration multiplied by the frame rate.
    /// </summary>
    public static class CaptureRate
    {
        /// <summary>The highest frame rate, in frames per second, recorded for a video.</summary>
        public const int MaxVideoFrameRate = 99;

        /// <summary>
        /// The lowest whole number of frames per second a capture rate is recorded with in
        /// a video. A positive rate that would round below this is raised to it.
        /// </summary>
        public const int MinVideoFrameRate = 1;

        /// <summary>
        /// Largest value, in frames per second, accepted as a valid capture rate.
        /// </summary>
        public const float RateCeiling = 1000f;

        /// <summary>
        /// True when the text is the blank, "as fast as possible" special value (or holds
        /// a rate of zero or less). Such a rate asks for no settled interval, so it implies
        /// no frame count on its own.
        /// </summary>
        public static bool IsMaximum(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;

            float value;
            // A parse failure makes this false, so unparseable text is not treated as "as fast as
            // possible" here; the callers below reject it separately.
            return TryParse(text, out value) && value <= 0.0f;
        }

        /// <summary>
        /// Parses a trimmed capture-rate string into a float frames-per-second value.
        /// </summary>
        public static bool TryParse(string text, out float rate)
        {
            // The stored rate always uses a dot, whatever the machine's regional settings.
            return float.TryParse(
                (text ?? string.Empty).Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out rate);
        }

        /// <summary>
        /// True when the text is acceptable as a capture rate: either blank (meaning as
        /// fast as possible) or a number that is finite and no greater than <see cref="RateCeiling"/>.
        /// </summary>
        public static bool IsValid(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;

            float value;
            if (!TryParse(text, out value)) return false;

            // Zero passes here and is then read by IsMaximum as "as fast as possible"; negative
            // numbers fail.
            return value >= 0.0f
                && !float.IsNaN(value)
                && !float.IsInfinity(value)
                && value <= RateCeiling;
        }

        /// <summary>
        /// The settled interval, in seconds, between captured frames for this rate: the
        /// reciprocal of the rate in frames per second. Blank, or anything that does not
        /// name a positive rate, contributes no interval.
        /// </summary>
        public static double IntervalSeconds(string text)
        {
            float value;
            // Returning zero for both blank and unparseable text means callers cannot tell the two
            // apart from the interval alone.
            if (IsMaximum(text) || !TryParse(text, out value) || value <= 0.0f) return 0.0;

            return 1.0 / value;
        }

        /// <summary>
        /// The number of frames an experiment lasting this long yields at this capture
        /// rate: the duration multiplied by the rate, rounded up, and zero when the rate
        /// is blank or not a positive number, or the duration is not positive.
        ///
        /// The product can carry floating point noise just past a whole number. Left
        /// alone, rounding up would then add a frame the camera never took, so a product
        /// within a small tolerance of a whole number is snapped to it first.
        /// </summary>
        /// <remarks>
        /// The tolerance is relative to the magnitude of the product, with a floor of one.
        /// The product is computed in double precision.
        /// </remarks>
        public static int ScheduledFrameCount(string text, double durationSeconds)
        {
            float value;
            if (IsMaximum(text) || !TryParse(text, out value) || value <= 0.0f) return 0;

            if (durationSeconds <= 0.0) return 0;

            // For example, 10 seconds at "14.29" gives 142.9, which rounds up to 143 frames; a
            // product of 300.0000001 is snapped to 300 rather than rounded up to 301.
            double product  = durationSeconds * value;
            double rounded  = Math.Round(product);
            // The tolerance scales with the product so large frame counts are not snapped by
            // accumulated error they legitimately carry; below 1 it stays at 1e-6.
            double tolerance = 1e-6 * Math.Max(1.0, Math.Abs(product));
            if (Math.Abs(product - rounded) < tolerance) product = rounded;

            double frames = Math.Ceiling(product);
            // Clamping before the cast keeps a very long duration from overflowing into a negative
            // count.
            return frames >= int.MaxValue ? int.MaxValue : (int)frames;
        }

        /// <summary>
        /// The whole number of frames per second a capture rate converts to for the
        /// experiment video, rounded to the nearest frame per second.
        ///
        /// Blank, or anything that does not name a positive rate, is treated as as fast as
        /// possible and yields <see cref="MaxVideoFrameRate"/>.
        ///
        /// A positive rate too small to reach one frame per second is raised to
        /// <see cref="MinVideoFrameRate"/>, and a rate above <see cref="MaxVideoFrameRate"/>
        /// is lowered to it.
        /// </summary>
        public static int VideoFrameRate(string text)
        {
            float value;
            if (IsMaximum(text) || !TryParse(text, out value) || value <= 0.0f)
                return MaxVideoFrameRate;

            // AwayFromZero makes 2.5 fps record as 3, where the default banker's rounding would
            // give 2.
            double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
            // For example, "0.2" (one frame every five seconds) rounds to 0 and is recorded at 1
            // fps.
            if (rounded < 1.0) return MinVideoFrameRate;

            if (rounded > MaxVideoFrameRate) return MaxVideoFrameRate;

            return (int)rounded;
        }

        /// <summary>
        /// The capture rate, in frames per second, that corresponds to a number of
        /// seconds between captured images - the reciprocal of the interval.
        /// An interval of zero or less carries no rate.
        /// </summary>
        public static string FromSecondsBetweenImages(float secondsBetweenImages)
        {
            if (secondsBetweenImages <= 0.0f) return string.Empty;

            // Three decimal places at most: an interval of 0.07 seconds gives "14.286".
            return (1.0f / secondsBetweenImages).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Human readable description of a capture rate in metadata files.
        /// </summary>
        public static string Describe(string text)
        {
            // IsMaximum has returned false here, so text is not null or blank and Trim is reached
            // only on real content.
            return IsMaximum(text) ? "as fast as possible" : text.Trim() + " fps";
        }
    }
}
