using System.Text.Json;

namespace VelbeTec.Sdk.Rooms;

/// <summary>
/// Declares a project-scoped runtime-data row that overrides a room's <typeparamref name="TConfig"/>:
/// the row's entity and id, and how a row maps to a config.
/// </summary>
public sealed class ProjectConfigPlan<TConfig>
{
    public required string Entity { get; init; }
    public required string Id { get; init; }
    public required Func<JsonElement, TConfig> Map { get; init; }
}

/// <summary>Runs a <see cref="ProjectConfigPlan{TConfig}"/>: the first-join read, live updates and the subscription.</summary>
internal sealed class ProjectConfigRunner<TConfig>(ProjectConfigPlan<TConfig> plan)
{
    public string Entity => plan.Entity;

    public TConfig Map(JsonElement row) => plan.Map(row);

    /// <summary>Reads the row; when it exists, hands the mapped config to <paramref name="setConfig"/>. Then subscribes to its changes, even after a failed read.</summary>
    public async Task PrepareFirstJoinAsync(string clientKey, Action<TConfig> setConfig, CancellationToken ct)
    {
        try
        {
            var row = await Platform.RuntimeData.ReadAsync(clientKey, plan.Entity, plan.Id, ct);
            if (row is { } found) setConfig(plan.Map(found));
        }
        finally { Platform.RuntimeData.Subscribe(clientKey, plan.Entity, plan.Id); }
    }

    /// <summary>Applies <paramref name="mapped"/> when it differs from <paramref name="current"/>; true when applied.</summary>
    public bool Apply(TConfig mapped, TConfig current, Action<TConfig> apply)
    {
        if (EqualityComparer<TConfig>.Default.Equals(mapped, current)) return false;
        apply(mapped);
        return true;
    }

    public void Unsubscribe(string clientKey) => Platform.RuntimeData.Unsubscribe(clientKey, plan.Entity);
}
