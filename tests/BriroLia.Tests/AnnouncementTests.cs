/*
 * Tests the announcement feed fetcher and its dismissal filter. Each fetch test points
 * AnnouncementService at an address through the feed-URL environment variable, then clears the
 * variable in a finally block so that later fetches see no address. A FeedServer on the loopback
 * address serves a fixed body, so a test can tell a rejected body apart from a failed connection.
 * The class shares the "LicenseStore" collection because it checks the licence store's applied
 * grants, which are static state shared with the licensing tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BriroLia.Features.Announcements;
using BriroLia.NativeCore;

namespace BriroLia.Tests;

[Collection("LicenseStore")]
public class AnnouncementTests
{
    /// <summary>
    /// Standard base64 with the '=' padding trimmed and '+' and '/' swapped for '-' and '_', which
    /// is the URL-safe form of a token segment. For example, 4 bytes encode to 8 characters, and
    /// trimming the two '=' leaves 6.
    /// </summary>
    private static string Base64Url(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public async Task AFeedThatIsNotSignedIsIgnored()
    {
        // The feed carries an ext grant that runs a week ahead, so the check at the end that no
        // applied grants were stored shows that neither served form took effect.
        string feed = JsonSerializer.Serialize(new
        {
            schema = 1,
            ext = new[] { new { id = "grant-1", until = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds() } },
            messages = new[] { new { id = "m1", title = "Hello", body = "News" } },
        });
        // The feed as plain JSON, and in the token form with a signature that doesn't verify.
        string forged = Base64Url("{\"alg\":\"EdDSA\"}") + "." + Base64Url(feed) + "." + Base64Url(new string('x', 64));

        foreach (string served in new[] { feed, forged })
        {
            // Each pass gets its own server on a fresh port, and the using statement disposes it
            // before the next pass starts.
            using var server = new FeedServer(served);
            Environment.SetEnvironmentVariable(AnnouncementService.FeedUrlVariable, server.Url);
            try
            {
                Assert.Null(await AnnouncementService.FetchVerifiedFeedAsync());
                // Served shows the request reached the host, so the null result comes from
                // rejecting the body rather than from a failed connection.
                Assert.True(server.Served);
            }
            finally { Environment.SetEnvironmentVariable(AnnouncementService.FeedUrlVariable, null); }
        }
        Assert.Null(LicenseStore.Read(StoreKey.AppliedGrants));
    }

    [Fact]
    public async Task NoAddressOrNoServerIsSilent()
    {
        // With the variable unset, the fetch returns null.
        Assert.Null(await AnnouncementService.FetchVerifiedFeedAsync());
        // No listener is bound to this port, so the connection fails, and the fetch must still
        // return null without throwing.
        Environment.SetEnvironmentVariable(AnnouncementService.FeedUrlVariable, $"http://127.0.0.1:{FreePort()}/feed");
        try { Assert.Null(await AnnouncementService.FetchVerifiedFeedAsync()); }
        finally { Environment.SetEnvironmentVariable(AnnouncementService.FeedUrlVariable, null); }
    }

    [Fact]
    public void OnlyMessagesNotDismissedAreShown()
    {
        var feed = new AnnouncementFeed
        {
            Messages = { new() { Id = "a" }, new() { Id = "b" }, new() { Id = "" }, new() { Id = "c" } },
        };
        // "b" is dropped as an exact match. "B" removes nothing, so the match is case-sensitive.
        // The message with an empty id is dropped. "old" matches nothing. The result is a, c, in
        // feed order.
        Assert.Equal(new[] { "a", "c" }, AnnouncementService.Undismissed(feed, new[] { "b", "B", "old" }).Select(m => m.Id));
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS pick a free port. Stopping the listener releases the port so
        // the caller can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A feed host on 127.0.0.1 that serves one fixed body to every GET.</summary>
    private sealed class FeedServer : IDisposable
    {
        private readonly HttpListener listener = new();
        public string Url { get; }
        public bool Served { get; private set; }

        public FeedServer(string body)
        {
            // HttpListener prefixes must end in '/'.
            Url = $"http://127.0.0.1:{FreePort()}/feed/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background loop answers each request until Close makes GetContextAsync throw; the
            // catch then ends the loop.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes);
                    context.Response.Close();
                    Served = true;
                }
            });
        }

        public void Dispose() => listener.Close();
    }
}
