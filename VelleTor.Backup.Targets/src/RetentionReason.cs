namespace VelleTor.Backup.Targets;

/// <summary>Why retention rejected a file.</summary>
public enum RetentionReason
{
    /// <summary>A FULL that holds no day, week or month slot of its policy.</summary>
    FullOutsidePolicy,

    /// <summary>A DIFF or log older than the shortest window, and needed by no kept chain.</summary>
    OutsideWindow,
}
