using System.Text.Json;
using VelleTor.Core.Config;
using VelleTor.Core.Results;

namespace VelleTor.Core.Scheduling;

/// <summary>Žádost o okamžité spuštění jedné úlohy.</summary>
public sealed record TriggerRequest(
    Guid Id, string Module, string Job,
    IReadOnlyDictionary<string, string> Parameters, DateTimeOffset RequestedUtc,
    string? RequestedBy = null);

/// <summary>Jeden výsledek spuštění na vyžádání.</summary>
/// <param name="RunId">Identifikátor provedení v úložišti výsledků, pokud je znám.</param>
public sealed record TriggerResponseItem(
    string Subject, JobStatus Status, string? Description, long? SizeBytes, Guid? RunId = null);

/// <summary>Odpověď daemona na žádost.</summary>
public sealed record TriggerResponse(
    Guid Id, bool Accepted, string? ErrorCode, IReadOnlyList<TriggerResponseItem> Results);

/// <summary>
/// Inboxová fronta žádostí o spuštění na vyžádání — adresář (typicky <c>data/triggers</c> vedle konfigurace).
/// CLI zakládá soubor <c>{id}.request.json</c>, běžící daemon je vyzvedne, spustí a vrátí
/// <c>{id}.response.json</c>, který CLI čeká.
/// </summary>
public sealed class TriggerInbox
{
    /// <summary>
    /// A request file is ".request.json", a stop request ".cancel.json" and the reply
    /// ".response.json". The consumer finds each kind by suffix, so changing a suffix orphans files
    /// already queued under the old name.
    /// </summary>
    private const string RequestExtension = ".request.json";
    private const string ResponseExtension = ".response.json";
    private const string CancelExtension = ".cancel.json";

    private readonly string _directory;

    public TriggerInbox(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = directory;
    }

    public string Directory => _directory;

    /// <summary>Uživatel spouštějícího procesu (<c>doména\uživatel</c>).</summary>
    public static string CurrentUser() => Environment.UserDomainName + "\\" + Environment.UserName;

    /// <summary>Zařadí žádost a vrátí její identifikátor, pod kterým se čeká odpověď.</summary>
    public Guid Enqueue(string module, string job, IReadOnlyDictionary<string, string> parameters,
        DateTimeOffset nowUtc, string? requestedBy = null)
    {
        // A null parameter map is replaced by an empty ordinal map, so a consumer never receives
        // null Parameters.
        var request = new TriggerRequest(Guid.NewGuid(), module, job,
            parameters ?? new Dictionary<string, string>(StringComparer.Ordinal), nowUtc, requestedBy);
        // The file name is the id in "N" form (32 hex digits, no dashes), the same key that
        // TryTakeResponse, IsPending and Withdraw rebuild to find the file.
        AtomicFile.WriteAllBytes(Path.Combine(_directory, request.Id.ToString("N") + RequestExtension),
            JsonSerializer.SerializeToUtf8Bytes(request, JsonDefaults.Options));
        return request.Id;
    }

    /// <summary>Zařadí žádost o <b>zastavení</b> — bez parametrů, u spotřebitele se použije
    /// jen <see cref="TriggerRequest.Module"/> a <see cref="TriggerRequest.Job"/>.
    /// Žádost se ukládá do samostatného souboru s prázdnými parametry.</summary>
    public Guid EnqueueCancel(string module, string job, DateTimeOffset nowUtc, string? requestedBy = null)
    {
        // A null module or job becomes an empty string, so the serialized stop request always
        // carries both fields.
        var request = new TriggerRequest(Guid.NewGuid(), module ?? String.Empty, job ?? String.Empty,
            new Dictionary<string, string>(StringComparer.Ordinal), nowUtc, requestedBy);
        AtomicFile.WriteAllBytes(Path.Combine(_directory, request.Id.ToString("N") + CancelExtension),
            JsonSerializer.SerializeToUtf8Bytes(request, JsonDefaults.Options));
        return request.Id;
    }

    /// <summary>Převezme a smaže všechny dosud čekající ŽÁDOSTI (v pořadí vzniku).</summary>
    public IReadOnlyList<TriggerRequest> DequeueAll() => Dequeue(RequestExtension);

    /// <summary>Převezme a smaže všechny dosud čekající ŽÁDOSTI O ZASTAVENÍ (v pořadí vzniku). Čtou se
    /// zvlášť od <see cref="DequeueAll"/>.</summary>
    public IReadOnlyList<TriggerRequest> DequeueCancels() => Dequeue(CancelExtension);

    private List<TriggerRequest> Dequeue(string extension)
    {
        var result = new List<TriggerRequest>();
        // A missing folder means nothing is queued, and the result is an empty list rather than an
        // exception.
        if (!System.IO.Directory.Exists(_directory)) return result;

        // The creation time of each file sets the order. Two files created within the same
        // timestamp resolution come back in no guaranteed order relative to each other.
        var files = new DirectoryInfo(_directory)
            .GetFiles("*" + extension)
            .OrderBy(f => f.CreationTimeUtc);

        foreach (var file in files)
        {
            try
            {
                // A file whose JSON is the literal null deserializes to null and is dropped
                // without being added.
                var request = JsonSerializer.Deserialize<TriggerRequest>(File.ReadAllBytes(file.FullName), JsonDefaults.Options);
                if (request != null) result.Add(request);
            }
            catch (JsonException)
            {
                // poškozený soubor žádosti se přeskočí a smaže
            }
            catch (IOException)
            {
                // soubor žádosti zmizel nebo nejde přečíst mezi výčtem a čtením
            }
            finally
            {
                // The file is deleted whether it parsed or not, so a broken or unreadable request
                // is lost rather than retried on every poll.
                TryDelete(file.FullName);
            }
        }
        return result;
    }

    /// <summary>Zapíše odpověď na žádost.</summary>
    public void Respond(TriggerResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        // The reply is written under the request id, which is the name the waiting side polls with
        // TryTakeResponse.
        AtomicFile.WriteAllBytes(Path.Combine(_directory, response.Id.ToString("N") + ResponseExtension),
            JsonSerializer.SerializeToUtf8Bytes(response, JsonDefaults.Options));
    }

    /// <summary>
    /// Existuje-li odpověď na žádost <paramref name="id"/>, převezme ji a soubor smaže;
    /// jinak vrátí <see langword="null"/>.
    /// </summary>
    public TriggerResponse? TryTakeResponse(Guid id)
    {
        var path = Path.Combine(_directory, id.ToString("N") + ResponseExtension);
        if (!File.Exists(path)) return null;
        // A reply that is not valid JSON throws here, and its file is left in place because the
        // delete below is never reached.
        var response = JsonSerializer.Deserialize<TriggerResponse>(File.ReadAllBytes(path), JsonDefaults.Options);
        TryDelete(path);
        return response;
    }

    /// <summary>Čeká žádost (i zastavovací) <paramref name="id"/> dosud na převzetí?</summary>
    public bool IsPending(Guid id)
        => File.Exists(Path.Combine(_directory, id.ToString("N") + RequestExtension))
           || File.Exists(Path.Combine(_directory, id.ToString("N") + CancelExtension));

    /// <summary>
    /// Odebere žádost (i zastavovací) <paramref name="id"/>, která ještě <b>nebyla převzata</b> spotřebitelem.
    /// Chybějící soubor znamená, že ji spotřebitel už převzal; pak se nic neruší.
    /// </summary>
    public void Withdraw(Guid id)
    {
        // Both suffixes are deleted because the caller's id does not say which kind of request it
        // was. A file the consumer has already taken is simply absent, and deleting it is a no-op.
        TryDelete(Path.Combine(_directory, id.ToString("N") + RequestExtension));
        TryDelete(Path.Combine(_directory, id.ToString("N") + CancelExtension));
    }

    private static void TryDelete(string path)
    {
        // Delete failures are swallowed. A file another process is holding or that access rules
        // protect stays behind, and neither Dequeue nor Withdraw reports it.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
