using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// Dial-in uplink hello — the self-hosted server registers after its outbound
/// WebSocket is established.
/// </summary>
internal sealed record UplinkDialInHello
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "uplink_hello";

    [JsonPropertyName("executor_slug")]
    public string ExecutorSlug { get; init; } = "";

    [JsonPropertyName("instance_id")]
    public string InstanceId { get; init; } = "";

    /// <summary>"connect_relay" (lobby dispatch capability).</summary>
    [JsonPropertyName("capabilities")]
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to 1, unlike UplinkHello.Protocol, which defaults to 0.
    /// </summary>
    [JsonPropertyName("protocol_version")]
    public int ProtocolVersion { get; init; } = 1;

    /// <summary>True when a previously completed hello is being carried over a replayed transport.</summary>
    [JsonPropertyName("resume")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Resume { get; init; }
}
