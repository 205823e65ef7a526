// Stand-in for the remote servers the app talks to (the account API, the Firebase token
// endpoints, the vendor API, the update host, the trace page and custom profile hosts), for the
// tests only. Kestrel on loopback: HTTPS with the test certificate in stubs/tls, reached through a
// CONNECT proxy that tunnels every host:443 to it, so the app's own URLs stay as they are; plain
// HTTP serves custom profiles. Its state is real: codes are made per email and put in a mailbox,
// tokens rotate and can be revoked, and nothing is paid until a test marks it paid.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace StandIn.Servers;

/// <summary>The remote servers, started in-process by the tests.</summary>
public sealed class RemoteServers : IAsyncDisposable
{
    private sealed class Account(string email, string uid)
    {
        public string Email { get; } = email;
        public string Uid { get; } = uid;
        public bool Paid { get; set; }
    }

    private sealed record Checkout(string Uid, bool Paid);

    private readonly object _gate = new();
    private readonly Dictionary<string, string> _mailbox = new();            // email -> last code sent
    private readonly Dictionary<string, Account> _accounts = new();          // uid -> account
    private readonly Dictionary<string, string> _customTokens = new();       // token -> uid
    private readonly Dictionary<string, string> _refreshTokens = new();      // token -> uid
    private readonly Dictionary<string, string> _idTokens = new();           // token -> uid
    private readonly Dictionary<string, Checkout> _checkouts = new();        // session id -> checkout
    private readonly Dictionary<string, string> _profiles = new();           // id -> body
    private readonly List<(string Title, string Config)> _free = new();
    private readonly List<TcpListener> _listeners = new();
    private readonly List<TcpClient> _tunnels = new();
    private readonly TcpListener _connectProxy = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private WebApplication _app = null!;
    private int _httpsPort;
    private string _premiumConfig = "";
    private bool _offline;

    /// <summary>Port of the CONNECT proxy: the HTTPS_PROXY the app's requests go through.</summary>
    public int ProxyPort => ((IPEndPoint)_connectProxy.LocalEndpoint).Port;

    /// <summary>Port of the plain HTTP host that serves custom profiles.</summary>
    public int HttpPort { get; private set; }

    /// <summary>While true the proxy refuses every tunnel, and going offline closes the open ones,
    /// as when the internet is unreachable.</summary>
    public bool Offline
    {
        get => _offline;
        set
        {
            _offline = value;
            if (value) lock (_gate) _tunnels.ForEach(t => t.Dispose());
        }
    }

    /// <summary>How long every answer waits before it is made, as on a slow network.</summary>
    public TimeSpan Delay { get; set; }

    /// <summary>The update manifest; null answers 404.</summary>
    public string? Manifest { get; set; }

    public IReadOnlyList<string> FreeTitles { get { lock (_gate) return _free.Select(f => f.Title).ToList(); } }

    public static async Task<RemoteServers> StartAsync(string tlsDir)
    {
        var s = new RemoteServers();
        var cert = X509Certificate2.CreateFromPemFile(Path.Combine(tlsDir, "server.pem"), Path.Combine(tlsDir, "server.key"));
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, 0, o => o.UseHttps(cert));
            k.Listen(IPAddress.Loopback, 0, o => o.Protocols = HttpProtocols.Http1);
        });
        s._app = builder.Build();
        s.Map(s._app);
        await s._app.StartAsync();
        foreach (var url in s._app.Urls)
        {
            var port = new Uri(url).Port;
            if (url.StartsWith("https")) s._httpsPort = port; else s.HttpPort = port;
        }
        s._connectProxy.Start();
        _ = s.AcceptTunnelsAsync();
        s._premiumConfig = s.Config(2);
        s.SetFreeProfiles("Europe", "Asia");
        return s;
    }

    // ---- what the tests do themselves ----

    /// <summary>The last code mailed to an address, or null.</summary>
    public string? LastCode(string email)
    {
        lock (_gate) return _mailbox.GetValueOrDefault(email.Trim().ToLowerInvariant());
    }

    /// <summary>Marks an account's subscription paid or unpaid.</summary>
    public void SetPaid(string email, bool paid)
    {
        lock (_gate) AccountByEmail(email)!.Paid = paid;
    }

    /// <summary>Completes a checkout session as the payment provider would: the session is paid
    /// and its account's subscription active.</summary>
    public void MarkCheckoutPaid(string sessionId)
    {
        lock (_gate)
        {
            var c = _checkouts[sessionId];
            _checkouts[sessionId] = c with { Paid = true };
            _accounts[c.Uid].Paid = true;
        }
    }

    /// <summary>Revokes every token of an account, as a sign-in elsewhere does.</summary>
    public void RevokeTokens(string email)
    {
        lock (_gate) Revoke(AccountByEmail(email)!.Uid);
    }

    public bool AccountExists(string email)
    {
        lock (_gate) return AccountByEmail(email) is not null;
    }

    /// <summary>A config whose servers are loopback listeners opened for it; dead servers point at
    /// ports nothing listens on.</summary>
    public string Config(int liveServers, int deadServers = 0)
    {
        var tags = new JsonArray();
        var outbounds = new JsonArray { new JsonObject { ["type"] = "selector", ["tag"] = "proxy", ["outbounds"] = tags } };
        for (var i = 0; i < liveServers + deadServers; i++)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            if (i < liveServers)
            {
                lock (_gate) _listeners.Add(listener);
                _ = AcceptAndCloseAsync(listener);
            }
            else listener.Stop();
            var tag = (i < liveServers ? "server-" : "dead-") + port;
            tags.Add(tag);
            outbounds.Add(new JsonObject
            {
                ["type"] = "shadowsocks", ["tag"] = tag, ["server"] = "127.0.0.1", ["server_port"] = port,
                ["method"] = "aes-128-gcm", ["password"] = Token(),
            });
        }
        return new JsonObject { ["outbounds"] = outbounds }.ToJsonString();
    }

    /// <summary>Serves a body at a new plain HTTP address and returns it.</summary>
    public string ServeProfile(string body)
    {
        var id = Token();
        lock (_gate) _profiles[id] = body;
        return $"http://127.0.0.1:{HttpPort}/profiles/{id}";
    }

    public void SetFreeProfiles(params string[] titles)
    {
        var list = titles.Select(t => (t, Config(2))).ToList();
        lock (_gate)
        {
            _free.Clear();
            _free.AddRange(list);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _connectProxy.Stop();
        lock (_gate) _listeners.ForEach(l => l.Stop());
        await _app.DisposeAsync();
    }

    // ---- the endpoints ----

    private void Map(WebApplication app)
    {
        const string account = "awsapi.solnera.com", vendor = "api.vendor.example";
        app.Use(async (ctx, next) =>
        {
            await Task.Delay(Delay);
            await next(ctx);
        });
        app.MapPost("/auth/send-otp", (OtpRequest r) =>
        {
            var email = r.Email?.Trim().ToLowerInvariant() ?? "";
            if (!email.Contains('@')) return Fail(400, "A valid email is required.");
            lock (_gate) _mailbox[email] = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            return Ok(null, "Code sent.");
        }).RequireHost(account);

        app.MapPost("/auth/verify-otp", (OtpRequest r) =>
        {
            var email = r.Email?.Trim().ToLowerInvariant() ?? "";
            lock (_gate)
            {
                if (r.Code is null || _mailbox.GetValueOrDefault(email) != r.Code)
                    return Fail(400, "The code is wrong or has expired.");
                _mailbox.Remove(email);
                var acc = AccountByEmail(email);
                if (acc is null) _accounts[(acc = new Account(email, Token())).Uid] = acc;
                var customToken = Token();
                _customTokens[customToken] = acc.Uid;
                return Ok(new { customToken });
            }
        }).RequireHost(account);

        app.MapDelete("/users/me", (HttpRequest req) =>
        {
            lock (_gate)
            {
                if (Caller(req) is not { } uid) return Fail(401, "Not signed in.");
                Revoke(uid);
                _accounts.Remove(uid);
                return Ok(null, "Account deleted.");
            }
        }).RequireHost(account);

        // Unlike the real Identity Toolkit endpoint, no API key query parameter is checked, and
        // the custom token is a random hex string issued by verify-otp rather than a signed JWT.
        app.MapPost("/v1/accounts:signInWithCustomToken", (CustomTokenRequest r) =>
        {
            lock (_gate)
            {
                if (r.Token is null || !_customTokens.Remove(r.Token, out var uid) || !_accounts.ContainsKey(uid))
                    return FirebaseError("INVALID_CUSTOM_TOKEN");
                var (id, refresh) = Issue(uid);
                return Results.Json(new { idToken = id, refreshToken = refresh, expiresIn = "3600", localId = uid });
            }
        }).RequireHost("identitytoolkit.googleapis.com");

        // Unlike the real Secure Token endpoint, no API key is checked. Each refresh also removes
        // the old refresh token and returns a new one, so a refresh token works once here, while
        // Firebase's stay valid until revoked. The answer also lacks token_type and project_id.
        app.MapPost("/v1/token", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            lock (_gate)
            {
                if (form["grant_type"] != "refresh_token" || !_refreshTokens.Remove(form["refresh_token"].ToString(), out var uid))
                    return FirebaseError("INVALID_REFRESH_TOKEN");
                var (id, refresh) = Issue(uid);
                return Results.Json(new { id_token = id, refresh_token = refresh, expires_in = "3600", user_id = uid });
            }
        }).RequireHost("securetoken.googleapis.com");

        app.MapGet("/subscriptions/status", (HttpRequest req) =>
        {
            lock (_gate)
            {
                if (Caller(req) is not { } uid) return Fail(401, "Not signed in.");
                var paid = _accounts[uid].Paid;
                return Ok(new { active = paid, tier = paid ? "premium" : "free" });
            }
        }).RequireHost(vendor);

        app.MapPost("/stripe/premium/checkout", (HttpRequest req) =>
        {
            lock (_gate)
            {
                if (Caller(req) is not { } uid) return Fail(401, "Not signed in.");
                var sessionId = "cs_" + Token();
                _checkouts[sessionId] = new Checkout(uid, false);
                return Ok(new { url = "https://checkout.vendor.example/pay/" + sessionId, sessionId });
            }
        }).RequireHost(vendor);

        app.MapPost("/stripe/premium/verify", (HttpRequest req, VerifyRequest r) =>
        {
            lock (_gate)
            {
                if (Caller(req) is not { } uid) return Fail(401, "Not signed in.");
                if (r.SessionId is null || !_checkouts.TryGetValue(r.SessionId, out var c) || c.Uid != uid)
                    return Fail(404, "No such checkout session.");
                return Ok(new { paid = c.Paid });
            }
        }).RequireHost(vendor);

        app.MapGet("/configs/free", () =>
        {
            lock (_gate) return Ok(new { profiles = _free.Select(f => new { title = f.Title, config = JsonDocument.Parse(f.Config).RootElement }) });
        }).RequireHost(vendor);

        app.MapGet("/configs/premium", (HttpRequest req) =>
        {
            lock (_gate)
            {
                if (Caller(req) is not { } uid) return Fail(401, "Not signed in.");
                if (!_accounts[uid].Paid) return Fail(403, "An active premium subscription is required.");
                return Ok(new { config = JsonDocument.Parse(_premiumConfig).RootElement });
            }
        }).RequireHost(vendor);

        app.MapGet("/meldarel-windows-latest.json", () =>
            Manifest is { } m ? Results.Text(m, "application/json") : Results.NotFound()).RequireHost("dl.vendor.example");

        // Cloudflare's page also lists fields such as fl, colo, http and warp, and puts the
        // caller's country in loc. Here loc is always ZZ and tls always TLSv1.3, and a request
        // through the CONNECT tunnel shows the loopback address as ip.
        app.MapGet("/cdn-cgi/trace", (HttpContext ctx) =>
            Results.Text($"h=www.cloudflare.com\nip={ctx.Connection.RemoteIpAddress}\nts={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}\n" +
                         $"visit_scheme=https\nuag={ctx.Request.Headers.UserAgent}\nloc=ZZ\ntls=TLSv1.3\n")).RequireHost("www.cloudflare.com");

        app.MapGet("/profiles/{id}", (string id) =>
        {
            lock (_gate) return _profiles.TryGetValue(id, out var body) ? Results.Text(body) : Results.NotFound();
        });
    }

    private sealed record OtpRequest(string? Email, string? Code, string? App);
    private sealed record CustomTokenRequest(string? Token, bool ReturnSecureToken);
    private sealed record VerifyRequest(string? SessionId);

    private static IResult Ok(object? data, string? message = null) => Results.Json(new { success = true, data, message });

    private static IResult Fail(int code, string message) =>
        Results.Json(new { success = false, message, code }, statusCode: code);

    private static IResult FirebaseError(string message) =>
        Results.Json(new { error = new { code = 400, message } }, statusCode: 400);

    private Account? AccountByEmail(string email) =>
        _accounts.Values.FirstOrDefault(a => a.Email == email.Trim().ToLowerInvariant());

    /// <summary>The account of a request's Bearer id token, or null.</summary>
    private string? Caller(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ") && _idTokens.TryGetValue(auth[7..], out var uid) && _accounts.ContainsKey(uid) ? uid : null;
    }

    /// <summary>A new id token (JWT-shaped, its payload naming the account) and refresh token.</summary>
    private (string Id, string Refresh) Issue(string uid)
    {
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Real Firebase id tokens are RS256-signed JWTs. This one has alg none and a random third
        // part, and it is accepted only because it is a key in _idTokens.
        var id = $"{B64("{\"alg\":\"none\"}")}.{B64(JsonSerializer.Serialize(new { user_id = uid, sub = uid }))}.{Token()}";
        var refresh = Token();
        _idTokens[id] = uid;
        _refreshTokens[refresh] = uid;
        return (id, refresh);
    }

    private void Revoke(string uid)
    {
        foreach (var d in new[] { _idTokens, _refreshTokens, _customTokens })
            foreach (var key in d.Where(p => p.Value == uid).Select(p => p.Key).ToList()) d.Remove(key);
    }

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    // ---- sockets ----

    private static async Task AcceptAndCloseAsync(TcpListener listener)
    {
        try { while (true) (await listener.AcceptTcpClientAsync()).Dispose(); }
        catch (Exception) { }   // stopped
    }

    private async Task AcceptTunnelsAsync()
    {
        try
        {
            while (true)
            {
                var client = await _connectProxy.AcceptTcpClientAsync(_stop.Token);
                _ = TunnelAsync(client);
            }
        }
        catch (Exception) { }   // stopped
    }

    /// <summary>Answers one CONNECT: a tunnel to the HTTPS host for any name on port 443.</summary>
    private async Task TunnelAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var head = await ReadHeadAsync(stream);
            var parts = head.Split(' ');
            if (Offline || parts.Length < 2 || parts[0] != "CONNECT" || !parts[1].EndsWith(":443"))
            {
                await stream.WriteAsync("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
                return;
            }
            using var upstream = new TcpClient();
            await upstream.ConnectAsync(IPAddress.Loopback, _httpsPort);
            await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
            var up = upstream.GetStream();
            lock (_gate) _tunnels.Add(client);
            try { await Task.WhenAny(stream.CopyToAsync(up), up.CopyToAsync(stream)); }
            finally { lock (_gate) _tunnels.Remove(client); }
        }
    }

    private static async Task<string> ReadHeadAsync(NetworkStream stream)
    {
        var head = new StringBuilder();
        var b = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(b) == 1) head.Append((char)b[0]);
        return head.ToString();
    }
}
