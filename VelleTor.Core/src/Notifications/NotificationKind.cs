namespace VelleTor.Core.Notifications;

/// <summary>
/// The things worth telling an administrator about.
/// </summary>
public enum NotificationKind
{
    /// <summary>Immediate: a run failed.</summary>
    Failure,
    /// <summary>Immediate: a schedule slot was missed.</summary>
    Late,
    /// <summary>Daily digest.</summary>
    DailySummary,
    /// <summary>The Settings "send test" button.</summary>
    Test,
    /// <summary>The restore proof.</summary>
    RestoreProof,
    /// <summary>A health alert.</summary>
    HealthAlert
}
