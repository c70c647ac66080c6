/*
 * Uplink hello message for System.Text.Json; Type defaults to "uplink_hello", the same default as
 * the dial-in hello, so Type alone does not tell the two apart.
 */
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Hosting.Uplink;

internal sealed record UplinkHello
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "uplink_hello";

    [JsonPropertyName("protocol")]
    public int Protocol { get; init; }

    [JsonPropertyName("features")]
    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();

    [JsonPropertyName("authorization")]
    public string Authorization { get; init; } = "";

    [JsonPropertyName("service")]
    public string Service { get; init; } = "";
}
