using System.Net.Http;
using System.Security.Cryptography;
using VelleTor.Core.Cloud;
using VelleTor.Core.Config;
using VelleTor.Core.Licensing;
using VelleTor.Core.Localization;
using VelleTor.Core.Jobs;
using VelleTor.Core.Modules;
using VelleTor.Core.Notifications;
using VelleTor.Core.Results;
using VelleTor.Core.Scheduling;
using VelleTor.Core.Security;
using Microsoft.Extensions.Logging;

namespace VelleTor.Core.Hosting;

/// <summary>
/// Gesamtkontext eines laufenden Agenten (einmal hier statt in jedem Befehl neu aufgebaut):
/// Konfiguration + Pfade, Geheimnisse, Ordner-Postfach, Ergebnis-Speicher, Benachrichtiger,
/// Jobs und Veroeffentlichung. Agent, Konfiguration und Verwaltungs-Befehle gehoeren als
/// gleichberechtigte Aktoren zusammen — erst dieser Kontext macht das mit einer Referenz je
/// Andockstelle (Catalog/Culture fuer Agent-Fehler und Scheduler-Mails) wahr, statt mit vier
/// auseinanderlaufenden Listen.
/// </summary>
public sealed class AgentEnvironment : IDisposable
{
    private readonly OutboxNotifier? _outbox;
    private readonly ILoggerFactory _loggerFactory;

    /// Lizenz-Abruf + Mitteilungen. Laufzeit-Kommunikation.
    private readonly Lazy<CloudOutbox> _cloudOutbox;
    private readonly Lazy<CloudClient> _cloudClient;
    private readonly Lazy<CloudService> _cloud;

    /// <summary>
    /// <paramref name="cloudHttp"/>: nur fuer Tests (kein Netz). Produktion uebergibt null — der
    /// Client haelt dann ein einziges gemeinsames HttpClient fuer die gesamte Laufzeit.
    /// </summary>
    private AgentEnvironment(
        AgentPaths paths,
        AgentConfig config,
        IReadOnlyList<IModule> modules,
        ILoggerFactory loggerFactory,
        TimeProvider clock,
        HttpClient? cloudHttp)
    {
        Paths = paths;
        Config = config;
        Modules = modules;
        Clock = clock;
        // The secret store is bound to the machine scope, so any account on this machine can read
        // it, not just the one the agent runs under.
        Vault = new SecretVault(paths.SecretsFile, DataProtectionScope.LocalMachine);
        Catalog = new MessageCatalog();
        // Module message sources must be registered before the composer and job runtime use the
        // catalog, or their message keys will not resolve.
        foreach (var module in modules)
        {
            foreach (var (baseName, manager) in module.MessageSources)
            {
                Catalog.Register(baseName, manager);
            }
        }
        // Resolved once per environment; a language change in the config only takes effect in a
        // new environment.
        Culture = MessageCatalog.ResolveCulture(config.Language);
        Store = new SqliteResultStore(paths.ResultsDatabase);
        Composer = new EmailComposer(Catalog, () => Culture, config.Notifications.DisplayName);
        Inbox = new TriggerInbox(paths.TriggerDirectory);
        Logger = loggerFactory.CreateLogger("VelleTor");
        // Geraete-Pass (Ebene 4) + Lizenz — vor den Jobs, die sich auf `Cloud.Plan` beziehen.
        CloudState = new CloudStateStore(paths.CloudStateFile);
        _loggerFactory = loggerFactory;
        // The server id is handed over as a callback, so the license always sees the current cloud
        // state and not a copy taken now.
        License = LicenseService.Create(paths, clock, () => CloudState.ServerId, loggerFactory.CreateLogger("VelleTor.License"));
        // This hooks the process-wide plan lookup to this license service; a later environment
        // replaces the hook.
        ProductInfo.UsePlanSource(() => License.Current.Plan);
        // Agent-eigener Benachrichtiger: im Agenten dauerhaft an, Postausgang aus der
        // Ergebnis-Datenbank — damit Fehler auch bei nicht erreichbarem Mailserver ueberleben.
        INotifier notifier = NullNotifier.Instance;
        // With alerts off, the null notifier stands in, and no outbox or SMTP transport is ever
        // created.
        if (config.Notifications.Enabled)
        {
            // The outbox lives in the results database, so failed alerts stay queued until the
            // mail server can be reached again.
            _outbox = new OutboxNotifier(
                paths.ResultsDatabase,
                config.Notifications,
                new SmtpMailTransport(config.Notifications.Smtp, ResolveSecret),
                clock,
                loggerFactory.CreateLogger<OutboxNotifier>());
            notifier = _outbox;
        }
        Notifier = notifier;
        // The cloud outbox, client and service are lazy, so the cloud database and HTTP client
        // only exist once something asks for them.
        _cloudOutbox = new Lazy<CloudOutbox>(() => new CloudOutbox(paths.CloudDatabase));
        // The base URL is read on each call, so config changes reach the client without rebuilding
        // it.
        _cloudClient = new Lazy<CloudClient>(() => new CloudClient(() => Config.Cloud?.ApiBaseUrl, AgentKey, cloudHttp));
        _cloud = new Lazy<CloudService>(() => new CloudService(
            paths,
            Vault,
            _cloudClient.Value,
            CloudState,
            () => _cloudOutbox.Value,
            License,
            Store,
            () => Config.Cloud,
            clock,
            _loggerFactory.CreateLogger("VelleTor.Cloud")));
        // The runtime gets the same notifier as Notifier, so job failures and direct alerts go
        // through one outbox.
        Locks = new LockManager();
        Runtime = new JobRuntime(Store, Catalog, Locks, clock, () => Culture, Logger, notifier);
    }

    public AgentPaths Paths { get; }
    public AgentConfig Config { get; }
    public IReadOnlyList<IModule> Modules { get; }
    public TimeProvider Clock { get; }
    public SecretVault Vault { get; }
    public MessageCatalog Catalog { get; }
    public System.Globalization.CultureInfo Culture { get; }
    public SqliteResultStore Store { get; }
    public EmailComposer Composer { get; }
    public TriggerInbox Inbox { get; }
    public INotifier Notifier { get; }
    /// <summary>
    /// Null when notifications are disabled.
    /// </summary>
    public OutboxNotifier? Outbox => _outbox;
    public LockManager Locks { get; }
    public JobRuntime Runtime { get; }

    public ILogger Logger { get; }
    /// Globale Lizenz+Geraete-Identitaet. Fuer JEDEN Plan zustaendig — Core-, Freelancer-
    /// und (kuenftig) Team-Module gleichermassen, ueber dasselbe Plan-Modell.
    public LicenseService License { get; }
    public CloudStateStore CloudState { get; }

    /// <summary>
    /// The first access builds the cloud client and opens the cloud database.
    /// </summary>
    public CloudService Cloud => _cloud.Value;

    /// Einmal erzeugen, von Agent und Trigger-Dienst geteilt — beide teilen denselben
    /// Mitteilungs-Absender-Puffer. Ohne konfigurierte Endpunkt-Adresse wird
    /// nichts gebaut. `feed` traegt den Agent-Log-Puffer zwischen den Screens.
    public CloudSyncService? CreateCloudSync(CloudLogFeed? feed = null)
    {
        // A blank or whitespace URL counts as unset, and callers get null instead of a sync
        // service.
        if (string.IsNullOrWhiteSpace(Config.Cloud?.ApiBaseUrl))
        {
            return null;
        }
        // Each call builds a new sync service, but they all share the one cloud client and cloud
        // outbox.
        return new CloudSyncService(
            _cloudClient.Value,
            CloudState,
            _cloudOutbox.Value,
            Store,
            () => Config,
            Modules,
            Inbox,
            License,
            feed,
            Paths,
            AgentKey,
            Clock,
            _loggerFactory.CreateLogger("VelleTor.Cloud"));
    }

    /// <summary>
    /// Returns null when the key is missing or the vault cannot be decrypted, so the sync falls
    /// back to the device pass.
    /// </summary>
    private string? AgentKey()
    {
        try
        {
            return Vault.TryGet("cloud.agentKey", out var s) ? s.Reveal() : null;
        }
        // Kaputt verschluesselter Tresor ist kein Grund, den Abgleich platzen zu lassen — der
        // Geraetepass reicht zum Aufwachen (Server akzeptiert beides gleichrangig).
        catch (SdlException)
        {
            return null;
        }
    }

    /// <summary>Laedt Konfiguration und Module; der Bootstrap bringt die Datenwurzel zuvor in Ordnung.</summary>
    public static AgentEnvironment Load(
        AgentPaths paths,
        IReadOnlyList<IModule> modules,
        ILoggerFactory loggerFactory,
        TimeProvider? clock = null,
        HttpClient? cloudHttp = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // The file is read before construction, so a broken config fails here and no store or
        // vault is opened.
        var config = new ConfigStore(paths.ConfigFile).Load();
        return new AgentEnvironment(paths, config, modules, loggerFactory, clock ?? TimeProvider.System, cloudHttp);
    }

    /// <summary>
    /// Aus einem bereits erarbeiteten Ergebnis bauen — der Wiederanlauf des Einrichtungstors
    /// baut den Dienst aus EXAKT dem geprueften Entwurf, nicht aus einer zweiten Luege der
    /// Datei. <see cref="Load"/> ist die Pfad-Huelle darumherum.
    /// </summary>
    public static AgentEnvironment Create(
        AgentPaths paths,
        AgentConfig config,
        IReadOnlyList<IModule> modules,
        ILoggerFactory loggerFactory,
        TimeProvider? clock = null,
        HttpClient? cloudHttp = null)
    {
        // Uses the given config as is and never reads the config file.
        return new AgentEnvironment(
            paths, config, modules, loggerFactory, clock ?? TimeProvider.System, cloudHttp);
    }

    /// <summary>Von der SQL-Quelle gebunden: das Geheimnis on-demand auflösen.</summary>
    public Secret? ResolveSecret(string name)
    {
        // Reads the vault on every call; nothing is cached here.
        return Vault.Get(name);
    }

    /// <summary>Kennung -> lokalisierte Darstellung gemaess der konfigurierten Sprache.</summary>
    public string Format(LocalizedMessage message)
    {
        return Catalog.Format(message, Culture);
    }

    /// <summary>Alle Module, deren Schalter aktuell AN ist.</summary>
    public IEnumerable<IModule> EnabledModules =>
        Modules.Where(m => Config.IsModuleEnabled(m.Id));

    /// <summary>
    /// Vollstaendige Vorab-Pruefung: Mailkonfiguration, Konfiguration aller aktiven Module.
    /// Quellen und Geheimnisse werden NICHT aufgeloest (Netzwerk-frei) — nur was ohne
    /// Externes pruefbar ist. Leere Liste = alles konsistent.
    /// </summary>
    public IReadOnlyList<LocalizedMessage> Validate()
    {
        // Mail settings are checked even when notifications are disabled.
        var issues = new List<LocalizedMessage>(Config.Notifications.Validate());
        foreach (var module in EnabledModules)
        {
            // The indexer assumes every enabled module has an entry in the config.
            issues.AddRange(module.ValidateConfig(Config.Modules[module.Id]));
        }
        return issues;
    }

    /// <summary>Aus der Konfiguration gelesener Zeitplan (Zellen nach Schema, Fail-Fast).</summary>
    public IReadOnlyList<ScheduledJob> BuildSchedule()
    {
        // Core jobs come first, then the jobs of each enabled module in module order.
        var schedule = new List<ScheduledJob>(CoreJobs.Create(Config.Notifications, Composer));
        foreach (var module in EnabledModules)
        {
            // Each job is tagged with its module id.
            schedule.AddRange(module.GetJobs(Config.Modules[module.Id])
                .Select(job => new ScheduledJob(module.Id, job)));
        }
        return schedule;
    }

    public JobScheduler CreateScheduler()
    {
        // Cron times use the machine's local time zone, not the injected clock's zone.
        return new JobScheduler(Runtime, BuildSchedule(), TimeZoneInfo.Local, Inbox, Composer);
    }

    public void Dispose()
    {
        // Lazy<CloudClient>: nur entsorgen, wenn er tatsaechlich erzeugt wurde.
        if (_cloudClient.IsValueCreated)
        {
            // Checking IsValueCreated first avoids building a client just to dispose it.
            _cloudClient.Value.Dispose();
        }
        _outbox?.Dispose();
        // The cloud outbox and the store are not disposed here.
        Locks.Dispose();
    }
}
