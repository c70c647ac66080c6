namespace VelbeTec.Sdk.Rooms;

/// <summary>
/// Thrown by <see cref="Room{TPlayer,TConfig}.OpenPlacement"/> when the last placement
/// ack reports a drain — the room must stay closed to new placements.
/// </summary>
public sealed class PlacementDrainedException(DateTimeOffset? drainUntil)
    : Exception($"maintenance drain committed{(drainUntil is null ? "" : $" until {drainUntil:u}")}; reopen refused")
{
    /// <summary>The committed drain deadline from the last ack, if it carried one.</summary>
    public DateTimeOffset? DrainUntil { get; } = drainUntil;
}
