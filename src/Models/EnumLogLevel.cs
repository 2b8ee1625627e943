/*
 * Log levels by rising severity, Trace 0 through Fatal 5.
 */
namespace ValtaRo.Models
{
    public enum EnumLogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
