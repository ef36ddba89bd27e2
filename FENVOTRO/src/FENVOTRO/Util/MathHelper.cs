namespace FENVOTRO.Util
{
    public static class MathHelper
    {
        /// <summary>
        /// Expects min ≤ max. NaN passes through, as both comparisons are false.
        /// </summary>
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }
}
