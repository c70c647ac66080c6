namespace VelbeTec.Sdk.Hosting;

/// <summary>
/// JSON serializable response for RPC envelope calls.
/// </summary>
public sealed record RpcResponseEnvelope(
    [property: System.Text.Json.Serialization.JsonPropertyName("status")]
    string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("message")]
    string? Message,
    [property: System.Text.Json.Serialization.JsonPropertyName("result")]
    System.Text.Json.JsonElement? Result = null);
