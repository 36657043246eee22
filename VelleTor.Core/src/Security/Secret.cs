namespace VelleTor.Core.Security;

/// <summary>
/// A secret value (password, key, token). It shows itself only through <see cref="Reveal"/>;
/// <see cref="ToString"/> never prints it, and the value is registered with
/// <see cref="SecretRedactor"/> so it is blanked out of any text that carries it later.
/// </summary>
public sealed class Secret
{
    private readonly string _value;

    public Secret(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        _value = value;
        SecretRedactor.Register(value);
    }

    /// <summary>The plain value, for the one call that needs it.</summary>
    public string Reveal() => _value;

    public override string ToString() => SecretRedactor.Mask;
}
