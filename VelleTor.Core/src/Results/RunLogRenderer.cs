using System.Globalization;

using VelleTor.Core.Localization;

namespace VelleTor.Core.Results;

/// <summary>
/// Renders a <see cref="RunLogLine.Code"/> + <see cref="RunLogLine.Args"/> log line as
/// text in a caller-chosen culture. A static utility with no state and no I/O of its own:
/// the catalog is passed in, never created here.
/// </summary>
public static class RunLogRenderer
{
    /// <summary>
    /// Re-formats <paramref name="line"/>'s <see cref="RunLogLine.Code"/> +
    /// <see cref="RunLogLine.Args"/> pair via
    /// <see cref="MessageCatalog.TryFormat(LocalizedMessage, CultureInfo, out string)"/>
    /// in <paramref name="culture"/>.
    /// </summary>
    /// <param name="line">The row to re-render; must not be <c>null</c>.</param>
    /// <param name="catalog">The message catalog; must not be <c>null</c>.</param>
    /// <param name="culture">The culture to render in; must not be <c>null</c>.</param>
    /// <returns>
    /// The freshly formatted text, or the persisted <see cref="RunLogLine.Text"/> of
    /// <paramref name="line"/> when the catalog cannot format it.
    /// </returns>
    public static string Text(RunLogLine line, MessageCatalog catalog, CultureInfo culture)
    {
        // All three checks run before the catalog is touched, so a null argument throws
        // ArgumentNullException and never falls back to line.Text.
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(culture);

        // The catalog's output is preferred, so the line can come out in a culture other than the
        // one it was stored in. The persisted Text is used only when TryFormat returns false, and
        // it is returned as stored, in whatever culture it was written.
        return catalog.TryFormat(new LocalizedMessage(line.Code, line.Args), culture, out var text)
            ? text
            : line.Text;
    }

    /// <summary>
    /// Re-renders <paramref name="line"/> (<see cref="Text"/>), and when
    /// <see cref="RunLogLine.Subject"/> is non-empty prepends it as a prefix —
    /// <c>"Subject: text"</c>. An empty/whitespace <c>Subject</c> yields
    /// <see cref="Text"/> unchanged. The prefix is also prepended when the persisted
    /// text is used as the fallback.
    /// </summary>
    public static string TextWithSubject(RunLogLine line, MessageCatalog catalog, CultureInfo culture)
    {
        var text = Text(line, catalog, culture);
        // Text has already null-checked line, so reading Subject is safe here. A whitespace-only
        // Subject counts as unset, so lines never start with a bare ": ".
        return string.IsNullOrWhiteSpace(line.Subject) ? text : $"{line.Subject}: {text}";
    }
}
