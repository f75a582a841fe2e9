namespace AllaVia
{
    /// <summary>
    /// Temperature compensation of the Fredericks tilt sensor's counts.
    ///
    ///   NullComp(R, T) = (Tref - T) * Coeff(T) + R
    ///     Coeff = XLow (X-axis below split temp) / XHigh (at or above)
    ///             YLow (Y-axis below split temp) / YHigh (at or above)
    ///   TempComp(N)    = (N - Level) + (Tref - T) * (N - Level) * -(Kt / 100)
    ///                    + 32768
    ///   where Level = NullComp(32768, ZeroTemp).
    /// </summary>
    public sealed class TiltCompensation
    {
        public enum Axis { X, Y }

        /// <summary>
        /// A reading of 32768 counts is level, and 284 counts make one degree. So 33052 gives +1.0
        /// and 32484 gives -1.0.
        /// </summary>
        public const double CountsAtLevel = 32768.0;
        public const double CountsPerDegree = 284.0;

        public bool Enabled;

        public double NullCoeffXLow;
        public double NullCoeffXHigh;
        public double NullCoeffYLow;
        public double NullCoeffYHigh;
        public double CoefficientSplitTempC;
        public double ReferenceTempC;
        public double ZeroTempC;
        public double ScaleCoeffPercentPerC;

        /// <summary>
        /// Values are taken as stored, with no range checks.
        /// </summary>
        public static TiltCompensation FromSettings()
        {
            Properties.Settings s = Properties.Settings.Default;
            return new TiltCompensation
            {
                Enabled = s.TiltTempCompensationEnabled,
                NullCoeffXLow = s.TiltNullCoeffXLow,
                NullCoeffXHigh = s.TiltNullCoeffXHigh,
                NullCoeffYLow = s.TiltNullCoeffYLow,
                NullCoeffYHigh = s.TiltNullCoeffYHigh,
                CoefficientSplitTempC = s.TiltCoeffSplitTempC,
                ReferenceTempC = s.TiltReferenceTempC,
                ScaleCoeffPercentPerC = s.TiltScaleCoeffPercentPerC,
                ZeroTempC = s.TiltZeroTempC
            };
        }

        /// <summary>Converts sensor counts to the sensor's own temperature, in C.</summary>
        public static double CountsToCelsius(double counts)
        {
            // For example, 153 counts gives 153 / 1023 * 5 = 0.748, minus 0.5 = 0.248, divided by
            // 0.01 = 24.8 C.
            return ((counts / 1023.0 * 5.0) - 0.5) / 0.01;
        }

        public static double CountsToDegrees(double counts)
        {
            return (counts - CountsAtLevel) / CountsPerDegree;
        }

        /// <summary>
        /// Applies both corrections to ONE axis's raw counts: null compensation
        /// first, then scale compensation.  Works on counts, before they are
        /// turned into degrees.
        /// </summary>
        public double CompensateCounts(double rawCounts, double temperatureC, Axis axis)
        {
            double nullComp = NullCompensate(rawCounts, temperatureC, axis);

            // Re-reference to level so the scale term cancels at level.
            double levelCounts = LevelCounts(axis);
            // Example: reference 25 C, zero temperature 25 C, T 35 C, coefficient -2, scale 0.1
            // %/C, raw 33000. Null compensation gives 33020 and the level is 32768, so shifted is
            // 252. Scaling gives 252 + 252 * -10 * -0.001 = 254.52, and the result is 33022.52.
            double shifted = nullComp - levelCounts;
            double deltaT = ReferenceTempC - temperatureC;
            double scaled = shifted + shifted * deltaT * -(ScaleCoeffPercentPerC / 100.0);
            return scaled + CountsAtLevel;
        }

        /// <summary>The null-compensated counts of a level reading at the zero temperature.</summary>
        public double LevelCounts(Axis axis)
        {
            // The coefficient is chosen by ZeroTempC, not by the current temperature.
            return NullCompensate(CountsAtLevel, ZeroTempC, axis);
        }

        private double NullCompensate(double rawCounts, double temperatureC, Axis axis)
        {
            double deltaT = ReferenceTempC - temperatureC;
            return deltaT * NullCoeff(temperatureC, axis) + rawCounts;
        }

        private double NullCoeff(double temperatureC, Axis axis)
        {
            // A temperature exactly at the split uses the High coefficient.
            bool lowSide = temperatureC < CoefficientSplitTempC;
            if (axis == Axis.X) return lowSide ? NullCoeffXLow : NullCoeffXHigh;
            return lowSide ? NullCoeffYLow : NullCoeffYHigh;
        }

        /// <summary>
        /// One axis reading, in degrees.  Reduces to the uncompensated
        /// CountsToDegrees() when compensation is off or the temperature is out
        /// of range.  compensated is true only when the polynomial was actually
        /// applied.
        /// </summary>
        public double ToDegrees(double rawCounts, double temperatureC, Axis axis, out bool compensated)
        {
            // A NaN or out-of-range temperature gives raw counts and compensated false, even when
            // Enabled is set.
            compensated = Enabled && IsUsableTemperature(temperatureC);
            double counts = compensated
                ? CompensateCounts(rawCounts, temperatureC, axis)
                : rawCounts;
            return CountsToDegrees(counts);
        }

        /// <summary>
        /// -20 to +70 C.  Outside it the raw counts are used instead.
        /// </summary>
        public static bool IsUsableTemperature(double temperatureC)
        {
            // Both bounds are inclusive.
            return !double.IsNaN(temperatureC) && temperatureC >= -20.0 && temperatureC <= 70.0;
        }

        /// <summary>
        /// One line naming the setting in force, for the session log.
        /// </summary>
        public string Describe()
        {
            if (!Enabled) return "Tilt temperature compensation OFF";
            return string.Format("Tilt temperature compensation ON: null coeff X {0:+0.00;-0.00}/{1:+0.00;-0.00}, ",
                    NullCoeffXLow, NullCoeffXHigh)
                + string.Format("Y {0:+0.00;-0.00}/{1:+0.00;-0.00} counts/C (below/above {2:0.0} C), ",
                    NullCoeffYLow, NullCoeffYHigh, CoefficientSplitTempC)
                + string.Format("scale {0:0.###} %/C, reference {1:0.0} C, zeroed at {2:0.0} C",
                    ScaleCoeffPercentPerC, ReferenceTempC, ZeroTempC);
        }
    }
}
