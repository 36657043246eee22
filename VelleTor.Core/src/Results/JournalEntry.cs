namespace VelleTor.Core.Results;

/// <summary>Entrada do journal de execução, para recuperação de runs com crash.</summary>
public sealed record JournalEntry(Guid RunId, string Module, string Job, string Subject,
    DateTimeOffset StartedUtc, IReadOnlyList<string> TempPaths);
