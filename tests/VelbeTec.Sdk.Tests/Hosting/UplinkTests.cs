/*
 * Exercises the WebSocket uplink between a GameHost and a FakePlatform in both directions. In one
 * direction the platform dials the host's /uplink, including a platform-service host that mints a
 * token per project. In the other, dial-in mode, the host connects to the platform, sends
 * uplink_hello and waits for an ack. Messages are JSON objects told apart by type: tests send them
 * through an UplinkPeer and await the reply type they expect. Over that link they cover RPC calls
 * and batches, pushed tickets and admission, operator actions and room creation, reading the
 * shared RecordingServer events to see what the server did.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelbeTec.Sdk.Rooms;
using VelbeTec.Sdk.Rpc;

namespace VelbeTec.Sdk.Tests.Hosting;

public class UplinkTests
{
    /// <summary>
    /// Type of the platform's reply to the host's hello in dial-in mode; its session_token and
    /// other fields are applied by the host.
    /// </summary>
    private const string Ack = "uplink_hello_ack";

    // Job 7: the platform dials the game's /uplink.

    [Fact]
    public async Task ListenerAnswersCallsBatchesAndPings()
    {
        RecordingServer.Reset();
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await GameHost.StartAsync<RpcServer>(platform);
        Assert.Equal("startup", await RecordingServer.NextAsync());
        var peer = await host.DialUplinkAsync();

        // The listener's hello reports protocol 2; the dial-in hello uses protocol_version 1
        // instead.
        var hello = await peer.ReceiveTypeAsync("uplink_hello");
        Assert.Equal(2, hello.GetProperty("protocol").GetInt32());
        Assert.Contains("rpc_batch", hello.GetProperty("features").EnumerateArray().Select(f => f.GetString()));

        // Call's payload is {"a":1,"b":2}, so the bound add answers a+b = 3.
        await peer.SendAsync(Call("c1", "add"));
        var single = await peer.ReceiveTypeAsync("rpc_result");
        Assert.Equal(("c1", "ok", 3), (Text(single, "id"), Text(single, "status"), single.GetProperty("result").GetInt32()));

        // Only b1 and b3 come back as rpc_result, because b2 is one-way. The names note and other
        // have no bound method, so both reach OnRpcAsync, whose events show the OneWay flag for
        // each.
        await peer.SendAsync(new { type = "rpc_batch", calls = new object[] { Call("b1", "add"), Call("b2", "note", oneWay: true), Call("b3", "other") } });
        var first = await peer.ReceiveTypeAsync("rpc_result");
        var second = await peer.ReceiveTypeAsync("rpc_result");
        Assert.Equal(("b1", 3), (Text(first, "id"), first.GetProperty("result").GetInt32()));
        Assert.Equal(("b3", "fallback other"), (Text(second, "id"), second.GetProperty("result").GetString()));
        Assert.Equal("rpc note True", await RecordingServer.NextAsync());
        Assert.Equal("rpc other False", await RecordingServer.NextAsync());

        await peer.SendAsync(new { type = "ping" });
        await peer.ReceiveTypeAsync("pong");
    }

    [Theory]
    [InlineData(null)]
    [InlineData("wrong-key")]
    public async Task ListenerRefusesAnotherKey(string? key)
    {
        RecordingServer.Reset();
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await GameHost.StartAsync<RecordingServer>(platform);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(host.BaseUri, "/uplink"));
        if (key is not null) request.Headers.Authorization = new("Bearer", key);
        using var response = await host.Http.SendAsync(request);
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task ListenerRedialGetsTheSubscriptionsAndRostersAgain()
    {
        RecordingServer.Reset();
        Platform.RegisterRoomCreator((_, _, _, _) => Task.FromResult(RoomCreateOutcome.Created()));
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await GameHost.StartAsync<RecordingServer>(platform);
        // A live room, so the redial has a roster to report.
        using var room = new PlainRoom("acme:redial");
        var first = await host.DialUplinkAsync();
        await first.ReceiveTypeAsync("uplink_hello");
        // Subscribing on the first link sends subscribe_data there; the second link must get it
        // again with no new Subscribe call.
        Platform.RuntimeData.Subscribe("acme", "profiles", "room");
        await first.ReceiveTypeAsync("subscribe_data");

        var second = await host.DialUplinkAsync();
        await second.ReceiveTypeAsync("uplink_hello");
        Assert.Equal("profiles", Text(await second.ReceiveTypeAsync("subscribe_data"), "entity"));
        // room_presence for other live rooms may come first, so those are skipped until this
        // room's arrives.
        while (Text(await second.ReceiveTypeAsync("room_presence"), "room_name") != "acme:redial") { }
    }

    // Job 8: platform-service mode.

    [Fact]
    public async Task PlatformServiceHelloCarriesATokenMintedPerProject()
    {
        RecordingServer.Reset();
        await using var platform = await FakePlatform.StartAsync();
        // ServiceEnv turns on platform-service mode. Each link's hello then carries a token the
        // host had the FakePlatform mint for that link's project and env.
        await using var host = await GameHost.StartAsync<RecordingServer>(platform, ServiceEnv("mint-secret"));

        var p1 = await host.DialUplinkAsync("/uplink?project=P1&env=prod");
        var hello1 = await p1.ReceiveTypeAsync("uplink_hello");
        var p2 = await host.DialUplinkAsync("/uplink?project=P2&env=prod");
        var hello2 = await p2.ReceiveTypeAsync("uplink_hello");

        Assert.Equal(("Bearer minted-P1", "svc"), (Text(hello1, "authorization"), Text(hello1, "service")));
        Assert.Equal("Bearer minted-P2", Text(hello2, "authorization"));
        Assert.Contains("multi_project_uplink", hello1.GetProperty("features").EnumerateArray().Select(f => f.GetString()));
        // MintRequests records what the host sent to mint: the service id plus project_id and env
        // from the dial query.
        Assert.Contains(platform.MintRequests, m => Text(m, "service") == "svc" && Text(m, "project_id") == "P1" && Text(m, "env") == "prod");
        await p1.SendAsync(new { type = "ping" });
        await p1.ReceiveTypeAsync("pong");

        // A new P1 link gets the same token and the old P1 link is closed, so its ReceiveAsync
        // returns null; P2 keeps answering.
        var again = await host.DialUplinkAsync("/uplink?project=P1&env=prod");
        Assert.Equal("Bearer minted-P1", Text(await again.ReceiveTypeAsync("uplink_hello"), "authorization"));
        Assert.Null(await p1.ReceiveAsync());
        await p2.SendAsync(new { type = "ping" });
        await p2.ReceiveTypeAsync("pong");
    }

    [Fact]
    public async Task PlatformServiceWithAWrongSecretOpensWithoutAToken()
    {
        RecordingServer.Reset();
        await using var platform = await FakePlatform.StartAsync();
        // A secret the FakePlatform refuses: minting fails, yet the link opens with a null
        // authorization and still answers pings.
        await using var host = await GameHost.StartAsync<RecordingServer>(platform, ServiceEnv("wrong-secret"));
        var peer = await host.DialUplinkAsync("/uplink?project=P1&env=prod");

        var hello = await peer.ReceiveTypeAsync("uplink_hello");
        Assert.Equal(JsonValueKind.Null, hello.GetProperty("authorization").ValueKind);
        await peer.SendAsync(new { type = "ping" });
        await peer.ReceiveTypeAsync("pong");
    }

    // Job 9: the game dials the platform.

    [Fact]
    public async Task DialInSendsHelloAndAppliesTheAck()
    {
        RecordingServer.Reset();
        await using var platform = await FakePlatform.StartAsync();
        using var room = new PlainRoom("cap-room");
        // In dial-in mode the host connects to the platform, and the test reads that connection's
        // first messages.
        await using var link = await DialIn.StartAsync<RecordingServer>(platform);
        var peer = await link.NextPeerAsync();

        var hello = await peer.ReceiveTypeAsync("uplink_hello");
        Assert.Equal(1, hello.GetProperty("protocol_version").GetInt32());
        Assert.False(string.IsNullOrEmpty(Text(hello, "instance_id")));
        // Passes when the sent capabilities include all five names; extra capabilities are
        // allowed.
        Assert.Superset(new HashSet<string?> { "rpc", "admission_push", "authoritative_state_v1", "participant_remove", "room_close" },
            hello.GetProperty("capabilities").EnumerateArray().Select(c => c.GetString()).ToHashSet());

        // The ack's room_config capacity reaches the already live cap-room, and session_token
        // becomes the bearer of later API calls. The ping round trip waits for the host to answer
        // after the ack.
        await peer.SendAsync(new { type = Ack, session_token = "sess-A", expires_in = 3600, room_config = new { capacity = 7 } });
        await PingAsync(peer);
        Assert.Equal(7, room.Capacity);
        Assert.Equal("Bearer sess-A", await BearerOfNextApiCallAsync());
    }

    [Fact]
    public async Task DialInRedialsAfterADropAndFlushesBufferedLogs()
    {
        RecordingServer.Reset();
        await using var platform = await FakePlatform.StartAsync();
        await using var link = await DialIn.StartAsync<RecordingServer>(platform);
        // Completes the first handshake with session token sess-A.
        var first = await link.ConnectAsync(new { type = Ack, session_token = "sess-A" });

        // Closing the first link makes the host dial again.
        await first.CloseAsync();
        var second = await link.NextPeerAsync();
        await second.ReceiveTypeAsync("uplink_hello");
        // Logged between the second hello and its ack: Log returns true, and the entry is sent as
        // a log message only once sess-B's ack arrives.
        Assert.True(await Platform.Log("while down", LogLevel.Warning));
        await second.SendAsync(new { type = Ack, session_token = "sess-B" });

        var log = await second.ReceiveTypeAsync("log");
        Assert.Equal(("while down", "warning"), (Text(log, "message"), Text(log, "level")));
        await PingAsync(second);
        // The newer ack's token replaced sess-A.
        Assert.Equal("Bearer sess-B", await BearerOfNextApiCallAsync());
    }

    // Job 5: push admission over the dial-in link.

    [Fact]
    public async Task PushedTicketAdmitsItsPlayerIntoItsRoom()
    {
        RecordingServer.Reset();
        await using var platform = await FakePlatform.StartAsync();
        await using var link = await DialIn.StartAsync<OfferServer>(platform);
        // PushAck puts the link into push admission, where the platform offers tickets with
        // ticket_offer.
        var peer = await link.ConnectAsync(PushAck);

        // OfferServer refuses acme:closed, answered ok false with reason room_refused; t1 for
        // acme:r1 is accepted.
        var refused = await OfferAsync(peer, "t0", "acme:closed", "p1");
        Assert.Equal((false, "room_refused"), (refused.GetProperty("ok").GetBoolean(), Text(refused, "reason")));
        Assert.True((await OfferAsync(peer, "t1", "acme:r1", "p1")).GetProperty("ok").GetBoolean());

        // The player shows ticket t1. The host reports the join in room_presence with that token,
        // and the server sees the connection only after join_ack with ok true.
        using var player = await link.Host.ConnectPlayerAsync(new { playerId = "p1", displayName = "Ann", token = platform.Issue("p1"), reservationToken = "t1" });
        var join = await peer.ReceiveTypeAsync("room_presence");
        Assert.Equal(("join", "acme:r1", "p1", "t1"), (Text(join, "event"), Text(join, "room_name"), Text(join, "player_id"), Text(join, "reservation_token")));
        await peer.SendAsync(new { type = "join_ack", reservation_token = "t1", ok = true });
        Assert.Equal("connected p1 acme:r1", await RecordingServer.NextAsync());
    }

    [Fact]
    public async Task PushedTicketRefusesAnotherPlayerAndStaysForItsHolder()
    {
        RecordingServer.Reset();
        await using var platform = await FakePlatform.StartAsync();
        await using var link = await DialIn.StartAsync<OfferServer>(platform);
        var peer = await link.ConnectAsync(PushAck);
        await OfferAsync(peer, "t1", "acme:r1", "p1");

        // p2's own session token is valid, but the ticket is p1's, so p2 is closed with
        // reservation_invalid. The ticket is kept, and p1's later join is still reported.
        using var thief = await link.Host.ConnectPlayerAsync(new { playerId = "p2", displayName = "Bo", token = platform.Issue("p2"), reservationToken = "t1" });
        Assert.Equal("reservation_invalid", await CloseReasonAsync(thief));

        using var holder = await link.Host.ConnectPlayerAsync(new { playerId = "p1", displayName = "Ann", token = platform.Issue("p1"), reservationToken = "t1" });
        Assert.Equal("p1", Text(await peer.ReceiveTypeAsync("room_presence"), "player_id"));
    }

    [Fact]
    public async Task PushedJoinRefusedByThePlatformClosesWithItsReason()
    {
        RecordingServer.Reset();
        await using var platform = await FakePlatform.StartAsync();
        await using var link = await DialIn.StartAsync<OfferServer>(platform);
        var peer = await link.ConnectAsync(PushAck);
        await OfferAsync(peer, "t1", "acme:r1", "p1");

        using var player = await link.Host.ConnectPlayerAsync(new { playerId = "p1", displayName = "Ann", token = platform.Issue("p1"), reservationToken = "t1" });
        await peer.ReceiveTypeAsync("room_presence");
        // A join_ack with ok false closes the player's socket with the ack's reason as close
        // description.
        await peer.SendAsync(new { type = "join_ack", reservation_token = "t1", ok = false, reason = "room_full" });
        Assert.Equal("room_full", await CloseReasonAsync(player));
    }

    [Fact]
    public async Task PushedTicketIsReleasedWhenVerifyFails()
    {
        RecordingServer.Reset();
        await using var platform = await FakePlatform.StartAsync();
        await using var link = await DialIn.StartAsync<OfferServer>(platform);
        var peer = await link.ConnectAsync(PushAck);
        await OfferAsync(peer, "t1", "acme:r1", "p1");

        // A forged session token: the join is reported and acked first. Failed verification then
        // sends ticket_release with reservation_invalid and closes the player with session verify
        // failed.
        using var player = await link.Host.ConnectPlayerAsync(new { playerId = "p1", displayName = "Ann", token = "forged", reservationToken = "t1" });
        await peer.ReceiveTypeAsync("room_presence");
        await peer.SendAsync(new { type = "join_ack", reservation_token = "t1", ok = true });

        var release = await peer.ReceiveTypeAsync("ticket_release");
        Assert.Equal(("t1", "reservation_invalid"), (Text(release, "reservation_token"), Text(release, "reason")));
        Assert.Equal("session verify failed", await CloseReasonAsync(player));
    }

    // Job 11: operator actions.

    [Theory]
    [InlineData("participant_remove", "removed_by_operator")]
    [InlineData("room_close", "room_closed_by_operator")]
    public async Task OperatorActionClosesTheMatchingSessionOnly(string action, string reason)
    {
        RecordingServer.Reset();
        RoomPresence.SetEnabled(true);
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await GameHost.StartAsync<RecordingServer>(platform);
        Assert.Equal("startup", await RecordingServer.NextAsync());
        var peer = await host.DialUplinkAsync();
        // Reservations maps a reservation token to its player and room, so op-a lands in acme:r1
        // and op-b in acme:r2.
        platform.Reservations["res-1"] = ("op-a", "acme:r1");
        platform.Reservations["res-2"] = ("op-b", "acme:r2");
        using var a = await host.ConnectPlayerAsync(new { playerId = "op-a", displayName = "Ann", token = platform.Issue("op-a"), reservationToken = "res-1" });
        Assert.Equal("connected op-a acme:r1", await RecordingServer.NextAsync());
        using var b = await host.ConnectPlayerAsync(new { playerId = "op-b", displayName = "Bo", token = platform.Issue("op-b"), reservationToken = "res-2" });
        Assert.Equal("connected op-b acme:r2", await RecordingServer.NextAsync());

        // Grace is 30 seconds while op-a is removed, yet the disconnect must still arrive as
        // Kicked. It goes back to zero afterwards because it is shared state.
        RecordingServer.Grace = TimeSpan.FromSeconds(30);
        // The action targets one room and player; the result echoes request_id, and op-a's close
        // description is the action's own reason.
        await peer.SendAsync(new { type = action, request_id = "op-1", room_name = "acme:r1", player_id = "op-a" });
        var result = await peer.ReceiveTypeAsync(action + "_result");
        Assert.Equal(("op-1", true), (Text(result, "request_id"), result.GetProperty("ok").GetBoolean()));
        Assert.Equal(reason, await CloseReasonAsync(a));
        // Completes the close handshake from the client so the server registers op-a's disconnect.
        await a.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
        Assert.Equal("disconnected op-a Kicked", await RecordingServer.NextAsync());
        RecordingServer.Grace = TimeSpan.Zero;

        // op-b in another room is untouched and its message still reaches the server.
        await b.SendAsync("still"u8.ToArray(), WebSocketMessageType.Text, true, default);
        Assert.Equal("message op-b still", await RecordingServer.NextAsync());
    }

    // Job 12: room creation.

    [Fact]
    public async Task RoomCreateRunsTheCreatorBindsTheClientAndReportsTheRoster()
    {
        RecordingServer.Reset();
        var created = new TaskCompletionSource<PlainRoom>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The creator receives the room name and builds the room; the TCS hands that room to the
        // test.
        Platform.RegisterRoomCreator((name, _, _, _) =>
        {
            created.TrySetResult(new PlainRoom(name));
            return Task.FromResult(RoomCreateOutcome.Created());
        });
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await GameHost.StartAsync<RecordingServer>(platform);
        var peer = await host.DialUplinkAsync();

        await peer.SendAsync(new { type = "room_create", room_name = "acme:r1", attributes = new { mode = "duo" } });
        var result = await peer.ReceiveTypeAsync("room_create_result");
        using var room = await created.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("acme:r1", true), (Text(result, "room_name"), result.GetProperty("ok").GetBoolean()));
        // The created room is bound to client acme, which matches the part of acme:r1 before the
        // colon.
        Assert.Equal("acme", room.ClientKey);
        // After creation the host reports an empty roster for the new room.
        var roster = await peer.ReceiveTypeAsync("room_presence");
        Assert.Equal(("roster", "acme:r1", 0), (Text(roster, "event"), Text(roster, "room_name"), roster.GetProperty("players").GetArrayLength()));
    }

    [Theory]
    [InlineData(false, "room_full", "no seats")]
    [InlineData(true, "room_create_failed", "InvalidOperationException")]
    public async Task RoomCreateRefusedOrThrowingAnswersNotOk(bool throws, string reason, string detail)
    {
        RecordingServer.Reset();
        // A throwing creator is answered room_create_failed with the exception type as detail; a
        // Refused outcome passes on its own reason and detail.
        Platform.RegisterRoomCreator((_, _, _, _) => throws
            ? throw new InvalidOperationException("boom")
            : Task.FromResult(RoomCreateOutcome.Refused("room_full", "no seats")));
        await using var platform = await FakePlatform.StartAsync();
        await using var host = await GameHost.StartAsync<RecordingServer>(platform);
        var peer = await host.DialUplinkAsync();

        await peer.SendAsync(new { type = "room_create", room_name = "acme:r9" });
        var result = await peer.ReceiveTypeAsync("room_create_result");
        Assert.Equal((false, reason, detail), (result.GetProperty("ok").GetBoolean(), Text(result, "reason"), Text(result, "detail")));
    }

    /// <summary>
    /// Dial-in ack requesting push admission, shared by the ticket tests.
    /// </summary>
    private static readonly object PushAck = new { type = Ack, session_token = "sess-A", admission = "push" };

    /// <summary>
    /// Null when the property is absent; a present value must be a JSON string or null, or
    /// GetString throws.
    /// </summary>
    private static string? Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetString() : null;

    /// <summary>
    /// rpc_call envelope whose Base64 payload is {"a":1,"b":2}, which RpcServer's add turns into 3;
    /// one_way calls get no rpc_result.
    /// </summary>
    private static object Call(string id, string method, bool oneWay = false) => new
    {
        type = "rpc_call",
        id,
        method_name = method,
        player_id = "p1",
        display_name = "Ann",
        payload_base64 = Convert.ToBase64String("""{"a":1,"b":2}"""u8.ToArray()),
        one_way = oneWay,
    };

    /// <summary>
    /// Extra host environment that switches on platform-service mode with id svc and the given
    /// secret.
    /// </summary>
    private static Dictionary<string, string?> ServiceEnv(string secret) =>
        new() { ["PLATFORM_SERVICE_ID"] = "svc", ["PLATFORM_SERVICE_SECRET"] = secret };

    /// <summary>
    /// Round trip used to wait until the host has answered after the messages sent before it.
    /// </summary>
    private static async Task PingAsync(UplinkPeer peer)
    {
        await peer.SendAsync(new { type = "ping" });
        await peer.ReceiveTypeAsync("pong");
    }

    private static async Task<JsonElement> OfferAsync(UplinkPeer peer, string token, string room, string player)
    {
        // Offers a 60-second ticket and checks that the result echoes the same reservation token.
        await peer.SendAsync(new { type = "ticket_offer", reservation_token = token, room_name = room, player_id = player, expires_in = 60 });
        var result = await peer.ReceiveTypeAsync("ticket_result");
        Assert.Equal(token, Text(result, "reservation_token"));
        return result;
    }

    private static async Task<string?> CloseReasonAsync(ClientWebSocket player)
    {
        // ReceiveTextAsync returns null once the server has closed the socket; the close
        // description then holds the reason.
        Assert.Null(await Wire.ReceiveTextAsync(player));
        return player.CloseStatusDescription;
    }

    /// <summary>The Authorization header of the SDK's next platform API call, caught on a raw socket.</summary>
    private static async Task<string?> BearerOfNextApiCallAsync()
    {
        // Port 0 lets the OS pick a free port, which goes into PLATFORM_API_URL so the SDK's next
        // API call reaches this listener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var saved = Environment.GetEnvironmentVariable("PLATFORM_API_URL");
        Environment.SetEnvironmentVariable("PLATFORM_API_URL", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        try
        {
            var call = Platform.PostApiAsync("v1/probe", new { }, CancellationToken.None);
            using var client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII, false);
            string? line, bearer = null;
            // Reads request header lines up to the blank line that ends them, keeping the
            // Authorization value, or null if none came.
            while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                if (line.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase)) bearer = line["Authorization:".Length..].Trim();
            // A 204 with Connection: close lets the pending call complete, and its response is
            // then disposed.
            await stream.WriteAsync("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n"u8.ToArray());
            (await call).Dispose();
            return bearer;
        }
        finally
        {
            // PLATFORM_API_URL is process-wide, so the old value is restored even when a wait or
            // assert fails.
            Environment.SetEnvironmentVariable("PLATFORM_API_URL", saved);
            listener.Stop();
        }
    }

    /// <summary>A game host in dial-in mode; stops the host before releasing the platform's sockets.</summary>
    private sealed class DialIn(FakePlatform platform, GameHost host) : IAsyncDisposable
    {
        /// <summary>
        /// Every peer the platform accepted from this host, released on dispose.
        /// </summary>
        private readonly List<UplinkPeer> _peers = [];
        public GameHost Host => host;

        public static async Task<DialIn> StartAsync<TServer>(FakePlatform platform) where TServer : PlatformGameServer, new()
        {
            // Dial-in mode makes the host connect to the FakePlatform itself; waiting for startup
            // ensures the server runs before the test goes on.
            var host = await GameHost.StartAsync<TServer>(platform, new() { ["VELBETEC_UPLINK_MODE"] = "dial-in" });
            Assert.Equal("startup", await RecordingServer.NextAsync());
            return new DialIn(platform, host);
        }

        public async Task<UplinkPeer> NextPeerAsync()
        {
            var peer = await platform.NextDialInAsync();
            _peers.Add(peer);
            return peer;
        }

        /// <summary>
        /// Full handshake: hello, the given ack, then a ping round trip before the peer is
        /// returned.
        /// </summary>
        public async Task<UplinkPeer> ConnectAsync(object ack)
        {
            var peer = await NextPeerAsync();
            await peer.ReceiveTypeAsync("uplink_hello");
            await peer.SendAsync(ack);
            await PingAsync(peer);
            return peer;
        }

        public async ValueTask DisposeAsync()
        {
            // The host stops first. Peers it dialed meanwhile are drained from DialIns and
            // released too, and setting Closed on each peer lets the platform end its side.
            await host.DisposeAsync();
            while (platform.DialIns.Reader.TryRead(out var late)) _peers.Add(late);
            foreach (var peer in _peers) peer.Closed.TrySetResult();
        }
    }

    private sealed class PlainRoom(string name) : Room<RoomPlayer, int>(name, 0, 2);

    /// <summary>
    /// Argument of RpcServer's add, filled from the payload's a and b.
    /// </summary>
    private sealed record AddArgs(int A, int B);

    private sealed class RpcServer : RecordingServer
    {
        [Rpc("add")]
        public int Add(AddArgs args) => args.A + args.B;

        protected override Task<object?> OnRpcAsync(RpcRequestContext request, CancellationToken ct)
        {
            // Records the method name and OneWay flag for NextAsync, then answers fallback plus
            // the name; the one-way note's answer is not sent back.
            Events.Writer.TryWrite($"rpc {request.MethodName} {request.OneWay}");
            return Task.FromResult<object?>("fallback " + request.MethodName);
        }
    }

    private sealed class OfferServer : RecordingServer
    {
        /// <summary>
        /// Accepts every ticket offer except those for room acme:closed.
        /// </summary>
        protected override Task<bool> OnTicketOfferAsync(string roomName, string playerId, JsonElement? parameters, CancellationToken ct) =>
            Task.FromResult(roomName != "acme:closed");
    }
}
