using VelbeTec.Sdk.Hosting;

namespace VelbeTec.Sdk.Rooms;

/// <summary>
/// Adaptive snapshot cadence: the publish rate shrinks as the worker fills, so the
/// cadence is DERIVED rather than flag-tuned — derived publish Hz = budget / online
/// players, clamped to Min/Max, then turned into an every-Nth-tick cadence against the
/// room's sim tick rate. A fixed dev/bench override wins when set: if
/// <see cref="FixedHzEnvVar"/> holds a positive integer it replaces the derived Hz,
/// capped at the sim tick rate. Read ONCE per runner — the value is static for the
/// process lifetime, like a baked tuning constant.
/// </summary>
public sealed class AdaptiveCadencePolicy
{
    /// <summary>Publish-ops/second budget per room: derived publish Hz = budget / online players.</summary>
    public required int WsOpsBudget { get; init; }

    /// <summary>
    /// Online-count signal for the derivation. Default (null) uses the PROCESS-LOCAL
    /// <see cref="RoomLoad.InstanceOnline"/> occupancy gauge, since the rooms of one
    /// process share its cores.
    /// </summary>
    public Func<int>? OnlineSignal { get; init; }

    /// <summary>
    /// The derived Hz is clamped into [MinHz, MaxHz]; the fixed override ignores this range.
    /// </summary>
    public int MinHz { get; init; } = 1;

    public int MaxHz { get; init; } = 15;

    /// <summary>Snapshot-Hz override env var; "" disables. Defaults to
    /// VELBETEC_BROADCAST_HZ. A positive integer value replaces the derived Hz
    /// and stays a CEILING: it is applied as min(value, sim tick rate).</summary>
    public string FixedHzEnvVar { get; init; } = "VELBETEC_BROADCAST_HZ";
}
