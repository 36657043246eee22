namespace VelleTor.Modules.Backup;

/// <summary>What a configured job does.</summary>
public enum JobKind
{
    /// <summary>
    /// Only Full and Log are watched for backup age.
    /// </summary>
    Full,
    Differential,
    Log,
    RestoreTest,
}
