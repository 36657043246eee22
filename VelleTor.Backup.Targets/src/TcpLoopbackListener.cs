using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VelleTor.Backup.Targets;

/// <summary>
/// One-shot IPv4 loopback listener that binds an ephemeral port on <c>127.0.0.1</c> only, accepts a
/// single <c>GET</c> callback request and answers with the result page, closing the socket afterwards.
/// Request reads are bounded by the request-line buffer size. The awaited methods observe caller
/// cancellation.
/// </summary>
/// <remarks>
/// <para>Any loopback process may try to call the port — that is inherent to loopback and expected.
/// The defence is the protocol, not the transport: the listener only accepts the first request whose
/// target carries a query with <c>code=</c> or <c>error=</c>, and the caller rejects any <c>state</c>
/// value that does not match. Other requests are answered with a 404 and the listener keeps waiting.</para>
/// </remarks>
public sealed class TcpLoopbackListener : ILoopbackListener, IDisposable
{
    // A redirect target is a few hundred bytes; this bounds what a local client can make us buffer.
    const int MaxRequestBytes = 16 * 1024;

    TcpListener _listener;
    TcpClient _pending;

    public Uri Start(string host)
    {
        if (!string.Equals(host, "127.0.0.1", StringComparison.Ordinal))
        {
            throw new ArgumentException("Only 127.0.0.1 is allowed.", nameof(host));
        }
        if (_listener is not null)
        {
            throw new InvalidOperationException("The listener is already started.");
        }

        // Port 0 asks the OS for a free ephemeral port; Start reports the actual port.
        _listener = new TcpListener(IPAddress.Loopback, 0);

        // A backlog of 1 fits the single expected browser connection.
        _listener.Start(backlog: 1);

        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;

        return new Uri($"http://127.0.0.1:{port}/");
    }

    public async Task<Uri> WaitForCallbackAsync(CancellationToken cancellationToken)
    {
        var listener = _listener ?? throw new InvalidOperationException("Start() was not called.");
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        while (true)
        {
            var client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                var target = await ReadRequestTargetAsync(client, cancellationToken).ConfigureAwait(false);

                // This is a substring check only; the caller still has to parse the query and
                // verify state.
                if (target is not null && target.Contains('?', StringComparison.Ordinal) && (target.Contains("code=", StringComparison.Ordinal) || target.Contains("error=", StringComparison.Ordinal)))
                {
                    // Keep the socket for the page and stop accepting — the listener is single-use.
                    _pending = client;

                    // Only the path and query from the request line are used, so the host in the
                    // returned URI is always loopback.
                    return new Uri($"http://127.0.0.1:{port}" + target);
                }

                // Stray or forged request (/favicon.ico, a port scan): answered, and the accept loop continues.
                await WriteResponseAsync(client, 404, "Not Found", string.Empty, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or SocketException or FormatException)
            {
                // A client that connected and vanished must not consume the single callback slot.
            }

            // The kept socket stays open until CompleteAsync writes the result page.
            if (!ReferenceEquals(_pending, client))
            {
                client.Dispose();
            }
        }
    }

    public async Task CompleteAsync(bool success, string message, CancellationToken cancellationToken)
    {
        var client = _pending;

        // The socket is cleared before writing, so a second call does nothing.
        _pending = null;

        if (client is null)
        {
            return;
        }

        using (client)
        {
            var body = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>VelleTor</title></head>" + $"<body style=\"font-family:Segoe UI,sans-serif;margin:3em\"><p>{WebUtility.HtmlEncode(message)}</p></body></html>";

            await WriteResponseAsync(client, success ? 200 : 400, success ? "OK" : "Bad Request", body, cancellationToken).ConfigureAwait(false);
        }
    }

    static async Task<string> ReadRequestTargetAsync(TcpClient client, CancellationToken cancellationToken)
    {
        var stream = client.GetStream();
        var buffer = new byte[MaxRequestBytes];
        var length = 0;

        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false);

            if (read == 0)
            {
                break;
            }

            length += read;

            // The whole buffer is decoded again on each read; this is bounded by MaxRequestBytes.
            var head = Encoding.ASCII.GetString(buffer, 0, length);
            var lineEnd = head.IndexOf("\r\n", StringComparison.Ordinal);

            if (lineEnd < 0)
            {
                continue;
            }

            // "GET /?code=...&state=... HTTP/1.1"
            var parts = head[..lineEnd].Split(' ');

            // Absolute-form or non-GET request lines give null, which the caller answers with a
            // 404.
            return parts.Length >= 2 && string.Equals(parts[0], "GET", StringComparison.Ordinal) && parts[1].StartsWith('/') ? parts[1] : null;
        }

        // Head too large for the buffer: not a callback this listener understands.
        return null;
    }

    static async Task WriteResponseAsync(TcpClient client, int status, string reason, string body, CancellationToken cancellationToken)
    {
        var payload = Encoding.UTF8.GetBytes(body);
        var head = $"HTTP/1.1 {status} {reason}\r\n"
            + "Content-Type: text/html; charset=utf-8\r\n"
            + $"Content-Length: {payload.Length}\r\n"
            + "Cache-Control: no-store\r\n"
            + "Connection: close\r\n\r\n";

        var stream = client.GetStream();

        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Disposing before CompleteAsync closes the browser's connection without sending a page.
        _pending?.Dispose();
        _pending = null;

        _listener?.Stop();
        _listener = null;
    }
}
