using System.Collections.Concurrent;
using VelbeTec.Sdk.Hosting;
using VelbeTec.Sdk.Hosting.Uplink;

namespace VelbeTec.Sdk.Rooms;

/// <summary>Reports authoritative room membership and connection status to the Control Plane for persistent rooms.</summary>
public static class RoomPresence
{
    // Reporting only happens once the host opts in via SetEnabled: the worker that actually ticks a
    // room holds its authoritative membership, and a worker without rooms must not report its empty
    // view over the owner's.
    private static volatile bool _enabled;

    // Test-only hook: receives the route key AND the typed presence frame the real send would carry,
    // so tests assert on the wire shape (routeKey vs roomName, frame fields).
    internal static Action<string, UplinkRoomPresence>? SinkOverrideForTesting;

    // Read-only drop accounting. NOT a send gate — a frame the Control Plane refuses is never
    // retried. This only observes which rooms lost at least one frame (reported once per room
    // until the room is forgotten), so operators see divergence instead of silent drops.
    internal static Action<string>? OnFrameDropped;
    /// <summary>
    /// Per-room sequence numbers are seeded from wall-clock milliseconds, so a room forgotten and
    /// later reused still emits numbers above what it sent before, provided the clock has moved on.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> _seqByRoom = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, byte> _droppedRooms = new(StringComparer.Ordinal);

    // Admission marks per (room, player): MarkAdmittedViaTicket sets one, ReportLeave consumes it,
    // and ForgetRoom sweeps whatever is left when the room goes away.
    private static readonly ConcurrentDictionary<(string room, string player), byte> _admittedViaTicket = new();

    internal static void MarkAdmittedViaTicket(string roomName, string playerId)
    {
        // An empty room or player name is ignored, so no mark is ever stored under a blank key.
        if (string.IsNullOrEmpty(roomName) || string.IsNullOrEmpty(playerId)) return;
        _admittedViaTicket[(roomName, playerId)] = 0;
    }

    internal static bool TryConsumeAdmittedViaTicket(string roomName, string playerId) =>
        !string.IsNullOrEmpty(roomName) && !string.IsNullOrEmpty(playerId)
        && _admittedViaTicket.TryRemove((roomName, playerId), out _);

    public static void ReportJoin(string routeKey, string roomName, string playerId, string? reservationToken = null)
    {
        if (!ShouldReport(roomName, playerId)) return;
        Send(routeKey, new UplinkRoomPresence
        {
            RoomName = roomName,
            Seq = NextSeq(roomName),
            Event = "join",
            PlayerId = playerId,
            ReservationToken = reservationToken,
        });
    }

    // Fire-and-forget like every presence report; ReportJoin additionally forwards the player's
    // reservation token when one is known. Both carry the route key of the player's connection.
    public static void ReportLeave(string routeKey, string roomName, string playerId)
    {
        // The admission mark is consumed before the enabled gate, so it is cleared even on a
        // worker that never reports.
        TryConsumeAdmittedViaTicket(roomName, playerId);
        if (!ShouldReport(roomName, playerId)) return;
        Send(routeKey, new UplinkRoomPresence
        {
            RoomName = roomName,
            Seq = NextSeq(roomName),
            Event = "leave",
            PlayerId = playerId,
        });
    }

    public static void ReportRoster(string routeKey, string roomName, IReadOnlyList<string> playerIds)
        => ReportRoster(routeKey, roomName, () => playerIds);

    /// <summary>
    /// Deferred-snapshot overload: the player snapshot is invoked ONLY after the cheap gates
    /// (room name, enabled flag) pass, so a worker that never enables presence pays nothing
    /// for building it. Seq advancement stays AFTER the presence check — same wire semantics
    /// as the eager one: non-reporting workers never consume seq numbers.
    /// The eager IReadOnlyList&lt;string&gt; overload is kept.
    /// </summary>
    public static void ReportRoster(string routeKey, string roomName, Func<IReadOnlyList<string>> snapshotPlayers)
    {
        // Cheap gates run first: the snapshot delegate is never invoked for a blank room name or a
        // disabled worker.
        if (string.IsNullOrEmpty(roomName)) return;
        if (!IsEnabled())
        {
            return;
        }
        // The sequence number is taken only after both gates pass, so a non-reporting worker never
        // advances a room's counter.
        var seq = NextSeq(roomName);
        Send(routeKey, new UplinkRoomPresence
        {
            RoomName = roomName,
            Seq = seq,
            Event = "roster",
            Players = [.. snapshotPlayers().Where(id => !string.IsNullOrEmpty(id)).Select(id => new UplinkRoomPresenceMember { PlayerId = id })],
        });
    }

    /// <summary>
    /// Installing the test sink counts as enabled, so tests see frames without calling SetEnabled.
    /// </summary>
    internal static bool IsEnabled() => SinkOverrideForTesting is not null || _enabled;

    // Called by the hosting bootstrap — the host CAPABILITY, not the contents of its registry,
    // is what authorizes reporting.
    internal static void SetEnabled(bool enabled) => _enabled = enabled;

    // Called at the end of a room's lifetime: drops the room's per-room counters so a worker that
    // cycles through many distinct room names no longer accretes them for its whole lifetime.
    internal static void ForgetRoom(string roomName)
    {
        _seqByRoom.TryRemove(roomName, out _);
        _droppedRooms.TryRemove(roomName, out _);
        // Defensive sweep: a ticket that was marked but never consumed
        // must not outlive its room.
        foreach (var key in _admittedViaTicket.Keys)
        {
            if (string.Equals(key.room, roomName, StringComparison.Ordinal))
            {
                _admittedViaTicket.TryRemove(key, out _);
            }
        }
    }

    // Test-only reset of the shared static gating state (flag + last-seq counters +
    // the sink seam + the drop-once set); production never calls anything but
    // SetEnabled at bootstrap — the per-room data is reclaimed by ForgetRoom.
    internal static void ResetForTesting()
    {
        _seqByRoom.Clear();
        _droppedRooms.Clear();
        _admittedViaTicket.Clear();
        SinkOverrideForTesting = null;
        OnFrameDropped = null;
        _enabled = false;
    }

    private static bool ShouldReport(string roomName, string playerId)
    {
        return !string.IsNullOrEmpty(roomName)
            && !string.IsNullOrEmpty(playerId)
            && IsEnabled();
    }

    private static void Send(string routeKey, UplinkRoomPresence frame)
    {
        // The sink is read once into a local, so a concurrent reset cannot null it between the
        // check and the call.
        var sinkOverride = SinkOverrideForTesting;
        if (sinkOverride is not null)
        {
            sinkOverride(routeKey, frame);
            return;
        }

        // Typed transport: the frame is handed over as an object graph; a refused frame is only
        // recorded, never retried.
        var sent = Platform.SendRoomPresence(routeKey, frame);
        if (!sent)
        {
            // TryAdd succeeds only for the first refused frame of a room, so the callback fires
            // once per room until ForgetRoom clears the mark.
            var first = _droppedRooms.TryAdd(frame.RoomName, 0);
            if (first) OnFrameDropped?.Invoke(frame.RoomName);
        }
    }

    /// <summary>
    /// The counter is monotonic per room: max(last + 1, now ms). For example, last = 1000 with now
    /// = 1000 gives 1001, and now = 5000 gives 5000.
    /// </summary>
    internal static long NextSeq(string roomName)
    {
        return _seqByRoom.AddOrUpdate(
            roomName,
            _ => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            (_, last) => Math.Max(last + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
    }
}
