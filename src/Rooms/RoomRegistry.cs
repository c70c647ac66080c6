using System.Collections.Concurrent;

namespace VelbeTec.Sdk.Rooms;

/// <summary>Concurrent registry of in-memory rooms, keyed by ordinal room name.</summary>
public sealed class RoomRegistry<TRoom> where TRoom : class
{
    private readonly Func<string, TRoom> _factory;
    /// <summary>
    /// Volatile, because SetMaxRooms may change the cap while other threads create rooms. A value
    /// of 0 or less means no cap.
    /// </summary>
    private volatile int _maxRooms;
    private readonly ConcurrentDictionary<string, Lazy<TRoom>> _rooms =
        new(StringComparer.Ordinal);

    public RoomRegistry(Func<string, TRoom> factory, int maxRooms = 0)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _maxRooms = maxRooms;
    }

    public int Count => _rooms.Count;

    public int MaxRooms => _maxRooms;

    public void SetMaxRooms(int maxRooms) => _maxRooms = maxRooms;

    /// <summary>
    /// Reading Value materializes any pending Lazy, so listing may run a factory or rethrow its
    /// failure.
    /// </summary>
    public IReadOnlyList<TRoom> List() =>
        [.. _rooms.Values.Select(room => room.Value)];

    public TRoom? Find(string roomName) =>
        _rooms.TryGetValue(roomName, out var room) ? room.Value : null;

    // Contract: the factory runs AT MOST ONCE per room name; concurrent callers for the same name
    // observe the single materialized instance.
    public TRoom GetOrCreate(string roomName)
    {
        if (string.IsNullOrWhiteSpace(roomName)) throw new ArgumentException("Room name is required.", nameof(roomName));
        // An existing room is returned even when the registry is at capacity; the cap only limits
        // new names.
        if (_rooms.TryGetValue(roomName, out var existing)) return existing.Value;
        // The count check and the insert are not atomic, so concurrent creators of distinct names
        // can briefly push Count past the cap.
        if (_maxRooms > 0 && _rooms.Count >= _maxRooms)
            throw new RoomCapacityExceededException(_maxRooms, roomName);

        // Materialization is deferred to the winning entry: a candidate Lazy<T> that loses the
        // GetOrAdd race is discarded without ever running the factory, and the Lazy's
        // ExecutionAndPublication mode keeps the materialize-once contract above.
        var candidate = new Lazy<TRoom>(() => _factory(roomName), LazyThreadSafetyMode.ExecutionAndPublication);
        return Materialize(roomName, _rooms.GetOrAdd(roomName, candidate));
    }

    public TRoom? TryCreate(string roomName)
    {
        if (string.IsNullOrWhiteSpace(roomName)) throw new ArgumentException("Room name is required.", nameof(roomName));
        if (_rooms.ContainsKey(roomName)) return null;
        if (_maxRooms > 0 && _rooms.Count >= _maxRooms)
            throw new RoomCapacityExceededException(_maxRooms, roomName);

        // Same deferral as GetOrCreate above — only the caller whose candidate was inserted
        // materializes the room.
        var candidate = new Lazy<TRoom>(() => _factory(roomName), LazyThreadSafetyMode.ExecutionAndPublication);
        // Only the caller whose own candidate was stored gets the room; a name that already
        // exists, or a lost race, returns null.
        if (!ReferenceEquals(_rooms.GetOrAdd(roomName, candidate), candidate)) return null;
        return Materialize(roomName, candidate);
    }

    private TRoom Materialize(string roomName, Lazy<TRoom> entry)
    {
        try
        {
            return entry.Value;
        }
        catch
        {
            // A failed factory must not wedge the name permanently. Conditional removal — only
            // this exact entry goes, so a newer entry under the same name survives.
            _rooms.TryRemove(new KeyValuePair<string, Lazy<TRoom>>(roomName, entry));
            // The factory's exception propagates to the caller after the entry is removed, so a
            // later call can retry the name.
            throw;
        }
    }

    public TRoom? Remove(string roomName)
    {
        // Removing a name whose factory had failed rethrows that failure here through Lazy.Value.
        return _rooms.TryRemove(roomName, out var room) ? room.Value : null;
    }
}
