/*
 * Shared fixtures for the hosting tests. FakePlatform runs a minimal ASP.NET Core app that plays
 * the platform's endpoints: session verify, reservation consume, token mint and the dial-in
 * /uplink listener. GameHost points the SDK at that app through environment variables and starts a
 * real game server, so the platform must be started first and disposed last. UplinkPeer and Wire
 * exchange JSON text frames over a WebSocket, and RecordingServer writes each lifecycle hook into
 * a static channel that tests read in order. Both apps bind port 0, so their addresses are read
 * from Urls after start.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace VelbeTec.Sdk.Tests.Hosting;

/// <summary>
/// Plays the platform's HTTP side for one test on 127.0.0.1, port 0: the session verify, the reservation
/// consume, the token mint, and the dial-in <c>/uplink</c> (each accepted socket is handed to the test).
/// </summary>
internal sealed class FakePlatform : IAsyncDisposable
{
    /// <summary>
    /// The API key handed to the game host and demanded as the bearer token on /uplink.
    /// </summary>
    public const string Key = "test-key";
    /// <summary>
    /// Session token to player id; verify succeeds only for a known token whose owner equals the
    /// request's player_id.
    /// </summary>
    public readonly ConcurrentDictionary<string, string> Sessions = new();
    /// <summary>
    /// Reservation token to player and room; the consume endpoint removes an entry, so each
    /// reservation works once.
    /// </summary>
    public readonly ConcurrentDictionary<string, (string Player, string Room)> Reservations = new();
    /// <summary>
    /// Bodies of accepted mint calls, kept for tests to inspect.
    /// </summary>
    public readonly ConcurrentQueue<JsonElement> MintRequests = new();
    /// <summary>
    /// Accepted uplink sockets, in arrival order, for the test to take.
    /// </summary>
    public readonly Channel<UplinkPeer> DialIns = Channel.CreateUnbounded<UplinkPeer>();
    private readonly WebApplication _app;

    private FakePlatform(WebApplication app) => _app = app;

    public Uri BaseUri => new(_app.Urls.First());

    public static async Task<FakePlatform> StartAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free port; BaseUri reads the bound address once the app has
        // started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var platform = new FakePlatform(app);
        app.UseWebSockets();
        app.MapPost("/v1/sessions/verify", async (HttpContext ctx) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
            var valid = platform.Sessions.TryGetValue(body.GetProperty("token").GetString()!, out var owner)
                && owner == body.GetProperty("player_id").GetString();
            return Results.Json(new { valid });
        });
        app.MapPost("/v1/matchmaking/reservations:consume", async (HttpContext ctx) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
            // An unknown or already used token gets a 404 whose error_code is
            // "reservation_invalid".
            if (!platform.Reservations.TryRemove(body.GetProperty("reservation_token").GetString()!, out var r))
                return Results.Json(new { error = "unknown reservation", error_code = "reservation_invalid" }, statusCode: 404);
            return Results.Json(new { room_name = r.Room });
        });
        app.MapPost("/internal/platform-services/mint-token", async (HttpContext ctx) =>
        {
            // Only the fixed bearer is accepted; the minted token is "minted-" plus the project
            // id, expiring one hour ahead in Unix seconds.
            if (ctx.Request.Headers.Authorization.ToString() != "Bearer mint-secret") return Results.StatusCode(401);
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
            platform.MintRequests.Enqueue(body);
            return Results.Json(new { token = "minted-" + body.GetProperty("project_id").GetString(), exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() });
        });
        app.MapGet("/uplink", async (HttpContext ctx) =>
        {
            // The uplink requires the same key the game host was given.
            if (ctx.Request.Headers.Authorization.ToString() != "Bearer " + Key) { ctx.Response.StatusCode = 401; return; }
            var peer = new UplinkPeer(await ctx.WebSockets.AcceptWebSocketAsync());
            await platform.DialIns.Writer.WriteAsync(peer);
            // The accepted socket lives only as long as this request, so the handler waits until
            // the test marks the peer closed.
            await peer.Closed.Task;
        });
        await app.StartAsync();
        return platform;
    }

    /// <summary>Issues a session token for <paramref name="playerId"/>.</summary>
    public string Issue(string playerId)
    {
        // A fresh random token per call, so repeated issues for the same player never collide.
        var token = "sess-" + Guid.NewGuid().ToString("N");
        Sessions[token] = playerId;
        return token;
    }

    /// <summary>
    /// Waits up to 10 seconds for the SDK to dial in.
    /// </summary>
    public async Task<UplinkPeer> NextDialInAsync() =>
        await DialIns.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>One end of a WebSocket that speaks JSON frames: the platform's end of an uplink.</summary>
internal sealed class UplinkPeer(WebSocket socket)
{
    public WebSocket Socket { get; } = socket;
    /// <summary>
    /// Completed by CloseAsync or test cleanup; the platform's /uplink handler waits on it.
    /// </summary>
    public readonly TaskCompletionSource Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Serializes the object to UTF-8 JSON and sends it as one complete text message.
    /// </summary>
    public Task SendAsync(object frame) => Socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next frame; null when the socket closed.</summary>
    public async Task<JsonElement?> ReceiveAsync(TimeSpan? timeout = null)
    {
        var text = await Wire.ReceiveTextAsync(Socket, timeout);
        // Clone makes the element independent of the parsed JsonDocument.
        return text is null ? null : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>The next frame of <paramref name="type"/>, skipping others (publish, log, presence...).</summary>
    public async Task<JsonElement> ReceiveTypeAsync(string type, TimeSpan? timeout = null)
    {
        // One deadline covers all skipped frames, so the total wait stays within the timeout (10
        // seconds by default).
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        while (true)
        {
            var frame = await ReceiveAsync(deadline - DateTime.UtcNow) ?? throw new InvalidOperationException($"uplink closed before {type}");
            // A frame without a "type" property throws from GetProperty.
            if (frame.GetProperty("type").GetString() == type) return frame;
        }
    }

    public async Task CloseAsync()
    {
        // Sends the close frame without waiting for the other side's; a socket already gone is
        // ignored.
        try { await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None); }
        catch (WebSocketException) { }
        Closed.TrySetResult();
    }
}

internal static class Wire
{
    /// <summary>The next whole text message; null on close. Throws TimeoutException past the timeout.</summary>
    public static async Task<string?> ReceiveTextAsync(WebSocket socket, TimeSpan? timeout = null)
    {
        // Bounds the whole receive, however many chunks the message takes.
        using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(10));
        using var ms = new MemoryStream();
        // Messages longer than the buffer are gathered chunk by chunk in the MemoryStream until
        // EndOfMessage.
        var buffer = new byte[8192];
        try
        {
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, cts.Token);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
        }
        catch (OperationCanceledException) { throw new TimeoutException("no message in time"); }
        // Decodes the assembled bytes as UTF-8 text.
        return Encoding.UTF8.GetString(ms.ToArray());
    }
}

/// <summary>
/// A game server hosted by the SDK's own start on 127.0.0.1, port 0, pointed at a <see cref="FakePlatform"/>.
/// Environment variables it sets are restored on dispose.
/// </summary>
internal sealed class GameHost : IAsyncDisposable
{
    /// <summary>
    /// Holds each variable's value from before the host changed it.
    /// </summary>
    private readonly Dictionary<string, string?> _savedEnv = new();
    public WebApplication App { get; private set; } = null!;
    public Uri BaseUri => new(App.Urls.First());
    public HttpClient Http { get; } = new();

    /// <summary>
    /// Variables are set before Build so the server sees them; extra entries are applied after the
    /// defaults and can override them.
    /// </summary>
    public static async Task<GameHost> StartAsync<TServer>(FakePlatform platform, Dictionary<string, string?>? env = null)
        where TServer : PlatformGameServer, new()
    {
        var host = new GameHost();
        host.SetEnv("PLATFORM_API_URL", platform.BaseUri.ToString());
        host.SetEnv("PLATFORM_API_KEY", FakePlatform.Key);
        foreach (var (name, value) in env ?? new()) host.SetEnv(name, value);
        // Binds the game server to a free loopback port and limits its logging to warnings.
        host.App = PlatformGameServer.Build<TServer>(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"]);
        await host.App.StartAsync();
        return host;
    }

    private void SetEnv(string name, string? value)
    {
        // TryAdd keeps the first saved value, so a variable set twice is still restored to its
        // value before the host.
        _savedEnv.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    private Uri Ws(string path) => new($"ws://127.0.0.1:{BaseUri.Port}{path}");

    /// <summary>Dials the game's /uplink as the platform does (listener mode).</summary>
    public async Task<UplinkPeer> DialUplinkAsync(string path = "/uplink", string key = FakePlatform.Key)
    {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + key);
        await socket.ConnectAsync(Ws(path), CancellationToken.None);
        return new UplinkPeer(socket);
    }

    /// <summary>Opens a player socket at / and sends <paramref name="handshake"/> as its first frame.</summary>
    public async Task<ClientWebSocket> ConnectPlayerAsync(object handshake)
    {
        // The handshake must be the first frame the server receives on the player socket.
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(Ws("/"), CancellationToken.None);
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(handshake), WebSocketMessageType.Text, true, CancellationToken.None);
        return socket;
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        // Variables are restored only after the server has stopped.
        foreach (var (name, value) in _savedEnv) Environment.SetEnvironmentVariable(name, value);
    }
}

/// <summary>A game server that records every hook it sees, for tests to wait on.</summary>
public class RecordingServer : PlatformGameServer
{
    /// <summary>
    /// Static and shared by every host in the process, hence Reset before each test.
    /// </summary>
    public static readonly Channel<string> Events = Channel.CreateUnbounded<string>();
    /// <summary>
    /// Returned as ReconnectGrace; tests change it to turn reconnection windows on or off.
    /// </summary>
    public static TimeSpan Grace = TimeSpan.Zero;

    /// <summary>Clears the recorded events and the SDK's process-wide admission state left by earlier tests.</summary>
    public static void Reset()
    {
        // Drains events left over from an earlier test.
        while (Events.Reader.TryRead(out _)) { }
        Grace = TimeSpan.Zero;
        VelbeTec.Sdk.Rooms.RoomPresence.ResetForTesting();
        VelbeTec.Sdk.Hosting.Uplink.PushAdmissionTable.ResetForTesting();
    }

    /// <summary>The next recorded event.</summary>
    public static async Task<string> NextAsync() => await Events.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

    protected internal override TimeSpan ReconnectGrace => Grace;

    protected override Task OnStartupAsync() => Record("startup");
    protected override Task OnShutdownAsync() => Record("shutdown");
    /// <summary>
    /// TrimEnd drops the trailing space when the player has no admitted room, giving "connected
    /// p1".
    /// </summary>
    protected override Task OnPlayerConnected(PlayerSession session) => Record($"connected {session.Id} {session.AdmittedRoomName}".TrimEnd());
    protected override Task OnPlayerReconnected(PlayerSession session) => Record($"reconnected {session.Id}");
    protected override Task OnPlayerMessage(PlayerSession session, byte[] message) => Record($"message {session.Id} {Encoding.UTF8.GetString(message)}");
    protected override Task OnPlayerDisconnected(PlayerSession session, DisconnectReason reason) => Record($"disconnected {session.Id} {reason}");

    private static Task Record(string e) => Events.Writer.WriteAsync(e).AsTask();
}
