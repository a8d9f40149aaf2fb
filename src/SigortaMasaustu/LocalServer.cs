/*
 * Starts a loopback HTTP listener on a free port, and in server mode a TLS listener on the
 * configured port. Each accepted connection is served on its own task: Serve wraps network
 * connections in TLS, reads one request with Request.Read, and writes back the bytes that Answer
 * builds. Answer checks the desktop key cookie on loopback requests and refuses disabled pages. It
 * then either forwards the request to the office server (client mode) or returns a file or php-cgi
 * output from the application folder. StartAsync must run first, since it sets Origin, Certificate
 * and NetworkUrls.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace SigortaMasaustu;

/// <summary>
/// Serves the PHP application on 127.0.0.1 to this PC's window, and in server mode over HTTPS to
/// the office network; in client mode it forwards every request to the office server.
/// One request per connection.
/// </summary>
internal sealed class LocalServer(string root, string data, NetworkSettings settings) : IAsyncDisposable
{
    const string CertificatePassword = "STS";
    /// <summary>
    /// Every listener started by Listen; DisposeAsync stops them all, which ends their accept
    /// loops.
    /// </summary>
    readonly List<TcpListener> listeners = [];
    public string Root => root;
    public string Data => data;
    public NetworkSettings Settings => settings;
    /// <summary>
    /// 32 random bytes as 64 hex characters, made once per instance; Answer refuses loopback
    /// requests whose STS_DESKTOP cookie differs, and PolicyLoginForm sends it.
    /// </summary>
    public string Key { get; } = Convert.ToHexString(Random(32));
    public string Origin { get; private set; } = "";
    public string[] NetworkUrls { get; private set; } = [];
    /// <summary>
    /// Set only by StartAsync in server mode, so ExportConnection and TLS serving need server mode.
    /// </summary>
    public X509Certificate2 Certificate { get; private set; } = null!;

    public Task StartAsync()
    {
        var local = Listen(IPAddress.Loopback, 0, false);
        Origin = $"http://127.0.0.1:{((IPEndPoint)local.LocalEndpoint).Port}";
        if (Settings.Mode == "server")
        {
            Certificate = LoadOrCreateCertificate();
            // Binds all IPv4 interfaces on Settings.Port; the listener is kept through the
            // listeners list, not through this return value.
            Listen(IPAddress.Any, Settings.Port, true);
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString());
            NetworkUrls = [.. new[] { Dns.GetHostName() }.Concat(addresses).Distinct().Select(host => $"https://{host}:{Settings.Port}")];
        }
        // All setup here is synchronous; the accept loops already run on pool tasks.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses the host-name URL; NetworkUrls is empty outside server mode.
    /// </summary>
    public void ExportConnection(string path) => ExportConnection(path, NetworkUrls[0]);

    /// <summary>
    /// Writes a client-mode settings file with the server port, the chosen URL, the certificate's
    /// DER bytes in Base64 and its fingerprint, which Forward later compares.
    /// </summary>
    public void ExportConnection(string path, string url) => new NetworkSettings
    {
        Mode = "client",
        Port = Settings.Port,
        Url = url,
        Certificate = Convert.ToBase64String(Certificate.RawData),
        Fingerprint = Fingerprint(Certificate)
    }.Save(path);

    /// <summary>
    /// Stopping a listener makes its pending accept fail, and the loop in Listen then returns;
    /// connections already being served are not awaited.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        foreach (var listener in listeners) listener.Stop();
        return default;
    }

    /// <summary>
    /// Cryptographically strong bytes, used for Key and the certificate serial number.
    /// </summary>
    static byte[] Random(int length)
    {
        var bytes = new byte[length];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// SHA-256 of the DER certificate as 64 uppercase hex characters; Forward compares it ignoring
    /// case.
    /// </summary>
    static string Fingerprint(X509Certificate certificate) => Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));

    /// <summary>
    /// The port is bound before this returns. The accept loop runs detached, and each client gets
    /// its own task, so a slow client does not hold up the next accept; network selects TLS in
    /// Serve.
    /// </summary>
    TcpListener Listen(IPAddress address, int port, bool network)
    {
        var listener = new TcpListener(address, port);
        listener.Start();
        listeners.Add(listener);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception ex) when (ex is ObjectDisposedException or SocketException or InvalidOperationException) { return; }
                // The listener's own port is passed on as SERVER_PORT for PHP.
                _ = Task.Run(() => Serve(client, network, ((IPEndPoint)listener.LocalEndpoint).Port));
            }
        });
        return listener;
    }

    /// <summary>The office certificate, made once (self-signed RSA) and kept in the data folder.</summary>
    X509Certificate2 LoadOrCreateCertificate()
    {
        // The certificate is kept on disk, so its fingerprint stays the same between runs and
        // exported connection files keep matching until this file is removed.
        var path = Path.Combine(Data, "office-certificate.pfx");
        if (!File.Exists(path))
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 2048));
            var keys = generator.GenerateKeyPair();
            // Issuer and subject are the same name and the certificate is signed with its own key,
            // so it is self-signed.
            var name = new X509Name("CN=" + Dns.GetHostName() + ", O=STS Ofis Sunucusu");
            var builder = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            // Sign 1 makes the 16-byte random serial a positive number.
            builder.SetSerialNumber(new BigInteger(1, Random(16)));
            builder.SetIssuerDN(name);
            builder.SetSubjectDN(name);
            // Valid from one day before creation until twenty years after.
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddYears(20));
            builder.SetPublicKey(keys.Public);
            var certificate = builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));
            var store = new Pkcs12StoreBuilder().Build();
            // The private key and its certificate are stored under the alias "sts" in one PKCS#12
            // store.
            store.SetKeyEntry("sts", new AsymmetricKeyEntry(keys.Private), [new X509CertificateEntry(certificate)]);
            using var pfx = new MemoryStream();
            store.Save(pfx, CertificatePassword.ToCharArray(), new SecureRandom());
            File.WriteAllBytes(path, pfx.ToArray());
        }
        return new X509Certificate2(File.ReadAllBytes(path), CertificatePassword, X509KeyStorageFlags.Exportable);
    }

    async Task Serve(TcpClient client, bool network, int port)
    {
        using (client)
        {
            try
            {
                Stream stream = client.GetStream();
                if (network)
                {
                    var ssl = new SslStream(stream);
                    // TLS 1.2 only, with no client certificate and no revocation check; a client
                    // that fails the handshake raises AuthenticationException, which is caught
                    // below.
                    await ssl.AuthenticateAsServerAsync(Certificate, false, SslProtocols.Tls12, false);
                    stream = ssl;
                }
                using (stream)
                {
                    var request = await Request.Read(stream);
                    // The client closed before sending a complete header.
                    if (request is null) return;
                    var answer = await Answer(request, network, port, ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString());
                    // Only one request is answered; leaving the using blocks closes the
                    // connection, matching the Connection: close header that Response writes.
                    await stream.WriteAsync(answer, 0, answer.Length);
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or AuthenticationException or ObjectDisposedException)
            {
                // The other side went away or spoke no TLS: nothing is left to answer.
            }
        }
    }

    async Task<byte[]> Answer(Request request, bool network, int port, string remote)
    {
        // Loopback requests must carry the Key cookie; network requests are not checked here.
        if (!network && request.Cookie("STS_DESKTOP") != Key) return Response("403 Forbidden", [], "Erişim reddedildi.");
        // Decoded before the disabled-page and file checks, so percent-encoded names compare as
        // plain ones.
        var path = Uri.UnescapeDataString(request.Path);
        if (UserOnly.Disabled.Contains(Path.GetFileName(path))) return Response("403 Forbidden", [], "Bu sayfa masaüstü sürümünde kapalıdır.");
        // This comes after the disabled-page check, so a client refuses those pages itself; the
        // raw Target is forwarded, not the decoded path.
        if (Settings.Mode == "client") return await Forward(request);
        if (path == "/") path = "/index.php";
        var app = Path.GetFullPath(Path.Combine(Root, "sts_final_test"));
        var file = Path.GetFullPath(Path.Combine(app, path.TrimStart('/')));
        // The resolved file must lie under the application folder; the added separator keeps the
        // folder itself and a sibling such as sts_final_test2 from matching. "/../x" resolves
        // outside the folder and gets 404.
        if (!file.StartsWith(app + Path.DirectorySeparatorChar) || !File.Exists(file)) return Response("404 Not Found", [], "Sayfa bulunamadı.");
        if (!file.EndsWith(".php", StringComparison.OrdinalIgnoreCase)) return Response("200 OK", [("Content-Type", ContentType(file))], File.ReadAllBytes(file));
        return await RunPhp(request, file, path, network, port, remote);
    }

    /// <summary>
    /// Unknown extensions are served as application/octet-stream.
    /// </summary>
    static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".css" => "text/css", ".js" => "text/javascript", ".html" or ".htm" => "text/html; charset=utf-8", ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg", ".svg" => "image/svg+xml", ".ico" => "image/x-icon", ".pdf" => "application/pdf",
        _ => "application/octet-stream"
    };

    async Task<byte[]> RunPhp(Request request, string file, string script, bool network, int port, string remote)
    {
        // Every PHP request starts a new php-cgi process, with sessions and uploads kept in the
        // data folder.
        var start = new ProcessStartInfo(Path.Combine(Root, "runtime", "php", "php-cgi.exe"),
            $"-d session.save_path=\"{Path.Combine(Data, "sessions")}\" -d upload_tmp_dir=\"{Path.Combine(Data, "temp")}\"")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, CreateNoWindow = true };
        // Each request header becomes an HTTP_ variable, for example Accept-Language becomes
        // HTTP_ACCEPT_LANGUAGE, so cookies reach PHP as HTTP_COOKIE.
        foreach (var (name, value) in request.Headers) start.EnvironmentVariables["HTTP_" + name.ToUpperInvariant().Replace('-', '_')] = value;
        // The query is everything after the first '?': "/a.php?x=1" gives "x=1", and a target with
        // no '?' gives "".
        var query = request.Target.IndexOf('?') is var mark and >= 0 ? request.Target.Substring(mark + 1) : "";
        // php-cgi needs REDIRECT_STATUS to run a script under its default force_redirect setting.
        // HTTPS is "on" only for network requests, SERVER_NAME drops any port from Host, and
        // STS_DATA gives scripts the data folder.
        foreach (var (name, value) in new[]
        {
            ("REDIRECT_STATUS", "200"), ("GATEWAY_INTERFACE", "CGI/1.1"), ("SERVER_PROTOCOL", "HTTP/1.1"),
            ("REQUEST_METHOD", request.Method), ("SCRIPT_FILENAME", file), ("SCRIPT_NAME", script),
            ("REQUEST_URI", request.Target), ("QUERY_STRING", query),
            ("CONTENT_TYPE", request.Header("Content-Type") ?? ""), ("CONTENT_LENGTH", request.Body.Length.ToString()),
            ("SERVER_NAME", (request.Header("Host") ?? "127.0.0.1").Split(':')[0]), ("SERVER_PORT", port.ToString()),
            ("REMOTE_ADDR", remote), ("HTTPS", network ? "on" : ""), ("STS_DATA", Data)
        })
            start.EnvironmentVariables[name] = value;
        using var php = Process.Start(start)!;
        // The body is written on another task while output is read, so a large body and large
        // output cannot block each other on full pipes; closing stdin marks the end of the body.
        var input = Task.Run(() => { php.StandardInput.BaseStream.Write(request.Body, 0, request.Body.Length); php.StandardInput.Close(); });
        using var output = new MemoryStream();
        await php.StandardOutput.BaseStream.CopyToAsync(output);
        await input;
        php.WaitForExit();
        // The CGI headers end at the first blank line; Status and Location set the HTTP status.
        var bytes = output.ToArray();
        // ASCII decoding gives one character per byte, so an index in text is also a byte offset
        // into bytes.
        var text = Encoding.ASCII.GetString(bytes);
        // Prefers CRLF CRLF and falls back to LF LF. With neither, (0,0) means no headers and the
        // whole output is body. "Status: 404\r\n\r\nx" gives (11,15), leaving body "x".
        var end = text.IndexOf("\r\n\r\n") is var crlf and >= 0 ? (crlf, crlf + 4) : text.IndexOf("\n\n") is var lf and >= 0 ? (lf, lf + 2) : (0, 0);
        var headers = Request.ParseHeaders(text.Substring(0, end.Item1).Split('\n').Select(line => line.TrimEnd('\r')));
        // PHP's Status header gives the status line; without it, a Location header gives 302
        // Found, and otherwise 200 OK.
        var status = Request.Find(headers, "Status") ?? (Request.Find(headers, "Location") is null ? "200 OK" : "302 Found");
        // Status becomes the status line and is not repeated as a header; the other CGI headers
        // and the raw body bytes pass through.
        return Response(status, headers.Where(h => !h.Name.Equals("Status", StringComparison.OrdinalIgnoreCase)), bytes.Skip(end.Item2).ToArray());
    }

    /// <summary>Client mode: the request goes to the office server and its answer back as it is.</summary>
    async Task<byte[]> Forward(Request request)
    {
        // Validate requires an absolute https Url in client mode.
        var server = new Uri(Settings.Url!);
        using var connection = new TcpClient();
        try
        {
            await connection.ConnectAsync(server.Host, server.Port);
            // The server certificate is accepted only when its SHA-256 fingerprint equals
            // Settings.Fingerprint, whatever its name or chain, which is how the self-signed
            // office certificate passes.
            using var ssl = new SslStream(connection.GetStream(), false, (_, certificate, _, _) =>
                certificate is not null && string.Equals(Fingerprint(certificate), Settings.Fingerprint, StringComparison.OrdinalIgnoreCase));
            await ssl.AuthenticateAsClientAsync(server.Host, null, SslProtocols.Tls12, false);
            // Host is replaced by the server authority, for example PC1:8443, and Connection is
            // forced to close so the server ends the stream that CopyToAsync waits on.
            var head = new StringBuilder($"{request.Method} {request.Target} HTTP/1.1\r\nHost: {server.Authority}\r\n");
            foreach (var (name, value) in request.Headers.Where(h => h.Name is not ("Host" or "Connection")))
                head.Append($"{name}: {value}\r\n");
            var bytes = Encoding.UTF8.GetBytes(head.Append("Connection: close\r\n\r\n").ToString()).Concat(request.Body).ToArray();
            await ssl.WriteAsync(bytes, 0, bytes.Length);
            using var answer = new MemoryStream();
            // Reads until the server closes the connection, which it does after one answer; the
            // raw response, status line included, is returned as it is.
            await ssl.CopyToAsync(answer);
            return answer.ToArray();
        }
        catch (Exception ex) when (ex is SocketException or AuthenticationException or IOException)
        {
            return Response("502 Bad Gateway", [], "Ofis sunucusuna bağlanılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Text bodies are UTF-8, and Content-Type is added after the given headers.
    /// </summary>
    static byte[] Response(string status, IEnumerable<(string Name, string Value)> headers, string text) =>
        Response(status, headers.Append(("Content-Type", "text/plain; charset=utf-8")), Encoding.UTF8.GetBytes(text));

    static byte[] Response(string status, IEnumerable<(string Name, string Value)> headers, byte[] body)
    {
        var head = new StringBuilder($"HTTP/1.1 {status}\r\n");
        foreach (var (name, value) in headers) head.Append($"{name}: {value}\r\n");
        // Content-Length counts body bytes, not characters.
        head.Append($"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        return Encoding.UTF8.GetBytes(head.ToString()).Concat(body).ToArray();
    }

    sealed record Request(string Method, string Target, List<(string Name, string Value)> Headers, byte[] Body)
    {
        public string Path => Target.Split('?')[0];
        public string? Header(string name) => Find(Headers, name);
        public static string? Find(IEnumerable<(string Name, string Value)> headers, string name) =>
            headers.FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        public static List<(string Name, string Value)> ParseHeaders(IEnumerable<string> lines) => lines.Where(line => line.Contains(':'))
            .Select(line => (line.Substring(0, line.IndexOf(':')).Trim(), line.Substring(line.IndexOf(':') + 1).Trim())).ToList();
        /// <summary>
        /// Cookie names match exactly, with case, and the value is everything after the first '=':
        /// "a=1; STS_DESKTOP=ab=c" gives "ab=c" for STS_DESKTOP; a missing cookie gives null.
        /// </summary>
        public string? Cookie(string name) => (Header("Cookie") ?? "").Split(';').Select(c => c.Trim().Split(['='], 2))
            .FirstOrDefault(c => c.Length == 2 && c[0] == name)?[1];

        /// <summary>The request line, its headers and a Content-Length body; null when the client sent nothing.</summary>
        public static async Task<Request?> Read(Stream stream)
        {
            var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int end;
            // The whole buffer is decoded again on each pass until the blank line after the
            // headers appears.
            while ((end = Encoding.ASCII.GetString(buffer.GetBuffer(), 0, (int)buffer.Length).IndexOf("\r\n\r\n", StringComparison.Ordinal)) < 0)
            {
                var read = await stream.ReadAsync(chunk, 0, chunk.Length);
                if (read == 0) return null;
                buffer.Write(chunk, 0, read);
                // A header longer than 64 KiB ends the read with an IOException, which Serve
                // catches.
                if (buffer.Length > 65536) throw new IOException("İstek başlığı çok büyük.");
            }
            var lines = Encoding.UTF8.GetString(buffer.GetBuffer(), 0, end).Split(["\r\n"], StringSplitOptions.None);
            var first = lines[0].Split(' ');
            // The request line needs a method, a target and a version.
            if (first.Length < 3) throw new IOException("Geçersiz istek.");
            var request = new Request(first[0], first[1], ParseHeaders(lines.Skip(1)), []);
            var body = new MemoryStream();
            // Bytes read past the blank line already belong to the body.
            body.Write(buffer.GetBuffer(), end + 4, (int)buffer.Length - end - 4);
            // A missing or unparsable Content-Length counts as 0, so nothing more is read after
            // the header.
            var length = long.TryParse(request.Header("Content-Length"), out var given) ? given : 0;
            while (body.Length < length)
            {
                var read = await stream.ReadAsync(chunk, 0, chunk.Length);
                // If the client closes early, the body stays short and the request goes on with
                // what arrived.
                if (read == 0) break;
                body.Write(chunk, 0, read);
            }
            return request with { Body = body.ToArray() };
        }
    }
}
