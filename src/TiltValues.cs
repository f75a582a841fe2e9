namespace AllaVia
{
    /// <summary>
    /// One snapshot of the sensor.  X and Y are in degrees; RawX/RawY are the
    /// sensor's own counts and TemperatureC is its own thermometer, kept
    /// alongside for the data log.  Compensated tells whether temperature
    /// compensation was applied to X and Y.
    /// </summary>
    public struct TiltValues
    {
        public double X;           // degrees
        public double Y;           // degrees
        public double RawX;        // counts
        public double RawY;        // counts
        public double TemperatureC;
        public bool Compensated;   // the polynomial was actually applied

        /// <summary>
        /// Raw counts and temperature are NaN, so Summarize refuses these samples and
        /// IsUsableTemperature rejects the temperature. X and Y stay 0 until set.
        /// </summary>
        public static TiltValues Unavailable
        {
            get { return new TiltValues { RawX = double.NaN, RawY = double.NaN, TemperatureC = double.NaN }; }
        }
    }
}
