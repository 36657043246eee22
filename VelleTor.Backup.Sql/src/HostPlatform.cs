namespace VelleTor.Backup.Sql;

/// <summary>The host platform as seen by .NET (<c>OSPlatform</c>).</summary>
public enum HostPlatform
{
    /// <summary>
    /// Windows is the zero value and so the default.
    /// </summary>
    Windows,
    Linux,
}
