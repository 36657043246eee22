using System.Security.Cryptography;
using System.Text;

namespace VelleTor.Backup.Sql;

/// <summary>
/// Planning of a restore from file paths only — no SQL Server connection. Separator style follows the
/// folder: <c>\</c> paths go through Windows path rules, <c>/</c> paths through POSIX ones.
/// </summary>
public static class RestorePaths
{
    private const int MaxStemLength = 200;

    /// <summary>
    /// Whether <paramref name="path"/> uses Windows separators — any <c>\</c>, or a drive prefix
    /// (<c>D:…</c>); a bare <c>/var/opt/…</c> is POSIX.
    /// </summary>
    public static bool IsWindowsStyle(string path)
        => path.Contains('\\', StringComparison.Ordinal)
            || (path.Length >= 2 && path[1] == ':' && char.IsAsciiLetter(path[0]));

    /// <summary>Joins <paramref name="folder"/> and <paramref name="file"/> with the folder's separator, collapsing a duplicate one.</summary>
    public static string Combine(string folder, string file)
    {
        ArgumentException.ThrowIfNullOrEmpty(file);

        if (string.IsNullOrEmpty(folder))
        {
            // Without a folder the bare file name is returned as it is.
            return file;
        }

        char separator = IsWindowsStyle(folder) ? '\\' : '/';
        // Trailing separators of either style are trimmed first, so "C:\data\" + "x" gives
        // "C:\data\x" and not a doubled separator.
        return folder.TrimEnd('\\', '/') + separator + file;
    }

    /// <summary>
    /// The directory of a full file path (<c>C:\backups\full.bak</c> → <c>C:\backups</c>), either
    /// separator style; a drive root yields the drive (<c>D:\</c> → <c>D:</c>), a path whose only
    /// separator is the first character yields that separator, and a value without any separator
    /// yields an empty string — the caller decides how to fall back.
    /// </summary>
    public static string DirectoryOf(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        int slash = path.LastIndexOfAny(['\\', '/']);

        if (slash < 0)
        {
            return string.Empty;
        }

        return slash == 0 ? path[..1] : path[..slash];
    }

    /// <summary>
    /// The file-name stem for a test copy: <c>{testDatabase}_{logicalName}</c> with characters Windows
    /// rejects replaced by <c>_</c> and trailing dots/spaces dropped.
    /// </summary>
    public static string Stem(string testDatabase, string logicalName)
    {
        string raw = testDatabase + "_" + logicalName;

        var sanitized = new StringBuilder(raw.Length);

        foreach (char c in raw)
        {
            // Control characters and the characters Windows forbids in file names become "_",
            // which also keeps separators from turning the stem into a path.
            sanitized.Append(c < 0x20 || "\"*/:<>?\\|".Contains(c, StringComparison.Ordinal) ? '_' : c);
        }

        string stem = sanitized.ToString().TrimEnd('.', ' ');

        // Cap the stem so stem + "_NNN.ndf" stays a valid Windows file name; the hash suffix keeps
        // two long names that share a 200-character prefix apart.
        if (stem.Length > MaxStemLength)
        {
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..8];
            // Keeps 191 stem characters, then "~" and 8 hex digits, so the capped stem is exactly
            // 200 characters long; the hash is taken from the unsanitized raw name.
            stem = stem[..(MaxStemLength - 9)] + "~" + hash;
        }

        return stem;
    }

    /// <summary>
    /// Maps a backup's file list onto physical targets: the first data file gets <c>.mdf</c>, further
    /// data files <c>.ndf</c>, log files <c>.ldf</c>, all inside the folders together with
    /// <see cref="Stem"/> (numbered on collision only).
    /// </summary>
    public static IReadOnlyList<RestoreMove> BuildMoves(IReadOnlyList<RestoreFileEntry> files, RestoreTargetFolders folders, string testDatabase)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(folders);

        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var moves = new List<RestoreMove>(files.Count);

        bool firstDataFile = true;

        foreach (RestoreFileEntry file in files)
        {
            string extension = file.Type switch
            {
                'D' => firstDataFile ? ".mdf" : ".ndf",
                'L' => ".ldf",
                _ => string.Empty,
            };

            if (file.Type == 'D')
            {
                firstDataFile = false;
            }

            string folder = file.Type == 'L' ? folders.LogFolder : folders.DataFolder;
            string stem = Stem(testDatabase, file.LogicalName);
            string fileName = stem + extension;

            // The first collision gets "_2", then "_3" and so on; the check ignores case because
            // Windows file names do too.
            for (int copy = 2; !used.Add(fileName); copy++)
            {
                fileName = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{stem}_{copy}{extension}");
            }

            moves.Add(new RestoreMove(file.LogicalName, Combine(folder, fileName), file.Type, file.SizeBytes));
        }

        return moves;
    }

    /// <summary>
    /// The volume a path lives on: the measured mount point with the longest match, its separator
    /// style decided by the path (a mount point only has to be a path prefix). Without that match, a
    /// sample path whose folder is exactly the path's directory.
    /// </summary>
    public static VolumeSpace? FindVolume(IReadOnlyList<VolumeSpace> volumes, string folder)
    {
        ArgumentNullException.ThrowIfNull(volumes);
        ArgumentNullException.ThrowIfNull(folder);

        bool windows = IsWindowsStyle(folder);
        StringComparison comparison = windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        string target = Normalize(folder, windows);

        VolumeSpace? best = null;
        int bestLength = -1;

        foreach (VolumeSpace volume in volumes)
        {
            if (string.IsNullOrEmpty(volume.MountPoint))
            {
                continue;
            }

            string mount = Normalize(volume.MountPoint, windows);

            if (mount.Length > bestLength && IsInside(target, mount, comparison))
            {
                best = volume;
                bestLength = mount.Length;
            }
        }

        // This fallback is used only when no mount point contains the folder; it compares a sample
        // file's directory with the folder exactly, not by prefix.
        best ??= volumes.FirstOrDefault(v => v.SamplePath is { } sample
            && Normalize(DirectoryOf(sample), windows).Equals(target, comparison));

        // Rows without any mount point that all report the same total size are taken as a single
        // volume covering every path.
        best ??= volumes.Count > 0 && volumes.All(static v => string.IsNullOrEmpty(v.MountPoint))
            && volumes.Select(static v => v.TotalBytes).Distinct().Count() == 1
            ? volumes[0]
            : null;

        return best;
    }

    /// <summary>
    /// Sums the backup bytes per target volume (output of <see cref="BuildMoves"/>) and compares each
    /// against the free space of the volume its folder lives on, adding <paramref name="reserveBytes"/>
    /// per involved volume. Targets whose volume cannot be determined end up as entries with null
    /// sizes, which counts as <see langword="null"/> sufficiency.
    /// </summary>
    public static RestoreSpaceCheck CheckSpace(IReadOnlyList<RestoreMove> moves, IReadOnlyList<VolumeSpace> volumes, long reserveBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(moves);
        ArgumentNullException.ThrowIfNull(volumes);

        var perFolder = moves
            .GroupBy(m => DirectoryOf(m.TargetPath), StringComparer.OrdinalIgnoreCase)
            .Select(g => (Folder: g.Key, Bytes: g.Sum(static m => m.SizeBytes), Volume: FindVolume(volumes, g.Key)))
            .ToList();

        var perMount = new Dictionary<string, long>(StringComparer.Ordinal);

        foreach ((_, long bytes, VolumeSpace? volume) in perFolder.Where(static f => f.Volume is not null))
        {
            // Folders that share a volume add their bytes to a single total, so each of them is
            // checked against the combined need for that volume.
            perMount[volume!.Key] = perMount.GetValueOrDefault(volume.Key) + bytes;
        }

        var needs = perFolder
            .Select(f => f.Volume is { } volume
                ? new VolumeNeed(f.Folder, volume.MountPoint, perMount[volume.Key] + reserveBytes, volume.AvailableBytes)
                : new VolumeNeed(f.Folder, null, f.Bytes, null))
            .ToList();

        // A known shortfall takes precedence: the result is false even when other volumes are
        // unknown.
        bool? sufficient = needs.Any(static n => n.AvailableBytes is { } available && available < n.RequiredBytes)
            ? false
            : needs.All(static n => n.AvailableBytes is not null)
                ? true
                : null;

        return new RestoreSpaceCheck(sufficient, needs);
    }

    private static string Normalize(string path, bool windows)
        => (windows ? path.Replace('/', '\\') : path).TrimEnd('\\', '/');

    private static bool IsInside(string target, string mount, StringComparison comparison)
        => mount.Length == 0 || target.Equals(mount, comparison)
            || (target.Length > mount.Length && target.StartsWith(mount, comparison)
                && target[mount.Length] is '/' or '\\');
}
