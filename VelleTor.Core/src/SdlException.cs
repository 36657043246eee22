using VelleTor.Core.Localization;

namespace VelleTor.Core;

/// <summary>
/// An error the operator is meant to read: <see cref="UserMessage"/> is the localizable text,
/// <see cref="Exception.Message"/> the technical detail for the log.
/// </summary>
public class SdlException : Exception
{
    public SdlException(LocalizedMessage userMessage, string technicalDetail, Exception? inner = null)
        : base(technicalDetail, inner)
    {
        ArgumentNullException.ThrowIfNull(userMessage);
        UserMessage = userMessage;
    }

    /// <summary>The message shown to the operator, in the session language.</summary>
    public LocalizedMessage UserMessage { get; }
}
