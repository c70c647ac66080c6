/*
 * Room-wide and per-player simulation systems each report a SimPhase and step with a time delta,
 * while ISimEvents buffers typed events for later reading.
 */
using VelbeTec.Sdk.Rooms;

namespace VelbeTec.Sdk.Rooms;

/// <summary>
/// Each phase is pinned to a fixed integer from 0 to 7.
/// </summary>
public enum SimPhase
{
    Input = 0,
    AI = 1,
    Movement = 2,
    Collision = 3,
    Combat = 4,
    Spawn = 5,
    Scoring = 6,
    Cleanup = 7
}

public interface ISimSystem<TPlayer, TConfig>
    where TPlayer : RoomPlayer
{
    SimPhase Phase { get; }
    void Step(Room<TPlayer, TConfig> room, float dt);
}

public interface IPlayerSimSystem<TPlayer, TConfig>
    where TPlayer : RoomPlayer
{
    SimPhase Phase { get; }
    void Step(Room<TPlayer, TConfig> room, TPlayer player, float dt);
}

public interface ISimEvents
{
    void Emit<TEvent>(TEvent ev);
    bool HasAny { get; }
    IReadOnlyList<TEvent> Peek<TEvent>();
    IReadOnlyList<TEvent> Drain<TEvent>();
    void Clear();
}
