/*
 * Wire shape of the reply to a dial-in uplink hello, bound to snake_case JSON names through
 * System.Text.Json attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using VelbeTec.Sdk.Matchmaking;

namespace VelbeTec.Sdk.Hosting.Uplink;

internal sealed record UplinkDialInHelloAck
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "uplink_hello_ack";

    [JsonPropertyName("session_token")]
    public string SessionToken { get; init; } = "";

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; init; }

    [JsonPropertyName("room_config")]
    public RoomConfigAck? RoomConfig { get; init; }

    [JsonPropertyName("admission")]
    public string? Admission { get; init; }

    /// <summary>
    /// Held as a raw JsonElement, so any JSON shape is accepted here; null when the field is
    /// absent.
    /// </summary>
    [JsonPropertyName("authority")]
    public JsonElement? Authority { get; init; }
}
