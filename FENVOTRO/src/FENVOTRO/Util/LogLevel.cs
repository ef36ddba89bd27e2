/*
 * Log severity levels 0 to 4; Debug is numbered between Error and Fatal.
 */
namespace FENVOTRO.Util
{
    public enum LogLevel
    {
        Info = 0,
        Warning = 1,
        Error = 2,
        Debug = 3,
        Fatal = 4,
    }
}
