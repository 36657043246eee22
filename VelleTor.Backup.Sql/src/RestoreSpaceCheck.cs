namespace VelleTor.Backup.Sql;

/// <summary>Whether every restore target volume fits the backup plus the reserved margin.</summary>
/// <param name="Sufficient">
/// <see langword="false"/> as soon as one volume is short; <see langword="true"/> once the free space
/// is known for every involved volume and none is short; <see langword="null"/> if any volume is in doubt.
/// </param>
/// <param name="Volumes">Per-folder breakdown; a folder whose volume cannot be determined gets an entry
/// with no mount point and no free space.</param>
public sealed record RestoreSpaceCheck(bool? Sufficient, IReadOnlyList<VolumeNeed> Volumes)
{
    /// <summary>The first volume whose free space is below its need, or <see langword="null"/> when none is short or its size is unknown.</summary>
    public VolumeNeed? FirstShort => Volumes.FirstOrDefault(static v => v.AvailableBytes is { } available && available < v.RequiredBytes);
}
