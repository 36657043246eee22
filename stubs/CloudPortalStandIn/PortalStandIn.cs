// Stand-in for the VelleTor cloud portal, for tests and local runs only: the HTTP listener and what it keeps.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudPortalStandIn;

/// <summary>
/// A cloud portal stand-in on 127.0.0.1, speaking the agent's API (JSON POSTs under <see cref="BaseUrl"/>):
/// pairs an agent that presents the pairing code it was started with and refuses any other; answers heartbeats
/// with the commands a person drops as JSON files into <see cref="CommandsFolder"/>, each handed out once; keeps
/// the runs, logs, acknowledgements and uploads it receives as JSON lines under <see cref="ReceivedFolder"/>; and
/// refuses every licence key (redeem and activation) and every release, as a licence server stand-in always does.
/// Start it in-process with <see cref="Start"/>; port 0 picks a free port.
/// </summary>
public sealed class PortalStandIn(string pairingCode, string dataFolder) : IDisposable
{
    /// <summary>The heartbeat interval handed to agents: the shortest the agent accepts.</summary>
    public const int HeartbeatSeconds = 30;

    private HttpListener? _listener;
    private readonly HashSet<string> _runIds = new(StringComparer.OrdinalIgnoreCase);
    private JsonObject _agents = [];

    public string DataFolder { get; } = Path.GetFullPath(dataFolder);

    /// <summary>Where a person drops commands, one JSON file each: <c>{"command":"backup_now","module":"backup","params":{"kind":"full"}}</c>.</summary>
    public string CommandsFolder => Path.Combine(DataFolder, "commands");

    /// <summary>Commands already handed out, as sent (with their id).</summary>
    public string HandedOutFolder => Path.Combine(CommandsFolder, "handed-out");

    /// <summary>runs.jsonl, logs.jsonl, acks.jsonl, uploads.jsonl (one line per request) and the last heartbeat.json.</summary>
    public string ReceivedFolder => Path.Combine(DataFolder, "received");

    /// <summary>The agents paired so far, by agent key: kept so a restart of the stand-in keeps them.</summary>
    private string AgentsFile => Path.Combine(DataFolder, "agents.json");

    public int Port { get; private set; }

    /// <summary>What config.json's <c>cloud.apiBaseUrl</c> takes.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    /// <summary>One line per request, when set.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>Starts listening; port 0 picks a free port.</summary>
    public PortalStandIn Start(int port = 0)
    {
        Directory.CreateDirectory(HandedOutFolder);
        Directory.CreateDirectory(ReceivedFolder);
        if (File.Exists(AgentsFile))
            _agents = JsonNode.Parse(File.ReadAllText(AgentsFile)) as JsonObject ?? [];
        for (var attempt = 0; ; attempt++)
        {
            Port = port != 0 ? port : FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl);
            try
            {
                listener.Start();
            }
            catch (HttpListenerException) when (port == 0 && attempt < 5)
            {
                // The free port was taken in between: try another.
                listener.Close();
                continue;
            }
            _listener = listener;
            break;
        }
        _ = ServeAsync(_listener);
        return this;
    }

    public void Dispose() => _listener?.Close();

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>One request at a time, so the files need no locking.</summary>
    private async Task ServeAsync(HttpListener listener)
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) { return; } // stopped
            var path = context.Request.Url!.AbsolutePath.Trim('/');
            int status;
            JsonObject answer;
            try
            {
                (status, answer) = Answer(context.Request, path);
            }
            catch (Exception ex)
            {
                (status, answer) = (500, Error("stand_in_failed"));
                Log?.Invoke($"{path}: {ex.GetType().Name}: {ex.Message}");
            }
            Log?.Invoke($"{DateTime.Now:HH:mm:ss} {context.Request.HttpMethod} /{path} -> {status} {answer.ToJsonString()}");
            try
            {
                var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
                context.Response.Close();
            }
            catch (Exception) { /* the client went away */ }
        }
    }

    private (int Status, JsonObject Answer) Answer(HttpListenerRequest request, string path)
    {
        if (request.HttpMethod != "POST")
            return (405, Error("method_not_allowed"));
        JsonObject? body;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
        }
        catch (JsonException)
        {
            body = null;
        }
        if (body is null)
            return (400, Error("invalid_json"));

        switch (path)
        {
            case "agent/pair":
                return Pair(body);
            // The licence server stand-in knows no key and holds no licence.
            case "license/redeem":
                return (404, Error("key_unknown"));
            case "license/activate":
                return (404, Error("license_unknown"));
            case "license/release":
                return (409, Error("no_license"));
        }

        // Everything else is a paired call.
        var key = request.Headers["Authorization"] is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal)
            ? header["Bearer ".Length..].Trim() : null;
        if (key is null || _agents[key] is not JsonObject agent)
            return (401, Error("unauthorized"));
        var serverId = (string)agent["server_id"]!;

        switch (path)
        {
            case "agent/heartbeat":
                File.WriteAllText(Path.Combine(ReceivedFolder, "heartbeat.json"), Received(serverId, path, body).ToJsonString());
                return (200, new JsonObject { ["heartbeat_seconds"] = HeartbeatSeconds, ["commands"] = TakeCommands() });
            case "agent/runs":
                Keep("runs", serverId, path, body);
                var results = new JsonArray();
                foreach (var run in (body["runs"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    var id = run["agent_run_id"]?.GetValue<string>() ?? "";
                    results.Add(new JsonObject { ["agent_run_id"] = id, ["status"] = _runIds.Add(id) ? "created" : "duplicate" });
                }
                return (200, new JsonObject { ["results"] = results });
            case "agent/logs":
                Keep("logs", serverId, path, body);
                return (200, []);
            case "agent/ack":
                Keep("acks", serverId, path, body);
                return (200, []);
            default:
                // A module upload such as "scans".
                Keep("uploads", serverId, path, body);
                return (200, []);
        }
    }

    private (int Status, JsonObject Answer) Pair(JsonObject body)
    {
        if (!string.Equals(body["code"]?.GetValue<string>(), pairingCode, StringComparison.Ordinal))
            return (404, Error("code_invalid"));
        var key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var serverId = Guid.NewGuid().ToString("D");
        var serverName = body["server_name"]?.GetValue<string>();
        _agents[key] = new JsonObject
        {
            ["server_id"] = serverId,
            ["server_name"] = serverName,
            ["machine"] = body["machine"]?.GetValue<string>(),
            ["sql_instance"] = body["sql_instance"]?.GetValue<string>(),
            ["paired_utc"] = DateTimeOffset.UtcNow.ToString("O"),
        };
        File.WriteAllText(AgentsFile, _agents.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return (200, new JsonObject
        {
            ["agent_key"] = key,
            ["server_id"] = serverId,
            ["org_id"] = "stand-in-org",
            ["org_name"] = "Stand-in organisation",
            ["server_name"] = serverName,
            ["heartbeat_seconds"] = HeartbeatSeconds,
        });
    }

    /// <summary>
    /// The command files waiting in <see cref="CommandsFolder"/>, oldest name first, each given the next id and
    /// moved to <see cref="HandedOutFolder"/> as sent. A file that is no command object is renamed *.rejected.
    /// </summary>
    private JsonArray TakeCommands()
    {
        var commands = new JsonArray();
        foreach (var file in Directory.GetFiles(CommandsFolder, "*.json").Order(StringComparer.Ordinal))
        {
            JsonObject? command;
            try { command = JsonNode.Parse(File.ReadAllText(file)) as JsonObject; }
            catch (JsonException) { command = null; }
            if (command?["command"] is not JsonValue)
            {
                File.Move(file, file + ".rejected", overwrite: true);
                Log?.Invoke($"{Path.GetFileName(file)} is no command object ({{\"command\":\"backup_now\"}}): renamed *.rejected");
                continue;
            }
            var id = Directory.GetFiles(HandedOutFolder, "*.json").Length + 1L;
            command["id"] = id;
            command["params"] ??= new JsonObject();
            File.WriteAllText(Path.Combine(HandedOutFolder, $"{id}-{Path.GetFileName(file)}"), command.ToJsonString());
            File.Delete(file);
            commands.Add(command);
        }
        return commands;
    }

    private void Keep(string kind, string serverId, string path, JsonObject body) =>
        File.AppendAllText(Path.Combine(ReceivedFolder, kind + ".jsonl"), Received(serverId, path, body).ToJsonString() + "\n");

    private static JsonObject Received(string serverId, string path, JsonObject body) => new()
    {
        ["received_utc"] = DateTimeOffset.UtcNow.ToString("O"),
        ["server_id"] = serverId,
        ["path"] = path,
        ["body"] = body,
    };

    private static JsonObject Error(string code) => new() { ["error"] = code };
}
