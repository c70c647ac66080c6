namespace VelbeTec.Sdk.Rooms;

/// <summary>A seat in a room: the player's id, whether it is a bot, and when it was last seen active.</summary>
public class RoomPlayer(string id, bool isBot = false)
{
    public string Id { get; } = id;
    public bool IsBot { get; } = isBot;

    /// <summary>Stamped by <see cref="Room{TPlayer,TConfig}.MarkActive"/>; a seat falling behind the linger window expires.</summary>
    public DateTimeOffset LastActiveAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>The room's <see cref="ISimEvents"/>: events kept by type until drained or cleared.</summary>
internal sealed class SimEventBus : ISimEvents
{
    private readonly Dictionary<Type, System.Collections.IList> _events = new();

    public bool HasAny => _events.Values.Any(list => list.Count > 0);

    public void Emit<TEvent>(TEvent ev) => List<TEvent>().Add(ev);

    public IReadOnlyList<TEvent> Peek<TEvent>() => List<TEvent>().ToArray();

    public IReadOnlyList<TEvent> Drain<TEvent>()
    {
        var list = List<TEvent>();
        var drained = list.ToArray();
        list.Clear();
        return drained;
    }

    public void Clear()
    {
        foreach (var list in _events.Values) list.Clear();
    }

    private List<TEvent> List<TEvent>()
    {
        if (!_events.TryGetValue(typeof(TEvent), out var list))
            _events[typeof(TEvent)] = list = new List<TEvent>();
        return (List<TEvent>)list;
    }
}
