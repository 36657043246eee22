namespace VelleTor.Modules.Analysis;

/// <summary>Gathers one health scan of the server the options name.</summary>
public interface IScanSource
{
    /// <summary>Probes the server and returns the scored scan, stamped with <paramref name="startedUtc"/>.</summary>
    Task<HealthScan> ScanAsync(AnalysisOptions options, DateTimeOffset startedUtc, CancellationToken cancellationToken);
}
