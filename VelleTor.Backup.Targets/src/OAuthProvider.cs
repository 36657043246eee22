namespace VelleTor.Backup.Targets;

/// <summary>
/// The sign-in service of a drive: where consent is asked, where tokens are issued, and the
/// access a target needs.
/// </summary>
public sealed class OAuthProvider
{
    private OAuthProvider(string name, string authorizationEndpoint, string tokenEndpoint, string scope,
        string languageParameter, IReadOnlyDictionary<string, string> extraParameters)
    {
        Name = name;
        AuthorizationEndpoint = new Uri(authorizationEndpoint);
        TokenEndpoint = new Uri(tokenEndpoint);
        Scope = scope;
        LanguageParameter = languageParameter;
        ExtraParameters = extraParameters;
    }

    /// <summary>Google Drive; only the files and folders this program creates.</summary>
    public static OAuthProvider Google { get; } = new(
        "Google Drive",
        "https://accounts.google.com/o/oauth2/v2/auth",
        "https://oauth2.googleapis.com/token",
        "https://www.googleapis.com/auth/drive.file",
        "hl",
        // Offline access with a forced consent is what makes Google issue a refresh token on
        // every sign-in, not only the first.
        new Dictionary<string, string>(StringComparer.Ordinal) { ["access_type"] = "offline", ["prompt"] = "consent" });

    private static readonly OAuthProvider MicrosoftAppFolder = MicrosoftFor("Files.ReadWrite.AppFolder offline_access");

    private static readonly OAuthProvider MicrosoftFullDrive = MicrosoftFor("Files.ReadWrite offline_access");

    /// <summary>OneDrive; the app folder unless <paramref name="fullDrive"/>.</summary>
    public static OAuthProvider Microsoft(bool fullDrive) => fullDrive ? MicrosoftFullDrive : MicrosoftAppFolder;

    /// <summary>Display name, also used in messages.</summary>
    public string Name { get; }

    public Uri AuthorizationEndpoint { get; }

    public Uri TokenEndpoint { get; }

    /// <summary>Space-separated scopes asked for at sign-in.</summary>
    public string Scope { get; }

    /// <summary>The query parameter that picks the consent page's language.</summary>
    internal string LanguageParameter { get; }

    /// <summary>Further query parameters of the consent page.</summary>
    internal IReadOnlyDictionary<string, string> ExtraParameters { get; }

    private static OAuthProvider MicrosoftFor(string scope) => new(
        "OneDrive",
        "https://login.microsoftonline.com/common/oauth2/v2.0/authorize",
        "https://login.microsoftonline.com/common/oauth2/v2.0/token",
        scope,
        "ui_locales",
        new Dictionary<string, string>(StringComparer.Ordinal) { ["prompt"] = "select_account" });
}
