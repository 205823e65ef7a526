// Stand-in for the proxy core (sing-box), for the tests only; built into the tests' output as
// core/sing-box. Started as `run -c <config> -D <dir>`, it reads the config the app wrote and
// serves the part the app uses: the Clash API at experimental.clash_api.external_controller (Bearer
// secret checked) with the config's groups and servers, and the mixed inbound as an HTTP proxy
// (CONNECT and plain) that goes out directly, or through HTTPS_PROXY / HTTP_PROXY when set, and
// counts the bytes. It prints log lines at the configured level. It refuses at start the shapes the
// current core has removed; routing rules, DNS and tun are otherwise ignored, and a log line says so. It does not speak any proxy protocol to the servers.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// Startup runs in order: arguments and config are read, refused shapes exit with 1, outbounds
// split into groups and servers, the mixed listener starts, and then the Clash API starts. The now
// table holds each group's current member; PUT sets it and the delay test follows it. A connection
// that reaches its copy loops sits in connections while they run, and the loops add to its own
// byte pair and to the totals GET /connections reports.
string[] levels = ["trace", "debug", "info", "warn", "error", "fatal"];
var minLevel = 2;
var configPath = args.SkipWhile(a => a != "-c").Skip(1).FirstOrDefault();
if (args.FirstOrDefault() != "run" || configPath is null)
{
    Console.Error.WriteLine("usage: sing-box run -c <config> [-D <dir>]");
    return 2;
}

JsonNode config;
try { config = JsonNode.Parse(File.ReadAllText(configPath))!; }
catch (Exception ex)
{
    Log("fatal", $"decode config at {configPath}: {ex.Message}");
    return 1;
}
minLevel = Array.IndexOf(levels, (string?)config["log"]?["level"] ?? "info");

// The shapes a current core has removed, and a rule set that no route.rule_set declares, stop it
// at start as they stop the real one.
var rules = config["route"]?["rules"]?.AsArray().Select(r => r!.AsObject()).ToList() ?? [];
var declared = (config["route"]?["rule_set"]?.AsArray() ?? []).Select(r => (string?)r!["tag"]).ToHashSet();
var refused = (config["outbounds"]?.AsArray() ?? []).Select(o => (string?)o!["type"])
    .Where(t => t is "block" or "dns").Select(t => $"outbound type {t} has been removed")
    .Concat(rules.SelectMany(r => r.Select(p => p.Key)).Where(k => k is "geosite" or "geoip")
        .Select(k => $"route rule item {k} has been removed"))
    .Concat((config["dns"]?["servers"]?.AsArray() ?? []).Where(d => d!["address"] is not null)
        .Select(d => $"dns server {d!["tag"]}: legacy address has been removed"))
    .Concat(rules.SelectMany(r => r["rule_set"]?.AsArray() ?? []).Select(t => (string)t!)
        .Where(t => !declared.Contains(t)).Select(t => $"rule-set not found: {t}"))
    .FirstOrDefault();
if (refused is not null)
{
    Log("fatal", $"decode config at {configPath}: {refused}");
    return 1;
}

// Groups and servers, by tag.
var groups = new Dictionary<string, (string Type, List<string> Members)>();
var servers = new Dictionary<string, (string Type, string Host, int Port)>();
var now = new ConcurrentDictionary<string, string>();
foreach (var o in config["outbounds"]?.AsArray() ?? [])
{
    var tag = (string)o!["tag"]!;
    var type = (string)o["type"]!;
    if (type is "selector" or "urltest" or "loadbalance")
    {
        var members = o["outbounds"]!.AsArray().Select(m => (string)m!).ToList();
        groups[tag] = (type, members);
        now[tag] = (string?)o["default"] ?? members.FirstOrDefault() ?? "";
    }
    else servers[tag] = (type, (string?)o["server"] ?? "", (int?)o["server_port"] ?? 0);
}
if (rules.Count > 0 || config["dns"] is not null ||
    config["inbounds"]!.AsArray().Any(i => (string?)i!["type"] == "tun"))
    Log("warn", "stand-in core: route rules, dns and tun inbound are read and ignored");

// The mixed inbound.
var mixed = config["inbounds"]!.AsArray().First(i => (string?)i!["type"] == "mixed")!;
var mixedEndpoint = new IPEndPoint(IPAddress.Parse((string?)mixed["listen"] ?? "127.0.0.1"), (int)mixed["listen_port"]!);
var listener = new TcpListener(mixedEndpoint);
try { listener.Start(); }
catch (SocketException ex)
{
    Log("fatal", $"start service: start inbound/mixed[{mixed["tag"]}]: listen tcp {mixedEndpoint}: {ex.Message}");
    return 1;
}
Log("info", $"inbound/mixed[{mixed["tag"]}]: tcp server started at {mixedEndpoint}");
long uploadTotal = 0, downloadTotal = 0, nextId = 0;
var connections = new ConcurrentDictionary<long, (string Host, TcpClient Client, TcpClient Upstream, long[] Bytes)>();
_ = AcceptAsync();

// The Clash API.
var api = config["experimental"]?["clash_api"];
var controller = ((string?)api?["external_controller"] ?? "127.0.0.1:9090").Split(':');
var secret = (string?)api?["secret"] ?? "";
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Parse(controller[0]), int.Parse(controller[1])));
var app = builder.Build();
app.Use(async (ctx, next) =>
{
    if (secret.Length > 0 && ctx.Request.Headers.Authorization != "Bearer " + secret)
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { message = "Unauthorized" });
        return;
    }
    Log("debug", $"clash-api: {ctx.Request.Method} {ctx.Request.Path}");
    await next();
});
// The real Clash API also gives each proxy fields such as history and udp; here a group has only
// name, type, now and all, and a server only name and type.
app.MapGet("/proxies", () => new
{
    proxies = groups.ToDictionary(g => g.Key, g => (object)new { name = g.Key, type = ApiType(g.Value.Type), now = now[g.Key], all = g.Value.Members })
        .Concat(servers.ToDictionary(s => s.Key, s => (object)new { name = s.Key, type = ApiType(s.Value.Type) }))
        .ToDictionary(p => p.Key, p => p.Value),
});
app.MapPut("/proxies/{group}", (string group, Selection body) =>
{
    var name = body.Name;
    if (!groups.TryGetValue(group, out var g) || g.Type != "selector") return Results.NotFound(new { message = "not a selector" });
    if (name is null || !g.Members.Contains(name)) return Results.BadRequest(new { message = "Selector update error: not found" });
    now[group] = name;
    Log("info", $"outbound/selector[{group}]: selected {name}");
    return Results.NoContent();
});
// The real endpoint times an HTTP request to the url query parameter through the outbound. This
// stub ignores url and times only a TCP connect to the server's address, so a server that accepts
// and at once closes still counts as alive.
app.MapGet("/proxies/{name}/delay", async (string name, int? timeout) =>
{
    // A group measures its current member.
    for (var hops = 0; groups.ContainsKey(name) && hops < 10; hops++) name = now[name];
    if (!servers.TryGetValue(name, out var s)) return Results.NotFound(new { message = "Resource not found" });
    using var probe = new TcpClient();
    var watch = Stopwatch.StartNew();
    try
    {
        using var cts = new CancellationTokenSource(timeout ?? 5000);
        await probe.ConnectAsync(s.Host, s.Port, cts.Token);
        return Results.Json(new { delay = Math.Max(1, (int)watch.ElapsedMilliseconds) });
    }
    catch (Exception ex)
    {
        Log("error", $"outbound/{s.Type}[{name}]: delay test: {ex.Message}");
        return Results.Json(new { message = "Timeout" }, statusCode: 504);
    }
});
app.MapGet("/connections", () => new
{
    uploadTotal = Interlocked.Read(ref uploadTotal),
    downloadTotal = Interlocked.Read(ref downloadTotal),
    connections = connections.Select(c => new { id = c.Key.ToString(), metadata = new { host = c.Value.Host }, upload = c.Value.Bytes[0], download = c.Value.Bytes[1] }),
});
app.MapDelete("/connections", () =>
{
    foreach (var c in connections.Values) { c.Client.Dispose(); c.Upstream.Dispose(); }
    Log("info", $"clash-api: closed {connections.Count} connection(s)");
    return Results.NoContent();
});
try { await app.StartAsync(); }
catch (IOException ex)
{
    Log("fatal", $"start service: start clash-api: {ex.Message}");
    return 1;
}
Log("info", "sing-box started");
await app.WaitForShutdownAsync();
return 0;

void Log(string level, string text)
{
    if (Array.IndexOf(levels, level) < Math.Max(0, minLevel)) return;
    Console.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {level.ToUpperInvariant()} {text}");
}

static string ApiType(string type) => type switch
{
    "urltest" => "URLTest",
    "loadbalance" => "LoadBalance",
    _ => char.ToUpperInvariant(type[0]) + type[1..],
};

async Task AcceptAsync()
{
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = ProxyAsync(client);
    }
}

// One client of the mixed port: CONNECT host:port, or a plain request in absolute form.
async Task ProxyAsync(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    var head = await ReadHeadAsync(stream);
    // The real mixed inbound also takes SOCKS4 and SOCKS5 on this port. Here a first line without
    // three space-separated parts just closes the connection, so a SOCKS client gets no answer.
    var line = head.Split("\r\n")[0].Split(' ');
    if (line.Length < 3) return;
    var connect = line[0] == "CONNECT";
    var target = connect ? new Uri("https://" + line[1]) : new Uri(line[1]);
    using var upstream = new TcpClient();
    try
    {
        Log("info", $"inbound/mixed[{mixed["tag"]}]: inbound connection to {target.Authority}");
        var proxy = HttpClient.DefaultProxy.IsBypassed(target) ? null : HttpClient.DefaultProxy.GetProxy(target);
        await upstream.ConnectAsync(proxy?.Host ?? target.Host, proxy?.Port ?? target.Port);
        var up = upstream.GetStream();
        if (connect && proxy is not null)
        {
            await up.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT {line[1]} HTTP/1.1\r\nHost: {line[1]}\r\n\r\n"));
            var answer = await ReadHeadAsync(up);
            if (!answer.StartsWith("HTTP/1.1 200") && !answer.StartsWith("HTTP/1.0 200"))
                throw new IOException("upstream proxy refused: " + answer.Split("\r\n")[0]);
        }
        if (connect) await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
        // Direct plain requests go out in origin form; through a proxy they stay as they are.
        else await up.WriteAsync(Encoding.ASCII.GetBytes(proxy is null
            ? $"{line[0]} {target.PathAndQuery} {line[2]}{head[head.IndexOf("\r\n")..]}" : head));
        var id = Interlocked.Increment(ref nextId);
        var bytes = new long[2];
        connections[id] = (target.Authority, client, upstream, bytes);
        try { await Task.WhenAny(CopyAsync(stream, up, bytes, 0), CopyAsync(up, stream, bytes, 1)); }
        finally { connections.TryRemove(id, out var __); }
    }
    catch (Exception ex)
    {
        Log("error", $"outbound/direct: {target.Authority}: {ex.Message}");
        try { await stream.WriteAsync("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"u8.ToArray()); } catch { }
    }
}

async Task CopyAsync(Stream from, Stream to, long[] bytes, int direction)
{
    var buffer = new byte[16384];
    try
    {
        int n;
        while ((n = await from.ReadAsync(buffer)) > 0)
        {
            await to.WriteAsync(buffer.AsMemory(0, n));
            Interlocked.Add(ref bytes[direction], n);
            if (direction == 0) Interlocked.Add(ref uploadTotal, n);
            else Interlocked.Add(ref downloadTotal, n);
        }
    }
    catch (Exception) { }   // closed by either side or by DELETE /connections
}

static async Task<string> ReadHeadAsync(Stream stream)
{
    var head = new StringBuilder();
    var b = new byte[1];
    while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(b) == 1) head.Append((char)b[0]);
    return head.ToString();
}

record Selection(string? Name);
