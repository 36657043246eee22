/*
 * Recognizes and checks the remote file names that targets write, and runs two shared routines
 * over any IBackupTarget: a write-read-delete probe that reports target health, and a sweep that
 * deletes the target's own stale probes and partial uploads. Probe names come from NewProbeName
 * and are matched back by ProbePattern, so the two must stay in step. A partial upload counts as
 * the target's own only when the name left after removing PartialSuffix is the manifest or parses
 * as an SdlFileName.
 */
using System.Buffers;
using System.Text.RegularExpressions;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>Names of the files that targets create or recognize as their own.</summary>
public static partial class TargetFiles
{
    /// <summary>Remote manifest file name.</summary>
    public const string ManifestFileName = "velletor-manifest.json";

    /// <summary>Suffix of uploads that are not yet complete.</summary>
    public const string PartialSuffix = ".partial";

    /// <summary>
    /// Guid format N gives 32 lowercase hex digits with no dashes, which is exactly what
    /// ProbePattern requires.
    /// </summary>
    internal static string NewProbeName() => $"velletor-probe-{Guid.NewGuid():N}.tmp";

    internal static bool IsProbe(string name) => ProbePattern().IsMatch(name);

    internal static bool IsOwnLeftover(string name)
    {
        if (IsProbe(name))
        {
            return true;
        }

        if (!name.EndsWith(PartialSuffix, StringComparison.Ordinal))
        {
            return false;
        }

        // Example: "velletor-manifest.json.partial" strips to the manifest name and counts as own,
        // while "notes.txt.partial" does not.
        return IsOwnUploadName(name[..^PartialSuffix.Length]);
    }

    internal static bool IsOwnUploadName(string name) =>
        string.Equals(name, ManifestFileName, StringComparison.Ordinal) ||
        SdlFileName.TryParse(name, out _);

    internal static void ValidateRemoteName(string remoteName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remoteName);

        // Rejects anything that could act as a path or be altered by a file system: over 250
        // chars, "." or "..", separators and wildcard chars, control chars, or a trailing space or
        // dot such as "backup.zip.".
        if (remoteName.Length > 250 ||
            remoteName is "." or ".." ||
            remoteName.AsSpan().IndexOfAny(ForbiddenNameChars) >= 0 ||
            remoteName.Any(char.IsControl) ||
            remoteName.EndsWith(' ') ||
            remoteName.EndsWith('.'))
        {
            throw new ArgumentException($"'{remoteName}' is not a plain file name.", nameof(remoteName));
        }
    }

    /// <summary>
    /// The target test of the remote folder and S3 targets: a probe written, read back and deleted.
    /// </summary>
    internal static async Task<TargetHealth> ProbeAsync(IBackupTarget target, CancellationToken cancellationToken)
    {
        string probe = NewProbeName();
        string content = $"VelleTor target test {Guid.NewGuid():N}";
        try
        {
            await target.WriteTextAsync(probe, content, cancellationToken).ConfigureAwait(false);
            string? read = await target.ReadTextAsync(probe, cancellationToken).ConfigureAwait(false);
            // An exception between write and delete leaves the probe behind for
            // DeleteOwnLeftoversAsync to sweep. Only TargetException becomes an unhealthy result;
            // other exception types propagate to the caller.
            await target.DeleteAsync(probe, cancellationToken).ConfigureAwait(false);
            // The probe is already deleted when the contents are compared, so a mismatch leaves
            // nothing behind. The literal codes equal TargetsMessages.TestSucceeded and
            // ProbeMismatch.
            return string.Equals(read, content, StringComparison.Ordinal)
                ? new TargetHealth(target.Id, true, new LocalizedMessage("TGT-0002", target.Id), null)
                : new TargetHealth(target.Id, false, new LocalizedMessage("TGT-2019", target.Id, target.Location), "Probe content differs.");
        }
        catch (TargetException exception)
        {
            return new TargetHealth(target.Id, false, exception.UserMessage, exception.Message);
        }
    }

    /// <summary>Deletes the target's own leftovers stamped at or before <paramref name="threshold"/>; returns how many.</summary>
    internal static async Task<int> DeleteOwnLeftoversAsync(IBackupTarget target, DateTimeOffset threshold,
        CancellationToken cancellationToken)
    {
        int removed = 0;
        foreach (RemoteFile file in await target.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            // The threshold is inclusive: a leftover stamped exactly at it is deleted. A failing
            // delete ends the sweep by propagating its exception.
            if (IsOwnLeftover(file.Name) && file.LastModifiedUtc <= threshold)
            {
                await target.DeleteAsync(file.Name, cancellationToken).ConfigureAwait(false);
                removed++;
            }
        }

        return removed;
    }

    [GeneratedRegex(@"^velletor-probe-[0-9a-f]{32}\.tmp$", RegexOptions.CultureInvariant)]
    private static partial Regex ProbePattern();

    private static readonly SearchValues<char> ForbiddenNameChars = SearchValues.Create("/\\:*?\"<>|");
}
