namespace VelbeTec.Sdk.Rooms;

/// <summary>
/// Shared wire-roster shaping for sim snapshots: local player first, cap, list order.
/// Allocates nothing but the result array.
/// </summary>
public static class SnapshotRoster
{
    public static TWire[] Ordered<TPlayer, TWire>(
        IReadOnlyList<TPlayer> players,
        TPlayer? local,
        Func<TPlayer, bool> include,
        int cap,
        Func<TPlayer, TWire> map)
        where TPlayer : RoomPlayer
    {
        var included = 0;
        foreach (var player in players)
        {
            if (include(player)) included++;
        }

        // A cap below the included count truncates the roster; a negative cap would make the array
        // allocation throw.
        if (included > cap) included = cap;
        var roster = new TWire[included];
        var count = 0;
        // The local player takes slot 0 only if it passes the filter, even when it is absent from
        // players.
        if (local is not null && include(local) && count < included)
            roster[count++] = map(local);
        foreach (var player in players)
        {
            // The local player is matched by Id, not by reference, so it is not listed twice.
            if (!include(player) || (local is not null && player.Id == local.Id)) continue;
            if (count >= included) break;
            roster[count++] = map(player);
        }

        return roster;
    }
}
