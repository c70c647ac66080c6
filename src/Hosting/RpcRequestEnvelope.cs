namespace VelbeTec.Sdk.Hosting;

/// <summary>
/// RPC request envelope. PlayerId identifies the calling player and
/// PayloadBase64 is interpreted by the named method.
/// </summary>
public sealed record RpcRequestEnvelope(
    [property: System.Text.Json.Serialization.JsonPropertyName("method_name")] string? MethodName,
    [property: System.Text.Json.Serialization.JsonPropertyName("player_id")] string? PlayerId,
    [property: System.Text.Json.Serialization.JsonPropertyName("display_name")] string? DisplayName,
    [property: System.Text.Json.Serialization.JsonPropertyName("payload_base64")] string? PayloadBase64,
    [property: System.Text.Json.Serialization.JsonPropertyName("caller_kind")] string? CallerKind = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("caller_key_id")] string? CallerKeyId = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("project_id")] string? ProjectId = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("env")] string? Env = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("player_providers")] string? PlayerProviders = null);
