/*
 * Turns backup options and stored job results into flat, bindable rows for the backup jobs grid.
 * Build keeps only results from the "backup" module and groups them by job id. For each job,
 * LastRun rebuilds the latest run from that job's results. Build also works out the database
 * count, the target summary, a missing-target flag and the next cron occurrence. BackupJobRow then
 * derives display text and sort keys from the job plus these values. Callers pass the current UTC
 * time, and may pass a time zone (the local zone is used if none is given), a live database list
 * and the set of plan-limited job ids.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Cronos;
using VelleTor.Backup.Sql;
using VelleTor.Backup.Targets;
using VelleTor.Core.Results;
using VelleTor.Modules.Backup;

namespace VelleTor.Desktop.ViewModels;

/// <summary>
/// 备份作业页的一行：把 <see cref="BackupJobOptions"/>、上次运行摘要、下次计划时间
/// 与解析后的目的地摘要摊平成界面直接绑定的字符串 / 数值。
/// </summary>
public sealed class BackupJobRow
{
    /// <summary>
    /// Most derived properties read from this job. The other values are fixed by Build at init, so
    /// a row does not track later edits to the options.
    /// </summary>
    public required BackupJobOptions Job { get; init; }

    public string Id => Job.Id;
    public string Name => Job.Name;
    public bool Enabled => Job.Enabled;
    /// <summary>启用的排在停用的前面（0/1 升序）。</summary>
    public int EnabledOrder => Job.Enabled ? 0 : 1;
    public string StateText => IsFreeLimited
        ? Ui.Get("Backups_StateLimited")
        : Ui.Get(Job.Enabled ? "Backups_On" : "Backups_Off");

    /// <summary>
    /// 作业因方案的作业数上限从运行中跳过——由构建列表的调用方算好传进来。
    /// </summary>
    public bool IsFreeLimited { get; init; }

    /// <summary>
    /// 受限作业旁的说明，说清为何被限制；其余作业为空。
    /// </summary>
    public string StateTip => IsFreeLimited ? Ui.Get("Backups_FreeLimitTip") : string.Empty;
    public int KindOrder => (int)Job.Kind;
    /// <summary>命中的数据库数；没有数据库列表且选中全部用户库时为 null。</summary>
    public int? DatabaseCount { get; init; }
    /// <summary>
    /// With all user databases selected and a count of 12, the formatted count text is shown. An
    /// explicit list with a null count shows "0" through GetValueOrDefault.
    /// </summary>
    public string DatabasesText => Job.Databases.AllUserDatabases
        ? DatabaseCount is { } n
            ? Ui.Format("Backups_AllDatabasesCount", n)
            : Ui.Get("Backups_AllDatabases")
        : DatabaseCount.GetValueOrDefault().ToString(Ui.Culture);
    /// <summary>数据库数列的排序键：未知（null）排在最后。</summary>
    public int DatabaseOrder => DatabaseCount ?? int.MaxValue;
    public string DatabasesDetail => JobText.Databases(Job.Databases);
    public string WhenText => JobText.When(Job);
    public string TargetsText { get; init; } = string.Empty;
    /// <summary>没有任何有效目的地：备份作业没有解析出的目的地，restore-test 没有可用的源目的地。</summary>
    public bool HasNoTarget { get; init; }
    /// <summary>没目的地警告只对启用的作业展示。</summary>
    public bool WarnNoTarget => HasNoTarget && Job.Enabled;
    /// <summary>目的地列悬浮 tip：有警告时就是警告文案，否则是目的地摘要。</summary>
    public string TargetsTip => !WarnNoTarget
        ? TargetsText
        : Ui.Get(IsRestoreTest ? "Backups_NoSourceTip" : "Backups_NoTargetTip");
    /// <summary>还原验证作业：保留策略不适用，界面显示 “–”。</summary>
    public bool IsRestoreTest => Job.Kind == JobKind.RestoreTest;
    public string RetentionText => IsRestoreTest ? "–" : JobText.Retention(Job.Retention);

    /// <summary>保留策略最长窗口（天），供列表排序；还原验证作业为 0。</summary>
    public int RetentionDays => !IsRestoreTest ? Math.Max(Job.Retention.Daily, Math.Max(Job.Retention.Weekly * 7, Job.Retention.Monthly * 31)) : 0;

    public DateTimeOffset? NextRun { get; init; }
    /// <summary>
    /// Disabled jobs show a dash here. Build also leaves NextRun null for them, so both paths
    /// agree.
    /// </summary>
    public string NextRunText => Job.Enabled ? Formats.LocalTime(NextRun) : "–";

    public DateTimeOffset? LastRun { get; init; }
    public string LastRunText => Formats.LocalTime(LastRun);

    public JobStatus? LastStatus { get; init; }
    public string LastMessage { get; init; } = string.Empty;
}

/// <summary>
/// 构建备份作业页的行：每项作业取其在 <c>backup</c> 模块下结果的最近一次运行摘要，
/// 并按计划算出下一次运行时间。
/// </summary>
public static class BackupJobList
{
    /// <summary>同一次运行里相邻结果的间隔上限。</summary>
    internal static readonly TimeSpan RunGap = TimeSpan.FromMinutes(2);

    public static IReadOnlyList<BackupJobRow> Build(
        BackupOptions options,
        IReadOnlyList<JobResult> results,
        DateTimeOffset nowUtc,
        TimeZoneInfo? zone = null,
        IReadOnlyList<DatabaseInfo>? databases = null,
        IReadOnlySet<string>? freeLimited = null)
    {
        // Only options and results are required; every other argument has a fallback.
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(results);

        // 只取备份模块的结果，按作业 id 分组，每项作业再由 LastRun 还原最近一次运行。
        var byJobId = results
            .Where(r => r.Module == "backup")
            .GroupBy(r => r.Job, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var rows = new List<BackupJobRow>();
        foreach (var job in options.Jobs)
        {
            // A job with no results gets a null list, and LastRun of an empty list returns null
            // time, null status and an empty message.
            byJobId.TryGetValue(job.Id, out var own);
            var (lastRun, lastStatus, lastMessage) = LastRun(own ?? []);
            // Restore-test jobs are summarised and checked through their single source target.
            // Other kinds use the list of resolved targets instead.
            rows.Add(new BackupJobRow
            {
                Job = job,
                IsFreeLimited = freeLimited?.Contains(job.Id) ?? false,
                DatabaseCount = DatabaseCount(job.Databases, databases),
                TargetsText = job.Kind == JobKind.RestoreTest ? JobText.SourceTarget(options, job) : TargetsText(options, job),
                HasNoTarget = job.Kind == JobKind.RestoreTest
                    ? job.ResolveSourceTarget(options) is null
                    : job.ResolveTargets(options.Targets).Count == 0,
                NextRun = NextRun(job, nowUtc, zone ?? TimeZoneInfo.Local),
                LastRun = lastRun,
                LastStatus = lastStatus,
                LastMessage = lastMessage
            });
        }
        return rows;
    }

    /// <summary>
    /// 最近一次运行：从最新的结果往前，结束时间不早于已收集结果的最早开始时间减去
    /// <see cref="RunGap"/> 的都算同一次运行。状态取其中最严重的一条；多条结果全部成功时
    /// 摘要显示结果条数，否则显示那条结果的描述。
    /// </summary>
    public static (DateTimeOffset? LastRun, JobStatus? Status, string Message) LastRun(IReadOnlyList<JobResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);
        if (results.Count == 0) return (null, null, string.Empty);
        // Newest finish comes first, so ordered[0] seeds the group, and its finish time is
        // reported as the last run time.
        var ordered = results.OrderByDescending(r => r.FinishedUtc).ToList();

        // 相邻结果间隔不超过 RunGap 的串成同一次运行。
        var group = new List<JobResult> { ordered[0] };
        var oldestStart = ordered[0].StartedUtc;
        foreach (var r in ordered.Skip(1))
        {
            // Example: newest started 10:00 and finished 10:05. A result finished at 9:59 is not
            // before 9:58, so it joins, and its 9:50 start lowers oldestStart. A result finished
            // at 9:40 is before 9:48, so the scan stops there. The list is sorted, so every
            // remaining result finishes even earlier.
            if (r.FinishedUtc < oldestStart - RunGap)
                break;
            group.Add(r);
            if (r.StartedUtc < oldestStart) oldestStart = r.StartedUtc;
        }
        // When several results share the worst severity, the one that finished most recently
        // supplies the status and description.
        var worst = group
            .OrderByDescending(r => Severity(r.Status))
            .ThenByDescending(r => r.FinishedUtc)
            .First();
        // 多条结果全部成功时汇总条数，否则显示最严重那条的描述。
        var message = group.Count > 1 && worst.Status == JobStatus.Success
            ? Ui.Format("Backups_RunSummary", group.Count)
            : worst.Description;
        return (ordered[0].FinishedUtc, worst.Status, message);
    }

    /// <summary>
    /// Interrupted and Failed rank equally. Success and any status not listed rank 0.
    /// </summary>
    private static int Severity(JobStatus status) => status switch
    {
        JobStatus.Interrupted or JobStatus.Failed => 3,
        JobStatus.Warning => 2,
        JobStatus.Cancelled => 1,
        _ => 0
    };

    /// <summary>
    /// Without a live database list, selecting all user databases gives an unknown (null) count.
    /// Explicit includes are counted minus excluded names, compared case-insensitively; for
    /// example, include A, B, C with exclude b gives 2. With a list, the count comes from
    /// DatabaseSelector.
    /// </summary>
    internal static int? DatabaseCount(DatabaseSelection selection, IReadOnlyList<DatabaseInfo>? databases)
        => databases is null
            ? selection.AllUserDatabases ? null : selection.Include.Count(n => !selection.Exclude.Contains(n, StringComparer.OrdinalIgnoreCase))
            : DatabaseSelector.Select(databases, selection).Selected.Count;

    /// <summary>
    /// Disabled jobs and invalid schedules give null. Otherwise the cron expression is read in the
    /// given zone, starting from the UTC now.
    /// </summary>
    private static DateTimeOffset? NextRun(BackupJobOptions job, DateTimeOffset nowUtc, TimeZoneInfo zone)
        => job.Enabled && ScheduleSpec.IsValidCron(job.Schedule)
            ? CronExpression.Parse(job.Schedule).GetNextOccurrence(nowUtc, zone)
            : null;

    private static string TargetsText(BackupOptions options, BackupJobOptions job)
    {
        var targets = job.ResolveTargets(options.Targets).Select(t => t.Id).ToList();
        if (targets.Count == 0)
            return Ui.Get("Backups_NoTarget");
        // The all-targets label needs three things: no explicit target ids, resolved targets equal
        // in number to the enabled ones, and more than one of them. With three enabled targets all
        // resolved, the label is shown; with just one, its id is listed instead.
        if (job.TargetIds.Count == 0 && targets.Count == options.Targets.Count(t => t.Enabled) && targets.Count > 1)
            return Ui.Get("Backups_AllTargets");
        return JobText.Join(targets, 3);
    }
}
