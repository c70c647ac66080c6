using System.Collections.Concurrent;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// The game server's end of the uplink's first-match push path: the chosen room's still-claimed admission
/// reservation tokens, keyed by reservation token and bound to the reserved player, parked here by the
/// <c>room.assign</c> RPC until the player's own websocket presents one (RFC 0016 refinement).
///
/// <para><b>Why the player is stored with the token.</b> A push connection's own <c>player_id</c> is checked
/// against the SAME expected playerId on every <see cref="TryTake"/>, otherwise one party member could claim
/// another member's reservation ticket.</para>
///
/// <para><b>Why a TTL sweep.</b> Entries whose player never connected must expire: <see cref="Store"/> sweeps
/// expired entries before adding a new one, at most once per <see cref="SweepInterval"/> — never a per-request
/// cost on the common connection path.</para>
/// </summary>
internal static class PushAdmissionTable
{
    /// <summary>
    /// Ordinal comparison: reservation tokens must match byte-for-byte, with no culture or case
    /// folding.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Entry> _tickets = new(StringComparer.Ordinal);
    private static long _lastSweepTicks;
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(30);

    // Injectable clock: the sweep's throttle and the entry expiry BOTH read this, never DateTimeOffset.UtcNow
    // directly, so a unit test can advance time deterministically instead of waiting out a real TTL.
    private static Func<DateTimeOffset> _now = static () => DateTimeOffset.UtcNow;

    private sealed record Entry(string RoomName, string PlayerId, DateTimeOffset ExpiresAt);

    internal static void Store(string reservationToken, string roomName, string playerId, TimeSpan ttl)
    {
        SweepExpiredIfDue();
        // The indexer overwrites, so storing the same token again replaces the room, player and
        // expiry.
        _tickets[reservationToken] = new Entry(roomName, playerId, _now() + ttl);
    }

    /// <summary>
    /// Atomically removes and returns the room name behind <paramref name="reservationToken"/> iff it is still
    /// stored, not expired, AND its player matches <paramref name="playerId"/>. An expired entry is dropped;
    /// an entry presented by the wrong player is put back for its own holder.
    /// </summary>
    internal static bool TryTake(string reservationToken, string playerId, out string? roomName)
    {
        roomName = null;
        // The entry is removed before any check, so two concurrent presenters of one token cannot
        // both succeed.
        if (!_tickets.TryRemove(reservationToken, out Entry? entry))
            return false;
        // Expiry is inclusive: an entry whose ExpiresAt equals the current time is already treated
        // as expired and is not put back.
        if (entry.ExpiresAt <= _now())
            return false;
        // Party mode (RFC 0016): admit each reservation only to ITS OWN holder.
        // On a playerId mismatch the entry is RESTORED rather than dropped: burning the holder's single-use
        // token because SOMEONE ELSE's connection presented it first strands them for nothing.
        if (!string.Equals(entry.PlayerId, playerId, StringComparison.Ordinal))
        {
            // TryAdd, not the indexer: a fresh concurrent Store for this same key must win over this restore,
            // never the other way round.
            _tickets.TryAdd(reservationToken, entry);
            return false;
        }
        roomName = entry.RoomName;
        return true;
    }

    /// <summary>
    /// Drops the stored entry behind <paramref name="reservationToken"/>. No-op when there is nothing to remove.
    /// </summary>
    internal static void Remove(string reservationToken)
        => _tickets.TryRemove(reservationToken, out _);

    private static void SweepExpiredIfDue()
    {
        DateTimeOffset now = _now();
        long last = Interlocked.Read(ref _lastSweepTicks);
        // With a 30 s interval, a Store at 100 s after a sweep at 80 s skips sweeping; one at 111
        // s runs it.
        if (now.UtcTicks - last < SweepInterval.Ticks)
            return;
        // One cheap competing writer wins this sweep; the loser just skips ahead to the actual Store — never
        // blocks on, or retries, the lost race.
        if (Interlocked.CompareExchange(ref _lastSweepTicks, now.UtcTicks, last) != last)
            return;
        // Enumerating a ConcurrentDictionary while other threads write does not throw; entries
        // added during the loop may or may not be seen.
        foreach ((string token, Entry entry) in _tickets)
        {
            if (entry.ExpiresAt <= now)
                _tickets.TryRemove(token, out _);
        }
    }

    internal static void ResetForTesting()
    {
        _tickets.Clear();
        _now = static () => DateTimeOffset.UtcNow;
        // Zero makes the next Store sweep immediately, since any real tick count is far past one
        // interval.
        Interlocked.Exchange(ref _lastSweepTicks, 0);
    }

    internal static void SetClockForTesting(Func<DateTimeOffset> now) => _now = now;

    internal static void ForceSweepForTesting()
    {
        // Reset the throttle to "long ago" so the sweep below runs regardless of when the last one did.
        Interlocked.Exchange(ref _lastSweepTicks, 0);
        SweepExpiredIfDue();
    }

    internal static int CountForTesting => _tickets.Count;
}
