using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// The answer to one <c>rpc_call</c>, matched by <c>id</c>.
/// </summary>
internal sealed record UplinkRpcResult
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "rpc_result";

    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("result")]
    public JsonElement? Result { get; init; }
}

/// <summary>
/// A payload published to a group.
/// </summary>
internal sealed record UplinkPublish
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "publish";

    [JsonPropertyName("group")]
    public string Group { get; init; } = "";

    [JsonPropertyName("event_type")]
    public string EventType { get; init; } = "";

    [JsonPropertyName("data")]
    public JsonElement Data { get; init; }

    [JsonPropertyName("reliable")]
    public bool Reliable { get; init; }
}

/// <summary>
/// A log line for the platform.
/// </summary>
internal sealed record UplinkLog
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "log";

    [JsonPropertyName("message")]
    public string Message { get; init; } = "";

    [JsonPropertyName("level")]
    public string Level { get; init; } = "";

    [JsonPropertyName("data")]
    public JsonElement? Data { get; init; }
}

/// <summary>
/// Tells the platform a launched process ended.
/// </summary>
internal sealed record UplinkProcessEnded
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "process_ended";
}

/// <summary>
/// A fire-and-forget runtime-data write.
/// </summary>
internal sealed record UplinkDataWrite
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "data_write";

    [JsonPropertyName("project_id")]
    public string ProjectId { get; init; } = "";

    [JsonPropertyName("entity")]
    public string Entity { get; init; } = "";

    [JsonPropertyName("op")]
    public string Op { get; init; } = "";

    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("data")]
    public JsonElement Data { get; init; }

    [JsonPropertyName("acting_player")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActingPlayer { get; init; }
}

/// <summary>
/// Asks for one runtime-data row; answered by <c>data_result</c>.
/// </summary>
internal sealed record UplinkDataQuery
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "data_query";

    [JsonPropertyName("request_id")]
    public string RequestId { get; init; } = "";

    [JsonPropertyName("project_id")]
    public string ProjectId { get; init; } = "";

    [JsonPropertyName("entity")]
    public string Entity { get; init; } = "";

    [JsonPropertyName("id")]
    public string Id { get; init; } = "";
}

/// <summary>
/// A runtime-data change pushed to the client's subscribers; <c>op</c> is upsert, delete or delete_where.
/// </summary>
internal sealed record UplinkDataUpdate
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "data_update";

    [JsonPropertyName("client_key")]
    public string? ClientKey { get; init; }

    [JsonPropertyName("entity")]
    public string Entity { get; init; } = "";

    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("op")]
    public string Op { get; init; } = "";

    [JsonPropertyName("data")]
    public JsonElement Data { get; init; }
}

/// <summary>
/// A fresh uplink session token.
/// </summary>
internal sealed record UplinkSessionTokenFrame
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "session_token";

    [JsonPropertyName("session_token")]
    public string SessionToken { get; init; } = "";
}

/// <summary>
/// The platform asks whether this process takes a player into a room.
/// </summary>
internal sealed record UplinkTicketOffer
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "ticket_offer";

    [JsonPropertyName("reservation_token")]
    public string ReservationToken { get; init; } = "";

    [JsonPropertyName("room_name")]
    public string RoomName { get; init; } = "";

    [JsonPropertyName("player_id")]
    public string PlayerId { get; init; } = "";

    [JsonPropertyName("params")]
    public JsonElement? Params { get; init; }

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; init; }
}

/// <summary>
/// The answer to a <c>ticket_offer</c>.
/// </summary>
internal sealed record UplinkTicketResult
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "ticket_result";

    [JsonPropertyName("reservation_token")]
    public string ReservationToken { get; init; } = "";

    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }
}

/// <summary>
/// Hands back a ticket taken from the push table but not used.
/// </summary>
internal sealed record UplinkTicketRelease
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "ticket_release";

    [JsonPropertyName("reservation_token")]
    public string ReservationToken { get; init; } = "";

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = "";

    [JsonPropertyName("detail")]
    public string? Detail { get; init; }
}

/// <summary>
/// The platform asks this process to create a room.
/// </summary>
internal sealed record UplinkRoomCreate
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "room_create";

    [JsonPropertyName("room_name")]
    public string? RoomName { get; init; }

    [JsonPropertyName("attributes")]
    public JsonElement? Attributes { get; init; }

    [JsonPropertyName("launch")]
    public UplinkRoomLaunch? Launch { get; init; }
}

/// <summary>
/// The answer to a <c>room_create</c>.
/// </summary>
internal sealed record UplinkRoomCreateResult
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "room_create_result";

    [JsonPropertyName("room_name")]
    public string RoomName { get; init; } = "";

    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    [JsonPropertyName("detail")]
    public string? Detail { get; init; }
}

/// <summary>
/// The platform's verdict on a push-admitted join, keyed by its reservation token.
/// </summary>
internal sealed record UplinkJoinAck
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "join_ack";

    [JsonPropertyName("reservation_token")]
    public string ReservationToken { get; init; } = "";

    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }
}

/// <summary>
/// A join, leave or roster report for a room; <c>seq</c> rises per room.
/// </summary>
internal sealed record UplinkRoomPresence
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "room_presence";

    [JsonPropertyName("room_name")]
    public string RoomName { get; init; } = "";

    [JsonPropertyName("seq")]
    public long Seq { get; init; }

    [JsonPropertyName("event")]
    public string Event { get; init; } = "";

    [JsonPropertyName("player_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlayerId { get; init; }

    [JsonPropertyName("reservation_token")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReservationToken { get; init; }

    [JsonPropertyName("players")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<UplinkRoomPresenceMember>? Players { get; init; }
}
/// <summary>
/// The deployment a <c>room_create</c> names for the room's launch.
/// </summary>
internal sealed record UplinkRoomLaunch
{
    [JsonPropertyName("deployment_id")]
    public string? DeploymentId { get; init; }

    [JsonPropertyName("deployment_token")]
    public string? DeploymentToken { get; init; }

    [JsonPropertyName("image_ref")]
    public string? ImageRef { get; init; }
}

/// <summary>
/// An operator's <c>participant_remove</c> or <c>room_close</c>; the type says which.
/// </summary>
internal sealed record UplinkOperatorRoomAction
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "";

    [JsonPropertyName("request_id")]
    public string? RequestId { get; init; }

    [JsonPropertyName("room_name")]
    public string? RoomName { get; init; }

    [JsonPropertyName("player_id")]
    public string? PlayerId { get; init; }
}

/// <summary>
/// The answer to an operator action: <c>participant_remove_result</c> or <c>room_close_result</c>.
/// </summary>
internal sealed record UplinkOperatorRoomActionResult
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "";

    [JsonPropertyName("request_id")]
    public string RequestId { get; init; } = "";

    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }
}

/// <summary>
/// One member of a <c>roster</c> presence report.
/// </summary>
internal sealed record UplinkRoomPresenceMember
{
    [JsonPropertyName("player_id")]
    public string PlayerId { get; init; } = "";
}

/// <summary>
/// The state authority's stamp on a row read through <c>data_query</c>.
/// </summary>
internal sealed record UplinkAuthorityStamp
{
    [JsonPropertyName("epoch")]
    public string? Epoch { get; init; }

    [JsonPropertyName("revision")]
    public string? Revision { get; init; }
}
