/*
 * Holds what reading a backup yields: header, original length and SHA-256.
 */
namespace VelleTor.Backup.Packaging;

public sealed record SdlbReadResult(SdlbHeader Header, long OriginalLength, string OriginalSha256);
