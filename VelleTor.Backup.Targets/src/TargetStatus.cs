namespace VelleTor.Backup.Targets;

/// <summary>How one target's upload ended.</summary>
public enum TargetStatus
{
    Succeeded,

    /// <summary>The file is stored; manifest or retention work left a warning.</summary>
    SucceededWithWarning,

    Failed,
}
