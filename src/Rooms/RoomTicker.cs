using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using VelbeTec.Sdk.Hosting;

namespace VelbeTec.Sdk.Rooms;

/// <summary>
/// Process-global worker-tick diagnostics: per-room tick CADENCE and TICK-WORK duration, aggregated
/// across every room into ONE [PERF-TICK] line per second once <see cref="Logger"/> is set. Tick work
/// time is always fed to the CPU probe; everything else is skipped while no logger is wired.
/// </summary>
internal static class RoomTickDiagnostics
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _roomTicks = new();
    private static long _count;
    /// <summary>
    /// Sums are in microseconds, so a sub-millisecond tick still adds to the average. At 20 Hz the
    /// expected interval average is about 50 ms.
    /// </summary>
    private static long _intMaxUs, _intSumUs;   // tick-to-tick interval, µs (cadence health: avg ≈ 1000/RoomTickHz ms, max not far above)
    private static long _durMaxUs, _durSumUs;   // OnTick work duration, µs
    private static long _late;                  // interval > 1.8× nominal — the sim loop ran behind
    private static long _lastLogTicks;
    public static ILogger? Logger { get; set; }

    public static void Record(double intervalMs, double durMs, double nominalMs, string roomName)
    {
        // CPU accounting runs before the logger gate, so it is fed even when no [PERF-TICK] line
        // is ever written.
        PerfCpuProbe.AddMs(4, durMs);
        var logger = Logger;
        if (logger is null) return;
        Interlocked.Increment(ref _count);
        Interlocked.Add(ref _intSumUs, (long)(intervalMs * 1000d));
        Interlocked.Add(ref _durSumUs, (long)(durMs * 1000d));
        InterlockedMax(ref _intMaxUs, (long)(intervalMs * 1000d));
        InterlockedMax(ref _durMaxUs, (long)(durMs * 1000d));
        // For example, at a nominal 50 ms any interval above 90 ms counts as late.
        if (intervalMs > nominalMs * 1.8) Interlocked.Increment(ref _late);
        // A null room name is bucketed under the empty string, since dictionary keys cannot be
        // null.
        _roomTicks.AddOrUpdate(roomName ?? "", 1, static (_, v) => v + 1);
        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref _lastLogTicks);
        // The first call after start logs at once, because the last-log time starts at 0.
        if (now - last <= 10_000_000L) return;                  // ~1s window
        // Only the thread that wins the CAS drains the window, so each second produces at most one
        // line.
        if (Interlocked.CompareExchange(ref _lastLogTicks, now, last) != last) return;
        var n = Interlocked.Exchange(ref _count, 0);
        var intSumUs = Interlocked.Exchange(ref _intSumUs, 0);
        var intMaxUs = Interlocked.Exchange(ref _intMaxUs, 0);
        var durSumUs = Interlocked.Exchange(ref _durSumUs, 0);
        var durMaxUs = Interlocked.Exchange(ref _durMaxUs, 0);
        var late = Interlocked.Exchange(ref _late, 0);
        // Another thread may already have drained the counters between the CAS and the exchanges,
        // so a zero count skips the line instead of dividing by zero.
        if (n <= 0) return;
        var (best, worst, rooms, worstName) = SummarizeRoomTicks();
        logger.LogInformation("[PERF-TICK] ticks/s={N} interval avg/max={Ia:F1}/{Im:F1}ms dur avg/max={Da:F1}/{Dm:F1}ms lateTicks={Late} | rooms={Rooms} bestRoomHz={Best} worstRoomHz={Worst} worstRoom={WR} (nominal={Nom:F1}ms)",
            n, intSumUs / 1000.0 / n, intMaxUs / 1000.0, durSumUs / 1000.0 / n, durMaxUs / 1000.0, late, rooms, best, worst, worstName, nominalMs);
    }

    // Per-room cadence across the window. Snapshot-and-remove per key (NOT clear): the tick threads
    // are still adding while we read, and a plain "read all then clear" would lose those. "best" is
    // the room with the HIGHEST count this window, "worst" the LOWEST (named in the log line).
    private static (int Best, int Worst, int RoomCount, string WorstName) SummarizeRoomTicks()
    {
        int worst = int.MaxValue, best = 0, rooms = 0;
        string worstName = "-";
        foreach (var kv in _roomTicks)
        {
            if (!_roomTicks.TryRemove(kv.Key, out var count)) continue;
            rooms++;
            if (count < worst) { worst = count; worstName = kv.Key; }
            if (count > best) best = count;
        }
        // With no rooms, worst would stay at int.MaxValue, so it is reported as 0 and the name as
        // "-".
        if (rooms == 0) worst = 0;
        return (best, worst, rooms, worstName);
    }

    private static void InterlockedMax(ref long target, long val)
    {
        long cur;
        // This is a lock-free max: it retries only while a larger value still needs writing and
        // another thread changed the target in between.
        do { cur = Interlocked.Read(ref target); if (val <= cur) return; }
        while (Interlocked.CompareExchange(ref target, val, cur) != cur);
    }
}

/// <summary>
/// Drives one in-memory room's <c>OnTick</c> on its own timer at a fixed Hz, supervises any throw,
/// and reports each tick to <see cref="RoomTickDiagnostics"/>.
/// </summary>
public sealed class RoomTicker<TPlayer, TConfig> : IDisposable
    where TPlayer : RoomPlayer
{
    private readonly Room<TPlayer, TConfig> _room;
    private readonly TimeSpan _interval;
    private readonly ILogger _logger;
    private Timer? _timer;
    private long _lastTickTicks;
    private long _started;

    public RoomTicker(Room<TPlayer, TConfig> room, int tickHz, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(room);
        // The range is 1..240 Hz, that is, intervals from 1000 ms down to about 4.17 ms.
        if (tickHz is < 1 or > 240) throw new ArgumentOutOfRangeException(nameof(tickHz), "tickHz must be 1..240");
        _room = room;
        _interval = TimeSpan.FromMilliseconds(1000.0 / tickHz);
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// True iff this ticker has been started for this exact room instance — a different room
    /// that reuses the same room name does not match. Racy by design (volatile read).
    /// </summary>
    public bool Holds(Room<TPlayer, TConfig> room) =>
        ReferenceEquals(_room, room) && Volatile.Read(ref _started) == 1;

    public void Start()
    {
        // Start is idempotent: only the first caller creates the timer. Once stopped, a ticker
        // never restarts, because _started stays 1.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _lastTickTicks = DateTime.UtcNow.Ticks;
        _timer = new Timer(_ => Tick(), null, _interval, _interval);
    }

    public void Stop()
    {
        var timer = Interlocked.Exchange(ref _timer, null);
        if (timer is null) return;
        try
        {
            // Dispose does not wait for a callback already running, so one more Tick may still
            // execute after Stop.
            timer.Dispose();
        }
        catch
        {
        }
    }

    public void Dispose() => Stop();

    private void Tick()
    {
        // A disposed room stops its own timer from within the callback.
        if (_room.IsDisposed)
        {
            Stop();
            return;
        }

        var nowTicks = DateTime.UtcNow.Ticks;
        var previousTicks = Interlocked.Exchange(ref _lastTickTicks, nowTicks);
        // A zero previous timestamp falls back to the nominal interval, so the first delta is
        // never the whole time since the epoch.
        var elapsedSeconds = previousTicks == 0
            ? (float)_interval.TotalSeconds
            : (float)((nowTicks - previousTicks) / (double)TimeSpan.TicksPerSecond);
        try
        {
            var sw = Stopwatch.StartNew();
            // The room lock serializes OnTick with any other work on the room. A Timer callback
            // can overlap the previous one when a tick overruns.
            lock (_room.Lock) _room.OnTick(elapsedSeconds);
            // Measured work time covers only OnTick, not the wait for the lock.
            RoomTickDiagnostics.Record(elapsedSeconds * 1000d, sw.Elapsed.TotalMilliseconds, _interval.TotalMilliseconds, _room.RoomName);
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so one bad tick does not kill the timer.
            // Diagnostics are skipped for that tick.
            _logger.LogError(ex, "OnTick threw for room {RoomName}; tick suppressed.", _room.RoomName);
        }
    }
}
