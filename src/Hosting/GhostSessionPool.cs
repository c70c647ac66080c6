using System.Collections.Concurrent;

namespace VelbeTec.Sdk.Hosting;

/// <summary>
/// Parks superseded player sessions for a grace period. A reconnect inside the grace window
/// reclaims the parked session; otherwise the expiry callback tears it down.
/// </summary>
internal sealed class GhostSessionPool
{
    private readonly ConcurrentDictionary<string, GhostEntry> _ghosts =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Park a superseded session until the grace period expires. A newer park for the same
    /// player replaces the older entry and expires it at once.
    /// </summary>
    public void Park(
        string playerId,
        PlayerSession session,
        DisconnectReason reason,
        TimeSpan grace,
        Action<PlayerSession, DisconnectReason> onExpired)
    {
        if (string.IsNullOrEmpty(playerId)) return;

        var entry = new GhostEntry
        {
            Session = session,
            Reason = reason,
            ExpiresAt = DateTimeOffset.UtcNow + grace,
            OnExpired = onExpired,
        };
        // The callback removes only if the dictionary still maps this player to this exact entry,
        // so a timer from a replaced or reclaimed entry cannot tear down a newer session.
        entry.ExpiryTimer = new Timer(_ =>
        {
            // Only fire if still ours — TryReconnect may have claimed it.
            if (_ghosts.TryRemove(new KeyValuePair<string, GhostEntry>(playerId, entry)))
            {
                try { entry.ExpiryTimer?.Dispose(); } catch { }
                onExpired(entry.Session, entry.Reason);
            }
        }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        GhostEntry? replaced = null;
        // The timer is armed only once the entry is published, so even a very short grace finds it
        // to remove.
        _ghosts.AddOrUpdate(playerId, entry, (_, existing) => {
            replaced = existing;
            return entry;
        });
        try { entry.ExpiryTimer.Change(grace, Timeout.InfiniteTimeSpan); } catch (ObjectDisposedException) { }
        // The displaced entry's timer is disposed so it never fires; its session is torn down here
        // instead.
        if (replaced is not null && !ReferenceEquals(replaced, entry))
        {
            try { replaced.ExpiryTimer?.Dispose(); } catch { }
            replaced.OnExpired(replaced.Session, replaced.Reason);
        }
    }

    /// <summary>
    /// Reclaim a parked session for the incoming connection (cancel its expiry).
    /// Returns false if no unexpired ghost existed.
    /// </summary>
    public bool TryReconnect(string playerId)
    {
        // Removing first means a racing expiry callback finds no matching entry and does nothing.
        if (!_ghosts.TryRemove(playerId, out var entry))
            return false;
        try { entry.ExpiryTimer?.Dispose(); } catch { }
        // A ghost past its deadline whose timer has not yet run is still removed and torn down, and
        // reports false.
        if (entry.ExpiresAt > DateTimeOffset.UtcNow) return true;
        entry.OnExpired(entry.Session, entry.Reason);
        return false;
    }

    public int Count => _ghosts.Count;

    private sealed class GhostEntry
    {
        public required PlayerSession Session { get; init; }
        public required DisconnectReason Reason { get; init; }
        public required DateTimeOffset ExpiresAt { get; init; }
        public required Action<PlayerSession, DisconnectReason> OnExpired { get; init; }
        public Timer? ExpiryTimer { get; set; }
    }
}
