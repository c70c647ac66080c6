/*
 * End-to-end tests of player connections against a real game host and a FakePlatform: handshake
 * validation and timeout, session checks, the message size limit, reconnect grace and matchmaking
 * reservations, plus two direct tests of GhostSessionPool. StartHostAsync resets RecordingServer
 * and waits for the "startup" event, so the events each test then reads with NextAsync are its own
 * player events, in order. Refusals are checked by AssertClosedAsync through the close status and
 * description the server sends.
 */
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using VelbeTec.Sdk.Rooms;

namespace VelbeTec.Sdk.Tests.Hosting;

public class PlayerTests
{
    /// <summary>
    /// Exactly 1 MiB is delivered; one byte more closes the connection.
    /// </summary>
    private const int MiB = 1024 * 1024;

    [Fact]
    public async Task PlayerConnectsSendsAndLeaves()
    {
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await StartHostAsync(platform);
        // The token is issued for the same player id, so session verify passes.
        using var player = await host.ConnectPlayerAsync(new { playerId = "p1", displayName = "Ann", token = platform.Issue("p1") });
        Assert.Equal("connected p1", await RecordingServer.NextAsync());
        await player.SendAsync("hi"u8.ToArray(), WebSocketMessageType.Text, true, default);
        Assert.Equal("message p1 hi", await RecordingServer.NextAsync());
        await player.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
        Assert.Equal("disconnected p1 ClientClosed", await RecordingServer.NextAsync());
    }

    [Fact]
    public async Task PlainHttpGets426()
    {
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await StartHostAsync(platform);
        using var response = await host.Http.GetAsync(host.BaseUri);
        // A plain HTTP request to the player endpoint is answered with 426 Upgrade Required.
        Assert.Equal((HttpStatusCode)426, response.StatusCode);
    }

    [Theory]
    [InlineData("not json", "handshake not valid JSON")]
    [InlineData("""{"token":"t"}""", "handshake missing playerId or token")]
    [InlineData("""{"playerId":"p"}""", "handshake missing playerId or token")]
    public async Task BadHandshakeIsRefused(string handshake, string reason)
    {
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await StartHostAsync(platform);
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{host.BaseUri.Port}/"), default);
        await socket.SendAsync(Encoding.UTF8.GetBytes(handshake), WebSocketMessageType.Text, true, default);
        await AssertClosedAsync(socket, WebSocketCloseStatus.PolicyViolation, reason);
    }

    [Fact]
    public async Task LateHandshakeEndsTheConnection()
    {
        await using var platform = await FakePlatform.StartAsync();
        // The handshake timeout is set to one second and no handshake is ever sent.
        await using var host = await StartHostAsync(platform, new() { ["VELBETEC_HANDSHAKE_TIMEOUT_SECONDS"] = "1" });
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{host.BaseUri.Port}/"), default);
        var ended = Stopwatch.StartNew();
        // The server may end the socket with a close frame, giving null, or drop it, giving
        // WebSocketException; either counts.
        try { Assert.Null(await Wire.ReceiveTextAsync(socket, TimeSpan.FromSeconds(5))); }
        catch (WebSocketException) { }
        // Ending well before five seconds and not before half a second shows the one-second
        // timeout, not the read timeout, closed it.
        Assert.InRange(ended.Elapsed, TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(5));
        // A connection that never finished its handshake must record no hook at all.
        Assert.False(RecordingServer.Events.Reader.TryRead(out var unexpected), unexpected);
    }

    [Fact]
    public async Task SessionOfAnotherPlayerIsRefused()
    {
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await StartHostAsync(platform);
        // A token issued for p2 presented by p1 fails the owner check in the platform's verify.
        using var player = await host.ConnectPlayerAsync(new { playerId = "p1", displayName = "Ann", token = platform.Issue("p2") });
        await AssertClosedAsync(player, WebSocketCloseStatus.PolicyViolation, "session verify failed");
    }

    [Fact]
    public async Task MessageOverOneMiBClosesWithError()
    {
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await StartHostAsync(platform);
        using var player = await host.ConnectPlayerAsync(new { playerId = "big", displayName = "Ann", token = platform.Issue("big") });
        Assert.Equal("connected big", await RecordingServer.NextAsync());
        await player.SendAsync(Encoding.UTF8.GetBytes(new string('a', MiB)), WebSocketMessageType.Text, true, default);
        // The event is "message big " followed by the whole payload, so its length is 12 + 1048576
        // = 1048588.
        Assert.Equal("message big ".Length + MiB, (await RecordingServer.NextAsync()).Length);
        await player.SendAsync(Encoding.UTF8.GetBytes(new string('a', MiB + 1)), WebSocketMessageType.Text, true, default);
        await AssertClosedAsync(player, WebSocketCloseStatus.MessageTooBig, "message too large");
        Assert.Equal("disconnected big Error", await RecordingServer.NextAsync());
    }

    [Fact]
    public async Task RejoinWithinGraceIsReconnect()
    {
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await StartHostAsync(platform);
        // Set after startup; the reconnected event shows the grace in effect when the player drops
        // is what counts.
        RecordingServer.Grace = TimeSpan.FromSeconds(30);
        using (var first = await host.ConnectPlayerAsync(new { playerId = "grace-back", displayName = "Ann", token = platform.Issue("grace-back") }))
        {
            Assert.Equal("connected grace-back", await RecordingServer.NextAsync());
            // Waiting until the server lets go ensures the first session is parked before the
            // second connect.
            await DropAsync(first);
        }
        using var second = await host.ConnectPlayerAsync(new { playerId = "grace-back", displayName = "Ann", token = platform.Issue("grace-back") });
        Assert.Equal("reconnected grace-back", await RecordingServer.NextAsync());
        // Zero grace makes the next close a disconnect at once, reported as ClientClosed.
        RecordingServer.Grace = TimeSpan.Zero;
        await second.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
        Assert.Equal("disconnected grace-back ClientClosed", await RecordingServer.NextAsync());
    }

    [Fact]
    public async Task GraceRunningOutDisconnectsWithStoredReason()
    {
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await StartHostAsync(platform);
        RecordingServer.Grace = TimeSpan.FromMilliseconds(400);
        using var player = await host.ConnectPlayerAsync(new { playerId = "grace-out", displayName = "Ann", token = platform.Issue("grace-out") });
        Assert.Equal("connected grace-out", await RecordingServer.NextAsync());
        var dropped = Stopwatch.StartNew();
        // Abort drops the socket with no close frame, which the server stores as an Error
        // disconnect.
        player.Abort();
        Assert.Equal("disconnected grace-out Error", await RecordingServer.NextAsync());
        // The hook must not fire before half the 400 ms grace, showing it waited for the grace to
        // run out.
        Assert.True(dropped.Elapsed >= RecordingServer.Grace / 2, $"fired after {dropped.Elapsed}");
    }

    [Fact]
    public async Task GraceShorterThanParkingStillExpires()
    {
        var pool = new VelbeTec.Sdk.Hosting.GhostSessionPool();
        var fired = 0;
        // Each park gets a one-tick grace, so every expiry fires almost immediately.
        for (var i = 0; i < 20000; i++)
            pool.Park("tick-" + i, null!, DisconnectReason.Error, TimeSpan.FromTicks(1), (_, _) => Interlocked.Increment(ref fired));
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (Volatile.Read(ref fired) < 20000 && DateTime.UtcNow < deadline) await Task.Delay(20);
        // Every expired entry must also have left the pool.
        Assert.Equal(0, pool.Count);
    }

    [Fact]
    public void SecondParkOfAPlayerTearsTheFirstDownAtOnce()
    {
        var pool = new VelbeTec.Sdk.Hosting.GhostSessionPool();
        var expired = new List<DisconnectReason>();
        pool.Park("twice", null!, DisconnectReason.Error, TimeSpan.FromMinutes(1), (_, r) => expired.Add(r));
        pool.Park("twice", null!, DisconnectReason.ClientClosed, TimeSpan.FromMinutes(1), (_, r) => expired.Add(r));
        // Parking the same id again fires the first entry's expiry at once with its own reason,
        // Error, and not the second's.
        Assert.Equal(new[] { DisconnectReason.Error }, expired);
        // The second park is still held, so the player can reconnect.
        Assert.True(pool.TryReconnect("twice"));
    }

    [Fact]
    public async Task ReservationPlacesPlayerInItsRoom()
    {
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await StartHostAsync(platform);
        RegisterRoomCreator();
        // The reservation places p1 in room "arena-7", which the connected event must report.
        platform.Reservations["res-1"] = ("p1", "arena-7");
        using var player = await host.ConnectPlayerAsync(new { playerId = "p1", displayName = "Ann", token = platform.Issue("p1"), reservationToken = "res-1" });
        Assert.Equal("connected p1 arena-7", await RecordingServer.NextAsync());
        // The consume endpoint removed the reservation on use.
        Assert.Empty(platform.Reservations);
    }

    [Theory]
    [InlineData(null, "matchmaking reservation invalid or missing")]
    [InlineData("res-unknown", "reservation_invalid")]
    public async Task ConnectionWithoutValidReservationIsRefused(string? reservationToken, string reason)
    {
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await StartHostAsync(platform);
        RegisterRoomCreator();
        using var player = await host.ConnectPlayerAsync(new { playerId = "p1", displayName = "Ann", token = platform.Issue("p1"), reservationToken });
        await AssertClosedAsync(player, WebSocketCloseStatus.PolicyViolation, reason);
    }

    /// <summary>
    /// Disposes the host if the startup event never arrives, so a failed start does not leave the
    /// server running.
    /// </summary>
    private static async Task<GameHost> StartHostAsync(FakePlatform platform, Dictionary<string, string?>? env = null)
    {
        RecordingServer.Reset();
        var host = await GameHost.StartAsync<RecordingServer>(platform, env);
        try { Assert.Equal("startup", await RecordingServer.NextAsync()); }
        catch { await host.DisposeAsync(); throw; }
        return host;
    }

    private static void RegisterRoomCreator() =>
        Platform.RegisterRoomCreator((_, _, _, _) => Task.FromResult(RoomCreateOutcome.Created()));

    private static async Task AssertClosedAsync(ClientWebSocket socket, WebSocketCloseStatus status, string reason)
    {
        // A null read means the server sent a close frame; its status and description are checked,
        // then the client completes the close.
        Assert.Null(await Wire.ReceiveTextAsync(socket));
        Assert.Equal(status, socket.CloseStatus);
        Assert.Equal(reason, socket.CloseStatusDescription);
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
    }

    /// <summary>Closes from the client side and waits until the server has let go of the connection.</summary>
    private static async Task DropAsync(ClientWebSocket socket)
    {
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "drop", default);
        // Reads until the close arrives; a server that drops the socket instead raises
        // WebSocketException, which also counts as let go.
        try { while (await Wire.ReceiveTextAsync(socket) is not null) { } }
        catch (WebSocketException) { }
    }
}
