/*
 * Shared fixtures for the room tests: Cfg and Pl as concrete config and player types, TestRoom,
 * Sys and FakeUplink. TestRoom exposes Room's protected declarations and counts sim steps. Sys
 * adapts one delegate to both system interfaces. FakeUplink records every outbound call in
 * concurrent queues. Install registers the fake with Platform.SetUplink. Rooms hand their
 * data-update and reconnect handlers to the fake, and tests invoke Update and Reconnected to
 * simulate platform pushes.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using VelbeTec.Sdk.Hosting.Uplink;
using VelbeTec.Sdk.Rooms;

namespace VelbeTec.Sdk.Tests.Rooms;

public sealed record Cfg(float Speed);

/// <summary>
/// X is moved by simulation systems, Score and ScoreHydrated back the persisted counter, and Row is
/// the payload the mirror plan projects.
/// </summary>
public sealed class Pl(string id, bool bot = false) : RoomPlayer(id, bot), IHasPersistedScore
{
    public float X { get; set; }
    public int Score { get; set; }
    public bool ScoreHydrated { get; set; }
    public Dictionary<string, object> Row { get; } = new();
}

public sealed class TestRoom(string name, int capacity = 4) : Room<Pl, Cfg>(name, new Cfg(1f), capacity)
{
    /// <summary>
    /// Ticker threads increment this while the test thread reads it, hence Interlocked writes and
    /// Volatile reads.
    /// </summary>
    private int _steps;
    public int Steps => Volatile.Read(ref _steps);
    /// <summary>
    /// Init-only per test and fed to the SimStepSeconds and MaxCatchUpSteps overrides. The defaults
    /// are 1/30 s steps and at most 6 catch-up steps.
    /// </summary>
    public float Step { get; init; } = 1f / 30f;
    public int CatchUp { get; init; } = 6;
    public Action? OnStep { get; set; }
    protected override float SimStepSeconds => Step;
    protected override int MaxCatchUpSteps => CatchUp;

    protected internal override void OnSimStep(float dt)
    {
        // The step is counted before OnStep runs, so a step whose hook throws still counts, as the
        // throwing-ticker test expects.
        Interlocked.Increment(ref _steps);
        OnStep?.Invoke();
        base.OnSimStep(dt);
    }

    public int TickSteps(float dt)
    {
        // Counts the steps a single OnTick produced, e.g. 0.75 s with 0.25 s steps returns 3. A
        // ticker stepping the same room concurrently would inflate the count.
        var before = Steps;
        OnTick(dt);
        return Steps - before;
    }

    public void Snapshot<T>(Action<SnapshotPlan<T>> configure) where T : class => DeclareSnapshot(configure);
    public void Reconnect(float seconds, bool remove, Action<Pl>? onExpire) => DeclareReconnect(seconds, remove, onExpire);
    public void IdlePause(float seconds) => DeclareIdleSimPause(seconds);
    public void Mirror(EntityMirrorPlan<Pl> plan) => DeclareDataMirror(plan);
    public void Counter(PersistedCounterPlan<Pl> plan) => DeclarePersistedCounter(plan);
    public void ProjectConfig(ProjectConfigPlan<Cfg> plan) => DeclareProjectConfig(plan);
    public void SetHumanOnlySeats() => HumanOnlySeats = true;
    public void Override(int capacity) => OverrideCapacity(capacity);
}

/// <summary>
/// The room-level Step passes a null player and the per-player Step passes the player. Both ignore
/// dt, so one delegate can serve either role.
/// </summary>
public sealed class Sys(SimPhase phase, Action<Room<Pl, Cfg>, Pl?> step) : ISimSystem<Pl, Cfg>, IPlayerSimSystem<Pl, Cfg>
{
    public SimPhase Phase => phase;
    public void Step(Room<Pl, Cfg> room, float dt) => step(room, null);
    public void Step(Room<Pl, Cfg> room, Pl player, float dt) => step(room, player);
}

internal sealed class FakeUplink : ISdkUplink
{
    /// <summary>
    /// Concurrent queues, since writes and frames can arrive from async continuations and ticker
    /// threads while tests read them.
    /// </summary>
    public readonly ConcurrentQueue<(string Group, string Type, JsonElement Data)> Published = new();
    public readonly ConcurrentQueue<(string Client, string Entity, string Op, string Id, JsonElement Data)> Writes = new();
    public readonly ConcurrentQueue<(string Client, string Entity, string KeyPath)> Subscribed = new();
    public readonly ConcurrentQueue<(string? Route, UplinkRoomPresence Frame)> Presence = new();
    /// <summary>
    /// By default every query answers null, which QueryDataAsync reports as a row that was not
    /// found.
    /// </summary>
    public Func<string, string, Task<JsonElement?>> Query { get; set; } = (_, _) => Task.FromResult<JsonElement?>(null);
    /// <summary>
    /// These hold the handlers the room registers through the setters below; tests call them to
    /// simulate a pushed update or a reconnect.
    /// </summary>
    public Action<UplinkDataUpdate> Update { get; private set; } = _ => { };
    public Action Reconnected { get; private set; } = () => { };

    public static FakeUplink Install()
    {
        var fake = new FakeUplink();
        Platform.SetUplink(fake);
        return fake;
    }

    /// <summary>
    /// Renders each matching write as "op id rawjson", e.g. "upsert a {"hp":10}", so tests compare
    /// plain strings in order.
    /// </summary>
    public string[] WritesOf(string client, string entity) =>
        Writes.Where(w => w.Client == client && w.Entity == entity).Select(w => $"{w.Op} {w.Id} {w.Data.GetRawText()}").ToArray();

    public bool IsAdmissionPush => false;
    public void TryPublish(string group, string eventType, JsonElement data) => Published.Enqueue((group, eventType, data));
    public bool TryLog(string message, string level, JsonElement? data) => true;
    public bool TrySendRoomPresence(string? routeKey, UplinkRoomPresence frame)
    {
        Presence.Enqueue((routeKey, frame));
        return true;
    }
    public Task<UplinkJoinAck?> SendJoinAndAwaitAckAsync(string? routeKey, string roomName, long seq, string playerId, string reservationToken, TimeSpan timeout, CancellationToken ct) =>
        Task.FromResult<UplinkJoinAck?>(null);
    public bool TrySendTicketRelease(string reservationToken, string reason, string? detail = null) => true;
    public void RegisterRoomIdentity(string clientKey, string projectId) { }
    /// <summary>
    /// The projectId argument is stored in the Client slot. Every write completes at once as
    /// Unconfirmed.
    /// </summary>
    public Task<UplinkWriteOutcome> WriteDataAsync(string projectId, string entity, string op, string id, JsonElement data, string? actingPlayer, string? expectedRevision, CancellationToken ct)
    {
        Writes.Enqueue((projectId, entity, op, id, data));
        return Task.FromResult(UplinkWriteOutcome.Unconfirmed);
    }
    public void TrySubscribe(string projectId, string? clientKey, string entity, string keyPath) => Subscribed.Enqueue((projectId, entity, keyPath));
    public void TryUnsubscribe(string projectId, string? clientKey, string entity) { }
    public async Task<UplinkQueryOutcome?> QueryDataAsync(string projectId, string entity, string id, CancellationToken ct)
    {
        // A row means found and a null answer means not found. A faulted or canceled Query task
        // leads to a null outcome instead.
        try { return await Query(entity, id) is { } row ? new(true, row, null) : new(false, default, null); }
        catch { return null; } // no answer, as the uplink reports it
    }
    public void SetDataUpdateHandler(Action<UplinkDataUpdate> handler) => Update = handler;
    public void SetReconnectedHandler(Action handler) => Reconnected = handler;
}
