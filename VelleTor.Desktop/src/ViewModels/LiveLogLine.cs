using VelleTor.Core.Results;

namespace VelleTor.Desktop.ViewModels;

/// <summary>One line of the live log.</summary>
public sealed record LiveLogLine(string Time, RunLogLevel Level, string Text, System.DateTimeOffset Ts);
