namespace FENVOTRO.Util
{
    public enum LaserChoice
    {
        /// <summary>
        /// Numeric values are fixed explicitly, so stored values keep their meaning.
        /// </summary>
        Neither = 0,
        Laser1 = 1,
        Laser2 = 2,
    }
}
