// Stand-in for SQL Server, for tests and local runs only: the listener and the per-connection TDS session.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// A SQL Server stand-in on 127.0.0.1: accepts one SQL login and answers the statements VelleTor sends from
/// SQLite files in <see cref="DataFolder"/>. Start it in-process with <see cref="Start"/>; <see cref="Port"/> is
/// the port it listens on.
/// </summary>
public sealed class StandInServer(string user, string password, string dataFolder) : IDisposable
{
    private TcpListener? _listener;
    private readonly List<TcpClient> _clients = [];

    public string User { get; } = user;
    public string DataFolder { get; } = Path.GetFullPath(dataFolder);
    public int Port { get; private set; }
    internal Engine Engine { get; private set; } = null!;

    /// <summary>Starts listening; port 0 picks a free port.</summary>
    public StandInServer Start(int port = 0)
    {
        Directory.CreateDirectory(DataFolder);
        Engine = new Engine(DataFolder, User);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync(_listener);
        return this;
    }

    /// <summary>The connection string a client uses (the password goes in too).</summary>
    public string ConnectionString =>
        $"Server=127.0.0.1,{Port};User ID={User};Password={password};Encrypt=Optional;TrustServerCertificate=True";

    public void Stop()
    {
        _listener?.Stop();
        lock (_clients)
        {
            foreach (var client in _clients) client.Dispose();
            _clients.Clear();
        }
    }

    public void Dispose() => Stop();

    private async Task AcceptAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception) { return; }
            lock (_clients) _clients.Add(client);
            _ = Task.Factory.StartNew(() =>
            {
                try { new Session(this, password, client).Run(); }
                catch (Exception) { /* the client went away */ }
                finally { lock (_clients) _clients.Remove(client); client.Dispose(); }
            }, TaskCreationOptions.LongRunning);
        }
    }
}

/// <summary>An error the stand-in reports as SQL Server would: one or more ERROR tokens.</summary>
public sealed class SqlFailure(params (int Number, byte Severity, string Text)[] errors) : Exception(errors[0].Text)
{
    public (int Number, byte Severity, string Text)[] Errors { get; } = errors;
}

/// <summary>The client cancelled the running request.</summary>
internal sealed class AttentionException : Exception;

/// <summary>What a statement may send back while it runs.</summary>
internal sealed class Output(Session session, bool inProc)
{
    public void Result(ResultSet set) => session.WriteResult(set, inProc);
    public void Info(int number, string text) => session.WriteInfo(number, text);
    public void CheckCancel() => session.CheckCancel();
    public void DatabaseChanged(string from, string to) => session.WriteDatabaseChange(from, to);
}

/// <summary>One client connection: PRELOGIN, LOGIN7, then SQL batches, RPCs and attentions.</summary>
internal sealed class Session
{
    private readonly StandInServer _server;
    private readonly string _password;
    private readonly TdsConnection _tds;
    private string _loginDatabase = "master";

    public string Database { get; set; } = "master";

    public Session(StandInServer server, string password, TcpClient client)
    {
        _server = server;
        _password = password;
        client.NoDelay = true;
        _tds = new TdsConnection(client.GetStream(), client.Client);
    }

    private string ServerName => _server.Engine.ServerName;

    public void Run()
    {
        while (_tds.Read() is { } request)
        {
            switch (request.Type)
            {
                case 0x12: PreLogin(); break;
                case 0x10: if (!Login(request.Payload)) return; break;
                case 0x01: Execute(request, rpc: false); break;
                case 0x03: Execute(request, rpc: true); break;
                case 0x06: _tds.Done(0xFD, 0x20, 0); _tds.Flush(true); break;
                default: return;
            }
        }
    }

    /// <summary>Answers that encryption is not supported (ENCRYPT_NOT_SUP), so the session stays plain.</summary>
    private void PreLogin()
    {
        // Options: VERSION, ENCRYPTION, INSTOPT, THREADID, MARS, terminator.
        byte[][] values = [[16, 0, 0x10, 0x27, 0, 0], [0x02], [0x00], [], [0x00]];
        var header = values.Length * 5 + 1;
        var body = new List<byte>();
        var offset = header;
        for (var i = 0; i < values.Length; i++)
        {
            body.AddRange([(byte)i, (byte)(offset >> 8), (byte)offset, (byte)(values[i].Length >> 8), (byte)values[i].Length]);
            offset += values[i].Length;
        }
        body.Add(0xFF);
        foreach (var value in values) body.AddRange(value);
        _tds.Raw(body.ToArray());
        _tds.Flush(true);
    }

    private bool Login(byte[] payload)
    {
        var r = new TdsReader(payload);
        string Field(int at)
        {
            r.Position = at;
            int offset = r.U16(), length = r.U16();
            r.Position = offset;
            return r.Unicode(length);
        }
        var user = Field(40);
        r.Position = 44;
        int passwordOffset = r.U16(), passwordLength = r.U16();
        var scrambled = payload.AsSpan(passwordOffset, passwordLength * 2).ToArray();
        for (var i = 0; i < scrambled.Length; i++)
        {
            var b = (byte)(scrambled[i] ^ 0xA5);
            scrambled[i] = (byte)((b << 4) | (b >> 4));
        }
        var password = Encoding.Unicode.GetString(scrambled);
        var database = Field(68);
        if (string.IsNullOrEmpty(database)) database = "master";

        if (!string.Equals(user, _server.User, StringComparison.OrdinalIgnoreCase) || password != _password)
        {
            _tds.Message(true, 18456, 14, $"Login failed for user '{user}'.", ServerName);
            _tds.Done(0xFD, 0x02, 0);
            _tds.Flush(true);
            return false;
        }
        if (_server.Engine.Find(database) is not { } db || db.State != "ONLINE")
        {
            _tds.Message(true, 4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.", ServerName);
            _tds.Message(true, 18456, 14, $"Login failed for user '{user}'.", ServerName);
            _tds.Done(0xFD, 0x02, 0);
            _tds.Flush(true);
            return false;
        }
        Database = _loginDatabase = db.Name;
        _tds.EnvChange(1, Database, "master");
        _tds.Message(false, 5701, 0, $"Changed database context to '{Database}'.", ServerName);
        _tds.EnvChangeCollation();
        _tds.EnvChange(2, "us_english", string.Empty);
        _tds.Message(false, 5703, 0, "Changed language setting to us_english.", ServerName);
        _tds.LoginAck("Microsoft SQL Server", 16, 0, 4135);
        _tds.EnvChange(4, "4096", "4096");
        _tds.Done(0xFD, 0, 0, 0);
        _tds.Flush(true);
        return true;
    }

    private bool _rpc;

    private void Execute(TdsRequest request, bool rpc)
    {
        _rpc = rpc;
        if (request.ResetConnection)
        {
            _tds.EnvChangeResetAck();
            if (Database != _loginDatabase) _tds.EnvChange(1, _loginDatabase, Database);
            Database = _loginDatabase;
        }
        var r = new TdsReader(request.Payload);
        r.SkipAllHeaders();
        string text;
        var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (!rpc)
        {
            text = r.Unicode((request.Payload.Length - r.Position) / 2);
        }
        else
        {
            var nameLength = r.U16();
            var procedure = nameLength == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Unicode(nameLength);
            r.U16(); // option flags
            var values = new List<(string Name, object? Value)>();
            while (!r.AtEnd) values.Add(r.Parameter());
            if (!procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
            {
                Finish(new SqlFailure((2812, 16, $"Could not find stored procedure '{procedure}'.")));
                return;
            }
            text = values[0].Value as string ?? string.Empty;
            foreach (var (name, value) in values.Skip(2)) parameters[name] = value;
        }

        try
        {
            _server.Engine.Execute(this, text, parameters, new Output(this, rpc));
            Finish(null);
        }
        catch (SqlFailure failure) { Finish(failure); }
        catch (AttentionException) { _tds.Done(0xFD, 0x20, 0); _tds.Flush(true); }
        catch (Exception exception) { Finish(new SqlFailure((50000, 16, "SQL Server stand-in: " + exception.Message))); }
    }

    private void Finish(SqlFailure? failure)
    {
        foreach (var (number, severity, text) in failure?.Errors ?? [])
            _tds.Message(true, number, severity, text, ServerName);
        var status = failure is null ? 0 : 0x02;
        if (_rpc)
        {
            _tds.ReturnStatus(0);
            _tds.Done(0xFE, status, 0, 0xE0);
        }
        else
        {
            _tds.Done(0xFD, status, 0);
        }
        _tds.Flush(true);
    }

    public void WriteResult(ResultSet set, bool inProc)
    {
        _tds.Result(set);
        _tds.Done(inProc ? (byte)0xFF : (byte)0xFD, 0x11, set.Rows.Count);
    }

    public void WriteInfo(int number, string text)
    {
        _tds.Message(false, number, 0, text, ServerName);
        _tds.Flush(false);
    }

    public void WriteDatabaseChange(string from, string to)
    {
        _tds.EnvChange(1, to, from);
        _tds.Message(false, 5701, 0, $"Changed database context to '{to}'.", ServerName);
    }

    public void CheckCancel()
    {
        if (_tds.AttentionPending()) throw new AttentionException();
    }

}
