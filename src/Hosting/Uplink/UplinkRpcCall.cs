using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// One remote call as sent over the uplink; the string properties default to empty rather than
/// null, so each of those keys is always written.
/// </summary>
internal sealed record UplinkRpcCall
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "rpc_call";

    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("method_name")]
    public string MethodName { get; init; } = "";

    [JsonPropertyName("player_id")]
    public string PlayerId { get; init; } = "";

    [JsonPropertyName("display_name")]
    public string DisplayName { get; init; } = "";

    /// <summary>
    /// The call's payload as Base64 text, since the message is JSON and cannot hold raw bytes.
    /// </summary>
    [JsonPropertyName("payload_base64")]
    public string PayloadBase64 { get; init; } = "";

    /// <summary>
    /// Omitted from the JSON when null, so a receiver sees the key only when a receipt time was
    /// set.
    /// </summary>
    [JsonPropertyName("received_at_unix_ms")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ReceivedAtUnixMs { get; init; }

    /// <summary>
    /// Omitted when false, so only one-way calls carry this key; a missing key must read as false.
    /// </summary>
    [JsonPropertyName("one_way")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool OneWay { get; init; }

    /// <summary>"project" lane only: "player" (player-JWT call) or "server" (server API-key call).</summary>
    [JsonPropertyName("caller_kind")]
    public string? CallerKind { get; init; }

    /// <summary>"project" lane only: stable hashed id of the calling API key.</summary>
    [JsonPropertyName("caller_key_id")]
    public string? CallerKeyId { get; init; }

    /// <summary>"project" lane only: project id.</summary>
    [JsonPropertyName("project_id")]
    public string? ProjectId { get; init; }

    /// <summary>"project" lane only: environment of the calling key.</summary>
    [JsonPropertyName("env")]
    public string? Env { get; init; }

    /// <summary>"project" lane only: provider id the call authenticated with — null for API-key callers.</summary>
    [JsonPropertyName("player_providers")]
    public string? PlayerProviders { get; init; }
}
