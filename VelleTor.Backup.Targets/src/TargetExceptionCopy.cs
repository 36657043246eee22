using System.Net.Sockets;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Targets;

/// <summary>
/// A target operation could not be completed. The user-facing text is always one of the
/// VelleTor-layout catalogue messages, never a raw exception — the original text may carry external
/// provider answers (bucket names, file paths, http payload) and is for diagnostics only.
/// </summary>
public sealed partial class TargetException : Exception
{
    /// <summary>
    /// Detail is kept separately from the base Message, which this class hides with the localized
    /// message.
    /// </summary>
    public TargetException(LocalizedMessage message, string detail, bool isTransient, Exception? inner = null)
        : base(detail, inner)
    {
        Message = message;
        IsTransient = isTransient;
        Detail = detail;
    }

    /// <summary>The localized text to put in front of the user (a <c>TGT-2xxx</c> code).</summary>
    public LocalizedMessage Message { get; }

    /// <summary><c>true</c> when trying again later may succeed (the environment's to decide what "later" means).</summary>
    public bool IsTransient { get; }

    /// <summary>The diagnostic description; not for display. It can mention local server paths.</summary>
    public string Detail { get; }
}
