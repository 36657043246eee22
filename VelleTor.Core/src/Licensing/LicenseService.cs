using System.Text.Json;
using VelleTor.Core.Config;
using VelleTor.Core.Localization;
using Microsoft.Extensions.Logging;

namespace VelleTor.Core.Licensing;

/// <summary>
/// The single owner of the server's license: the state machine below, the local
/// <c>license.json</c>, the key-signing keys inside the binary, and the pairing with the cloud.
/// </summary>
/// <remarks>
/// <para>Honest about what this is: the caller that decides what is paid is the same machine that
/// runs the code, so no check made here can be made tamper-proof from the outside. It is built so
/// that a change is visible, and not to be worth making.</para>
/// </remarks>
public sealed partial class LicenseService : ILicenseProvider
{
    /// <summary>The file name, under the program folder.</summary>
    public const string FileName = "license.json";

    /// <summary>How long a paid license keeps the paid plan after it expires.</summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(14);

    private readonly string _path;
    private readonly LicenseKeyVerifier _verifier;
    private readonly TimeProvider _clock;
    private readonly Func<string?> _serverId;
    private readonly ILogger _logger;
    /// <summary>
    /// The file's existence, last-write ticks and length, compared by ReloadIfChanged to decide
    /// whether to re-read. Null means never stamped, so the first read of Current always loads.
    /// </summary>
    private (bool exists, long ticks, long length)? _stamp;
    private StoredLicense? _stored;
    private LicenseKeyResult? _keyResult;
    private DateTimeOffset _verifiedAt;
    private LicenseStatus? _loggedStatus;
    private readonly object _gate = new();

    public LicenseService(string path, LicenseKeyVerifier verifier,
        TimeProvider? clock = null, Func<string?>? serverId = null, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(verifier);
        _path = path;
        _verifier = verifier;
        _clock = clock ?? TimeProvider.System;
        // With no id source the id is null, so any key that names servers evaluates as
        // WrongServer.
        _serverId = serverId ?? (static () => null);
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>
    /// The live service, over the one buried key — and, only in a debug build, the keys the
    /// configuration lists, so that the tests can mint their own.
    /// </summary>
    /// <remarks>
    /// <para>The Logger is optional on purpose: the tests that drive the service directly have no
    /// logger to hand, and a state change written nowhere is no worse than one written to the log.</para>
    /// </remarks>
    public static LicenseService Create(AgentPaths paths, TimeProvider? clock = null,
        Func<string?>? serverId = null, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var devKeys = LicenseKeys.IsDebugBuild ? ReadDevKeys(paths) : null;
        return new LicenseService(Path.Combine(paths.Root, FileName),
            new LicenseKeyVerifier(LicenseKeys.Trusted(devKeys)), clock, serverId, logger);
    }

    /// <summary>The file this service keeps the license in.</summary>
    public string FilePath => _path;

    /// <summary>
    /// What the server may do right now. Cheap to ask for repeatedly: the file is re-read only
    /// when it has changed.
    /// </summary>
    public LicenseState Current
    {
        get
        {
            lock (_gate)
            {
                var directory = Path.GetDirectoryName(_path);
                // The owner unlock is checked before the file and returns early. While it is
                // active, license.json is neither reloaded nor logged.
                if (directory != null && OwnerUnlock.IsActive(directory))
                    return OwnerUnlock.FullState(_clock.GetUtcNow());
                // Reload before Evaluate so the state reflects an edit made to the file by
                // something other than this service.
                ReloadIfChanged();
                var state = Evaluate(_stored, _keyResult, _verifiedAt, _clock.GetUtcNow(), _serverId());
                LogChange(state);
                return state;
            }
        }
    }

    /// <summary>Activates a key — entering it is the whole deal — and saves it.</summary>
    public LicenseState Activate(string key)
    {
        // Prepare throws before anything is written, so a rejected, expired or wrong-server key
        // never reaches the file.
        var (stored, result, state, now) = Prepare(key);
        Commit(stored, result, state, now);
        return state;
    }

    /// <summary>
    /// Activates a key and, when one is given and the server is paired, asks the cloud to record
    /// it and to hand it the plan again.
    /// </summary>
    /// <exception cref="SdlException">
    /// The key is not one this binary trusts, is for another server, or has expired, or the cloud
    /// refused it. Nothing is saved in any case.
    /// </exception>
    public async Task<LicenseActivation> ActivateAsync(string key, Cloud.ICloudLicenseActivator? cloud,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        // A short key carries no signed payload to verify locally. The cloud redeems it and
        // nothing is written here, so the result is whatever Current reads afterwards.
        if (ShortLicenseKey.IsShortForm(key))
        {
            var shortKey = ShortLicenseKey.Require(key);
            if (cloud == null)
                throw new SdlException(new LocalizedMessage("CLD-1001"),
                    "A short license key needs the cloud, and no cloud address is set.");
            await cloud.RedeemAsync(shortKey, cancellationToken).ConfigureAwait(false);
            return new LicenseActivation(Current, Cloud.CloudActivationStatus.Confirmed);
        }
        // Verify first, so a key this binary rejects is never sent to the cloud.
        var (stored, result, state, now) = Prepare(key);

        var status = Cloud.CloudActivationStatus.NotPaired;
        if (cloud != null && cloud.IsPaired)
        {
            var answer = await cloud.ActivateAsync(key.Trim(), cancellationToken).ConfigureAwait(false);
            // A refusal throws before Commit, so the file and the in-memory state keep the
            // previous license.
            if (answer.Error is { } refusal)
                throw new SdlException(refusal,
                    $"The cloud refused license key {LicenseKeyVerifier.Preview(key)}...: {answer.Detail}.");
            // Reaching the cloud is not required. An unreachable cloud still lets the key be saved
            // below, and only the reported status differs.
            status = answer.Reachable ? Cloud.CloudActivationStatus.Confirmed
                : Cloud.CloudActivationStatus.Unreachable;
        }

        Commit(stored, result, state, now);
        return new LicenseActivation(state, status);
    }

    /// <summary>
    /// Deactivates the license on this server. When the server is paired, this tells the cloud
    /// first so the seat frees; when the cloud cannot be reached, the local file is cleared and
    /// the seat stays until the owner pairs again or asks support.
    /// </summary>
    public async Task<LicenseDeactivation> DeactivateAsync(Cloud.ICloudLicenseActivator? cloud,
        CancellationToken cancellationToken = default)
    {
        // With no activator, the answer is NotPaired with a zero count and no detail, and the
        // local file is cleared below.
        var cloudAnswer = cloud == null
            ? new Cloud.CloudReleaseAnswer(Cloud.CloudReleaseStatus.NotPaired, 0, null)
            : await cloud.ReleaseLicenseAsync(cancellationToken).ConfigureAwait(false);

        // Every status except Released clears the local file here.
        if (cloudAnswer.Status != Cloud.CloudReleaseStatus.Released)
            Clear();

        LogDeactivated(_logger, cloudAnswer.Status);
        // Current re-reads the file, so the returned state reflects whatever the clear or release
        // left on disk.
        return new LicenseDeactivation(Current, cloudAnswer);
    }

    private (StoredLicense stored, LicenseKeyResult result, LicenseState state, DateTimeOffset now) Prepare(string key)
    {
        var result = _verifier.Verify(key);
        if (result.Payload is not { } payload)
            throw new SdlException(new LocalizedMessage("LIC-1001", LicenseKeyVerifier.Preview(key)),
                $"License key {LicenseKeyVerifier.Preview(key)}... was rejected: {result.Failure}.");

        var now = _clock.GetUtcNow();
        var stored = new StoredLicense
        {
            Source = LicenseSource.Key, Key = key.Trim(), LastVerifiedAt = now,
        };
        // The key was just verified, so the verification time and the evaluation time are the same
        // instant.
        var state = Evaluate(stored, result, now, now, _serverId());
        // InvalidKey cannot occur here because the payload was checked above. Grace falls through:
        // a key inside its grace period may still be activated.
        switch (state.Status)
        {
            case LicenseStatus.Expired:
                throw new SdlException(new LocalizedMessage("LIC-1002", Day(payload.ExpiresAt)),
                    "The license key expired on " + Day(payload.ExpiresAt) + ".");
            case LicenseStatus.WrongServer:
                throw new SdlException(new LocalizedMessage("LIC-1004"),
                    "The license key is not for this server.");
        }
        return (stored, result, state, now);
    }

    private void Commit(StoredLicense stored, LicenseKeyResult result, LicenseState state, DateTimeOffset now)
    {
        // Prepare ran outside the lock, and only the write and the cache update are done under it,
        // so Current never sees the file and the cache disagree.
        lock (_gate)
        {
            Write(stored);
            _stored = stored;
            _keyResult = result;
            _verifiedAt = now;
            // Stamp after the write so the next Current takes this as already loaded and does not
            // verify the key again.
            _stamp = Stamp();
            LogChange(state);
        }
    }

    /// <summary>
    /// Writes down what the cloud said on a successful sync — and nothing else. No file from the
    /// cloud is ever downloaded: the job of the cloud here is to say the word, not to contain it.
    /// </summary>
    public void SaveCloudLicense(PlanType plan, IReadOnlyList<string> modules, DateTimeOffset? expiresAt)
    {
        ArgumentNullException.ThrowIfNull(modules);
        var stored = new StoredLicense
        {
            Source = LicenseSource.Cloud, Plan = PlanCodes.ToCode(plan),
            Modules = modules.ToList(), ExpiresAt = expiresAt, LastVerifiedAt = _clock.GetUtcNow(),
        };
        lock (_gate)
        {
            Write(stored);
            _stored = stored;
            _keyResult = null;
            // Safe to dereference: LastVerifiedAt was set in the initialiser above.
            _verifiedAt = stored.LastVerifiedAt!.Value;
            _stamp = Stamp();
        }
    }

    /// <summary>Forgets the license. The server drops back to the free plan.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            if (File.Exists(_path)) File.Delete(_path);
            _stored = null;
            _keyResult = null;
            // The stamp now records a missing file, so Current does not try to reload it.
            _stamp = Stamp();
        }
    }

    // --- the state machine ---------------------------------------------------------------------

    /// <summary>
    /// The one place the whole state machine lives, kept as a pure function so its tests have
    /// little to arrange.
    /// </summary>
    internal static LicenseState Evaluate(StoredLicense? stored, LicenseKeyResult? keyResult,
        DateTimeOffset verifiedAt, DateTimeOffset now, string? serverId)
    {
        // No stored license, or one with no source, gives the free plan with nothing else to check.
        if (stored == null || stored.Source == LicenseSource.None)
            return LicenseState.Free;

        PlanType plan;
        if (stored.Source == LicenseSource.Key)
        {
            // A key source whose key failed verification keeps Source = Key, so the reason stays
            // visible in the state.
            if (keyResult?.Payload is not { } payload)
                return LicenseState.Free with { Source = LicenseSource.Key, Status = LicenseStatus.InvalidKey };

            // A key for a server is checked against its id. This is a rule, to be honest about it:
            // the key names the server, the server believes the key does.
            if (payload.ServerIds.Count > 0 &&
                (serverId == null || !payload.ServerIds.Contains(serverId, StringComparer.OrdinalIgnoreCase)))
                return LicenseState.Free with
                {
                    Source = LicenseSource.Key, Status = LicenseStatus.WrongServer,
                    LicenseId = payload.LicenseId, ExpiresAt = payload.ExpiresAt, LastVerifiedAt = verifiedAt,
                };

            return Term(LicenseSource.Key, payload.Plan, payload.Modules, payload.ExpiresAt, verifiedAt, payload.LicenseId, now);
        }

        if (!PlanCodes.TryParse(stored.Plan, out plan))
            // What the cloud sent does not name a plan this build knows: the free plan applies.
            return LicenseState.Free with
            {
                Source = LicenseSource.Cloud, Status = LicenseStatus.InvalidKey,
                LastVerifiedAt = stored.LastVerifiedAt,
            };

        return Term(LicenseSource.Cloud, plan, stored.Modules, stored.ExpiresAt, stored.LastVerifiedAt, null, now);
    }

    /// <summary>The states a paid term passes through. A free plan never expires.</summary>
    private static LicenseState Term(LicenseSource source, PlanType plan, IReadOnlyList<string> modules,
        DateTimeOffset? expiresAt, DateTimeOffset? verifiedAt, string? licenseId, DateTimeOffset now)
    {
        var state = new LicenseState
        {
            Plan = plan, Modules = modules, ExpiresAt = expiresAt, Source = source,
            LastVerifiedAt = verifiedAt, Status = plan == PlanType.Free ? LicenseStatus.Free : LicenseStatus.Active,
            LicenseId = licenseId,
        };
        // No expiry means the term never ends. The end instant itself still counts as active,
        // because the comparison is <=.
        if (plan == PlanType.Free || expiresAt is not { } end || now <= end)
            return state;

        // For example, a term ending on 1 March at 00:00 UTC stays in Grace through 15 March at
        // 00:00 UTC inclusive, and is Expired on the free plan after that.
        var graceEnds = end + GracePeriod;
        return now <= graceEnds
            ? state with { Status = LicenseStatus.Grace, GraceEndsAt = graceEnds }
            : state with { Plan = PlanType.Free, Modules = Array.Empty<string>(), Status = LicenseStatus.Expired };
    }

    // --- the file ------------------------------------------------------------------------------

    private void ReloadIfChanged()
    {
        var stamp = Stamp();
        // An unchanged stamp keeps the cached license and key result, so repeated reads cost one
        // file stat each.
        if (_stamp is { } previous && previous == stamp)
            return;
        _stamp = stamp;
        // Clear the cache before reading, so a failed or empty read leaves the free plan in force
        // rather than the old license.
        _stored = null;
        _keyResult = null;
        // Reloading counts as re-verifying: a file that has changed gets a fresh verification
        // time.
        _verifiedAt = _clock.GetUtcNow();
        if (!stamp.exists)
            return;
        try
        {
            // A file that deserialises to null leaves _stored null, which Evaluate treats as free.
            _stored = JsonSerializer.Deserialize<StoredLicense>(File.ReadAllBytes(_path), JsonDefaults.Options);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Unreadable is the same as absent: the server runs on free rather than not at all.
            LogUnreadable(_logger, ex.GetType().Name);
            return;
        }
        // The key stored in the file is verified again on every reload. The file is not taken at
        // its word that the key is valid.
        if (_stored?.Source == LicenseSource.Key)
            _keyResult = _verifier.Verify(_stored.Key);
    }

    private (bool exists, long ticks, long length) Stamp()
    {
        var info = new FileInfo(_path);
        return info.Exists ? (true, info.LastWriteTimeUtc.Ticks, info.Length) : (false, 0, 0);
    }

    private void Write(StoredLicense stored) =>
        AtomicFile.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(stored, JsonDefaults.Options));

    /// <summary>Logs a change of state once, not the state on every request that reads it.</summary>
    private void LogChange(LicenseState state)
    {
        // Only a change of Status is logged. A plan or source change that keeps the same status
        // writes nothing.
        if (_loggedStatus == state.Status)
            return;
        _loggedStatus = state.Status;

        var keyPrefix = LicenseKeyVerifier.Preview(_stored?.Key);
        switch (state.Status)
        {
            case LicenseStatus.InvalidKey:
                LogInvalid(_logger, keyPrefix);
                break;
            case LicenseStatus.WrongServer:
                LogWrongServer(_logger, keyPrefix);
                break;
            case LicenseStatus.Grace:
                // Safe to dereference: Term sets both ExpiresAt and GraceEndsAt whenever it
                // returns Grace.
                LogGrace(_logger, ProductInfoPlan(state), Day(state.ExpiresAt!.Value), Day(state.GraceEndsAt!.Value));
                break;
            case LicenseStatus.Expired:
                // Expired comes only from Term after an expiry date, or from Prepare with a
                // payload, so ExpiresAt is set.
                LogExpired(_logger, Day(state.ExpiresAt!.Value));
                break;
            default:
                LogState(_logger, state.Status.ToString(), PlanCodes.ToCode(state.Plan), state.Source.ToString());
                break;
        }
    }

    private static string ProductInfoPlan(LicenseState state) => PlanCodes.ToCode(state.Plan);

    /// <summary>
    /// Dates are always formatted as the UTC calendar day in an invariant culture, so log and error
    /// text do not vary with the machine's locale.
    /// </summary>
    private static string Day(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The keys a configuration lists, for a debug build only. Read leniently: a configuration
    /// that cannot be read here is the service's problem, and the caller gets the buried key alone.
    /// </summary>
    private static List<string>? ReadDevKeys(AgentPaths paths)
    {
        try
        {
            var store = new ConfigStore(paths.ConfigFile);
            // A missing configuration gives no development keys rather than an error.
            return store.Exists ? store.Load().License?.DevPublicKeys : null;
        }
        catch (Exception ex) when (ex is SdlException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "License: {Status}, plan {Plan}, source {Source}")]
    private static partial void LogState(ILogger logger, string status, string plan, string source);

    [LoggerMessage(Level = LogLevel.Warning, Message = "License key {KeyPrefix}... could not be verified; the free plan applies")]
    private static partial void LogInvalid(ILogger logger, string keyPrefix);

    [LoggerMessage(Level = LogLevel.Warning, Message = "License key {KeyPrefix}... is not for this server; the free plan applies")]
    private static partial void LogWrongServer(ILogger logger, string keyPrefix);

    [LoggerMessage(Level = LogLevel.Warning, Message = "License expired on {Expired}; plan {Plan} stays in force until {GraceEnds} (grace period)")]
    private static partial void LogGrace(ILogger logger, string plan, string expired, string graceEnds);

    [LoggerMessage(Level = LogLevel.Warning, Message = "License expired on {Expired} and the grace period is over; the free plan applies")]
    private static partial void LogExpired(ILogger logger, string expired);

    [LoggerMessage(Level = LogLevel.Warning, Message = "license.json could not be read ({Error}); the free plan applies")]
    private static partial void LogUnreadable(ILogger logger, string error);

    [LoggerMessage(Level = LogLevel.Information, Message = "License deactivated on this server (cloud: {CloudStatus}); the free plan applies")]
    private static partial void LogDeactivated(ILogger logger, Cloud.CloudReleaseStatus cloudStatus);
}
