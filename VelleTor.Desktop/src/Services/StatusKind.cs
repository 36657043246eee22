namespace VelleTor.Desktop.Services;

/// <summary>What kind of line a status text is, so the view can picture it.</summary>
public enum StatusKind
{
    /// <summary>No line, or a neutral one.</summary>
    None,

    /// <summary>Work is running.</summary>
    Busy,

    /// <summary>The work succeeded.</summary>
    Success,

    /// <summary>Done, with something to look at.</summary>
    Warning,

    /// <summary>The work failed.</summary>
    Error,
}
