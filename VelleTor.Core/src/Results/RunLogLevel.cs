namespace VelleTor.Core.Results;

/// <summary>
/// The levels a run-log entry can carry.
/// </summary>
public enum RunLogLevel
{
    /// <summary>
    /// Only three levels exist; there is no debug level.
    /// </summary>
    Info,
    Warning,
    Error
}
