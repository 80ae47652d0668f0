// Stand-in for the licence service (register.license-service.example), which can't be reached
// here. A plain HTTP/1.1 listener on 127.0.0.1 (a free port) that always refuses: every request
// gets {"ok":false,"reason":"not_found"}, with 200 for /activate, /renew and /cancel-subscription
// and 404 for any other path. It records each request (method, path, content type, body) so tests
// can check what ManagedLicense sent. Point ManagedLicense at it with BRIROLIA_LICENSE_SERVICE=BaseUrl.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BriroLia.Stubs;

internal sealed class LicenseServer : IDisposable
{
    internal sealed record Request(string Method, string Path, string ContentType, string Body);

    private const string Refusal = "{\"ok\":false,\"reason\":\"not_found\"}";
    private static readonly string[] Endpoints = ["/activate", "/renew", "/cancel-subscription"];
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly List<Request> requests = [];

    public LicenseServer()
    {
        listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        _ = Task.Run(AcceptLoop);
    }

    public string BaseUrl { get; }

    public IReadOnlyList<Request> Requests { get { lock (requests) return requests.ToArray(); } }

    public void Dispose() => listener.Stop();

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; } // stopped
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var buffer = new List<byte>();
                var chunk = new byte[4096];
                int headerEnd;
                while ((headerEnd = IndexOfBlankLine(buffer)) < 0)
                {
                    int n = await stream.ReadAsync(chunk);
                    if (n == 0) return;
                    buffer.AddRange(chunk.AsSpan(0, n));
                }
                string[] lines = Encoding.ASCII.GetString(buffer.GetRange(0, headerEnd).ToArray()).Split("\r\n");
                string[] requestLine = lines[0].Split(' ');
                var headers = lines.Skip(1).Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
                // The body length comes only from the Content-Length header, so a body sent with
                // chunked transfer encoding, which HTTP/1.1 allows in its place, is recorded as
                // empty.
                int length = headers.TryGetValue("Content-Length", out var cl) ? int.Parse(cl) : 0;
                int bodyStart = headerEnd + 4;
                while (buffer.Count < bodyStart + length)
                {
                    int n = await stream.ReadAsync(chunk);
                    if (n == 0) return;
                    buffer.AddRange(chunk.AsSpan(0, n));
                }
                string path = requestLine[1];
                lock (requests)
                    requests.Add(new Request(requestLine[0], path, headers.GetValueOrDefault("Content-Type", ""),
                        Encoding.UTF8.GetString(buffer.GetRange(bodyStart, length).ToArray())));
                byte[] body = Encoding.UTF8.GetBytes(Refusal);
                string status = Endpoints.Contains(path) ? "200 OK" : "404 Not Found";
                // Each connection carries one request and is closed after the reply (Connection:
                // close), whereas an HTTP/1.1 server keeps a connection open for further requests
                // by default.
                byte[] head = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {status}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head);
                await stream.WriteAsync(body);
            }
            catch (IOException) { }
        }
    }

    private static int IndexOfBlankLine(List<byte> buffer)
    {
        for (int i = 0; i + 3 < buffer.Count; i++)
            if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n') return i;
        return -1;
    }
}
