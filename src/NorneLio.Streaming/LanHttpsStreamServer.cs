/*
 * Serves one host file per request over TLS. Start collects the LAN addresses, makes a self-signed
 * certificate that names them, and listens on a port the OS picks. An accept loop hands each
 * client to its own handler task. A handler completes the TLS handshake, then reads a request head
 * and answers it, repeating until the client closes, asks to close, goes idle or errors. Each
 * request is checked for its request line, method, target and token before the Range header is
 * applied and the file is streamed in chunks. DisposeAsync cancels the shared token, stops the
 * listener, waits for the accept loop and disposes every tracked client.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace NorneLio.Streaming;

/// <summary>A host file the LAN HTTPS server may serve for one stream: its path, announced length and MIME type.</summary>
public sealed record LanStreamResource(string AbsolutePath, long Length, string MimeType);

/// <summary>
/// Minimal HTTPS (HTTP/1.1) server on an ephemeral port that serves the file of a host stream session at
/// <c>GET|HEAD /stream/{connectId}?token={token}</c>, with single byte-range support. TLS uses a self-signed
/// certificate made in memory at <see cref="Start"/>; the peer pins it by <see cref="CertificateSha256"/>.
/// </summary>
/// <remarks>
/// Plain <see cref="TcpListener"/> + <see cref="SslStream"/>, so the library needs no web stack. A connect id and
/// token the resolver does not accept get 403. Connections are kept alive until idle; an error on one connection
/// only closes that connection, never the accept loop.
/// </remarks>
public sealed class LanHttpsStreamServer : IAsyncDisposable
{
    /// <summary>
    /// This is the largest single read from the file and write to the TLS stream.
    /// </summary>
    private const int ChunkSize = 64 * 1024;
    /// <summary>
    /// The limit counts every byte of the request line and headers, including CR and LF.
    /// </summary>
    private const int MaxHeadSize = 32 * 1024;
    /// <summary>
    /// The timeout is re-armed before each head read, each response head and each body chunk. A
    /// connection therefore closes after 60 seconds without progress, not after 60 seconds in
    /// total.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);

    private readonly Func<string, string, LanStreamResource?> _resolve;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Used as a concurrent set of open clients, so DisposeAsync can close those still being
    /// served. The byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<TcpClient, byte> _connections = new();
    private TcpListener? _listener;
    private X509Certificate2? _certificate;
    private SslStreamCertificateContext? _certificateContext;
    private Task _acceptLoop = Task.CompletedTask;
    /// <summary>
    /// Set from 0 to 1 by Interlocked.Exchange, so DisposeAsync runs only once and Start can refuse
    /// after disposal.
    /// </summary>
    private int _disposed;

    public LanHttpsStreamServer(Func<string, string, LanStreamResource?> resolve, Action<string> log)
    {
        _resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>TCP port listened on (all interfaces); 0 before <see cref="Start"/>.</summary>
    public int Port { get; private set; }

    /// <summary>This machine's IPv4 addresses on up, non-loopback interfaces, taken at <see cref="Start"/>; may be empty.</summary>
    public IReadOnlyList<string> Addresses { get; private set; } = Array.Empty<string>();

    /// <summary>Lowercase hex SHA-256 of the certificate's DER bytes.</summary>
    public string CertificateSha256 { get; private set; } = string.Empty;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Start works only once per instance. A second call throws, and so does a call after
        // disposal.
        if (_listener is not null)
        {
            throw new InvalidOperationException("The LAN HTTPS server is already started.");
        }

        Addresses = GetLanAddresses();
        _certificate ??= CreateCertificate(Addresses);
        _certificateContext ??= SslStreamCertificateContext.Create(_certificate, additionalCertificates: null, offline: true);
        // The peer pins this hash instead of checking a chain, so it is computed over the exact
        // DER bytes presented in the handshake.
        CertificateSha256 = Convert.ToHexStringLower(SHA256.HashData(_certificate.RawData));
        // Port 0 asks the OS for a free port, which is read back from the bound endpoint.
        var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The loop is not awaited here. The task is kept so DisposeAsync can wait for it to
        // finish.
        _acceptLoop = AcceptLoopAsync(listener, _shutdown.Token);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _shutdown.Cancel();
        _listener?.Stop();
        // Cancelling and stopping the listener make the pending accept throw, and the loop's
        // general catch breaks. The awaited task does not fault, because every exception is caught
        // inside it.
        await _acceptLoop.ConfigureAwait(false);
        // Disposing each remaining client makes its handler's pending read fail. The handler logs
        // nothing because the shutdown token is already cancelled.
        foreach (var client in _connections.Keys)
        {
            client.Dispose();
        }
        _certificate?.Dispose();
        _shutdown.Dispose();
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (SocketException ex) when (!ct.IsCancellationRequested)
            {
                _log("Accept failed: " + ex.SocketErrorCode);
                // A socket error during normal running is logged and retried after 100 ms. The
                // delay ignores the token so it always completes, and the loop condition then sees
                // a shutdown.
                await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);
                continue;
            }
            catch (Exception ex)
            {
                // Any other exception, including cancellation during shutdown, ends the loop. It
                // is logged only when the server is not shutting down.
                if (!ct.IsCancellationRequested)
                {
                    _log("Accept loop stopped: " + ex.Message);
                }
                break;
            }

            // The client is tracked before its handler starts, so DisposeAsync can see it. The
            // handler removes it in its finally block.
            _connections.TryAdd(client, 0);
            // The handler is not awaited. It catches every exception itself, so one bad connection
            // never stops the accept loop.
            _ = HandleConnectionAsync(client, ct);
        }
    }

    private async Task HandleConnectionAsync(TcpClient client, CancellationToken ct)
    {
        string remote = "?";
        try
        {
            remote = client.Client.RemoteEndPoint?.ToString() ?? remote;
            client.NoDelay = true;
            // Linking to the shutdown token lets both disposal and the idle timer cancel this one
            // token.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            idle.CancelAfter(IdleTimeout);
            // Disposing the SslStream also closes the underlying network stream.
            await using var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificateContext = _certificateContext }, idle.Token).ConfigureAwait(false);
            // Head parsing reads one byte at a time. The 4096-byte buffer keeps that from costing
            // a TLS read per byte.
            var input = new BufferedStream(ssl, 4096); // reads only; responses are written to ssl directly
            bool keepAlive = true;
            // A null head, meaning the stream ended, or a false from RespondAsync ends the loop
            // and closes the connection.
            while (keepAlive && await ReadHeadAsync(input, idle) is { } head)
            {
                keepAlive = await RespondAsync(ssl, head, remote, idle).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested)
            {
                // Cancellation that reaches this point can only come from the idle timer, because
                // shutdown is filtered out by the check above.
                _log($"{remote}: connection closed: {(ex is OperationCanceledException ? "idle timeout" : ex.GetBaseException().Message)}");
            }
        }
        finally
        {
            _connections.TryRemove(client, out _);
            client.Dispose();
        }
    }

    /// <summary>Reads a request line and its header lines up to the empty line; null at end of stream; throws (closing the connection) past <see cref="MaxHeadSize"/> bytes.</summary>
    private static async Task<List<string>?> ReadHeadAsync(Stream input, CancellationTokenSource idle)
    {
        // Each request gets a full idle period to arrive.
        idle.CancelAfter(IdleTimeout);
        var lines = new List<string>();
        var line = new StringBuilder();
        var one = new byte[1];
        int size = 0;
        while (await input.ReadAsync(one, idle.Token).ConfigureAwait(false) == 1)
        {
            if (++size > MaxHeadSize)
            {
                throw new InvalidDataException($"The request head is longer than {MaxHeadSize} bytes.");
            }
            if (one[0] != (byte)'\n')
            {
                // Each byte is cast straight to a char, so header text is read byte for byte with
                // no UTF-8 decoding.
                line.Append((char)one[0]);
                continue;
            }
            // A trailing CR is trimmed, so both CRLF and bare LF end a line.
            string text = line.ToString().TrimEnd('\r');
            line.Clear();
            if (text.Length > 0)
            {
                // Blank lines that arrive before a request line are skipped, not taken as the end
                // of an empty head.
                lines.Add(text);
            }
            else if (lines.Count > 0)
            {
                // The first blank line after at least one line ends the head. Any bytes after it
                // stay buffered for the next request.
                return lines;
            }
        }
        // End of stream before or inside a head gives null, and the connection closes without a
        // response.
        return null;
    }

    /// <summary>Answers one request; returns whether the connection may serve another.</summary>
    private async Task<bool> RespondAsync(Stream output, List<string> head, string remote, CancellationTokenSource idle)
    {
        // The request line is split on single spaces. A double space yields extra parts and a 400
        // response.
        string[] requestLine = head[0].Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in head.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon > 0)
            {
                // A later duplicate header replaces an earlier one. Lines with no colon, or a
                // colon in first position, are dropped.
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }

        string method = requestLine[0], connectId = string.Empty;
        // Keep-alive needs exactly HTTP/1.1, no Connection: close, and no request body. A body is
        // never read, so its bytes would otherwise be parsed as the next head.
        bool keepAlive = requestLine is [_, _, "HTTP/1.1"]
            && !(headers.GetValueOrDefault("Connection") ?? "").Contains("close", StringComparison.OrdinalIgnoreCase)
            && (headers.GetValueOrDefault("Content-Length") ?? "0") == "0" && !headers.ContainsKey("Transfer-Encoding");
        LanStreamResource? resource = null;
        // The checks run in order and the first failure wins. For example, "POST /stream/a?token=b
        // HTTP/1.1" gets 405 before its target is examined. An empty token gets 403 without
        // calling the resolver. The resource is assigned inside the chain only when every earlier
        // check has passed.
        int rejected = requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/1.", StringComparison.Ordinal) ? 400
            : method is not ("GET" or "HEAD") ? 405
            : !TryParseTarget(requestLine[1], out connectId, out string token) ? 404
            : (resource = token.Length == 0 ? null : _resolve(connectId, token)) is null ? 403
            : 0;
        if (rejected != 0 || resource is null)
        {
            // Every rejection closes the connection, whatever the client asked for.
            return await SendHeadAsync(rejected, 0, null, false).ConfigureAwait(false);
        }

        long length = resource.Length;
        var range = ParseRange(headers.GetValueOrDefault("Range"), length);
        if (range is (-1, -1))
        {
            return await SendHeadAsync(416, 0, $"bytes */{length}", keepAlive).ConfigureAwait(false);
        }
        // The file is opened per request, after the range check. A file that cannot be opened at
        // that moment gets 404 and the connection closes.
        using var file = TryOpenReadOnly(resource.AbsolutePath);
        if (file is null)
        {
            return await SendHeadAsync(404, 0, null, false).ConfigureAwait(false);
        }

        (long start, long end) = range ?? (0, length - 1);
        // With no range, the whole file is 0 to length-1. For an empty file the end is -1, so
        // Content-Length is 0 and no body is sent. HEAD gets the same Content-Length that GET
        // would send.
        await SendHeadAsync(range is null ? 200 : 206, end - start + 1, range is null ? null : $"bytes {start}-{end}/{length}", keepAlive).ConfigureAwait(false);
        var buffer = new byte[ChunkSize];
        // HEAD stops after the head. GET reads through the handle at explicit offsets, so no
        // stream position is shared.
        for (long position = start; method == "GET" && position <= end;)
        {
            // Each read is the smaller of ChunkSize and the bytes left. For the range 0-99999, the
            // reads are 65536 then 34464 bytes.
            int read = await RandomAccess.ReadAsync(file, buffer.AsMemory(0, (int)Math.Min(ChunkSize, end - position + 1)), position, idle.Token).ConfigureAwait(false);
            if (read == 0)
            {
                // The head has already promised a length, so a short file ends the connection. The
                // handler catches the exception and closes the connection.
                throw new EndOfStreamException($"{connectId}: file is shorter than its announced length.");
            }
            idle.CancelAfter(IdleTimeout);
            await output.WriteAsync(buffer.AsMemory(0, read), idle.Token).ConfigureAwait(false);
            position += read;
        }
        return keepAlive;

        // This local function uses the request's method, connect id, resource, remote address and
        // idle source, and logs every response it sends.
        async Task<bool> SendHeadAsync(int status, long contentLength, string? contentRange, bool keep)
        {
            _log($"{remote} {method} {(connectId.Length > 0 ? connectId : "-")} -> {status} {contentRange}".TrimEnd());
            var text = new StringBuilder().Append(CultureInfo.InvariantCulture, $"HTTP/1.1 {status} {ReasonPhrase(status)}\r\n");
            if (status is 200 or 206)
            {
                // A MIME type that is blank or contains control characters such as CR or LF could
                // break the header block, so application/octet-stream is sent instead.
                bool safe = !string.IsNullOrWhiteSpace(resource?.MimeType) && !resource.MimeType.Any(char.IsControl);
                text.Append("Content-Type: ").Append(safe ? resource!.MimeType : "application/octet-stream").Append("\r\n");
            }
            // An Allow header is added only to a 405 response.
            text.Append(contentRange is null ? "" : $"Content-Range: {contentRange}\r\n").Append(status == 405 ? "Allow: GET, HEAD\r\n" : "");
            text.Append(CultureInfo.InvariantCulture, $"Content-Length: {contentLength}\r\nAccept-Ranges: bytes\r\nCache-Control: no-store\r\n");
            text.Append(keep ? "Connection: keep-alive\r\n\r\n" : "Connection: close\r\n\r\n");
            idle.CancelAfter(IdleTimeout);
            await output.WriteAsync(Encoding.ASCII.GetBytes(text.ToString()), idle.Token).ConfigureAwait(false);
            return keep;
        }
    }

    /// <summary>
    /// Any status not listed, including 400, gets the "Bad Request" phrase.
    /// </summary>
    private static string ReasonPhrase(int status) => status switch
    {
        200 => "OK",
        206 => "Partial Content",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        416 => "Range Not Satisfiable",
        _ => "Bad Request",
    };

    private static SafeFileHandle? TryOpenReadOnly(string path)
    {
        try
        {
            // The sharing flags let the host keep writing to, or delete, a file while it is being
            // served. Its real size may then differ from the announced length.
            return File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, FileOptions.Asynchronous | FileOptions.SequentialScan);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool TryParseTarget(string target, out string connectId, out string token)
    {
        connectId = token = string.Empty;
        int query = target.IndexOf('?');
        string path = query < 0 ? target : target[..query];
        const string prefix = "/stream/";
        // The path must be "/stream/" followed by one non-empty segment. "/stream/abc" passes,
        // while "/stream/" and "/stream/a/b" give false and a 404.
        if (!path.StartsWith(prefix, StringComparison.Ordinal) || path.Length == prefix.Length || path.IndexOf('/', prefix.Length) >= 0)
        {
            return false;
        }
        // The id is percent-decoded only after the segment check.
        connectId = Uri.UnescapeDataString(path[prefix.Length..]);
        foreach (string pair in query < 0 ? [] : target[(query + 1)..].Split('&'))
        {
            if (pair.StartsWith("token=", StringComparison.Ordinal))
            {
                // The last token= pair wins. Plus signs become spaces before percent-decoding, so
                // "token=a%2Bb+c" gives "a+b c".
                token = Uri.UnescapeDataString(pair[6..].Replace('+', ' '));
            }
        }
        return true;
    }

    /// <summary>
    /// Parses a single <c>bytes=a-b</c>, <c>bytes=a-</c> or <c>bytes=-n</c> range into inclusive bounds; null when
    /// absent or not a single valid range (the whole file is served), (-1, -1) when unsatisfiable.
    /// </summary>
    private static (long Start, long End)? ParseRange(string? header, long length)
    {
        // A missing header, a unit other than bytes, or a list of ranges gives null, so the whole
        // file is served with 200.
        if (header is null || !header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || header.Contains(','))
        {
            return null;
        }
        string spec = header[6..].Trim();
        int dash = spec.IndexOf('-');
        if (dash < 0)
        {
            return null;
        }
        string first = spec[..dash].Trim(), last = spec[(dash + 1)..].Trim();
        if (first.Length == 0)
        {
            // NumberStyles.None accepts only digits, so signs, spaces and other characters inside
            // a number give null.
            if (!long.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out long suffix))
            {
                return null;
            }
            // A suffix range counts from the end. On a 1000-byte file, bytes=-500 gives (500, 999)
            // and bytes=-5000 gives (0, 999). bytes=-0, or any suffix range on an empty file, is
            // unsatisfiable.
            return suffix == 0 || length == 0 ? (-1, -1) : (Math.Max(0, length - suffix), length - 1);
        }
        long end = long.MaxValue;
        if (!long.TryParse(first, NumberStyles.None, CultureInfo.InvariantCulture, out long start)
            || (last.Length > 0 && (!long.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out end) || end < start)))
        {
            return null;
        }
        // An open end starts as long.MaxValue and is clamped. On a 1000-byte file, bytes=100-
        // gives (100, 999), bytes=0-5000 gives (0, 999) and bytes=1000- gives 416. An end before
        // its start was already turned into null above.
        return start >= length ? (-1, -1) : (start, Math.Min(end, length - 1));
    }

    private static string[] GetLanAddresses()
    {
        try
        {
            // Only IPv4 addresses on interfaces that are up and not loopback are kept, without
            // duplicates.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .Select(a => a.ToString())
                .Distinct()
                .ToArray();
        }
        catch (Exception)
        {
            return []; // some platforms restrict interface enumeration; the peer then has no LAN address to try
        }
    }

    /// <summary>
    /// Makes an end-entity P-256 certificate for server use. Its subject alternative names are
    /// localhost, the IPv4 loopback and each LAN address found at Start.
    /// </summary>
    private static X509Certificate2 CreateCertificate(IReadOnlyList<string> addresses)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=NorneLio LAN stream", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        foreach (string address in addresses)
        {
            // Each string came from IPAddress.ToString in GetLanAddresses, so it parses back to
            // the same address.
            names.AddIpAddress(IPAddress.Parse(address));
        }
        request.CertificateExtensions.Add(names.Build());
        var now = DateTimeOffset.UtcNow;
        // Validity begins five minutes in the past, so a peer whose clock is slightly behind still
        // sees the certificate as valid. It ends one day after creation.
        using var ephemeral = request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(1));
        // Round-trip through PKCS#12 so every platform's TLS stack (SChannel in particular) can use the private key.
        return X509CertificateLoader.LoadPkcs12(ephemeral.Export(X509ContentType.Pkcs12), password: null);
    }
}
