namespace VelleTor.Backup.Sql;

/// <summary>How a connection authenticates.</summary>
public enum SqlAuthMode
{
    /// <summary>Integrated Windows authentication.</summary>
    Windows,

    /// <summary>Named login with a password; <see cref="Credential.Username"/> is the login.</summary>
    Sql
}
