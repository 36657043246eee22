using Serilog.Events;
using Serilog.Formatting;
using VelleTor.Core.Security;

namespace VelleTor.Core.Logging;

/// <summary>Wraps a text formatter so that everything it writes passes through
/// <see cref="SecretRedactor"/> first.</summary>
public sealed class RedactingFormatter : ITextFormatter
{
    private readonly ITextFormatter _inner;

    public RedactingFormatter(ITextFormatter inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
    }

    public void Format(LogEvent logEvent, TextWriter output)
    {
        using var buffer = new StringWriter(output.FormatProvider);
        _inner.Format(logEvent, buffer);
        output.Write(SecretRedactor.Redact(buffer.ToString()));
    }
}
