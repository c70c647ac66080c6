/*
 * Groups several RPC calls into one "rpc_batch" JSON message; Calls is an empty list, not null,
 * when unset.
 */
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Hosting.Uplink;

internal sealed record UplinkRpcBatch
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "rpc_batch";
    [JsonPropertyName("calls")]
    public IReadOnlyList<UplinkRpcCall> Calls { get; init; } = Array.Empty<UplinkRpcCall>();
}
