namespace VelleTor.Backup.Targets;

/// <summary>A file as a target lists it.</summary>
public sealed record RemoteFile(string Name, long SizeBytes, DateTimeOffset LastModifiedUtc);
