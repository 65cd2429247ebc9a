namespace Collect
{
    /// <summary>
    /// Converts raw axis values into physical units for a given full-scale range.
    /// </summary>
    public static class SampleUnits
    {
        /// <summary>1 g in m/s².</summary>
        public const double Gravity = 9.8105;

        /// <summary>Label shown for a unit.</summary>
        public static string DisplayName(SampleUnit unit)
        {
            switch (unit)
            {
                case SampleUnit.G: return "g";
                case SampleUnit.Mps2: return "m/s²";
                default: return "原始值";
            }
        }

        public static string AsciiName(SampleUnit unit)
        {
            switch (unit)
            {
                case SampleUnit.G: return "g";
                case SampleUnit.Mps2: return "m/s2";
                default: return "counts";
            }
        }

        /// <summary>
        /// Raw counts per g at the given full-scale range.
        /// </summary>
        public static double CountsPerG(int rangeG)
        {
            switch (rangeG)
            {
                // Counts per g halve as the range doubles, so full scale is about 32768 counts in
                // each case: 16384 × 2 = 32768.
                case 2: return 16384.0; // ±2 g
                case 4: return 8192.0;  // ±4 g
                case 8: return 4096.0;  // ±8 g
                // Any range other than 2, 4 or 8, including 16 and invalid values, falls back to
                // the ±16 g scale.
                default: return 2048.0; // ±16 g
            }
        }

        /// <summary>
        /// Scale factor that converts one raw axis value to <paramref name="unit"/>.
        /// Raw is 1.0.
        /// </summary>
        public static double Factor(SampleUnit unit, int rangeG)
        {
            switch (unit)
            {
                case SampleUnit.G:
                    return 1.0 / CountsPerG(rangeG);
                case SampleUnit.Mps2:
                    // At ±2 g, a raw 16384 gives 1 g, or 16384 × 9.8105 / 16384 = 9.8105 m/s².
                    return Gravity / CountsPerG(rangeG);
                default:
                    return 1.0;
            }
        }
    }
}
