using System;

namespace Fermenting.Utils
{
    public static class Helper
    {
        /// <summary>
        /// Cuts the value to the given number of decimals, without rounding: 12.349 with 2 gives 12.34.
        /// </summary>
        public static float TruncateFloat(float value, int decimals = 0)
        {
            float scale = (float)Math.Pow(10, decimals);
            return (float)Math.Truncate(value * scale) / scale;
        }
    }
}
