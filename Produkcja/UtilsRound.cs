using System;

namespace Produkcja
{
    public static class UtilsRound
    {
        /// <summary>
        /// Rounds a money value to 2 decimal places, halves away from zero. The value goes through
        /// decimal first, so binary floating-point error does not decide the rounding: 0.285 gives
        /// 0.29 and 2.675 gives 2.68.
        /// </summary>
        public static double RoundToEx(double pmValue)
        {
            return (double)Math.Round((decimal)pmValue, 2, MidpointRounding.AwayFromZero);
        }
    }
}
