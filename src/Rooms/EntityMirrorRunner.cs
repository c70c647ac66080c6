using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using VelbeTec.Sdk.Data;
using VelbeTec.Sdk.Util;

namespace VelbeTec.Sdk.Rooms;

/// <summary>
/// Declarative spec for a per-player entity mirror.
/// </summary>
public sealed class EntityMirrorPlan<TPlayer> where TPlayer : RoomPlayer
{
    /// <summary>Entity name this mirror writes into.</summary>
    public required string Entity { get; init; }

    /// <summary>Path the subscription uses to select this room's rows.</summary>
    public required string KeyPath { get; init; }

    /// <summary>Row id for this player; also the key of the per-key send-dedup map.</summary>
    public required Func<TPlayer, string> Key { get; init; }

    /// <summary>Projects a player into this entity's row shape.</summary>
    public required Func<TPlayer, object> Project { get; init; }

    /// <summary>
    /// Applies one inbound update to a live player: <c>IsDelete</c> is true
    /// for a delete, otherwise <c>Data</c> carries the row.
    /// </summary>
    public required Action<TPlayer, EntityMirrorUpdate> ApplyUpdate { get; init; }

    /// <summary>
    /// true for a row owned by its player; stamps <see cref="Key"/> as the
    /// row's owner id.
    /// </summary>
    public bool PlayerOwned { get; init; }

    /// <summary>Remove this row when the player leaves explicitly. True by default.</summary>
    public bool DeleteOnLeave { get; init; } = true;

    /// <summary>Remove this row when the connection dies non-gracefully. True by default.</summary>
    public bool DeleteOnIdle { get; init; } = true;
}

/// <summary>
/// The inbound half of an <see cref="EntityMirrorPlan{TPlayer}"/> update:
/// either a full row to apply, or just an id whose row was deleted.
/// </summary>
public readonly struct EntityMirrorUpdate
{
    public JsonElement Data { get; init; }
    public bool IsDelete { get; init; }
}

/// <summary>
/// Declarative spec for a per-player persisted counter: the write and
/// optional hydrate-on-join half of a counter that outlives its room.
/// </summary>
public sealed class PersistedCounterPlan<TPlayer> where TPlayer : RoomPlayer, IHasPersistedScore
{
    /// <summary>Entity name this counter writes into.</summary>
    public required string Entity { get; init; }

    /// <summary>Path the subscription uses to select this room's rows.</summary>
    public required string KeyPath { get; init; }

    /// <summary>Column holding the counter value.</summary>
    public required string Field { get; init; }

    /// <summary>Row id for this counter.</summary>
    public required Func<TPlayer, string> Key { get; init; }

    /// <summary>
    /// Any additional columns besides <see cref="Field"/>, re-sent whole with
    /// every write. Leave null for no extras.
    /// </summary>
    public Func<TPlayer, object>? ExtraColumns { get; init; }

    /// <summary>
    /// The entity and column each bump also adds 1 to. Leave null for no
    /// sibling counter.
    /// </summary>
    public (string Entity, string Field)? SiblingIncrement { get; init; }

    /// <summary>
    /// See <see cref="EntityMirrorPlan{TPlayer}.PlayerOwned"/> - same semantics, for a counter.
    /// </summary>
    public bool PlayerOwned { get; init; }

    /// <summary>Remove this row when the player leaves explicitly. True by default.</summary>
    public bool DeleteOnLeave { get; init; } = true;

    /// <summary>Remove this row when the connection dies non-gracefully. True by default.</summary>
    public bool DeleteOnIdle { get; init; } = true;
}

/// <summary>
/// Runs an <see cref="EntityMirrorPlan{TPlayer}"/>: writes projected rows
/// (only what changed since the last send), deletes rows, subscribes, and
/// applies inbound updates.
/// </summary>
internal sealed class EntityMirrorRunner<TPlayer> where TPlayer : RoomPlayer
{
    private readonly EntityMirrorPlan<TPlayer> _plan;
    private readonly Dictionary<string, JsonElement> _lastSent = new(StringComparer.Ordinal);
    private readonly Lock _lastSentGate = new();

    public EntityMirrorRunner(EntityMirrorPlan<TPlayer> plan)
    {
        // Validation runs once, at construction, so a malformed plan fails when the room is built
        // rather than on the first player write.
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        if (string.IsNullOrWhiteSpace(_plan.Entity)) throw new InvalidOperationException("EntityMirrorPlan requires a non-empty Entity.");
        if (string.IsNullOrWhiteSpace(_plan.KeyPath)) throw new InvalidOperationException("EntityMirrorPlan requires a non-empty KeyPath.");
        if (_plan.Key is null) throw new InvalidOperationException("EntityMirrorPlan requires Key.");
        if (_plan.Project is null) throw new InvalidOperationException("EntityMirrorPlan requires Project.");
        if (_plan.ApplyUpdate is null) throw new InvalidOperationException("EntityMirrorPlan requires ApplyUpdate.");
    }

    public string Entity => _plan.Entity;
    public bool DeleteOnLeave => _plan.DeleteOnLeave;
    public bool DeleteOnIdle => _plan.DeleteOnIdle;
    public Func<TPlayer, string> Key => _plan.Key;

    public void WriteRow(string clientKey, TPlayer player)
    {
        if (string.IsNullOrEmpty(clientKey) || player is null) return;
        // A player-owned row uses its own key as owner id, so the key function runs twice per
        // write and must give the same result both times.
        string? ownerId = _plan.PlayerOwned ? _plan.Key(player) : null;
        try
        {
            string key = _plan.Key(player);
            JsonElement row = JsonSerializer.SerializeToElement(_plan.Project(player), Platform.VerbatimJson);
            object payload;
            lock (_lastSentGate)
            {
                if (_lastSent.TryGetValue(key, out var prior))
                {
                    // Send only the changed fields; nothing changed means no write.
                    var diff = JsonMergeDiff.Diff(prior, row);
                    // JsonMergeDiff returns null when it can't express the change as a diff; that
                    // case falls back to sending the whole row. An empty diff means the row is
                    // unchanged and no write is issued.
                    if (diff is not null && diff.Count == 0)
                        return;
                    payload = diff is null ? (object)row : diff;
                }
                else
                {
                    payload = row;
                }
                // The full row, not the diff, is remembered, so the next diff is computed against
                // the complete last-sent state.
                _lastSent[key] = row;
            }
            // The write happens outside the lock; _lastSent is already updated, so a failed write
            // is not retried by the next identical projection.
            Platform.RuntimeData.Write(clientKey, _plan.Entity, key, payload, ownerId);
        }
        catch
        {
            // Runtime data is best-effort.
        }
    }

    public void DeleteRow(string clientKey, string id)
    {
        if (string.IsNullOrEmpty(clientKey) || string.IsNullOrEmpty(id)) return;
        // Forgetting the key means a later write for the same id sends the full row instead of a
        // diff against a deleted row.
        lock (_lastSentGate)
            _lastSent.Remove(id);
        try
        {
            Platform.RuntimeData.Delete(clientKey, _plan.Entity, id);
        }
        catch
        {
            // Cleanup must not break the disconnect callback.
        }
    }

    public void Subscribe(string clientKey)
    {
        if (string.IsNullOrEmpty(clientKey)) return;
        // Subscribe resets the dedup map so the first write after (re)subscribing always sends the
        // full row.
        lock (_lastSentGate)
            _lastSent.Clear();
        try
        {
            Platform.RuntimeData.Subscribe(clientKey, _plan.Entity, _plan.KeyPath);
        }
        catch
        {
            // Without a host the mirror stays absent.
        }
    }

    public void Unsubscribe(string clientKey)
    {
        if (string.IsNullOrEmpty(clientKey)) return;
        try
        {
            Platform.RuntimeData.Unsubscribe(clientKey, _plan.Entity);
        }
        catch
        {
            // Best-effort only.
        }
    }

    public void ApplyUpdate(TPlayer player, JsonElement data, bool isDelete)
    {
        if (player is null) return;
        _plan.ApplyUpdate(player, new EntityMirrorUpdate { Data = data, IsDelete = isDelete });
    }
}

/// <inheritdoc cref="IPersistedCounterOps{TPlayer}"/>
internal sealed class PersistedCounterOps<TPlayer, TScore> : IPersistedCounterOps<TPlayer>
    where TPlayer : RoomPlayer
    where TScore : TPlayer, IHasPersistedScore
{
    private readonly PersistedCounterRunner<TScore> _runner;

    public PersistedCounterOps(PersistedCounterRunner<TScore> runner)
    {
        _runner = runner;
    }

    public string Entity => _runner.Entity;
    public bool DeleteOnLeave => _runner.DeleteOnLeave;
    public bool DeleteOnIdle => _runner.DeleteOnIdle;

    /// <summary>
    /// A player that isn't a TScore has no counter key function, so its Id is used as the row id
    /// instead.
    /// </summary>
    public string KeyOf(TPlayer player) => player is TScore s ? _runner.Key(s) : player.Id;

    public void Bump(string clientKey, TPlayer player)
    {
        // Players of the wider type that don't carry a persisted score are ignored.
        if (player is TScore s) _runner.Bump(clientKey, s);
    }

    public void DeleteRow(string clientKey, string id) => _runner.DeleteRow(clientKey, id);

    public void Subscribe(string clientKey) => _runner.Subscribe(clientKey);

    public void Unsubscribe(string clientKey) => _runner.Unsubscribe(clientKey);

    /// <summary>
    /// A delete reads as 0.
    /// </summary>
    public int ReadValue(JsonElement data, bool isDelete) => _runner.ReadValue(data, isDelete);

    /// <summary>
    /// The merge callback's result is narrowed back to TScore; a result of another type becomes
    /// null, and nothing is written.
    /// </summary>
    public Task HydrateAsync(string clientKey, string id, Func<int, TPlayer?> mergeUnderLock, CancellationToken ct)
        => _runner.HydrateAsync(
            clientKey,
            id,
            persisted => mergeUnderLock(persisted) as TScore,
            ct);
}

/// <summary>
/// Runs a <see cref="PersistedCounterPlan{TPlayer}"/>: subscribes,
/// writes/deletes the counter row directly, and drives the optional
/// hydrate-on-join read-then-merge.
/// </summary>
internal sealed class PersistedCounterRunner<TPlayer> where TPlayer : RoomPlayer, IHasPersistedScore
{
    private readonly PersistedCounterPlan<TPlayer> _plan;
    private readonly Dictionary<string, string> _lastWritten = new(StringComparer.Ordinal);
    private readonly Lock _lastWrittenGate = new();

    public PersistedCounterRunner(PersistedCounterPlan<TPlayer> plan)
    {
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        if (string.IsNullOrWhiteSpace(plan.Entity)) throw new InvalidOperationException("PersistedCounterPlan requires a non-empty Entity.");
        if (string.IsNullOrWhiteSpace(plan.KeyPath)) throw new InvalidOperationException("PersistedCounterPlan requires a non-empty KeyPath.");
        if (string.IsNullOrWhiteSpace(plan.Field)) throw new InvalidOperationException("PersistedCounterPlan requires a non-empty Field.");
        if (plan.Key is null) throw new InvalidOperationException("PersistedCounterPlan requires Key.");
    }

    public string Entity => _plan.Entity;
    public Func<TPlayer, string> Key => _plan.Key;
    public bool DeleteOnLeave => _plan.DeleteOnLeave;
    public bool DeleteOnIdle => _plan.DeleteOnIdle;
    public string Field => _plan.Field;

    public void DeleteRow(string clientKey, string id)
    {
        if (string.IsNullOrEmpty(clientKey) || string.IsNullOrEmpty(id)) return;
        lock (_lastWrittenGate)
            _lastWritten.Remove(id);
        try
        {
            Platform.RuntimeData.Delete(clientKey, _plan.Entity, id);
        }
        catch
        {
            // Idle release cleanup must not break the disconnect callback.
        }
    }

    /// <summary>Reads the counter value out of an inbound update; 0 for a delete.</summary>
    public int ReadValue(JsonElement data, bool isDelete) => isDelete ? 0 : JsonRead.Int(data, _plan.Field) ?? 0;

    /// <summary>
    /// Hydrate-on-join: read the counter row's current value once, hand it
    /// to the merge callback, then write the merged score back. A failed
    /// read is logged and merges nothing, so the stored value is not overwritten.
    /// </summary>
    public async Task HydrateAsync(string clientKey, string id, Func<int, TPlayer?> mergeUnderLock, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(clientKey) || string.IsNullOrEmpty(id)) return;
        int persisted = 0;
        TPlayer? candidate;
        try
        {
            JsonElement? row = await Platform.RuntimeData.ReadAsync(clientKey, _plan.Entity, id, ct).ConfigureAwait(false);
            // A missing row or a missing or non-integer field hydrates from 0.
            if (row is not null) persisted = JsonRead.Int(row.Value, _plan.Field) ?? 0;
        }
        catch (Exception ex)
        {
            // Logging failures are swallowed. The player stays unhydrated, so no bump writes its
            // in-room score over the stored one.
            try { await Platform.Log($"counter hydrate read failed for {id}: {ex.Message}", LogLevel.Information, null, default).ConfigureAwait(false); }
            catch { }
            return;
        }
        candidate = mergeUnderLock(persisted);
        if (candidate is null) return;
        WriteAbsolute(clientKey, candidate, candidate.Score);
    }

    /// <summary>
    /// Write the absolute <see cref="IHasPersistedScore.Score"/> to this
    /// counter's row, after bumping any
    /// <see cref="PersistedCounterPlan{TPlayer}.SiblingIncrement"/>.
    /// </summary>
    public void Bump(string clientKey, TPlayer player)
    {
        if (string.IsNullOrEmpty(clientKey) || player is null) return;
        // The sibling increment happens on every bump, even when the score isn't hydrated yet and
        // no absolute write follows.
        if (_plan.SiblingIncrement is { } sib)
        {
            try
            {
                Platform.RuntimeData.Increment(clientKey, sib.Entity, _plan.Key(player), OneField(sib.Field, 1));
            }
            catch
            {
                // Without a host the sibling just doesn't bump here.
            }
        }
        // Only a hydrated score is written.
        if (!player.ScoreHydrated) return;
        // Writing before hydration would overwrite the stored value with a partial in-room score,
        // so unhydrated players skip this write.
        WriteAbsolute(clientKey, player, player.Score);
    }

    public void Subscribe(string clientKey)
    {
        if (string.IsNullOrEmpty(clientKey)) return;
        lock (_lastWrittenGate)
            _lastWritten.Clear();
        try
        {
            Platform.RuntimeData.Subscribe(clientKey, _plan.Entity, _plan.KeyPath);
        }
        catch
        {
            // Without a host the mirror stays absent.
        }
    }

    public void Unsubscribe(string clientKey)
    {
        if (string.IsNullOrEmpty(clientKey)) return;
        try
        {
            Platform.RuntimeData.Unsubscribe(clientKey, _plan.Entity);
        }
        catch
        {
            // Best-effort only: a room's mirror is gone with it either way.
        }
    }

    private void WriteAbsolute(string clientKey, TPlayer player, int value)
    {
        try
        {
            string key = _plan.Key(player);
            object row;
            if (_plan.ExtraColumns is null)
            {
                row = OneField(_plan.Field, value);
            }
            else
            {
                var map = new Dictionary<string, object?>(StringComparer.Ordinal);
                JsonElement extra = JsonSerializer.SerializeToElement(_plan.ExtraColumns(player), VerbatimOptions);
                if (extra.ValueKind == JsonValueKind.Object)
                    foreach (JsonProperty p in extra.EnumerateObject())
                        map[p.Name] = JsonValueToObject(p.Value);
                // The counter field is set after the extras, so an extra column with the same name
                // is overwritten by the score.
                map[_plan.Field] = value;
                row = map;
            }
            string payload = JsonSerializer.Serialize(row, VerbatimOptions);
            // Skip a write byte-identical to the last payload for this key.
            lock (_lastWrittenGate)
            {
                // Dedup compares serialized text; e.g. {"score":5} written twice sends only once.
                // A differently ordered extras object counts as a change.
                if (_lastWritten.TryGetValue(key, out var prior) && string.Equals(prior, payload, StringComparison.Ordinal))
                    return;
                _lastWritten[key] = payload;
            }
            // The owner id is the row key when PlayerOwned, matching the mirror's rule.
            Platform.RuntimeData.Write(clientKey, _plan.Entity, key, row, _plan.PlayerOwned ? key : null);
        }
        catch
        {
            // Runtime data is best-effort; tests construct the SDK with no host.
        }
    }

    private static Dictionary<string, object?> OneField(string field, int value)
        => new(StringComparer.Ordinal) { [field] = value };

    private static object? JsonValueToObject(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Number:
                // Integers that fit a long stay whole; anything else, such as 1.5, becomes a
                // double.
                return el.TryGetInt64(out long whole) ? whole : el.GetDouble();
            case JsonValueKind.String:
                return el.GetString();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Null:
                return null;
            default:
                // Arrays and nested objects are passed on as their raw JSON text, not as
                // structured values.
                return el.GetRawText();
        }
    }

    /// <summary>
    /// A null naming policy keeps property names exactly as declared, so column names match Field
    /// and ExtraColumns verbatim.
    /// </summary>
    private static readonly JsonSerializerOptions VerbatimOptions = new() { PropertyNamingPolicy = null };
}
