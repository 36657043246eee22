namespace VelleTor.Core.Localization;

/// <summary>
/// A message as a code plus its arguments; the text is looked up in the
/// <see cref="MessageCatalog"/> only when it is shown, in the language of the reader.
/// </summary>
public sealed class LocalizedMessage
{
    public LocalizedMessage(string code, params string[] args)
        : this(code, (IReadOnlyList<string>)args)
    {
    }

    public LocalizedMessage(string code, IReadOnlyList<string> args)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        Code = code;
        Args = args is null ? [] : args.ToArray();
    }

    /// <summary>The message code, e.g. <c>CORE-1001</c>; its prefix names the catalog source.</summary>
    public string Code { get; }

    /// <summary>The values for the placeholders of the text, in order.</summary>
    public IReadOnlyList<string> Args { get; }

    /// <summary>The code with its arguments: what a code without a text shows as.</summary>
    public override string ToString() =>
        Args.Count == 0 ? Code : Code + " (" + string.Join("; ", Args) + ")";
}
