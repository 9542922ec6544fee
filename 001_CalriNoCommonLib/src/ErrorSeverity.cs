namespace CalriNo.CommonLib
{
    /// <summary>
    /// Severity names of the pendant screens, on Logging's int levels.
    /// </summary>
    public class ErrorSeverity : General.LoggingLevels { }
}
