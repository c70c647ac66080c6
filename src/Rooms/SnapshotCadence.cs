namespace VelbeTec.Sdk.Rooms;

/// <summary>Snapshot cadence: publish entity state every Nth tick; competitive/TDM games use
/// <see cref="EveryTick"/>.</summary>
public readonly struct SnapshotCadence
{
    public int EveryNTicks { get; }

    /// <summary>
    /// Values below 1 are clamped to 1, so EveryN(0) or a negative value means every tick.
    /// </summary>
    private SnapshotCadence(int n) => EveryNTicks = n < 1 ? 1 : n;

    public static SnapshotCadence EveryTick => new(1);

    public static SnapshotCadence EveryN(int n) => new(n);
}
