/*
 * Tests the SDK's runtime-data calls (writes, increments, reads and data-mirror updates) over a
 * dial-in uplink, with the test playing the platform through an UplinkPeer. DialIn.StartAsync
 * builds that setup: it clears RecordingServer state, runs an optional setup action, starts a
 * FakePlatform and a dial-in GameHost, and answers the SDK's hello with an ack whose authority
 * block each test picks. Each test then reads the frames the SDK sends (data_write, data_query,
 * subscribe_data) and replies with result or update frames, either built by Result or written
 * inline. With the authority enabled, a write waits for a matching data_write_result; with it
 * disabled, the write finishes unconfirmed.
 */
using System.Text.Json;
using System.Threading.Channels;
using VelbeTec.Sdk.Hosting.Uplink;
using VelbeTec.Sdk.Rooms;

namespace VelbeTec.Sdk.Tests.Hosting;

public class DataTests
{
    /// <summary>
    /// Sent as the ack's authority block; the epoch and retry_session given here are expected back
    /// inside each write's authority object.
    /// </summary>
    private static readonly object AuthorityOn = new { enabled = true, epoch = "e1", retry_session = "rs1", retry_window_ms = 60000 };

    /// <summary>
    /// Both answers come back through Result, which adds the rejection text "conflict" only for
    /// "rejected", so the accepted case expects a null Rejection.
    /// </summary>
    [Theory]
    [InlineData("accepted", UplinkWriteStatus.Accepted)]
    [InlineData("rejected", UplinkWriteStatus.Rejected)]
    public async Task WriteIsConfirmedByTheStateAuthority(string answer, UplinkWriteStatus expected)
    {
        await using var link = await DialIn.StartAsync(AuthorityOn);

        // Not awaited yet: the write stays pending until the platform answers, so the test first
        // reads the frame the SDK sent.
        var write = Platform.RuntimeData.Write("acme", "scores", "p1", new { points = 3 });
        var frame = await link.Peer.ReceiveTypeAsync("data_write");
        var authority = frame.GetProperty("authority");
        Assert.Equal(("acme", "scores", "upsert", "p1", 3), (Text(frame, "project_id"), Text(frame, "entity"), Text(frame, "op"), Text(frame, "id"), frame.GetProperty("data").GetProperty("points").GetInt32()));
        Assert.Equal(("e1", "rs1", "upsert"), (Text(authority, "epoch"), Text(authority, "retry_session"), Text(authority, "operation")));
        // The write's request_id doubles as the authority operation_id, which is what a result
        // frame echoes back to settle it.
        Assert.Equal(Text(frame, "request_id"), Text(authority, "operation_id"));

        await link.Peer.SendAsync(Result(frame, answer));
        // WaitAsync bounds the wait to 10 seconds so a lost answer fails the test instead of
        // hanging it.
        var outcome = await write.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((expected, Text(frame, "request_id")), (outcome.Status, outcome.OperationId));
        Assert.Equal(answer == "rejected" ? "conflict" : null, outcome.Rejection);
    }

    [Fact]
    public async Task UnansweredWriteIsRetriedWithTheSameOperation()
    {
        await using var link = await DialIn.StartAsync(AuthorityOn);
        // Shortens the authority timing so an unanswered write is sent again within the test; the
        // setting is static, hence the reset in finally.
        UplinkServer.SetAuthorityTimingForTesting(TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(10));
        try
        {
            var write = Platform.RuntimeData.Increment("acme", "scores", "p1", new { points = 1 });
            var first = await link.Peer.ReceiveTypeAsync("data_write");
            // No reply is sent to the first frame, so this second data_write is the resend, and it
            // must carry the same request_id and operation_id.
            var second = await link.Peer.ReceiveTypeAsync("data_write");
            Assert.Equal(Text(first, "request_id"), Text(second, "request_id"));
            Assert.Equal(Text(first.GetProperty("authority"), "operation_id"), Text(second.GetProperty("authority"), "operation_id"));

            // Answering the resent copy is enough to settle the original Increment call.
            await link.Peer.SendAsync(Result(second, "accepted"));
            Assert.Equal(UplinkWriteStatus.Accepted, (await write.WaitAsync(TimeSpan.FromSeconds(10))).Status);
        }
        finally
        {
            // Restores the default timing even when an assertion fails, so later tests see the
            // normal retry behaviour.
            UplinkServer.ResetAuthorityTimingForTesting();
        }
    }

    [Fact]
    public async Task WriteWithoutAuthorityIsFireAndForget()
    {
        // Authority disabled: writes get no authority block and no confirmation.
        await using var link = await DialIn.StartAsync(new { enabled = false, reason = "not_configured" });

        // The write completes as Unconfirmed without any reply from the test; the frame itself is
        // read only afterwards.
        var outcome = await Platform.RuntimeData.Write("acme", "scores", "p1", new { points = 3 }).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(UplinkWriteStatus.Unconfirmed, outcome.Status);
        var frame = await link.Peer.ReceiveTypeAsync("data_write");
        Assert.Equal(("acme", "p1"), (Text(frame, "project_id"), Text(frame, "id")));
        Assert.False(frame.TryGetProperty("authority", out _));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task QueryReturnsTheRowOrNull(bool found)
    {
        // Reads do not need the authority, so the ack carries a null authority block.
        await using var link = await DialIn.StartAsync(null);

        var read = Platform.RuntimeData.ReadAsync("acme", "scores", "p1");
        var query = await link.Peer.ReceiveTypeAsync("data_query");
        Assert.Equal(("acme", "scores", "p1"), (Text(query, "project_id"), Text(query, "entity"), Text(query, "id")));
        // The reply carries data in both cases; only the found flag decides whether the SDK hands
        // back the row or null.
        await link.Peer.SendAsync(new { type = "data_result", request_id = Text(query, "request_id"), entity = "scores", id = "p1", found, data = new { points = 9 } });

        var row = await read.WaitAsync(TimeSpan.FromSeconds(10));
        // Found gives 9; not found gives a null row, so the null-conditional chain yields null and
        // matches the expected null.
        Assert.Equal(found ? 9 : null, row?.GetProperty("points").GetInt32());
    }

    [Fact]
    public async Task DataUpdateReachesTheRoomsOfItsClient()
    {
        // RunContinuationsAsynchronously keeps the test's continuation from running inline inside
        // the SDK's room-creator call.
        var created = new TaskCompletionSource<MirrorRoom>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The room creator is registered through beforeStart, after RecordingServer.Reset and
        // before the platform and host start.
        await using var link = await DialIn.StartAsync(null, () => Platform.RegisterRoomCreator((name, _, _, _) =>
        {
            created.TrySetResult(new MirrorRoom(name));
            return Task.FromResult(RoomCreateOutcome.Created());
        }));
        await link.Peer.SendAsync(new { type = "room_create", room_name = "acme:r1" });
        Assert.True((await link.Peer.ReceiveTypeAsync("room_create_result")).GetProperty("ok").GetBoolean());
        // Disposing the room at the end of the test is left to using.
        using var room = await created.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Adding a player to a room that declared a data mirror is what makes the SDK send
        // subscribe_data, awaited next.
        Assert.True(room.AddPlayer(new RoomPlayer("p1")));
        var subscribe = await link.Peer.ReceiveTypeAsync("subscribe_data");
        // The expected "acme" for both project_id and client_key matches the prefix of the room
        // name "acme:r1".
        Assert.Equal(("acme", "acme", "profiles", "room", true),
            (Text(subscribe, "project_id"), Text(subscribe, "client_key"), Text(subscribe, "entity"), Text(subscribe, "key_path"), subscribe.GetProperty("row_deletes").GetBoolean()));

        // An update for another client_key is sent first; if it reached the room, the channel
        // would yield the level 1 line before the level 5 one.
        await link.Peer.SendAsync(new { type = "data_update", client_key = "other", entity = "profiles", id = "p1", op = "upsert", data = new { level = 1 } });
        await link.Peer.SendAsync(new { type = "data_update", client_key = "acme", entity = "profiles", id = "p1", op = "upsert", data = new { level = 5 } });
        Assert.Equal("""p1 {"level":5}""", await room.Updates.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// Returns null when the property is absent, so assertions can compare missing fields with
    /// null.
    /// </summary>
    private static string? Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetString() : null;

    /// <summary>
    /// Builds the platform's answer to a write, echoing its request_id and operation_id; epoch and
    /// revision are fixed values.
    /// </summary>
    private static object Result(JsonElement write, string outcome) => new
    {
        type = "data_write_result",
        request_id = Text(write, "request_id"),
        authority = new
        {
            outcome,
            operation_id = Text(write.GetProperty("authority"), "operation_id"),
            epoch = "e1",
            revision = "r7",
            rejection = outcome == "rejected" ? "conflict" : null,
        },
    };

    /// <summary>A dial-in game host whose link is up, its platform, and the platform's end of the link.</summary>
    private sealed class DialIn(FakePlatform platform, GameHost host, UplinkPeer peer) : IAsyncDisposable
    {
        public UplinkPeer Peer => peer;

        public static async Task<DialIn> StartAsync(object? authority, Action? beforeStart = null)
        {
            // Clears recorded events and the SDK's process-wide admission state left by earlier
            // tests.
            RecordingServer.Reset();
            beforeStart?.Invoke();
            var platform = await FakePlatform.StartAsync();
            // Dial-in mode makes the host connect to the platform's /uplink rather than waiting to
            // be dialled.
            var host = await GameHost.StartAsync<RecordingServer>(platform, new() { ["VELBETEC_UPLINK_MODE"] = "dial-in" });
            var peer = await platform.NextDialInAsync();
            await peer.ReceiveTypeAsync("uplink_hello");
            // The ack's authority block sets how the SDK treats writes for the rest of the test.
            await peer.SendAsync(new { type = "uplink_hello_ack", session_token = "sess-A", authority });
            // A ping/pong round trip on the same socket means the SDK has read the ack before the
            // test starts issuing calls.
            await peer.SendAsync(new { type = "ping" });
            await peer.ReceiveTypeAsync("pong");
            return new DialIn(platform, host, peer);
        }

        public async ValueTask DisposeAsync()
        {
            // The host is stopped first, so the SDK closes its end of the uplink before the
            // platform goes down.
            await host.DisposeAsync();
            // Completing Closed lets the platform's /uplink handler return, and any dial-ins still
            // queued are released the same way, so stopping the platform does not wait on open
            // handlers.
            peer.Closed.TrySetResult();
            while (platform.DialIns.Reader.TryRead(out var late)) late.Closed.TrySetResult();
            await platform.DisposeAsync();
        }
    }

    private sealed class MirrorRoom : Room<RoomPlayer, int>
    {
        /// <summary>
        /// Collects one "id rawjson" line per update applied to a player.
        /// </summary>
        public readonly Channel<string> Updates = Channel.CreateUnbounded<string>();

        /// <summary>
        /// The mirror follows the "profiles" entity with key path "room", keys rows by player Id,
        /// and routes each applied update into Updates.
        /// </summary>
        public MirrorRoom(string name) : base(name, 0, 4) => DeclareDataMirror(new EntityMirrorPlan<RoomPlayer>
        {
            Entity = "profiles",
            KeyPath = "room",
            Key = p => p.Id,
            Project = p => new { name = p.Id },
            ApplyUpdate = (p, u) => Updates.Writer.TryWrite($"{p.Id} {u.Data.GetRawText()}"),
        });
    }
}
