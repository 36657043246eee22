namespace VelleTor.Modules.Analysis;

/// <summary>The file a scan was saved as — the path the monitor serves in <c>GET /health-scan/latest</c> and
/// the checksum the monitor verifies on pull.</summary>
/// <param name="FileName">The bare file name (no directory) the result was written under.</param>
/// <param name="SizeBytes">The exact byte length of the written file — the monitor verifies
/// <c>Content-Length</c> against it.</param>
/// <param name="Sha256">The file's lowercase SHA-256 — the monitor verifies every serve against it.</param>
public sealed record SavedScan(string FileName, long SizeBytes, string Sha256);
