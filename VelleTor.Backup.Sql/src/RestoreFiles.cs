using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace VelleTor.Backup.Sql;

/// <summary>One row of <c>RESTORE FILELISTONLY</c> — a logical file inside the backup.</summary>
public sealed record RestoreFileEntry(string LogicalName, string PhysicalName, char Type, long SizeBytes)
{
    /// <summary>
    /// Reads the file list by NAME rather than position — the column set varies across SQL versions and is not stable.
    /// Reads the open reader itself, so the caller's <c>ExecuteReader</c> stays in its own scope.
    /// </summary>
    public static IReadOnlyList<RestoreFileEntry> ReadAll(DbDataReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Column names are matched case-insensitively; if a name repeats, the last ordinal wins.
        var ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            ordinals[reader.GetName(i)] = i;
        }
        // A missing required column throws at once, before any row is read, rather than yielding
        // partly filled entries.
        int Ordinal(string column) => ordinals.TryGetValue(column, out var ordinal)
            ? ordinal
            : throw new InvalidOperationException("RESTORE FILELISTONLY returned no '" + column + "' column.");

        var logicalOrdinal = Ordinal("LogicalName");
        var physicalOrdinal = Ordinal("PhysicalName");
        var kindOrdinal = Ordinal("Type");
        var sizeOrdinal = Ordinal("Size");

        var entries = new List<RestoreFileEntry>();
        while (reader.Read())
        {
            // A null or empty Type falls back to 'D', so such a file is treated as a data file.
            var kind = reader.GetStringOrNull(kindOrdinal) ?? "D";
            // A null logical or physical name becomes empty rather than null, so callers need no
            // null checks but must treat empty as unknown.
            entries.Add(new RestoreFileEntry(
                reader.GetStringOrNull(logicalOrdinal) ?? string.Empty,
                reader.GetStringOrNull(physicalOrdinal) ?? string.Empty,
                char.ToUpperInvariant(kind.Length > 0 ? kind[0] : 'D'),
                (long)reader.GetDecimalOrNull(sizeOrdinal).GetValueOrDefault()));
        }
        return entries;
    }
}

/// <summary>The server's configured folders, with the ones beside <c>master</c> as the fallback.</summary>
public sealed record RestoreTargetFolders(string? DataFolder, string? LogFolder);

/// <summary>Where one backed-up file will be restored — its logical name, the chosen target path, and its size.</summary>
public sealed record RestoreMove(string LogicalName, string TargetPath, char Type, long SizeBytes);

/// <summary>
/// A volume holding tenant files, with its free space. <see cref="Key"/> is the mount point when one exists and the total
/// size otherwise.
/// </summary>
public sealed record VolumeSpace(string? MountPoint, long AvailableBytes, long TotalBytes, string? SamplePath = null)
{
    /// <summary>
    /// Without a mount point, volumes are grouped by total size, prefixed with '?' so the key
    /// cannot collide with a real mount point; two unmounted volumes of equal size share one key,
    /// for example both 500000000000-byte volumes map to "?500000000000".
    /// </summary>
    internal string Key => string.IsNullOrEmpty(MountPoint) ? string.Create(CultureInfo.InvariantCulture, $"?{TotalBytes}") : MountPoint;
}

/// <summary>One pre-restore finding. <see cref="AvailableBytes"/> is <see langword="null"/> when space could not be determined.</summary>
public sealed record VolumeNeed(string Folder, string? MountPoint, long RequiredBytes, long? AvailableBytes);
