namespace VelleTor.Core.Results;

/// <summary>Linha do log de uma execução.</summary>
public sealed record RunLogLine(Guid ExecutionId, int Seq, DateTimeOffset TimestampUtc,
    RunLogLevel Level, string Subject, string Code, IReadOnlyList<string> Args,
    string Text, string Language);
