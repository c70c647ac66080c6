// Plain stand-in for the platform (session service, matchmaker, token mint, uplink peer, player relay)
// used to run the SDK's example by hand. Not the real platform.
// It speaks only the wire protocol the SDK speaks (see the README); it does not use the SDK.

using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// ---- Command line ----
int port = 0, capacity = 4;
string key = "", game = "";
string? admission = null; bool authorityOn = false;
try
{
    for (int i = 0; i < args.Length; i++)
    {
        string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
        switch (args[i])
        {
            case "--port": port = int.Parse(Value(), CultureInfo.InvariantCulture); break;
            case "--key": key = Value(); break;
            case "--game": game = Value().TrimEnd('/'); break;
            case "--admission": admission = Value(); break;
            case "--authority": authorityOn = true; break;
            case "--capacity": capacity = int.Parse(Value(), CultureInfo.InvariantCulture); break;
            default: throw new ArgumentException($"unknown option {args[i]}");
        }
    }
    if (port <= 0 || key.Length == 0) throw new ArgumentException("--port and --key are required");
}
catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
{
    Console.Error.WriteLine($"error: {ex.Message}");
    Console.Error.WriteLine("usage: --port N --key K [--game http://127.0.0.1:5080] [--admission push] [--authority] [--capacity N]");
    return 2;
}

// ---- State (all guarded by gate) ----
var gate = new object();
var sessions = new Dictionary<string, string>();      // session token -> player id
var playerTokens = new Dictionary<string, string>();  // player id -> newest session token
var uplinkTokens = new HashSet<string>();             // tokens handed out in uplink_hello_ack
var reservations = new Dictionary<string, Reservation>();
var offers = new Dictionary<string, Offer>();         // ticket_offer frames the person sent
var rows = new Dictionary<(string Project, string Entity, string Id), JsonObject>();
var subs = new HashSet<(string ClientKey, string Entity)>();
var players = new Dictionary<string, ClientWebSocket>();
long revision = 0;
string epoch = "epoch-" + Rand(4), retrySession = "retry-" + Rand(8);
Link? uplink = null;
var quit = new CancellationTokenSource();

// ---- Web host: 127.0.0.1 only, quiet logging ----
var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
var app = builder.Build();
app.UseWebSockets();

// Session service: valid only for a token issued to that player.
app.MapPost("/v1/sessions/verify", async (HttpContext c) =>
{
    if (!Authorized(c, keyOnly: false)) return Json(401, new() { ["error"] = "unauthorized" });
    if (await ReadBody(c) is not { } body) return Json(400, new() { ["error"] = "bad json" });
    string player = Str(body, "player_id") ?? "", token = Str(body, "token") ?? "";
    bool valid;
    lock (gate) valid = sessions.TryGetValue(token, out var owner) && owner == player;
    Out($"http verify {player} -> valid={valid}");
    return Json(200, new() { ["valid"] = valid });
});

// Matchmaker: a reservation is consumed once, by its own player.
app.MapPost("/v1/matchmaking/reservations:consume", async (HttpContext c) =>
{
    if (!Authorized(c, keyOnly: false)) return Json(401, new() { ["error"] = "unauthorized" });
    if (await ReadBody(c) is not { } body) return Json(400, new() { ["error"] = "bad json" });
    string token = Str(body, "reservation_token") ?? "", player = Str(body, "player_id") ?? "";
    (int Status, string Error, string Code, string? Room) r;
    lock (gate)
    {
        if (!reservations.TryGetValue(token, out var res)) r = (404, "unknown reservation", "reservation_invalid", null);
        else if (res.Used) r = (409, "reservation already used", "reservation_used", null);
        else if (res.Player != player) r = (403, "reservation belongs to another player", "reservation_player_mismatch", null);
        else { res.Used = true; r = (200, "", "", res.Room); }
    }
    Out($"http consume {token} by {player} -> {r.Status} {r.Code}{r.Room}");
    return r.Status == 200
        ? Json(200, new() { ["room_name"] = r.Room })
        : Json(r.Status, new() { ["error"] = r.Error, ["error_code"] = r.Code });
});

// Token mint: only the shared secret may ask.
app.MapPost("/internal/platform-services/mint-token", (HttpContext c) =>
{
    if (!Authorized(c, keyOnly: true)) { Out("http mint-token -> 401"); return Json(401, new() { ["error"] = "unauthorized" }); }
    var exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
    Out($"http mint-token -> 200 exp={exp}");
    return Json(200, new() { ["token"] = "mint-" + Rand(16), ["exp"] = exp });
});

// Uplink, dial-in mode: the game connects here with the shared key.
app.Map("/uplink", async (HttpContext c) =>
{
    if (!Authorized(c, keyOnly: true)) { Out("uplink dial-in refused (bad key)"); c.Response.StatusCode = 401; return; }
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    using var ws = await c.WebSockets.AcceptWebSocketAsync();
    Out("uplink dial-in accepted");
    await RunUplinkAsync(new Link(ws, dialIn: true));
});

await app.StartAsync();
Out($"platform stand-in on http://127.0.0.1:{port} (type help)");

// Read typed commands until end of input or Ctrl+C.
var input = Task.Run(async () =>
{
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        try { await CommandAsync(line.Trim()); }
        catch (Exception ex) { Out($"error: {ex.Message}"); }
    }
});
await Task.WhenAny(input, Task.Delay(Timeout.Infinite, app.Lifetime.ApplicationStopping));
quit.Cancel();
await app.StopAsync();
Out("bye");
return 0;

// ---- Typed commands ----
async Task CommandAsync(string line)
{
    if (line.Length == 0) return;
    if (line.StartsWith('{')) { await SendTypedFrameAsync(line); return; }
    var a = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    switch (a[0])
    {
        case "help":
            Out("commands: token <playerId> | reserve <playerId> <roomName> | dial [<project> <env>]");
            Out("          join <playerId> [displayName] [reservationToken] | say <playerId> <text> | drop <playerId>");
            Out("          {json} sends that frame on the current uplink | help");
            break;
        case "token" when a.Length == 2:
            Out($"token {a[1]} {IssueToken(a[1])}");
            break;
        case "reserve" when a.Length == 3:
            var rt = "res-" + Rand(12);
            lock (gate) reservations[rt] = new Reservation(a[1], a[2]);
            Out($"reservation {rt} for {a[1]} in {a[2]}");
            break;
        case "dial" when a.Length is 1 or 3:
            await DialAsync(a.Length == 3 ? $"?project={Uri.EscapeDataString(a[1])}&env={Uri.EscapeDataString(a[2])}" : "");
            break;
        case "join" when a.Length >= 2:
            var j = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (j.Length > 4) { Out("usage: join <playerId> [displayName] [reservationToken]"); break; }
            await JoinAsync(j[1], j.Length > 2 ? j[2] : j[1], j.Length > 3 ? j[3] : null);
            break;
        case "say" when a.Length == 3:
            ClientWebSocket? ws;
            lock (gate) players.TryGetValue(a[1], out ws);
            if (ws == null) { Out($"player {a[1]} is not joined"); break; }
            Out($"player {a[1]} -> {a[2]}");
            await ws.SendAsync(Encoding.UTF8.GetBytes(a[2]), WebSocketMessageType.Text, true, quit.Token);
            break;
        case "drop" when a.Length == 2:
            lock (gate) players.TryGetValue(a[1], out ws);
            if (ws == null) { Out($"player {a[1]} is not joined"); break; }
            // The read loop prints the close once the game answers it.
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "dropped", quit.Token);
            break;
        default:
            Out("unknown or incomplete command; type help");
            break;
    }
}

// Sends a frame the person typed, remembering ticket offers for later join checks.
async Task SendTypedFrameAsync(string line)
{
    JsonObject? f;
    try { f = JsonNode.Parse(line) as JsonObject; } catch (JsonException) { f = null; }
    if (f == null) { Out("not a JSON object; not sent"); return; }
    Link? link;
    lock (gate) link = uplink;
    if (link == null) { Out("no uplink yet: type dial, or start the game in dial-in mode"); return; }
    if (Str(f, "type") == "ticket_offer" && Str(f, "reservation_token") is { } rt)
        lock (gate) offers[rt] = new Offer(Str(f, "player_id"), Str(f, "room_name"));
    Out($"uplink -> {line}");
    await link.SendAsync(line, quit.Token);
}

// Listener mode: the stand-in dials the game's /uplink with the shared key.
async Task DialAsync(string query)
{
    var url = WsBase() + "/uplink" + query;
    var ws = new ClientWebSocket();
    ws.Options.SetRequestHeader("Authorization", "Bearer " + key);
    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
    try { await ws.ConnectAsync(new Uri(url), timeout.Token); } catch { ws.Dispose(); throw; }
    Out($"uplink dialed {url}");
    _ = RunUplinkAsync(new Link(ws, dialIn: false));
}

// Player relay: connect to the game's "/" and send the handshake.
async Task JoinAsync(string pid, string displayName, string? reservationToken)
{
    lock (gate)
        if (players.ContainsKey(pid)) { Out($"player {pid} is already joined; drop it first"); return; }
    var ws = new ClientWebSocket();
    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
    try { await ws.ConnectAsync(new Uri(WsBase() + "/"), timeout.Token); } catch { ws.Dispose(); throw; }
    lock (gate) players[pid] = ws;
    var hello = new JsonObject { ["playerId"] = pid, ["displayName"] = displayName, ["token"] = TokenFor(pid) };
    if (reservationToken != null) hello["reservationToken"] = reservationToken;
    var text = hello.ToJsonString();
    Out($"player {pid} -> {text}");
    await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, quit.Token);
    _ = Task.Run(async () =>
    {
        try
        {
            while (await ReadAsync(ws) is { } m)
                Out($"player {pid} <- {Show(m)}");
            Out($"player {pid} closed {(int?)ws.CloseStatus} {ws.CloseStatusDescription}");
        }
        catch (Exception ex) when (!quit.IsCancellationRequested) { Out($"player {pid} lost: {ex.Message}"); }
        catch (Exception) { } // shutting down
        lock (gate) if (players.TryGetValue(pid, out var cur) && cur == ws) players.Remove(pid);
        await FinishClose(ws);
        ws.Dispose();
    });
}

// ---- Uplink ----
async Task RunUplinkAsync(Link link)
{
    Link? old;
    lock (gate) { old = uplink; uplink = link; }
    if (old != null) { Out("older uplink replaced"); _ = FinishClose(old.Ws, "replaced"); }
    try
    {
        while (await ReadAsync(link.Ws) is { } m)
        {
            Out($"uplink <- {Show(m)}");
            if (m.Type != WebSocketMessageType.Text) continue;
            try { await HandleFrameAsync(link, Encoding.UTF8.GetString(m.Data)); }
            catch (Exception ex) { Out($"error handling frame: {ex.Message}"); }
        }
        Out($"uplink closed {(int?)link.Ws.CloseStatus} {link.Ws.CloseStatusDescription}");
    }
    catch (Exception ex) when (!quit.IsCancellationRequested) { Out($"uplink lost: {ex.Message}"); }
    catch (Exception) { } // shutting down
    lock (gate) if (uplink == link) uplink = null;
    await FinishClose(link.Ws);
}

// Answers the frames that need a platform answer; the rest are only printed.
async Task HandleFrameAsync(Link link, string text)
{
    if (JsonNode.Parse(text) is not JsonObject f) return;
    switch (Str(f, "type"))
    {
        case "uplink_hello" when link.DialIn:
            var token = "uplink-" + Rand(16);
            lock (gate) uplinkTokens.Add(token);
            await SendAsync(link, new JsonObject
            {
                ["type"] = "uplink_hello_ack",
                ["session_token"] = token,
                ["expires_in"] = 3600,
                ["room_config"] = new JsonObject { ["capacity"] = capacity },
                ["admission"] = admission,
                ["authority"] = authorityOn
                    ? new JsonObject { ["enabled"] = true, ["epoch"] = epoch, ["retry_session"] = retrySession, ["retry_window_ms"] = 30000 }
                    : new JsonObject { ["enabled"] = false, ["reason"] = "not_configured" },
            });
            break;
        case "ticket_result":
            lock (gate)
                if (offers.TryGetValue(Str(f, "reservation_token") ?? "", out var offer))
                    offer.Accepted = f["ok"]?.GetValueKind() == JsonValueKind.True;
            break;
        case "ticket_release":
            lock (gate) offers.Remove(Str(f, "reservation_token") ?? "");
            break;
        case "room_presence" when Str(f, "event") == "join" && Str(f, "reservation_token") is { } rt:
            bool ok;
            lock (gate)
            {
                // One use: an accepted offer for this player and room.
                ok = offers.TryGetValue(rt, out var o) && o.Accepted
                    && o.Player == Str(f, "player_id") && o.Room == Str(f, "room_name");
                if (ok) offers.Remove(rt);
            }
            await SendAsync(link, new JsonObject
            {
                ["type"] = "join_ack", ["reservation_token"] = rt, ["ok"] = ok, ["reason"] = ok ? null : "reservation_invalid",
            });
            break;
        case "data_write":
            await DataWriteAsync(link, f);
            break;
        case "data_query":
            string project = Str(f, "project_id") ?? "", entity = Str(f, "entity") ?? "", id = Str(f, "id") ?? "";
            JsonNode? data;
            lock (gate) data = rows.TryGetValue((project, entity, id), out var row) ? row.DeepClone() : null;
            await SendAsync(link, new JsonObject
            {
                ["type"] = "data_result", ["request_id"] = f["request_id"]?.DeepClone(),
                ["entity"] = entity, ["id"] = id, ["found"] = data != null, ["data"] = data,
            });
            break;
        case "subscribe_data":
            lock (gate) subs.Add((Str(f, "client_key") ?? "", Str(f, "entity") ?? ""));
            break;
        case "unsubscribe_data":
            lock (gate) subs.Remove((Str(f, "client_key") ?? "", Str(f, "entity") ?? ""));
            break;
        case "authority_context_request":
            await SendAsync(link, new JsonObject
            {
                ["type"] = "authority_context", ["request_id"] = f["request_id"]?.DeepClone(),
                ["authority"] = new JsonObject { ["epoch"] = epoch, ["retry_session"] = retrySession, ["retry_window_ms"] = 30000 },
            });
            break;
    }
}

// Stores the write in memory, answers it when it carries authority, then pushes a data_update to subscribers.
async Task DataWriteAsync(Link link, JsonObject f)
{
    string project = Str(f, "project_id") ?? "", entity = Str(f, "entity") ?? "", id = Str(f, "id") ?? "";
    string op = Str(f, "op") ?? "";
    var auth = f["authority"] as JsonObject;
    string? rejection = op is not ("upsert" or "delete" or "increment") ? "invalid_operation"
        : auth != null && Str(auth, "epoch") != epoch ? "epoch_mismatch" : null;
    if (rejection != null)
    {
        Out($"data_write rejected: {rejection}");
        if (auth != null)
            await SendAsync(link, new JsonObject
            {
                ["type"] = "data_write_result", ["request_id"] = f["request_id"]?.DeepClone(),
                ["authority"] = new JsonObject
                {
                    ["outcome"] = "rejected", ["operation_id"] = auth["operation_id"]?.DeepClone(), ["epoch"] = epoch,
                    ["rejection"] = rejection, ["detail"] = $"op '{op}', epoch '{Str(auth, "epoch")}', current epoch '{epoch}'",
                },
            });
        return;
    }

    JsonObject? snapshot = null; string rev; bool subscribed;
    lock (gate)
    {
        var k = (project, entity, id);
        if (op == "delete") rows.Remove(k);
        else
        {
            if (!rows.TryGetValue(k, out var row)) rows[k] = row = new JsonObject();
            foreach (var (name, value) in f["data"] as JsonObject ?? new JsonObject())
            {
                if (op == "upsert") row[name] = value?.DeepClone();
                else if (Num(value) is { } add) row[name] = NumberNode((Num(row[name]) ?? 0) + add);
            }
            snapshot = (JsonObject)row.DeepClone();
        }
        rev = (++revision).ToString(CultureInfo.InvariantCulture);
        subscribed = subs.Contains((project, entity));
    }

    if (auth != null)
        await SendAsync(link, new JsonObject
        {
            ["type"] = "data_write_result", ["request_id"] = f["request_id"]?.DeepClone(),
            ["authority"] = new JsonObject
            {
                ["outcome"] = "accepted", ["operation_id"] = auth["operation_id"]?.DeepClone(), ["epoch"] = epoch,
                ["revision"] = rev, ["deleted"] = op == "delete", ["data"] = snapshot?.DeepClone(),
            },
        });
    if (subscribed)
        await SendAsync(link, new JsonObject
        {
            ["type"] = "data_update", ["client_key"] = project, ["entity"] = entity, ["id"] = id,
            ["op"] = op == "delete" ? "delete" : "upsert", ["data"] = snapshot,
        });
}

async Task SendAsync(Link link, JsonObject frame)
{
    var text = frame.ToJsonString();
    Out($"uplink -> {text}");
    await link.SendAsync(text, quit.Token);
}

// ---- Helpers ----
string IssueToken(string pid)
{
    var t = "sess-" + Rand(16);
    lock (gate) { sessions[t] = pid; playerTokens[pid] = t; }
    return t;
}

string TokenFor(string pid)
{
    lock (gate)
        if (playerTokens.TryGetValue(pid, out var t)) return t;
    return IssueToken(pid);
}

bool Authorized(HttpContext c, bool keyOnly)
{
    var h = c.Request.Headers.Authorization.ToString();
    if (!h.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
    var t = h["Bearer ".Length..].Trim();
    if (t == key) return true;
    if (keyOnly) return false;
    lock (gate) return uplinkTokens.Contains(t);
}

string WsBase()
{
    if (game.Length == 0) throw new InvalidOperationException("no game URL: start with --game http://127.0.0.1:PORT");
    if (game.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "wss://" + game["https://".Length..];
    if (game.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return "ws://" + game["http://".Length..];
    return game;
}

// Reads one whole message; null when the peer closed.
async Task<Message?> ReadAsync(WebSocket ws)
{
    var buffer = new byte[16 * 1024];
    using var ms = new MemoryStream();
    while (true)
    {
        var r = await ws.ReceiveAsync(buffer, quit.Token);
        if (r.MessageType == WebSocketMessageType.Close) return null;
        ms.Write(buffer, 0, r.Count);
        if (r.EndOfMessage) return new Message(r.MessageType, ms.ToArray());
    }
}

// Completes or starts a normal close, ignoring errors on a dead socket.
async Task FinishClose(WebSocket ws, string reason = "")
{
    try
    {
        if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None);
    }
    catch (Exception) { }
}

static string Show(Message m) => m.Type == WebSocketMessageType.Text
    ? Encoding.UTF8.GetString(m.Data) : $"[binary {m.Data.Length} bytes] {Convert.ToBase64String(m.Data)}";

static async Task<JsonObject?> ReadBody(HttpContext c)
{
    try { return await JsonNode.ParseAsync(c.Request.Body) as JsonObject; }
    catch (JsonException) { return null; }
}

static IResult Json(int status, JsonObject body) =>
    Results.Text(body.ToJsonString(), "application/json", Encoding.UTF8, status);

static string? Str(JsonObject o, string name) =>
    o[name] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

static double? Num(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.Number
    ? double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture) : null;

static JsonNode NumberNode(double d) =>
    d == Math.Floor(d) && Math.Abs(d) < 9e15 ? JsonValue.Create((long)d) : JsonValue.Create(d);

static string Rand(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

static void Out(string line)
{
    Console.Out.WriteLine(line);
    Console.Out.Flush();
}

sealed record Reservation(string Player, string Room) { public bool Used { get; set; } }

sealed record Offer(string? Player, string? Room) { public bool Accepted { get; set; } }

record struct Message(WebSocketMessageType Type, byte[] Data);

// One uplink socket; sends are serialized because answers and typed frames can overlap.
sealed class Link(WebSocket ws, bool dialIn)
{
    public WebSocket Ws { get; } = ws;
    public bool DialIn { get; } = dialIn;
    private readonly SemaphoreSlim _send = new(1, 1);

    public async Task SendAsync(string text, CancellationToken ct)
    {
        await _send.WaitAsync(ct);
        try { await Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct); }
        finally { _send.Release(); }
    }
}
