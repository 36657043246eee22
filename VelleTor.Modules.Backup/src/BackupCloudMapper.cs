using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using VelleTor.Core.Cloud;
using VelleTor.Core.Config;
using VelleTor.Core.Results;

namespace VelleTor.Modules.Backup;

/// <summary>
/// Map <see cref="JobResult"/> záloh na cloudovou zprávu.
///
/// Rozhodnutí architektury: přemosťovací logika mapování je modulová — kontrakt
/// kořene, tokeny i worker se nemění.
///
/// 1. <c>job_type</c> určuje nejprve tvar <c>details</c>: blok <c>restore_test</c>
///    znamená obnovu, blok <c>backup</c> zálohu. Bez nich rozhoduje druh úlohy
///    ze zadání podle <c>job_id</c>; neznámá úloha posílá své jméno.
/// 2. Bloky <c>backup</c> a <c>restore_test</c> se vyjímají z <c>details</c>
///    a zpráva je nese ve vlastních klíčích kořene, beze změny.
/// </summary>
internal sealed class BackupCloudMapper : ICloudRunMapper
{
    /// <summary>
    /// Replaced whole on each update rather than edited, so Map reads either the old or the new
    /// dictionary, never one half-built.
    /// </summary>
    private volatile Dictionary<string, JobKind> _kinds =
        new(StringComparer.Ordinal);

    public void Update(BackupOptions options)
    {
        // Null jobs are skipped; for a duplicate id the first job's kind wins, so repeated ids do
        // not throw.
        _kinds = options.Jobs
            .Where(j => j is not null)
            .GroupBy(j => j.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Kind, StringComparer.Ordinal);
    }

    public CloudRunPayload Map(JobResult result)
    {
        JsonObject? details = result.Details;
        JsonObject? backup = details?[BackupCloudDetails.BackupKey] as JsonObject;
        JsonObject? restoreTest = details?[BackupCloudDetails.RestoreTestKey] as JsonObject;

        string jobType;
        // Details blocks take precedence over the configured kind, and restore_test wins when both
        // blocks are present.
        if (restoreTest is not null)
        {
            jobType = "restore_test";
        }
        else if (backup is not null)
        {
            jobType = "backup";
        }
        else if (_kinds.TryGetValue(result.Job, out JobKind kind))
        {
            // Every configured kind other than RestoreTest counts as a backup.
            jobType = kind == JobKind.RestoreTest
                ? "restore_test"
                : "backup";
        }
        else
        {
            // Neznámé zadání: zpráva nese jméno úlohy doslova, nový typ
            // z ní neodvozujeme.
            jobType = result.Job;
        }

        // Stays null when the result has no details, so the message then carries no details object
        // at all.
        JsonObject? remainder = null;
        if (details is not null)
        {
            remainder = new JsonObject();
            foreach ((string name, JsonNode? value) in details)
            {
                if (name != BackupCloudDetails.BackupKey
                    && name != BackupCloudDetails.RestoreTestKey)
                {
                    // Cloned because a JsonNode can have only one parent; adding the original node
                    // to a second object would throw.
                    remainder[name] = value?.DeepClone();
                }
            }
        }

        // A blank or whitespace subject gives no message parameters rather than an empty db value.
        return new CloudRunPayload
        {
            JobType = jobType,
            MessageParams = string.IsNullOrWhiteSpace(result.Subject)
                ? null
                : new JsonObject { ["db"] = result.Subject },
            Details = remainder,
            Backup = backup?.DeepClone() as JsonObject,
            RestoreTest = restoreTest?.DeepClone() as JsonObject,
        };
    }
}
