using System.Collections.Generic;
using VelleTor.Core;
using VelleTor.Core.Localization;
using VelleTor.Core.Security;

namespace VelleTor.Backup.Targets;

/// <summary>
/// Business error raised by a backup repository. This is the backup-target
/// boundary: it carries only a localized, redacted message. Per-target failures
/// are reported in result objects; they never fail a backup that other
/// repositories have accepted.
/// </summary>
public sealed class TargetException : SdlException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TargetException"/> class.
    /// </summary>
    /// <param name="userMessage">Safe, localized message.</param>
    /// <param name="technicalMessage">Diagnostic detail; redacted on construction.</param>
    /// <param name="isTransient">
    /// True when the failure is expected to be transient and a retry may succeed
    /// (network, throttling). The dispatcher retries only transient failures.
    /// </param>
    public TargetException(
        LocalizedMessage userMessage,
        string technicalMessage,
        bool isTransient = false)
        : base(userMessage, SecretRedactor.Redact(technicalMessage))
    {
        IsTransient = isTransient;
    }

    /// <summary>Gets a value indicating whether a retry may succeed.</summary>
    public bool IsTransient { get; }

    /// <summary>
    /// Builds a bounded technical diagnostic from an exception chain, so the
    /// cause that crossed a target boundary survives into logs and reports while
    /// staying redacted and free of a full stack trace.
    /// </summary>
    internal static string Describe(Exception exception)
    {
        // Keep the inner causes, since the actionable one is often nested;
        // depth stays bounded so logs do not grow without limit.
        var parts = new List<string>();
        // At most four levels are kept: the exception and three inner causes; deeper causes are
        // dropped.
        for (Exception? current = exception; current is not null && parts.Count < 4;
            current = current.InnerException)
        {
            // The HResult is printed as eight hex digits, so a value of 5 reads 0x00000005.
            parts.Add($"{current.GetType().Name} (0x{current.HResult:X8}): {current.Message}");
        }
        // Redaction runs on the joined text, covering messages from inner exceptions that were
        // never redacted themselves.
        return SecretRedactor.Redact(string.Join(" ---> ", parts));
    }
}
