using Microsoft.Extensions.Logging;
using VelbeTec.Sdk.Hosting;

namespace VelbeTec.Sdk.Rooms;

/// <summary>Context passed to a plan's snapshot assembler: the tick number and the sim events.</summary>
public sealed class SnapshotContext
{
    private readonly ISimEvents _events;
    internal SnapshotContext(int tick, ISimEvents events) { Tick = tick; _events = events; }

    public int Tick { get; }

    /// <summary>Drain (and clear) this tick's sim events of the given type.</summary>
    public IReadOnlyList<T> Drain<T>() => _events.Drain<T>();
}

/// <summary>
/// A sim's declared snapshot: how to assemble it and where/how to deliver it. The runner owns
/// cadence (event-forced or every-Nth) and the broadcast/direct/group-event delivery dispatch.
/// </summary>
public sealed class SnapshotPlan<TSnapshot>
    where TSnapshot : class
{
    internal Func<SnapshotContext, TSnapshot>? Assembler { get; private set; }

    public void Assemble(Func<SnapshotContext, TSnapshot> build) => Assembler = build;

    /// <summary>Broadcast group; unused when <see cref="Deliver"/> is set.</summary>
    public string Group { get; set; } = "";

    /// <summary>When set (and <see cref="Deliver"/> is not), the snapshot is published to
    /// <see cref="Group"/> as a group event of this type.</summary>
    public string? EventType { get; set; }

    public SnapshotCadence Cadence { get; set; } = SnapshotCadence.EveryTick;

    public bool ForcePublishOnEvent { get; set; } = true;

    /// <summary>
    /// Adaptive cadence: when set, the publish cadence is DERIVED every tick (online players ×
    /// publish hz ≤ an ops-per-second budget) and written back to <see cref="Cadence"/> — see
    /// <see cref="AdaptiveCadencePolicy"/>. Null keeps the fixed <see cref="Cadence"/> contract.
    /// </summary>
    public AdaptiveCadencePolicy? AdaptiveCadence { get; set; }

    /// <summary>
    /// Minimum ticks since the last publish before a sim event may force a publish. 0 (default)
    /// lets every event force an immediate publish. Still an accumulator, never a skip: the
    /// events stay queued and go out with the next publish.
    /// </summary>
    public int ForcedPublishMinGapTicks { get; set; }

    /// <summary>Direct-to-player delivery hook; when set, <see cref="Group"/> broadcast and
    /// <see cref="EventType"/> are not used.</summary>
    public Action<TSnapshot>? Deliver { get; set; }
}

/// <summary>
/// Drives a sim's declared <see cref="SnapshotPlan{TSnapshot}"/> one tick: assembles on the room
/// cadence, delivers (broadcast / direct / group event), and clears the sim events — so a
/// game's <c>OnTick</c> is pure logic and call order against the snapshot is irrelevant.
/// </summary>
internal sealed class SnapshotRunner<TSnapshot> : ISnapshotRunner
    where TSnapshot : class
{
    private readonly ISimEvents _events;
    private readonly SnapshotPlan<TSnapshot> _plan;
    private readonly Func<float> _simStepSeconds;
    private int _ticksSincePublish;
    private int _tick;

    // Cadence attribution: one [PERF-CADENCE] line per second with the online count, the
    // applied Hz, and the live room count. Diagnostics only — reuses the RoomTickDiagnostics
    // logger; nothing here is a gate.
    private long _lastLogTicks;

    // The env var is read ONCE per runner — the value is static for the process
    // lifetime (like a baked tuning constant); a mid-run env flip of the override needs a
    // restart, same as every other process-lifetime VELBETEC_* knob.
    private string? _cachedFixedHzEnvVar;
    private int _cachedFixedHz = -1;

    public SnapshotRunner(ISimEvents events, SnapshotPlan<TSnapshot> plan, Func<float> simStepSeconds)
    {
        _events = events;
        _plan = plan;
        _simStepSeconds = simStepSeconds;
        // Starting the counter at a full cadence makes the very first AfterTick publish.
        _ticksSincePublish = CurrentCadence().EveryNTicks;
    }

    public void AfterTick()
    {
        _tick++;
        _ticksSincePublish++;
        var cadence = CurrentCadence();
        // The events gate and the cadence gate are ORed. With a min gap of 3, an event on the
        // second tick after a publish waits, and its events still go out on the next publish.
        var due = (_plan.ForcePublishOnEvent && _events.HasAny && _ticksSincePublish >= _plan.ForcedPublishMinGapTicks)
            || _ticksSincePublish >= cadence.EveryNTicks;
        if (!due) return;

        _ticksSincePublish = 0;
        // An assembler must be set before the first due tick, or this throws.
        var snapshot = _plan.Assembler!(new SnapshotContext(_tick, _events));
        if (_plan.Deliver is not null)
            _plan.Deliver(snapshot);
        else if (_plan.EventType is not null)
            Platform.PublishGroupEvent(_plan.Group, snapshot, _plan.EventType);
        else
            Platform.Publish(_plan.Group, snapshot);
        // Events are cleared only after a publish, so on non-due ticks they accumulate into the
        // next snapshot.
        _events.Clear();
    }

    private SnapshotCadence CurrentCadence()
    {
        // Non-adaptive plans keep the fixed cadence contract and pay nothing extra.
        var policy = _plan.AdaptiveCadence;
        if (policy is null) return _plan.Cadence;

        // Sim ticks per second derived from the room's actual step length.
        var simHz = SimTicksPerSecond();

        // Signal: process-local online occupancy by default (inject OnlineSignal for tests/special
        // wiring); an empty worker gets the MAX cadence instead of dividing by zero.
        var online = policy.OnlineSignal?.Invoke() ?? RoomLoad.InstanceOnline;
        var fixedHz = ReadFixedHz(policy);
        int applied;
        if (fixedHz > 0)
        {
            // Dev/bench override — a CEILING, applied as given but never above the sim rate.
            applied = Math.Min(fixedHz, simHz);
        }
        else
        {
            // Integer division rounds the target down. For example, a budget of 300 with 40 online
            // gives 7 Hz, while 0 online gives MaxHz.
            var targetHz = online <= 0 ? policy.MaxHz : policy.WsOpsBudget / online;
            applied = Math.Clamp(targetHz, policy.MinHz, policy.MaxHz);
        }

        // This guards against MinHz being 0 or less, which would otherwise divide by zero below.
        if (applied < 1) applied = 1;
        // A ceiling division keeps the actual rate at or below the applied rate. For example, 60
        // sim Hz at 7 Hz gives every 9th tick, which is about 6.7 Hz.
        var cadence = SnapshotCadence.EveryN((simHz + applied - 1) / applied);
        // The derived cadence is written back into the plan, so readers of Cadence see the live
        // value.
        _plan.Cadence = cadence;

        LogOnce(online, applied);
        return cadence;
    }

    /// <summary>
    /// The room's sim tick rate (ticks per second) derived from its step length; at least 1.
    /// </summary>
    private int SimTicksPerSecond()
    {
        var seconds = _simStepSeconds();
        if (seconds <= 0f) return 1;
        // Rounding absorbs float error in the step. For example, a step of 1/60 s gives 60.
        return Math.Max(1, (int)Math.Round(1f / seconds));
    }

    /// <summary>Reads the env var once per runner instance — re-reading per tick would
    /// repeat identical lookups on a process that can never see a different answer without
    /// a restart. The -1 sentinel distinguishes "not yet read" from a legitimate 0 (no
    /// override); the cache also re-reads if the env var name itself changes.</summary>
    private int ReadFixedHz(AdaptiveCadencePolicy policy)
    {
        var envVar = policy.FixedHzEnvVar;
        if (string.IsNullOrEmpty(envVar)) return 0;
        // A cached result of 0 is returned too, so an unset variable is looked up only once per
        // name.
        if (envVar == _cachedFixedHzEnvVar) return _cachedFixedHz;
        // A positive integer overrides; anything else (unset, invalid, ≤ 0) disables.
        int parsed = int.TryParse(Environment.GetEnvironmentVariable(envVar), out var value) && value > 0 ? value : 0;
        _cachedFixedHzEnvVar = envVar;
        _cachedFixedHz = parsed;
        return parsed;
    }

    private void LogOnce(int online, int appliedHz)
    {
        var logger = RoomTickDiagnostics.Logger;
        if (logger is null) return;
        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref _lastLogTicks);
        // This runs per runner instance, so each room can emit its own [PERF-CADENCE] line every
        // second.
        if (now - last <= TimeSpan.TicksPerSecond) return;
        if (Interlocked.CompareExchange(ref _lastLogTicks, now, last) != last) return;
        logger.LogInformation("[PERF-CADENCE] online={Online} appliedHz={Hz} rooms={Rooms}",
            online, appliedHz, RoomLoad.RoomCount);
    }
}
