using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using VelleTor.Core.Config;
using VelleTor.Core.Licensing;
using VelleTor.Core.Localization;
using VelleTor.Core.Results;
using VelleTor.Core.Security;

namespace VelleTor.Core.Cloud;

/// <summary>
/// The cloud relationship of this agent: pairing, licence synchronisation, telemetry sending and status, all
/// operational in one place.
/// </summary>
public sealed class CloudService : ICloudLicenseActivator
{
    /// <summary>The vault key under which the pairing secret is kept, never in the configuration file.</summary>
    public const string AgentKeySecret = "cloud.agentKey";

    private readonly AgentPaths _paths;
    private readonly SecretVault _vault;
    private readonly CloudClient _client;
    private readonly CloudStateStore _state;
    private readonly Func<CloudOutbox> _outbox;
    private readonly LicenseService _license;
    private readonly IResultStore _results;
    private readonly Func<CloudOptions?> _options;
    private readonly TimeProvider _clock;
    private readonly ILogger _logger;

    /// <summary>
    /// Holds only references; nothing is read, opened or contacted until a method is called, and
    /// the outbox and options are fetched fresh on each use through their delegates.
    /// </summary>
    public CloudService(AgentPaths paths, SecretVault vault, CloudClient client, CloudStateStore state,
        Func<CloudOutbox> outbox, LicenseService license, IResultStore results,
        Func<CloudOptions?> options, TimeProvider clock, ILogger logger)
    {
        _paths = paths;
        _vault = vault;
        _client = client;
        _state = state;
        _outbox = outbox;
        _license = license;
        _results = results;
        _options = options;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>True when this server is paired and the vault holds the device key. A pairing with a revoked key
    /// is not a pairing any more; the agent then serves from its local licence alone.</summary>
    public bool IsPaired => _state.Current.IsPaired && _client.HasKey;

    /// <summary>
    /// Pairs this server with the code shown in the web panel: the first sign everywhere.
    /// Only what identifies the device is posted, never the configuration or the telemetry. On success the key is
    /// written into the vault and the live cloud licence is applied at once, with no restart.
    /// </summary>
    public async Task<CloudPairing> PairAsync(string code, CancellationToken cancellationToken = default)
    {
        // A blank code is rejected before any traffic; the code is trimmed, so surrounding spaces
        // from a copied code do not reach the cloud.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        JsonObject body = DeviceFields();
        body["code"] = code.Trim();
        CloudResponse response = await _client.PairAsync(body, cancellationToken).ConfigureAwait(false);
        // A refused or unreachable pairing throws before anything local is touched: the vault,
        // state file, queue and licence stay as they were.
        if (!response.IsOk)
        {
            LocalizedMessage message = response.ToMessage(_options()?.ApiBaseUrl);
            throw new SdlException(message, "Pairing failed: " + response.Outcome + " (HTTP "
                + response.StatusCode.ToString(CultureInfo.InvariantCulture) + ", " + (response.ErrorCode ?? "no code") + ").");
        }

        return CompletePairing(response.Body);
    }

    /// <summary>
    /// Writes the pairing answer down: the key into the vault, the identity and the first licence state into the
    /// state file, the applied licence into the licence service. Shared by <see cref="PairAsync"/> and by
    /// <see cref="RedeemAsync"/> on a not yet paired server, because both take a device first.
    /// </summary>
    private CloudPairing CompletePairing(JsonObject? answer)
    {
        // All three identities must be present and non-empty; a partial answer is refused as a
        // whole rather than leaving a half-paired state behind.
        string? accessKey = CloudLicenseSync.Text(answer?["agent_key"]);
        string? serverId = CloudLicenseSync.Text(answer?["server_id"]);
        string? orgId = CloudLicenseSync.Text(answer?["org_id"]);
        if (answer is null || string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(serverId) || string.IsNullOrEmpty(orgId))
        {
            throw new SdlException(new LocalizedMessage("CLD-1021"),
                "The pairing answer lacks agent_key, server_id or org_id.");
        }

        try
        {
            // The key goes in first: if the vault cannot store it, the state file is never
            // written, so IsPaired cannot turn true without a key.
            _vault.Set(AgentKeySecret, accessKey);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            throw new SdlException(new LocalizedMessage("CLD-1030"),
                "The device key could not be stored in the vault: " + ex.GetType().Name + ".", ex);
        }

        DateTimeOffset now = _clock.GetUtcNow();
        string? serverName = CloudLicenseSync.Text(answer["server_name"]);
        // A missing or non-integer interval falls back to the default; a given one is clamped, so
        // 5 becomes 30 and 86400 becomes 3600.
        int heartbeat = answer["heartbeat_seconds"] is JsonValue hb && hb.TryGetValue<int>(out int seconds)
            ? CloudState.ClampHeartbeat(seconds) : CloudState.DefaultHeartbeatSeconds;
        // OrgName and the last error are reset because they belong to whatever pairing came
        // before; LastSuccessUtc is set to now since this answer is itself a success.
        _state.Update(s =>
        {
            s.ServerId = serverId;
            s.OrganizationId = orgId;
            s.OrgName = null;
            s.ServerName = serverName;
            s.PairedAtUtc = now;
            s.HeartbeatSeconds = heartbeat;
            s.LastSuccessUtc = now;
            s.LastErrorCode = null;
            s.LastErrorUtc = null;
            s.NeedsPairing = false;
        });

        // A different organisation can never take over the runs of the old one. Everything bound to the
        // organisation goes away with the old pairing; taking the new one over later is a data decision, not a
        // pairing side effect. A broken or unreadable queue must not break the pairing.
        try
        {
            // Runs any pairing, even a repeat with the same organisation, so queued runs and the
            // history marker always start empty.
            CloudOutbox outbox = _outbox();
            outbox.ClearAll();
            outbox.SaveHistory(new CloudHistory());
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            // Never thrown over: the pairing itself succeeded, the queue is secondary.
        }

        // The licence of this pairing goes live at once rather than at the next heartbeat.
        CloudLicenseSync.Apply(_license, _state, answer, _logger);

        CloudLog.Paired(_logger, serverId);
        // PlanCode is read back from the state after Apply, so it reflects the licence this answer
        // just applied.
        return new CloudPairing(serverId, orgId, serverName, _state.Current.PlanCode);
    }

    /// <summary>
    /// Forgets the pairing locally: the key leaves the vault, the identity leaves the state file, and a licence
    /// that came from the cloud is cleared with it so nothing stale stays in force.
    /// Purely local, therefore it works offline: a broken queue beneath it is the same as absent.
    ///
    /// <para>
    /// The consequence that matters and that the webpanel tells the operator about: the telemetry queue is unreachable
    /// once the ingest key is gone, so what is queued here does not travel afterwards.
    /// </para>
    /// </summary>
    public void Unpair()
    {
        // Key first, then state: even if clearing the state throws, the key is already gone and
        // IsPaired reads false.
        _vault.Remove(AgentKeySecret);
        _state.Clear();

        // The queue is bound to the organisation. After Unpair the key is gone anyway, so these runs
        // could not have been sent; a later pairing of another organisation must not inherit them.
        try
        {
            _outbox().ClearAll();
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            // Never thrown over: the queue is secondary to forgetting the pairing.
        }

        // A cloud licence is switched off with the connection too, otherwise a server removed from its panel
        // keeps a server's modules on, with nobody left to renew it. A self-managed licence is not the cloud's
        // business and stays exactly as it is.
        if (_license.Current.Source == LicenseSource.Cloud)
        {
            // Compared against the licence source so only a cloud-applied licence is cleared; a
            // local one survives Unpair.
            _license.Clear();
        }

        CloudLog.Unpaired(_logger);
    }

    /// <summary>
    /// Returns the cloud licence's server slot. The panel then frees it. Pairing is kept: only the licence
    /// goes back, and what follows is taken from the answer itself.
    ///
    /// <para>
    /// An unreachable cloud is said to the operator rather than called done: the slot stays with this server until
    /// the call goes through.
    /// </para>
    /// </summary>
    public async Task<CloudReleaseAnswer> ReleaseLicenseAsync(CancellationToken cancellationToken = default)
    {
        if (!IsPaired)
        {
            // No call is made without a pairing; the answer counts zero released and carries no
            // message.
            return new CloudReleaseAnswer(CloudReleaseStatus.NotPaired, 0, null);
        }

        CloudResponse response = await _client.PostAsync("license/release", new JsonObject(), pairedCall: true, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsOk)
        {
            CloudLog.ReleaseFailed(_logger, response.Outcome, response.ErrorCode);
            // Unreachable is kept apart from Refused so the operator is told to retry rather than
            // shown a cloud error message.
            return response.Outcome == CloudOutcome.Unreachable
                ? new CloudReleaseAnswer(CloudReleaseStatus.Unreachable, 0, null)
                : new CloudReleaseAnswer(CloudReleaseStatus.Refused, 0, response.ToMessage(_options()?.ApiBaseUrl));
        }

        // A missing or non-integer "released" reads as 0; it is only logged and returned, never
        // used to decide anything.
        int released = response.Body?["released"] is JsonValue r && r.TryGetValue<int>(out int count) ? count : 0;

        // The server leaves Cloud the moment its slot is its owner's to use again, and says what follows.
        _license.Clear();
        if (response.Body is not null)
        {
            CloudLicenseSync.Apply(_license, _state, response.Body, _logger);
        }

        // Written after Apply so the released licence identifier does not survive even if Apply
        // set one.
        _state.Update(s => s.LicenseId = null);
        CloudLog.LicenseReleased(_logger, released);
        return new CloudReleaseAnswer(CloudReleaseStatus.Released, released, null);
    }

    /// <summary>
    /// Redeems a Cloud key: links the server to an organisation's active plan, returns why not, or, when the
    /// server is not paired yet, takes its device on the way in. The key is not kept anywhere on this server.
    /// </summary>
    /// <param name="key">A `SDL-C-XXXX-XXXX` key.</param>
    /// <exception cref="SdlException">The cloud refuses the key or is unreachable.</exception>
    public async Task<CloudPairing?> RedeemAsync(string key, CancellationToken cancellationToken = default)
    {
        string normalised = ShortLicenseKey.Require(key);

        // A device already paired keeps it: the answer then changes only the licence of this server. A server that
        // is not paired yet takes its device on the way in, so the panel's "next server" links in one step; the
        // pairing is committed only together with a successful redeem, a refused key leaves the server untouched.
        bool paired = IsPaired && !_state.Current.NeedsPairing;
        JsonObject body = paired ? new JsonObject() : DeviceFields();
        body["key"] = normalised;
        // pairedCall follows the same flag: an unpaired redeem is sent without the device key it
        // does not have yet.
        CloudResponse response = await _client.PostAsync("license/redeem", body, pairedCall: paired, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsOk)
        {
            LocalizedMessage message = MapRedeemError(response);
            throw new SdlException(message, "License key redeem failed: " + response.Outcome + " (HTTP "
                + response.StatusCode.ToString(CultureInfo.InvariantCulture) + ", " + (response.ErrorCode ?? "no code") + ").");
        }

        if (!paired)
        {
            // The unpaired path returns the new pairing; the paired path returns null, which is
            // how callers tell the two apart.
            return CompletePairing(response.Body);
        }

        if (response.Body is null)
        {
            throw new SdlException(new LocalizedMessage("CLD-1021"), "The redeem answer has no body.");
        }

        // The licence of this organisation goes live at once, and its plan label is refreshed with it, because
        // the redeem carries the same `licence` the sync writes and the status line reads the label once.
        CloudLicenseSync.Apply(_license, _state, response.Body, _logger);
        // The status only feeds the log; an answer without one is logged as "linked".
        string? status = CloudLicenseSync.Text(response.Body["status"]) ?? "linked";
        CloudLog.Redeemed(_logger, status);
        return null;
    }

    /// <summary>The server's answer mapped to a message. Codes not listed fall back to the cloud's own
    /// message.</summary>
    internal LocalizedMessage MapRedeemError(CloudResponse response) => response.ErrorCode switch
    {
        "key_invalid" => new LocalizedMessage("LIC-1010"),
        "key_unknown" => new LocalizedMessage("LIC-1005"),
        "key_revoked" => new LocalizedMessage("LIC-1006"),
        "wrong_org" => new LocalizedMessage("LIC-1007"),
        "subscription_inactive" => new LocalizedMessage("LIC-1008"),
        "no_free_slot" => new LocalizedMessage("LIC-1012"),
        _ when response.StatusCode == (int)HttpStatusCode.TooManyRequests => new LocalizedMessage("LIC-1011"),
        _ => response.ToMessage(_options()?.ApiBaseUrl),
    };

    /// <summary>The "who is talking" fields every device-facing call carries.</summary>
    private JsonObject DeviceFields()
    {
        var node = new JsonObject
        {
            ["server_name"] = Truncate(Environment.MachineName, 100),
            ["machine"] = Truncate(Environment.MachineName, 128),
            ["version"] = ProductInfo.Version,
        };
        string? sqlInstance = SqlInstance();
        if (sqlInstance is { Length: > 0 })
        {
            node["sql_instance"] = Truncate(sqlInstance, 128);
        }
        return node;
    }

    /// <summary>
    /// The first SQL Server configured on this agent, for the panel's server card. Read from the configuration
    /// file, because the daemon holds no live registry; <c>null</c> when the file is unreadable rather than a guess,
    /// the panel then shows the server alone. Only the server part is sent, never a database name or a credential
    /// alongside it.
    /// </summary>
    private string? SqlInstance()
    {
        try
        {
            // A new store is opened on each call, so the instance sent reflects the file as it is
            // now, not as it was at startup.
            var store = new ConfigStore(_paths.ConfigFile);
            if (!store.Exists)
            {
                return null;
            }

            // Sections are taken in the dictionary's order; the first non-blank trimmed "server"
            // value wins, and none yields null.
            return store.Load().Modules.Values
                .Select(section => CloudLicenseSync.Text(section["connection"]?["server"])?.Trim())
                .FirstOrDefault(server => !string.IsNullOrEmpty(server));
        }
        catch (Exception ex) when (ex is SdlException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// What the status page shows, assembled from nothing but what is already on this machine: the
    /// small state file, the vault for the key, the outbox database and the configured address. There is no traffic
    /// to the cloud behind it, and deliberately none: a status that opened the connection would turn a browsed page
    /// into a probed cloud.
    /// </summary>
    public CloudStatus GetStatus()
    {
        CloudOptions? options = _options();
        CloudState state = _state.Current;
        string address = options?.ApiBaseUrl?.Trim() ?? string.Empty;
        bool entered = address.Length > 0;
        // An address that is entered but does not parse counts as not configured and is flagged as
        // rejected, so a typo is distinguishable from no address.
        bool configured = entered && CloudEndpoint.TryParse(address, out _);

        int queued = 0;
        int rejected = 0;
        CloudHistoryProgress? history = null;

        // The store is reached only when it exists: an unused queue creates no file, and neither does this
        // status page creating it. A store that exists but cannot be opened right now, a write in flight, reads
        // as nothing queued rather than as a failed status page; the next call picks the figures up.
        if (File.Exists(_paths.CloudDatabase))
        {
            try
            {
                // Each figure calls the outbox delegate anew; an exception in a later call keeps
                // figures already read and leaves history null.
                queued = _outbox().Count();
                rejected = _outbox().RejectedCount();
                // History progress is only read while sending is on; otherwise it stays null even
                // when a history row exists.
                if (options?.SendData == true)
                {
                    history = _outbox().GetHistoryProgress();
                }
            }
            catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
            {
                // Shown as nothing queued this time, never as an error of the status page.
            }
        }

        return new CloudStatus
        {
            Configured = configured,
            Address = address,
            AddressRejected = entered && !configured,
            Paired = state.IsPaired && _client.HasKey,
            ServerId = state.ServerId,
            OrganizationId = state.OrganizationId,
            OrgName = state.OrgName,
            ServerName = state.ServerName,
            SendData = options?.SendData ?? false,
            LastSuccessUtc = state.LastSuccessUtc,
            LastErrorCode = state.LastErrorCode,
            NeedsPairing = state.NeedsPairing,
            PlanCode = state.PlanCode,
            HeartbeatSeconds = state.HeartbeatSeconds,
            QueuedRuns = queued,
            RejectedRuns = rejected,
            History = history,
            OrderUrl = CloudEndpoint.WebLink(options, "order", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName),
            SupportUrl = CloudEndpoint.WebLink(options, "support", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName),
        };
    }

    /// <summary>
    /// Switches the sending of run telemetry on or off. The choice is persisted into
    /// the configuration file and the sender stops or starts at once, without waiting for a restart.
    /// </summary>
    /// <remarks>
    /// Switching on cuts the delay: the cursor goes to the newest run already written, so the history
    /// that accumulated while the switch was off is not handed over with the first Run but left to the entry the
    /// operator has in the panel. Switching off empties the run queue at once.
    /// </remarks>
    public async Task SetSendDataAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        ConfigStore store = new(_paths.ConfigFile);
        AgentConfig cfg = store.Load();
        cfg.Cloud ??= new CloudOptions();
        cfg.Cloud.SendData = enabled;
        // The configuration is saved before the queue is touched, so a failure in the outbox still
        // leaves the switch persisted.
        store.Save(cfg);

        CloudOutbox outbox = _outbox();
        if (enabled)
        {
            // The cursor jumps to the newest result id, so runs written while sending was off are
            // never queued.
            outbox.SetCursor(await _results.GetLastResultIdAsync(cancellationToken).ConfigureAwait(false));

            // A paired device always has its history, because its first report waits for this: every device
            // change writes one in. A device with no key has nothing to report to and keeps the pending queue empty.
            if (IsPaired && outbox.GetHistory() is null)
            {
                outbox.SaveHistory(new CloudHistory());
            }
        }
        else
        {
            // Only runs are removed; the history marker stays in place.
            outbox.ClearRuns();
        }
    }

    private static string Truncate(string text, int max) => text.Length <= max ? text : text[..max];

    /// <summary>
    /// Unlike the public IsPaired, a pairing flagged NeedsPairing is not offered to licence
    /// activation.
    /// </summary>
    bool ICloudLicenseActivator.IsPaired => IsPaired && !_state.Current.NeedsPairing;

    async Task<CloudLicenseAnswer> ICloudLicenseActivator.ActivateAsync(string licenseKey, CancellationToken cancellationToken)
    {
        CloudResponse response = await _client.ActivateLicenseAsync(licenseKey, cancellationToken).ConfigureAwait(false);
        if (response.IsOk)
        {
            string? licenseId = CloudLicenseSync.Text(response.Body?["license_id"]);
            // A success without a licence_id keeps the previous identifier instead of erasing it.
            _state.Update(s => s.LicenseId = licenseId ?? s.LicenseId);
            return new CloudLicenseAnswer(true, null, null);
        }

        if (response.Outcome == CloudOutcome.Unreachable)
        {
            // The key was not proven invalid, only not reached now: keep the old licence.
            return new CloudLicenseAnswer(false, null, response.ErrorCode);
        }

        // The first field is true here although activation failed: the refusal is a definite
        // answer carrying a message, unlike the unreachable case above.
        return new CloudLicenseAnswer(true, MapLicenseError(response, licenseKey), response.Outcome + "/" + response.ErrorCode);
    }

    /// <summary>Maps a cloud answer to the message the operator sees, in the same stable catalogue as the licence file.</summary>
    internal LocalizedMessage MapLicenseError(CloudResponse response, string licenseKey) => response.ErrorCode switch
    {
        "license_malformed" or "license_bad_signature" => new LocalizedMessage("LIC-1001",
            LicenseKeyVerifier.Preview(licenseKey)),
        "license_expired" => new LocalizedMessage("LIC-1002",
            _clock.GetUtcNow().UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
        "license_unknown" => new LocalizedMessage("LIC-1005"),
        "license_revoked" => new LocalizedMessage("LIC-1006"),
        "license_wrong_org" => new LocalizedMessage("LIC-1007"),
        "license_server_not_allowed" => new LocalizedMessage("LIC-1004"),
        "license_subscription_inactive" => new LocalizedMessage("LIC-1008"),
        "license_server_limit" => new LocalizedMessage("LIC-1009"),
        _ => response.ToMessage(_options()?.ApiBaseUrl),
    };
}
