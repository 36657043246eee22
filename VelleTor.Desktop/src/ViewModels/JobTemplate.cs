using VelleTor.Backup.Sql;
using System.Linq;
using VelleTor.Backup.Targets;
using VelleTor.Modules.Backup;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelleTor.Desktop.ViewModels;

/// <summary>One of the wizard's starting points.</summary>
public sealed partial class JobTemplate : ObservableObject
{
    /// <param name="id">Also the <see cref="BackupJobOptions.Id"/> a job made from this template gets.</param>
    public JobTemplate(string id, string nameKey, string hintKey, JobKind kind,
        ScheduleSpec schedule, RetentionPolicy retention, bool isSelected = false)
    {
        Id = id;
        // Name and hint are looked up once here, so a later change of UI language does not
        // retranslate an existing template.
        Name = Ui.Get(nameKey);
        Hint = Ui.Get(hintKey);
        Kind = kind;
        Schedule = schedule;
        Retention = retention;
        IsSelected = isSelected;
    }

    public string Id { get; }

    public string Name { get; }

    public string Hint { get; }

    public JobKind Kind { get; }

    public ScheduleSpec Schedule { get; }

    public RetentionPolicy Retention { get; }

    /// <summary>When this runs, as the card shows it.</summary>
    public string WhenText => JobText.Describe(Schedule);

    /// <summary>The rotation line, or nothing for the off-machine copy.</summary>
    public string RetentionText => Kind == JobKind.RestoreTest
        ? string.Empty
        : Ui.Format("Wizard_JobKeeps", JobText.Retention(Retention));

    /// <summary>
    /// "When" and the rotation, joined for the card's one detail line.
    /// </summary>
    public string DetailText => RetentionText.Length == 0
        ? WhenText
        : WhenText + " · " + RetentionText;

    /// <summary>
    /// The toolkit raises change notifications for this property, so the card's check state stays
    /// bound to it.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>The job to register for this template and the user's databases.</summary>
    public BackupJobOptions ToJob(DatabaseSelection databases, bool enabled = true) => new()
    {
        Id = Id,
        Name = Name,
        Enabled = enabled,
        Kind = Kind,
        Databases = new DatabaseSelection
        {
            AllUserDatabases = databases.AllUserDatabases,
            Include = [.. databases.Include],
            Exclude = [.. databases.Exclude]
        },
        Schedule = Schedule.ToCron(),
        TargetIds = [],
        Retention = Kind == JobKind.RestoreTest
            ? new RetentionPolicy()
            : new RetentionPolicy
            {
                Daily = Retention.Daily,
                Weekly = Retention.Weekly,
                Monthly = Retention.Monthly
            }
    };
}
