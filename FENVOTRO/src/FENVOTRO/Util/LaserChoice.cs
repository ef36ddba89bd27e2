/*
 * Names a laser choice: None (0), Bottom (1) or Top (2).
 */
namespace FENVOTRO.Util
{
    public enum LaserChoice
    {
        None = 0,
        Bottom = 1,
        Top = 2,
    }
}
