using System.Collections.Concurrent;
using System.Threading;
using System.Text.Json;

namespace VelbeTec.Sdk.Rooms;

/// <summary>
/// Fleet GameServer room base. The SDK owns identity, the player
/// table, the lock, a temporal spine (<c>OnTick</c> → <c>OnSimStep</c> at a fixed
/// cadence, with wall-clock catch-up), and input transport. Your room owns its
/// gameplay kernel: simulation runs in <c>OnSimStep</c>, and input is polled or
/// drained from the room-local mailbox there.
/// </summary>
public abstract class Room<TPlayer, TConfig> : IDisposable
    where TPlayer : RoomPlayer
{
    // ── Identity (SDK-owned, immutable) ─────────────────────────────

    /// <summary>The platform-registered room name for this instance.</summary>
    public string RoomName { get; }
    /// <summary>Max player count, set at construction (always ≥ 1).</summary>
    public int Capacity { get; private set; }
    /// <summary>Current user config, set at construction or via <see cref="ApplyConfig"/>.</summary>
    public TConfig Config { get; private set; }
    /// <summary>
    /// UTC timestamp of when the room's human players dropped to zero. <c>null</c> while
    /// the room has at least one human seated. Set at construction, since a new room is empty.
    /// </summary>
    public DateTimeOffset? EmptySinceUtc { get; private set; }

    /// <summary>Most recent placement acknowledgement for this room, if server-host PlaceAt created it.</summary>
    public VelbeTec.Sdk.Matchmaking.RoomPlacementAck? LastPlacementAck { get; private set; }

    /// <summary>User-defined room phase. <c>null</c> until the room sets one.</summary>
    public string? State { get; protected set; }

    /// <summary>Declare the room's framework-agnostic lifecycle phase.</summary>
    public void SetState(string? state) => State = state;

    /// <summary>Read-only room-level property bag returned by the room projection.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, object?>? Attributes { get; protected set; }

    /// <summary>Replace the room-level property bag returned by the room projection.</summary>
    public void SetAttributes(System.Collections.Generic.IReadOnlyDictionary<string, object?>? attributes)
        => Attributes = attributes;

    /// <summary>Concrete endpoints a client dials to join the room.</summary>
    public VelbeTec.Sdk.Matchmaking.RoomConnect? Connect { get; protected set; }

    /// <summary>The region this instance serves.</summary>
    public string? Region { get; protected set; }

    /// <summary>
    /// The immutable, platform-issued identity for this room instance. <c>null</c> until set.
    /// </summary>
    public string? InstanceId { get; protected set; }

    /// <summary>Declare the connect + region in ONE call.</summary>
    public void DeclareConnect(VelbeTec.Sdk.Matchmaking.RoomConnect connect, string? region = null)
    {
        Connect = connect;
        Region = region ?? connect?.Region;
    }

    /// <summary>Record the placement-issued instance id.</summary>
    public void SetInstanceId(string? instanceId) => InstanceId = instanceId;

    /// <summary>
    /// Capacity-drain close: stop accepting new placements NOW.
    /// </summary>
    public void ClosePlacement() => OpenToPlacement = false;

    /// <summary>
    /// (Re)open placement after a drain — only if the platform permits. Throws
    /// <see cref="PlacementDrainedException"/> once the last ack reports a drain.
    /// </summary>
    public void OpenPlacement()
    {
        var ack = LastPlacementAck;
        // Reopening is refused whenever the latest ack is draining. Clearing the drain takes a new
        // ack.
        if (ack != null && ack.Draining)
            throw new PlacementDrainedException(ack.DrainUntil);
        OpenToPlacement = true;
    }

    internal void ApplyPlacementAck(VelbeTec.Sdk.Matchmaking.RoomPlacementAck? ack)
    {
        LastPlacementAck = ack;
        // A refusing ack closes placement, but an accepting ack never reopens it. Reopening goes
        // through OpenPlacement.
        if (ack is not null && ack.OpenRefused)
            OpenToPlacement = false;
    }

    // ── Lifecycle ─────────────────────────────

    /// <summary>The room's gate. <see cref="AddPlayer"/> / <see cref="RemovePlayer"/> mutate the player table under it.</summary>
    public readonly object Lock = new();

    /// <summary>Last time a human player joined or showed activity. Drives <see cref="IdleSimPaused"/>.</summary>
    public DateTimeOffset LastHumanActivity { get; private set; } = DateTimeOffset.UtcNow;
    /// <summary>When this room instance was created.</summary>
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    /// <summary>Whether this room is still accepting new player placements. True on construction; cleared by <see cref="ClosePlacement"/> or a refusing placement ack.</summary>
    public bool OpenToPlacement { get; private set; } = true;

    private readonly ConcurrentDictionary<string, TPlayer> _players = new();

    // Set once the room overrides its capacity; platform capacity no longer applies.
    private bool _capacityOverridden;

    /// <summary>Create a room with a name, initial config and seat cap (≥ 1).</summary>
    protected Room(string roomName, TConfig config, int capacity)
    {
        if (string.IsNullOrWhiteSpace(roomName))
            throw new ArgumentException("Room name is required.", nameof(roomName));
        if (capacity < 1)
            throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be ≥ 1.");
        RoomName = roomName;
        Config = config;
        Capacity = capacity;
        EmptySinceUtc = DateTimeOffset.UtcNow;
        // Room load is read through a callback, so it always reflects the current PlayerCount.
        RoomLoad.Register(this, () => PlayerCount);
    }

    /// <summary>Apply the platform-provided capacity, unless the room overrode it. Non-positive values are ignored.</summary>
    internal void ApplyPlatformCapacity(int capacity)
    {
        // Non-positive platform values are ignored, which keeps Capacity at 1 or more.
        if (capacity <= 0) return;
        lock (Lock)
        {
            // Once the room has overridden its capacity, the platform can no longer change it.
            if (_capacityOverridden) return;
            Capacity = capacity;
        }
    }

    /// <summary>Set the room's own capacity; later platform capacity updates are ignored.</summary>
    protected void OverrideCapacity(int capacity)
    {
        if (capacity < 1)
            throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be ≥ 1.");
        lock (Lock)
        {
            Capacity = capacity;
            _capacityOverridden = true;
        }
    }

    /// <summary>True after <see cref="Dispose"/>. AddPlayer rejects afterwards.</summary>
    public bool IsDisposed { get; private set; }

    // ── Client identity (set once by the SDK entrypoint at start) ──
    // SQL/realtime data access runs on behalf of this end client. Immutable
    // after start by design — a room never spans clients. Null for internal /
    // unauthenticated rooms, which therefore cannot use client data.
    /// <summary>The end client this room runs on behalf of. Null for internal / unauthenticated rooms.</summary>
    public string? ClientKey { get; private set; }
    /// <summary>The project this instance runs for. Null for internal / unauthenticated rooms.</summary>
    public string? ProjectId { get; private set; }

    /// <summary>Set once after construction by the SDK's start step. Unchanged if already set.</summary>
    internal void BindPlatformIdentity(string? clientKey, string? projectId)
    {
        // Each identity part can be set only once, and only with a non-empty value. Later calls
        // cannot rebind the room to a different client.
        if (ClientKey is null && !string.IsNullOrEmpty(clientKey)) ClientKey = clientKey;
        if (ProjectId is null && !string.IsNullOrEmpty(projectId)) ProjectId = projectId;
        // Credential registry: register the room's identity with the platform.
        Platform.RegisterRoomIdentity(ClientKey, ProjectId);
    }
    // ── Inputs, events and systems ────────────────────

    private readonly ConcurrentDictionary<string, object> _pendingInputs = new(); // last-value mailbox
    private readonly SimEventBus _eventBus = new();
    private readonly List<ISimSystem<TPlayer, TConfig>> _roomSystems = new();
    private readonly List<IPlayerSimSystem<TPlayer, TConfig>> _playerSystems = new();
    // Typed snapshot outbox (group + interval from DeclareSnapshot; null if undeclared).
    private ISnapshotRunner? _snapshotRunner;
    // Reconnect policy (null = unset; rooms that don't opt in never linger).
    private float _reconnectLingerSeconds = 0f;
    private bool _reconnectRemoveOnExpiry = true;
    private Action<TPlayer>? _reconnectOnExpire;
    private bool _hasReconnectPolicy = false;
    private float _idleSimPauseSeconds = 0f;
    private bool _hasIdleSimPause = false;

    // Platform project-config override (DeclareProjectConfig / PrepareFirstJoinAsync; null = declared off).
    private ProjectConfigRunner<TConfig>? _projectConfigRunner;
    private bool _projectConfigPrepared;

    // Declarative entity mirror / persisted counter (null when not declared).
    private EntityMirrorRunner<TPlayer>? _mirrorRunner;
    private IPersistedCounterOps<TPlayer>? _counterOps;
    private RoomDataBinding<TPlayer, TConfig>? _dataBinding;

    /// <summary>Declare the room's group + snapshot cadence and how to build its snapshot.</summary>
    protected void DeclareSnapshot<TSnapshot>(Action<SnapshotPlan<TSnapshot>> configure)
        where TSnapshot : class
    {
        ArgumentNullException.ThrowIfNull(configure);
        // The group defaults to the room name unless configure replaces it.
        var plan = new SnapshotPlan<TSnapshot> { Group = RoomName };
        configure(plan);
        if (plan.Assembler is null)
            throw new InvalidOperationException("DeclareSnapshot requires the plan to set Assemble(...).");
        _snapshotRunner = new SnapshotRunner<TSnapshot>(_eventBus, plan, () => SimStepSeconds);
    }

    /// <summary>
    /// Declare the reconnect (linger) policy: how long a room keeps a human player who
    /// has shown no activity. Opt-in — a room that never calls this never lingers.
    ///
    /// The close-BEFORE-remove order lives HERE, not in room code: on expiry the SDK
    /// runs the optional <paramref name="onExpire"/> hook FIRST, then removes the
    /// player if <paramref name="removeOnExpiry"/> is set. A dropped player is
    /// detected by its <see cref="RoomPlayer.LastActiveAt"/> falling behind the window.
    /// </summary>
    protected void DeclareReconnect(float lingerSeconds, bool removeOnExpiry = true, Action<TPlayer>? onExpire = null)
    {
        if (lingerSeconds <= 0f)
            throw new ArgumentOutOfRangeException(nameof(lingerSeconds), "Linger window must be > 0 seconds.");
        _reconnectLingerSeconds = lingerSeconds;
        _reconnectRemoveOnExpiry = removeOnExpiry;
        _reconnectOnExpire = onExpire;
        _hasReconnectPolicy = true;
    }

    /// <summary>
    /// Declare when the room pauses the simulation entirely: once no human has
    /// been active for this window, <see cref="OnTick"/> freezes (and the snapshot
    /// outbox stops emitting). Activity — <see cref="AddPlayer"/>,
    /// <see cref="TouchActivity"/>, or an active player's <see cref="MarkActive"/> —
    /// resumes it. Held seats do not count; a user who stops sending input must not
    /// keep the room running on bot ticks with no one watching.
    /// </summary>
    protected void DeclareIdleSimPause(float afterSeconds)
    {
        if (afterSeconds <= 0f)
            throw new ArgumentOutOfRangeException(nameof(afterSeconds), "Idle pause window must be > 0 seconds.");
        _idleSimPauseSeconds = afterSeconds;
        _hasIdleSimPause = true;
    }

    /// <summary>True while <see cref="DeclareIdleSimPause"/> is set and no human has been active for that window.</summary>
    public bool IdleSimPaused => _hasIdleSimPause
        && (DateTimeOffset.UtcNow - LastHumanActivity) > TimeSpan.FromSeconds(_idleSimPauseSeconds);

    // ── Platform project config (Fleet) ─────────────────────────────

    /// <summary>
    /// Declare that this room overrides its <typeparamref name="TConfig"/> with a
    /// live, project-scoped row, re-read on realtime change. Opt-in: a room that never
    /// calls this never overrides. See <see cref="ProjectConfigPlan{TConfig}"/>.
    /// </summary>
    protected void DeclareProjectConfig(ProjectConfigPlan<TConfig> plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        _projectConfigRunner = new ProjectConfigRunner<TConfig>(plan);
    }

    /// <summary>
    /// Run the declared end-client config read once (first join). The room lock
    /// guards only the one-time flag; the read itself is handed to the project
    /// config runner with <paramref name="setConfig"/>. Idempotent; no-op when not
    /// declared or when the room has no client key (internal/unauthenticated rooms).
    /// </summary>
    public System.Threading.Tasks.Task PrepareFirstJoinAsync(Action<TConfig> setConfig,
                                                             CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(setConfig);
        if (_projectConfigPrepared) return System.Threading.Tasks.Task.CompletedTask;
        var runner = _projectConfigRunner;
        // No client on the room = internal/unauthenticated room: nothing colors per client.
        if (runner is null || string.IsNullOrEmpty(ClientKey)) return System.Threading.Tasks.Task.CompletedTask;
        // The flag is checked again under the lock. Two concurrent first joins can both pass the
        // unlocked check above, but only one wins here and starts the read.
        var shouldRun = WithRoomLock("project-config-prepare", () =>
        {
            if (_projectConfigPrepared) return false;
            // The flag is set before the read runs. A failed or cancelled read is therefore not
            // retried by later joins.
            _projectConfigPrepared = true;
            return true;
        });
        if (!shouldRun) return System.Threading.Tasks.Task.CompletedTask; // already prepared
        return runner.PrepareFirstJoinAsync(ClientKey, setConfig, ct);
    }

    /// <summary>
    /// Apply a runtime-data update for the declared project config. <c>data</c> is
    /// the matched row. No-op when no project config is declared.
    /// </summary>
    public void ApplyProjectConfigUpdate(JsonElement data)
    {
        var runner = _projectConfigRunner;
        if (runner is null) return;
        try { ApplyProjectConfigUpdate(runner.Map(data)); }
        catch { /* a bad row must not kill the room's update pump */ }
    }

    /// <summary>
    /// Apply an already-mapped config row through the project config runner under the
    /// room lock, applying the result via <see cref="ApplyConfig"/>. Returns whether
    /// anything was applied. No-op without a declared project config.
    /// </summary>
    public bool ApplyProjectConfigUpdate(TConfig mapped)
    {
        var runner = _projectConfigRunner;
        if (runner is null || mapped is null) return false;
        // The runner receives the current Config and decides whether to apply the update. It
        // applies through ApplyConfig, which re-enters the same lock; Monitor locks allow that.
        return WithRoomLock("project-config-update", () =>
            runner.Apply(mapped, Config, cfg => ApplyConfig(cfg)));
    }

    /// <summary>
    /// Dispatch one runtime data event. Only the declared entity's declared surface acts; bad
    /// rows are swallowed so a single hiccup can't kill the room's update pump.
    /// </summary>
    internal void DispatchDataUpdate(Platform.RuntimeDataUpdate update)
    {
        if (update is null) return;
        // Bulk DELETE omits rows: re-read the affected surface.
        if (update.IsDeleteWhere) { _ = RereadAfterDeleteWhereAsync(update.Entity); return; }
        try
        {
            if (_projectConfigRunner is not null
                && string.Equals(update.Entity, _projectConfigRunner.Entity, StringComparison.Ordinal))
            {
                // A config delete is ignored, which leaves the last applied config in place.
                if (update.IsDelete) return; // a deleted config keeps the last value
                ApplyProjectConfigUpdate(update.Data);
                return;
            }
            if (_mirrorRunner is not null
                && string.Equals(update.Entity, _mirrorRunner.Entity, StringComparison.Ordinal))
            {
                ApplyDataMirrorUpdate(update.Data, update.Id, update.IsDelete);
                return;
            }
            if (_counterOps is not null && string.Equals(update.Entity, _counterOps.Entity, StringComparison.Ordinal))
            {
                ApplyPersistedCounterUpdate(update.Id, _counterOps.ReadValue(update.Data, update.IsDelete));
            }
        }
        catch { /* a bad row must not kill the room's update pump */ }
    }

    /// <summary>
    /// A bulk DELETE named no rows, so affected rows cannot be identified from one event. When the deleted entity is
    /// our declared entity or counter surface, re-read the rows of the current players — a deleted row comes
    /// back absent.
    /// </summary>
    private async System.Threading.Tasks.Task RereadAfterDeleteWhereAsync(string? entity)
    {
        var clientKey = ClientKey;
        if (string.IsNullOrEmpty(clientKey)) return;
        try
        {
            if (_mirrorRunner is { } mirror && string.Equals(entity, mirror.Entity, StringComparison.Ordinal))
            {
                // Keys are copied under the lock, and the reads are then awaited without holding
                // it. A lock cannot be held across an await.
                var keys = WithRoomLock("data-mirror-keys", () =>
                    _players.Values.Select(mirror.Key).ToList());
                foreach (var key in keys)
                {
                    var data = await Platform.RuntimeData.ReadAsync(clientKey, entity, key);
                    // A row that is no longer there is treated as a delete for that player.
                    ApplyDataMirrorUpdate(data ?? default, key, isDelete: data is null);
                }
            }
            if (_counterOps is { } counter && string.Equals(entity, counter.Entity, StringComparison.Ordinal))
            {
                var keys = WithRoomLock("data-counter-keys", () =>
                    _players.Values.Select(counter.KeyOf).ToList());
                foreach (var key in keys)
                {
                    var data = await Platform.RuntimeData.ReadAsync(clientKey, entity, key);
                    ApplyPersistedCounterUpdate(key, counter.ReadValue(data ?? default, data is null));
                }
            }
        }
        catch { /* a bad re-read must not kill the room's update pump */ }
    }

    /// <summary>
    /// The room's runtime-data capability view (entity mirror + persisted counter).
    /// </summary>
    public RoomDataBinding<TPlayer, TConfig> Data => _dataBinding ??= new(this);

    /// <summary>
    /// Declare an entity mirroring contract (identity + property patch). Opt-in.
    /// See <see cref="EntityMirrorPlan{TPlayer}"/>.
    /// </summary>
    protected void DeclareDataMirror(EntityMirrorPlan<TPlayer> plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        _mirrorRunner = new EntityMirrorRunner<TPlayer>(plan);
    }

    /// <summary>
    /// Declare a persisted competitive counter (+1 durability, derived DB value).
    /// The player type must implement <see cref="IHasPersistedScore"/>.
    /// See <see cref="PersistedCounterPlan{TScore}"/>.
    /// </summary>
    protected void DeclarePersistedCounter<TScore>(PersistedCounterPlan<TScore> plan)
        where TScore : TPlayer, IHasPersistedScore
    {
        ArgumentNullException.ThrowIfNull(plan);
        var runner = new PersistedCounterRunner<TScore>(plan);
        _counterOps = new PersistedCounterOps<TPlayer, TScore>(runner);
    }

    /// <summary>
    /// Durable bump of the declared counter for <paramref name="player"/>.
    /// No-op before declaration or for a null player.
    /// The room calls this explicitly at its scoring beat (e.g. on a death/elimination
    /// milestone) — room-rule logic stays in room code.
    /// </summary>
    internal void BumpPersistedCounter(TPlayer player)
    {
        if (player is null) return;
        _counterOps?.Bump(ClientKey, player);
    }

    /// <summary>
    /// Upsert the room's mirror row for <paramref name="player"/>. Rooms may also call this on a cadence; join
    /// already uses it when <see cref="DeclareDataMirror"/> is declared.
    /// </summary>
    internal void UpsertMirrorRow(TPlayer player)
    {
        if (player is null) return;
        _mirrorRunner?.WriteRow(ClientKey, player);
    }

    /// <summary>
    /// Apply a mirror-entity update from the platform fan-out.
    /// Identity routes to a live player; the runner applies the row, or the delete. Swallow-on-failure.
    /// </summary>
    public void ApplyDataMirrorUpdate(JsonElement data, string id, bool isDelete)
    {
        var runner = _mirrorRunner;
        if (runner is null || string.IsNullOrEmpty(id)) return;
        try
        {
            WithRoomLock("data-mirror-update", () =>
            {
                var p = FindByKey(id, runner.Key);
                if (p is null) return;
                runner.ApplyUpdate(p, data, isDelete);
            });
        }
        catch { }
    }

    /// <summary>
    /// Apply a persisted-counter update from the platform fan-out (same transport, counter entity).
    /// Identity routes to a live player; sets <c>Score</c> (clamped ≥ 0). Swallow-on-failure.
    /// </summary>
    public void ApplyPersistedCounterUpdate(string id, int value)
    {
        var ops = _counterOps;
        if (ops is null || string.IsNullOrEmpty(id)) return;
        try
        {
            WithRoomLock("data-counter-update", () =>
            {
                var p = FindByCounterKey(id, ops) as IHasPersistedScore;
                if (p is null) return;
                // A fan-out update sets the score outright, unlike hydration, which merges.
                // Negative values clamp to 0.
                p.Score = Math.Max(0, value);
                p.ScoreHydrated = true;
            });
        }
        catch { }
    }

    /// <summary>
    /// The initial-value read for the persisted counter, called at join (against the declared counter key):
    /// reads the durable value and <b>merges</b> it into the live total
    /// (<c>live = loaded + live</c>) under the room lock — never assigns, so bumps that landed
    /// between join and read are not clobbered.
    /// </summary>
    public System.Threading.Tasks.Task HydratePersistedCounterAsync(string id, CancellationToken ct = default)
    {
        var ops = _counterOps;
        if (ops is null || string.IsNullOrEmpty(ClientKey) || string.IsNullOrEmpty(id))
            return System.Threading.Tasks.Task.CompletedTask;
        return ops.HydrateAsync(ClientKey, id, persisted => WithRoomLock("data-counter-hydrate", () =>
        {
            var p = FindByCounterKey(id, ops);
            // When the player has left or is not a score holder, nothing is merged and the default
            // value is returned to the runner.
            if (p is not IHasPersistedScore s) return default!;
            // This adds the loaded value to the live score instead of assigning it. Bumps made
            // between join and this callback are then kept. Example: live 2 plus persisted 10
            // gives 12. A negative persisted value adds nothing.
            s.Score += Math.Max(0, persisted); // live += loaded
            s.ScoreHydrated = true;
            return p;
        }), ct);
    }

    private TPlayer? FindByKey(string id, Func<TPlayer, string?> key)
    {
        // Fast path: playerId is almost always the mirror key.
        var direct = GetPlayer(id);
        // This fast path tries the player whose id equals the key. Otherwise it falls back to a
        // linear scan, because the mirror key can differ from the player id.
        if (direct is not null && string.Equals(key(direct), id, StringComparison.Ordinal)) return direct;
        foreach (var p in _players.Values)
            if (string.Equals(key(p), id, StringComparison.Ordinal)) return p;
        return null;
    }

    private TPlayer? FindByCounterKey(string id, IPersistedCounterOps<TPlayer> ops)
        => FindByKey(id, ops.KeyOf);

    // Join/leave orchestration — called after the room lock from AddPlayer/RemovePlayer.

    private void RunDataBindingsOnJoin(TPlayer player, bool wasEmptyBeforeAdd)
    {
        if (string.IsNullOrEmpty(ClientKey)) return; // internal/unauthenticated — nothing declarative runs without a client

        if (wasEmptyBeforeAdd)
        {
            _mirrorRunner?.Subscribe(ClientKey);
            _counterOps?.Subscribe(ClientKey);
        }
        _mirrorRunner?.WriteRow(ClientKey, player);
        if (_counterOps is not null)
            _ = HydratePersistedCounterAsync(_counterOps.KeyOf(player));
    }

    private void RunDataBindingsOnLeave(TPlayer player)
    {
        if (string.IsNullOrEmpty(ClientKey) || player is null) return;
        if (_mirrorRunner is { DeleteOnLeave: true } m)
            m.DeleteRow(ClientKey, m.Key(player));
        if (_counterOps is { DeleteOnLeave: true } c)
            c.DeleteRow(ClientKey, c.KeyOf(player));
    }

    private void RunDataBindingsOnIdle()
    {
        if (string.IsNullOrEmpty(ClientKey)) return;
        var haveM = _mirrorRunner is not null;
        var haveC = _counterOps is not null;
        if (!haveM && !haveC) return;

        // Delete rows for players still in the registry
        // (RemovePlayer already deleted those that left).
        foreach (var p in _players.Values.ToList())
        {
            if (_mirrorRunner is { DeleteOnIdle: true } m)
                m.DeleteRow(ClientKey, m.Key(p));
            if (_counterOps is { DeleteOnIdle: true } c)
                c.DeleteRow(ClientKey, c.KeyOf(p));
        }
        _mirrorRunner?.Unsubscribe(ClientKey);
        _counterOps?.Unsubscribe(ClientKey);
    }

    /// <summary>
    /// Expire any human player that has not been active for the declared
    /// linger window. Called from <see cref="OnTick"/>.
    /// </summary>
    private void RunReconnectGrace()
    {
        if (!_hasReconnectPolicy) return;
        var cutoff = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(_reconnectLingerSeconds);
        List<TPlayer>? expired = null;
        foreach (var player in _players.Values)
        {
            // A player counts as expired only once LastActiveAt is at or before the cutoff, which
            // is now minus the linger window. Bots are never expired.
            if (player.IsBot || player.LastActiveAt > cutoff) continue;
            (expired ??= new List<TPlayer>()).Add(player);
        }
        // The expired list is built first and acted on afterwards. RemovePlayer changes _players,
        // so expiry waits until enumeration has finished.
        if (expired is null) return;
        foreach (var id in expired)
        {
            // The onExpire hook runs before removal, so it still sees the seated player. Its
            // exceptions are swallowed so that the removal still happens.
            try { _reconnectOnExpire?.Invoke(id); }
            catch { }
            if (_reconnectRemoveOnExpiry) RemovePlayer(id.Id);
        }
    }

    /// <summary>
    /// Run <paramref name="body"/> under the room's lock.
    /// </summary>
    public T WithRoomLock<T>(string section, Func<T> body)
    {
        ArgumentNullException.ThrowIfNull(body);
        lock (Lock) return body();
    }

    /// <summary>Void overload — runs <paramref name="body"/> under the room's lock.</summary>
    public void WithRoomLock(string section, Action body)
    {
        ArgumentNullException.ThrowIfNull(body);
        lock (Lock) body();
    }

    // ── Players (registry — driven by placements / disconnects) ─────

    /// <summary>Snapshot of all current players.</summary>
    private volatile IReadOnlyList<TPlayer>? _playersSnapshot;

    /// <summary>Snapshot of all current players.</summary>
    public IReadOnlyList<TPlayer> Players
    {
        get
        {
            var snapshot = _playersSnapshot;
            if (snapshot is not null) return snapshot;
            // The list is built lazily under the lock. Every add or remove sets it back to null,
            // so readers between changes share one immutable copy.
            lock (Lock) { return _playersSnapshot ??= _players.Values.ToList(); }
        }
    }

    private void InvalidatePlayersSnapshot() => _playersSnapshot = null;

    /// <summary>Count of occurpied seats.</summary>
    public int PlayerCount => _players.Count;

    /// <summary>Humans only when <see cref="HumanOnlySeats"/> — bots spawn through the same add/remove paths but never consume the cap. == PlayerCount when no bots are ever added.</summary>
    public int SeatedCount
    {
        get
        {
            if (!HumanOnlySeats) return _players.Count;
            return Volatile.Read(ref _humanCount);
        }
    }

    /// <summary>True when no seat is left.</summary>
    public bool IsFull => SeatedCount >= Capacity;

    /// <summary>Opt-in: bots added via <see cref="AddPlayer"/> don't consume a seat.</summary>
    public bool HumanOnlySeats { get; protected set; }

    /// <summary>Number of seated human players.</summary>
    private int _humanCount;

    /// <summary>Get a specific player by its Id.</summary>
    public TPlayer? GetPlayer(string playerId)
        => _players.TryGetValue(playerId, out var p) ? p : null;

    /// <summary>
    /// Seats a player when there is room and its id is not already seated. Returns false
    /// when the room is disposed, full, or the id is taken.
    /// </summary>
    public bool AddPlayer(TPlayer player)
    {
        ArgumentNullException.ThrowIfNull(player);
        bool wasEmpty;
        lock (Lock)
        {
            // Checked under the lock, which Dispose takes to clear the seats, so no join lands
            // after the clear.
            if (IsDisposed) return false;
            // HumanOnlySeats: bots ride along unbounded; SeatedCount alone gates humans.
            // Otherwise bots go through the same check.
            if ((!HumanOnlySeats || !player.IsBot) && SeatedCount >= Capacity) return false;
            // The empty check is taken before the add. Only the join that fills an empty room
            // subscribes the mirror and counter feeds, and that pairs with the unsubscribe done on
            // dispose.
            wasEmpty = _players.Count == 0; // before add — drives the one-time data-mirror capability subscribe
            // A duplicate id is refused after the capacity check, so neither the counter nor the
            // room state is touched.
            if (!_players.TryAdd(player.Id, player)) return false;
            InvalidatePlayersSnapshot();
            if (!player.IsBot)
            {
                _humanCount++;
                LastHumanActivity = DateTime.UtcNow;
                EmptySinceUtc = null;
            }
        }
        // Data bindings, presence and the join hook all run outside the lock and each has its own
        // catch. A failure in any of them leaves the player seated and still returns true.
        try { RunDataBindingsOnJoin(player, wasEmpty); }
        catch { /* a data hiccup must never break the room's join path */ }
        // A human admitted through a ticket consumes that admission here instead of reporting a
        // join a second time.
        if (!player.IsBot && !RoomPresence.TryConsumeAdmittedViaTicket(RoomName, player.Id))
        {
            try { RoomPresence.ReportJoin(ClientKey ?? ProjectId, RoomName, player.Id, null); }
            catch { /* presence failure must never break a join */ }
        }
        try { OnPlayerJoined(player); }
        catch { /* room hook failure must never kill the room manager's inline join path */ }
        return true;
    }

    /// <summary>
    /// Removes the player with the given Id, if present, and returns it.
    /// </summary>
    public TPlayer? RemovePlayer(string playerId)
    {
        if (IsDisposed) return null;
        TPlayer? player;
        lock (Lock)
        {
            // A missing id returns null before any hook runs, so removing a player twice is
            // harmless.
            if (!_players.TryRemove(playerId, out player)) return null;
            InvalidatePlayersSnapshot();
            if (!player.IsBot)
            {
                _humanCount--;
                // The room is marked empty only when the last human leaves. Bots still seated do
                // not keep it non-empty.
                if (_humanCount == 0) EmptySinceUtc = DateTimeOffset.UtcNow;
            }
        }
        try { RunDataBindingsOnLeave(player); }
        catch { /* a data hiccup must never break the room's leave path */ }
        if (!player.IsBot)
        {
            try { RoomPresence.ReportLeave(ClientKey ?? ProjectId, RoomName, player.Id); }
            catch { /* presence failure must never break a leave */ }
        }
        try { OnPlayerLeft(player); }
        catch { /* room hook failure must never kill the leave path */ }
        return player;
    }

    /// <summary>
    /// Applies a new configuration snapshot under the room lock.
    /// </summary>
    public void ApplyConfig(TConfig config) { lock (Lock) Config = config; }

    /// <summary>
    /// Record externally observed real-human activity (socket connect/reconnect).
    /// Does not update any player field.
    /// Resets the idle clock.
    /// </summary>
    public void TouchActivity() => LastHumanActivity = DateTimeOffset.UtcNow;

    /// <summary>
    /// Per-seat liveness: stamps <see cref="RoomPlayer.LastActiveAt"/> (bots never —
    /// the sim keeps them moving) and lifts the room-level idle clock to
    /// <paramref name="at"/> (or now). Rooms call this from their input handlers AFTER
    /// validation, so a malformed frame does not count as activity.
    /// </summary>
    public void MarkActive(TPlayer? player, DateTimeOffset? at = null)
    {
        if (player is null || player.IsBot) return;
        player.LastActiveAt = DateTimeOffset.UtcNow;
        var room = at ?? DateTimeOffset.UtcNow;
        // The room-level clock only ever moves forward, so an older 'at' cannot pull it back. The
        // player's own LastActiveAt is always stamped with now, regardless of 'at'.
        if (room > LastHumanActivity) LastHumanActivity = room;
    }

    /// <summary>
    /// Liveness observed, NOT input: stamps <see cref="RoomPlayer.LastActiveAt"/>
    /// without lifting the room-level idle clock. Held seats do not keep a room
    /// alive — idle rooms must still pause.
    /// </summary>
    public void MarkPlayerPresent(TPlayer? player)
    {
        if (player is null || player.IsBot) return;
        player.LastActiveAt = DateTimeOffset.UtcNow;
    }

    /// <summary>Client intent for the next sim-owned tick; replaces any unread value.</summary>
    public void PublishInput<TInput>(string playerId, TInput input)
        where TInput : class
    {
        ArgumentNullException.ThrowIfNull(input);
        // The mailbox keeps only the last value, so an unread earlier input is overwritten.
        _pendingInputs[playerId] = input;
    }

    /// <summary>Atomically read and clear a player's typed input mailbox.</summary>
    public TInput? DrainInput<TInput>(string playerId)
        where TInput : class
    {
        // Removing the entry both reads and clears the mailbox. An entry of another type is still
        // removed, and null is returned.
        if (!_pendingInputs.TryRemove(playerId, out var input)) return null;
        return input as TInput;
    }

    /// <summary>Remove a pending input only if the room consumed it another way.</summary>
    public void ClearPendingInput(string playerId) => _pendingInputs.TryRemove(playerId, out _);

    /// <summary>
    /// Idempotent disposal. Safe to call from stop handlers, supervisor
    /// teardowns, and placement retirement triggers without each coordinating.
    /// </summary>
    public void Dispose()
    {
        if (IsDisposed) return;
        // The flag is set first, so AddPlayer and RemovePlayer refuse during teardown and a second
        // Dispose returns at once.
        IsDisposed = true;
        // The OnIdle hook runs before the player table is cleared, so it can still read the
        // players. Idle row deletion, which comes next, also relies on the players still being
        // there.
        try { OnIdle(); }
        catch { /* room is going away — don't let the hook's failure block disposal */ }
        try { RunDataBindingsOnIdle(); }
        catch { /* a data hiccup must never block disposal */ }
        if (!string.IsNullOrEmpty(ClientKey))
        {
            _projectConfigRunner?.Unsubscribe(ClientKey);
        }
        RoomLoad.Unregister(this);
        lock (Lock)
        {
            _players.Clear();
            _humanCount = 0;
            InvalidatePlayersSnapshot();
        }
        _pendingInputs.Clear();
        _eventBus.Clear();
        GC.SuppressFinalize(this);
    }

    // ── Lifecycle hooks ─────────────────────────────

    /// <summary>
    /// One fixed simulation step. By default runs the declared
    /// <see cref="ISimSystem{TPlayer,TConfig}"/>s: player systems per player, then room
    /// systems, grouped by phase in <see cref="SimPhase"/> order.
    /// </summary>
    protected internal virtual void OnSimStep(float dt) => RunSystems(dt);

    /// <summary>Length of one simulation step in seconds (1/30 by default).</summary>
    protected virtual float SimStepSeconds => 1f / 30f;

    /// <summary>
    /// Upper bound on the simulation steps one <see cref="OnTick"/> runs to catch up with wall time.
    /// </summary>
    protected virtual int MaxCatchUpSteps => 6;

    // PerTickCache: a step key → value that lives exactly one sim step. The generation
    // bumps before EVERY OnSimStep (and on InvalidateTickCache), which retires all
    // earlier entries.
    private long _tickCacheGen;
    private readonly Dictionary<string, (long Gen, object Value)> _tickCache = new();

    /// <summary>Memoize a value for the remainder of the current sim step.</summary>
    public T PerTickCache<T>(string key, Func<T> build)
    {
        // An entry counts as a hit only if its generation matches the current one and the stored
        // value is of type T. A stale or mistyped entry is rebuilt and overwritten.
        if (_tickCache.TryGetValue(key, out var hit) && hit.Gen == _tickCacheGen
            && hit.Value is T cached)
            return cached;
        var value = build();
        _tickCache[key] = (_tickCacheGen, value);
        return value;
    }

    /// <summary>Drops every cached value before its tick — for an edit that lands outside this system's own step (another phase, or code outside any step).</summary>
    public void InvalidateTickCache() => _tickCacheGen++;

    static readonly SimPhase[] PhaseOrder =
    {
        SimPhase.Input,
        SimPhase.AI,
        SimPhase.Movement,
        SimPhase.Collision,
        SimPhase.Combat,
        SimPhase.Spawn,
        SimPhase.Scoring,
        SimPhase.Cleanup,
    };

    private long _simDebtTicks;

    /// <summary>
    /// The declared sim driver: the cadence +
    /// wall-clock catch-up spine. Runs the sim in whole steps off the real dt (bounded by
    /// <see cref="MaxCatchUpSteps"/>), applies the reconnect grace, then drains the snapshot outbox once.
    /// </summary>
    protected internal virtual void OnTick(float dt)
    {
        // Paused rooms freeze the sim AND keep real-time debt at zero: a wall-clock
        // backlog accumulated against an idle room would otherwise burst-replay
        // the instant someone reconnects.
        if (IdleSimPaused)
        {
            // Debt is zeroed while the room is paused, so resuming starts from a clean clock.
            // Reconnect grace still runs, so lingering players can expire while the sim is frozen.
            _simDebtTicks = 0;
            RunReconnectGrace();
            return;
        }
        // Catch-up in whole STEPS against the real clock: a stalled loop replays at
        // the sim's own cadence, bounded by MaxCatchUpSteps, with the sub-step
        // remainder carried as debt. Sim wiring (bot inputs, ticks) lives in
        // OnSimStep, which this spine is the declared runner of — its results feed
        // the snapshot outbox the same wall tick.
        var stepTicks = (long)(SimStepSeconds * 1e7f);
        if (stepTicks < 1) stepTicks = 1;
        // Sim time is counted in 100 ns ticks, the unit of TimeSpan, so a fractional step left
        // over is carried to the next wall tick as whole ticks. Example: with the default 1/30 s
        // step, stepTicks is about 333,333. A 0.05 s frame gives 500,000 ticks plus any debt. That
        // is one step, and about 166,667 ticks carry forward.
        var totalTicks = (long)(dt * 1e7f) + _simDebtTicks;
        var steps = (int)(totalTicks / stepTicks);
        // A wall tick shorter than one step runs no step and carries its time as debt, so a host
        // loop faster than the step still runs the sim at its own cadence.
        if (steps < 0) steps = 0;
        // This is the burst cap. After a long stall only MaxCatchUpSteps steps run, and the time
        // beyond them stays as debt, so a backlog is replayed over later ticks rather than all at
        // once. Example: with 6 steps per tick, a 1 s stall (30 steps) is worked off over about
        // five ticks.
        if (steps > MaxCatchUpSteps) steps = MaxCatchUpSteps;
        _simDebtTicks = totalTicks - stepTicks * steps;
        // This clamp keeps a negative dt from building up a deficit.
        if (_simDebtTicks < 0) _simDebtTicks = 0;
        for (var i = 0; i < steps; i++)
        {
            // The cache generation is bumped before each step, not once per wall tick. Otherwise a
            // catch-up run of several steps would reuse values computed for an earlier step.
            _tickCacheGen++;
            // Fresh cache per step, not only per wall tick.
            OnSimStep(SimStepSeconds);
        }
        // Grace runs after the steps and before the snapshot, so an expired player's removal shows
        // up in this tick's snapshot.
        RunReconnectGrace();
        _snapshotRunner?.AfterTick();
    }

    /// <summary>Fires once after a player (human or bot) joins, outside the lock — join status, a "player joined" event, etc.</summary>
    protected internal virtual void OnPlayerJoined(TPlayer player) { }

    /// <summary>Fires once after a player leaves, outside the lock. Typical spot to drop gameplay state keyed by that player's id so re-joins start fresh.</summary>
    protected internal virtual void OnPlayerLeft(TPlayer player) { }

    /// <summary>Fires once when the room is disposed — the room's chance to release per-room resources.</summary>
    protected internal virtual void OnIdle() { }

    /// <summary>
    /// Validate client-requested per-player attributes on join.
    /// Default admits everything; override to gate what a client may request.
    /// Return false to refuse, with <paramref name="refusalDetail"/> as the reason.
    /// </summary>
    protected internal virtual bool AcceptRequestedAttributes(JsonElement? attributes, out string? refusalDetail)
    {
        refusalDetail = null;
        return true;
    }

    /// <summary>The room's typed pub/sub: events sim systems emit for same-tick reactors.</summary>
    public ISimEvents Events => _eventBus;

    /// <summary>Register a room-scoped system. Phase order is <see cref="SimPhase"/>; same-phase runs in registration order.</summary>
    public void AddSystem(ISimSystem<TPlayer, TConfig> system)
    {
        ArgumentNullException.ThrowIfNull(system);
        _roomSystems.Add(system);
    }

    /// <summary>Register a per-player system (steps once per player per tick).</summary>
    public void AddPlayerSystem(IPlayerSimSystem<TPlayer, TConfig> system)
    {
        ArgumentNullException.ThrowIfNull(system);
        _playerSystems.Add(system);
    }

    /// <summary>
    /// Run every registered system for one tick: player systems (per player),
    /// then room systems, both grouped by ascending phase and registration
    /// order within a phase. No-op when nothing is registered — rooms that
    /// compose sims manually need to change nothing.
    /// </summary>
    private void RunSystems(float dt)
    {
        if (_playerSystems.Count == 0 && _roomSystems.Count == 0) return;
        foreach (var phase in PhaseOrder)
        {
            // Snapshot the players only when at least one player system runs in
            // this phase — empty phases skip even the copy.
            IReadOnlyList<TPlayer>? players = null;
            for (var i = 0; i < _playerSystems.Count; i++)
            {
                var s = _playerSystems[i];
                if (s.Phase != phase) continue;
                // The snapshot is taken once per phase. Players added or removed by a system in
                // this phase are only seen from the next phase.
                players ??= Players;
                for (var p = 0; p < players.Count; p++) s.Step(this, players[p], dt);
            }
            for (var i = 0; i < _roomSystems.Count; i++)
            {
                var s = _roomSystems[i];
                if (s.Phase == phase) s.Step(this, dt);
            }
        }
    }
}

/// <summary>Runtime-data view for one room: declarative surfaces + write capability.</summary>
public sealed class RoomDataBinding<TPlayer, TConfig>
    where TPlayer : RoomPlayer
{
    private readonly Room<TPlayer, TConfig> _room;
    internal RoomDataBinding(Room<TPlayer, TConfig> room) => _room = room;

    /// <summary>Durable bump of the declared counter for this player.</summary>
    public void BumpCounter(TPlayer player) => _room.BumpPersistedCounter(player);

    /// <summary>Upsert the mirror row for this player from its current state.</summary>
    public void UpsertMirror(TPlayer player) => _room.UpsertMirrorRow(player);
}
