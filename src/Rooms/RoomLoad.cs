using System.Collections.Concurrent;

namespace VelbeTec.Sdk.Rooms;

/// <summary>
/// The process's live rooms. Each room registers itself when built and leaves on dispose; the platform's
/// fan-outs (data updates, capacity, rosters, identity) reach the rooms through this table.
/// </summary>
internal static class RoomLoad
{
    private static readonly ConcurrentDictionary<object, Entry> Rooms = new(ReferenceEqualityComparer.Instance);

    private sealed record Entry(
        string RoomName,
        Func<int> Players,
        Func<string?> ClientKey,
        Action<Platform.RuntimeDataUpdate> DispatchDataUpdate,
        Action<int> ApplyCapacity,
        Action ReportRoster,
        Action<string?, string?> BindIdentity);

    public static void Register<TPlayer, TConfig>(Room<TPlayer, TConfig> room, Func<int> players)
        where TPlayer : RoomPlayer =>
        Rooms[room] = new Entry(
            room.RoomName,
            players,
            () => room.ClientKey,
            room.DispatchDataUpdate,
            room.ApplyPlatformCapacity,
            () => RoomPresence.ReportRoster(room.ClientKey ?? room.ProjectId!, room.RoomName, () => room.Players.Where(p => !p.IsBot).Select(p => p.Id).ToList()),
            room.BindPlatformIdentity);

    public static void Unregister(object room)
    {
        if (Rooms.TryRemove(room, out var entry))
            RoomPresence.ForgetRoom(entry.RoomName);
    }

    /// <summary>Players seated across every live room of this process.</summary>
    public static int InstanceOnline => Rooms.Values.Sum(e => e.Players());

    public static int RoomCount => Rooms.Count;

    public static void DispatchDataUpdate(string? clientKey, Platform.RuntimeDataUpdate update)
    {
        foreach (var entry in Rooms.Values)
            if (clientKey is not null && entry.ClientKey() == clientKey)
                entry.DispatchDataUpdate(update);
    }

    public static void ApplyCapacity(int capacity)
    {
        foreach (var entry in Rooms.Values) entry.ApplyCapacity(capacity);
    }

    public static void ReportRosters()
    {
        foreach (var entry in Rooms.Values) entry.ReportRoster();
    }

    /// <summary>Binds the live room named <paramref name="roomName"/> to its client and project; false when none is live.</summary>
    public static bool BindIdentity(string roomName, string? clientKey, string? projectId)
    {
        var entry = Find(roomName);
        entry?.BindIdentity(clientKey, projectId);
        return entry is not null;
    }

    public static void ReportRoster(string roomName) => Find(roomName)?.ReportRoster();

    private static Entry? Find(string roomName) => Rooms.Values.FirstOrDefault(e => e.RoomName == roomName);
}
