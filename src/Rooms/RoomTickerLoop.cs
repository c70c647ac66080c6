using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace VelbeTec.Sdk.Rooms;

/// <summary>
/// One periodic timer loop ticks EVERY room the worker hosts, instead of a
/// timer per room. Elapsed time is tracked per room, since wall-clock deltas
/// differ from room to room; rooms that need a dedicated tick timer keep
/// using RoomTicker.
/// </summary>
public sealed class RoomTickerLoop<TPlayer, TConfig> : IDisposable
    where TPlayer : RoomPlayer
{
    private readonly ConcurrentDictionary<string, Entry> _rooms = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly TimeSpan _interval;
    private readonly ILogger _logger;
    private long _started;

    // A room whose lock is held across this many consecutive ticks is overloaded or stuck:
    // we stop silently skipping it and say so once. The try-lock never parks this thread,
    // so other rooms keep ticking; only the SILENCE is bounded.
    public const int ContendedSkipsWarnThreshold = 10;

    private sealed class Entry(Room<TPlayer, TConfig> room)
    {
        public Room<TPlayer, TConfig> Room { get; } = room;
        public long LastTickTicks = DateTime.UtcNow.Ticks;
        public int ContendedSkips;
    }

    public RoomTickerLoop(int tickHz, ILogger? logger = null)
    {
        if (tickHz is < 1 or > 240) throw new ArgumentOutOfRangeException(nameof(tickHz), "tickHz must be 1..240");
        _interval = TimeSpan.FromMilliseconds(1000.0 / tickHz);
        _logger = logger ?? NullLogger.Instance;
    }

    public int Count => _rooms.Count;

    public void Add(Room<TPlayer, TConfig> room)
    {
        ArgumentNullException.ThrowIfNull(room);
        // A second room with the same name is ignored, and the first entry keeps ticking.
        _rooms.TryAdd(room.RoomName, new Entry(room));
        // The shared loop starts lazily with the first room and runs until Dispose, even after
        // every room has been removed.
        if (Interlocked.Exchange(ref _started, 1) == 0)
            _ = Task.Run(RunAsync);
    }

    public void Remove(string roomName) => _rooms.TryRemove(roomName, out _);

    /// <summary>
    /// True iff the room this loop currently tracks under the room's name is this exact
    /// instance, so a different room that reuses the name does not match.
    /// </summary>
    public bool Holds(Room<TPlayer, TConfig> room) =>
        room is not null && _rooms.TryGetValue(room.RoomName, out var entry) && ReferenceEquals(entry.Room, room);

    private async Task RunAsync()
    {
        using var timer = new PeriodicTimer(_interval);
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token))
            {
                // Rooms tick serially on this one thread, so a slow OnTick delays every room after
                // it in this pass.
                foreach (var kv in _rooms)
                    TickRoom(kv.Value);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void TickRoom(Entry entry)
    {
        var room = entry.Room;
        if (room.IsDisposed)
        {
            // A disposed room is dropped from the map while it is being enumerated, which
            // ConcurrentDictionary permits. Only this entry goes, not a newer room under the name.
            _rooms.TryRemove(new KeyValuePair<string, Entry>(room.RoomName, entry));
            return;
        }

        var taken = false;
        try
        {
            // A zero-timeout try-lock never blocks the shared loop on one busy room.
            Monitor.TryEnter(room.Lock, 0, ref taken);
            if (!taken)
            {
                // A room whose lock keeps being busy is reported once instead of silently
                // skipped. Reset on every taken tick below.
                if (++entry.ContendedSkips == ContendedSkipsWarnThreshold)
                    _logger.LogWarning("Room {RoomName} tick skipped {Skips} consecutive frames — its lock is being held long; sim-debt catch-up will absorb the gap", room.RoomName, entry.ContendedSkips);
                return;
            }

            entry.ContendedSkips = 0;
            var nowTicks = DateTime.UtcNow.Ticks;
            var previousTicks = entry.LastTickTicks;
            // The last-tick time advances only on taken ticks, so the next delta spans any skipped
            // frames.
            entry.LastTickTicks = nowTicks;
            var elapsedSeconds = previousTicks == 0
                ? (float)_interval.TotalSeconds
                : (float)((nowTicks - previousTicks) / (double)TimeSpan.TicksPerSecond);
            var sw = Stopwatch.StartNew();
            room.OnTick(elapsedSeconds);
            RoomTickDiagnostics.Record(elapsedSeconds * 1000d, sw.Elapsed.TotalMilliseconds, _interval.TotalMilliseconds, room.RoomName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OnTick threw for room {RoomName}; tick suppressed.", room.RoomName);
        }
        finally
        {
            // The lock is released only if it was taken, even when OnTick throws.
            if (taken) Monitor.Exit(room.Lock);
        }
    }

    public void Dispose()
    {
        // Cancel can throw from registered callbacks; it is swallowed so the rooms are still
        // cleared.
        try { _stop.Cancel(); }
        catch { }
        _stop.Dispose();
        _rooms.Clear();
    }
}
