using System.Globalization;
using VelleTor.Core;
using VelleTor.Core.Localization;

namespace VelleTor.Backup.Sql;

/// <summary>
/// Identity and capability facts about a SQL Server instance, as reported by <c>ServerProperty</c> —
/// the foundation the backup/restore mechanics bind against.
/// </summary>
/// <remarks>
/// <see cref="IsRemote(string)"/> reports whether the server is remote relative to the machine running VelleTor.
/// </remarks>
/// <param name="ServerName"><c>ServerName</c> — typically <c>HOST\INSTANCE</c> or <c>HOST</c>.</param>
/// <param name="MachineName"><c>MachineName</c> — the host machine name.</param>
/// <param name="InstanceName"><c>InstanceName</c> — empty for a default instance.</param>
/// <param name="ProductVersion"><c>ProductVersion</c> — e.g. <c>16.0.1100.94</c>.</param>
/// <param name="ProductLevel"><c>ProductLevel</c> — RTM, SP1, CU8, GDR, ….</param>
/// <param name="Edition"><c>Edition</c> — e.g. <c>Express Edition (64-bit)</c>, <c>Enterprise Edition</c>.</param>
/// <param name="EngineEdition"><c>EngineEdition</c> — 2 Standard, 3 Enterprise, 4 Express, 5 Azure SQL, ….</param>
/// <param name="IsHadrEnabled"><c>IsHadrEnabled</c> — Always On availability groups enabled.</param>
/// <param name="HostPlatform"><c>HostPlatform</c> — <c>Windows</c> or <c>Linux</c>.</param>
/// <param name="PhysicalNetBios">
/// <c>ComputerNamePhysicalNetBIOS</c> — the host's NetBIOS name. Used by <see cref="IsRemote(string)"/> so a server
/// on the local machine reached through a different name or alias is still recognised as local.
/// </param>
public sealed record ServerInfo(
    string ServerName,
    string MachineName,
    string InstanceName,
    string ProductVersion,
    string ProductLevel,
    string Edition,
    int EngineEdition,
    bool IsHadrEnabled,
    HostPlatform HostPlatform,
    string? PhysicalNetBios = null)
{
    /// <summary>EngineEdition value for SQL Server Express (<c>Edition LIKE 'Express%'</c>).</summary>
    public const int ExpressEngineEdition = 4;

    /// <summary>Lowest supported major version: SQL Server 2012 (11.x).</summary>
    public const int MinimumMajorVersion = 11;

    /// <summary>
    /// <see langword="true"/> when the server is remote relative to <paramref name="localMachine"/> — any name that
    /// differs, case-insensitively, from both the host machine name and the NetBIOS name. A different
    /// instance <i>on the same host</i> is not remote.
    /// </summary>
    /// <param name="localMachine">The machine VelleTor runs on (<c>Environment.MachineName</c>).</param>
    /// <returns>
    /// <see langword="false"/> when both names are unknown — "cannot tell" never reads as "remote".
    /// </returns>
    public bool IsRemote(string localMachine) => ComputeIsRemote(MachineName, PhysicalNetBios, localMachine);

    /// <summary>
    /// The host-equality rule behind <see cref="IsRemote(string)"/>, computed from the machine name and the
    /// NetBIOS name alone.
    /// </summary>
    /// <returns>
    /// <see langword="false"/> when the local machine or both server names are unknown — "cannot tell" is not "remote".
    /// </returns>
    public static bool ComputeIsRemote(string? machineName, string? physicalNetBios, string? localMachine)
    {
        // Without a local name nothing can be compared, so the answer falls back to not remote.
        if (string.IsNullOrWhiteSpace(localMachine))
        {
            return false;
        }

        // Trimming first means padded names such as " HOST " still match the local name.
        var machine = machineName?.Trim();
        var physical = physicalNetBios?.Trim();
        // With neither server name known no comparison is possible; returning false keeps "cannot
        // tell" from counting as remote.
        if (string.IsNullOrEmpty(machine) && string.IsNullOrEmpty(physical))
        {
            return false;
        }

        var local = localMachine.Trim();
        // Local when either server name matches, so a server reached through an alias is still
        // local when its NetBIOS name is the local machine. For example, machine "SQLALIAS",
        // NetBIOS "HOST01" and local "host01" give false. An unknown name never matches, since
        // string.Equals with null and a non-null string is false.
        return !string.Equals(machine, local, StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(physical, local, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Leading numeric component of <see cref="ProductVersion"/>; <c>0</c> if unparseable.</summary>
    public int MajorVersion => ParseMajor(ProductVersion);

    /// <summary>Whether this is a SQL Server Express engine.</summary>
    public bool IsExpress => EngineEdition == ExpressEngineEdition;

    /// <summary>
    /// Whether backups should request <c>WITH COMPRESSION</c>: Standard and Enterprise
    /// 2012+, never Express, LocalDB, Web or Azure.
    /// </summary>
    public bool SupportsBackupCompression => ComputeSupportsCompression(EngineEdition, Edition, MajorVersion);

    /// <summary>
    /// Whether the engine is one this tool supports at all: a known on-premises engine (Standard, Enterprise,
    /// Express) at SQL Server 2012 or later. Mirrors the checks in <see cref="EnsureSupported"/>; a false here
    /// means an operation must fail with a localized error rather than run.
    /// </summary>
    public bool IsSupported => IsSupportedEngine(EngineEdition) && MajorVersion >= MinimumMajorVersion;

    /// <summary>
    /// Fails the operation when this engine is unsupported, with a localized message — throwing beats
    /// a pretend backup on an unsupported engine.
    /// </summary>
    /// <exception cref="SdlException">The engine is not a supported on-premises engine or version.</exception>
    public void EnsureSupported()
    {
        // The edition check runs first, so an Azure or other unknown engine reports SQL-1006 even
        // when its version is also too low.
        if (!IsSupportedEngine(EngineEdition))
        {
            throw new SdlException(
                new LocalizedMessage("SQL-1006", ServerName, Edition),
                string.Create(CultureInfo.InvariantCulture, $"Unsupported engine edition {EngineEdition} ({Edition})."));
        }

        // An unparseable version gives a major of 0, so it is rejected here as too old rather than
        // passing.
        if (MajorVersion < MinimumMajorVersion)
        {
            throw new SdlException(
                new LocalizedMessage("SQL-1005", ServerName, ProductVersion),
                $"Unsupported SQL Server version {ProductVersion}.");
        }
    }

    /// <summary>The pure rule behind <see cref="SupportsBackupCompression"/> — computed from facts alone.</summary>
    public static bool ComputeSupportsCompression(int engineEdition, string? edition, int majorVersion)
    {
        // Only Standard (2) and Enterprise (3) at 11 or above get compression; Express (4) and
        // every other value fall to false.
        return engineEdition switch
        {
            // Web edition shares Standard's engine edition (2) but has no backup compression.
            2 => majorVersion >= MinimumMajorVersion && !(edition ?? string.Empty).StartsWith("Web", StringComparison.OrdinalIgnoreCase),
            3 => majorVersion >= MinimumMajorVersion,
            _ => false,
        };
    }

    /// <summary>Whether <paramref name="engineEdition"/> is a known on-premises SQL Server engine (Standard, Enterprise, Express).</summary>
    internal static bool IsSupportedEngine(int engineEdition) => engineEdition is 2 or 3 or 4;

    /// <summary>
    /// Only the text before the first dot is parsed. "16.0.1100.94" gives 16, and a string without
    /// a dot is parsed whole. A leading dot or non-numeric head gives 0, which fails the
    /// minimum-version checks.
    /// </summary>
    internal static int ParseMajor(string productVersion)
    {
        var dot = productVersion.IndexOf('.', StringComparison.Ordinal);
        // The dot > 0 test sends a leading dot to the whole-string branch, which then fails to
        // parse and yields 0.
        var head = dot > 0 ? productVersion[..dot] : productVersion;
        return int.TryParse(head, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }
}
