using System.Text.Json.Serialization;
using VelbeTec.Sdk.Rooms;

namespace VelbeTec.Sdk.Matchmaking;

/// <summary>The room settings of the platform's <c>uplink_hello_ack</c> (<c>room_config</c>).</summary>
public sealed record RoomConfigAck
{
    /// <summary>Seats per room; null or not positive leaves each room's own capacity.</summary>
    [JsonPropertyName("capacity")]
    public int? Capacity { get; init; }
}

/// <summary>The platform's answer to a room placement.</summary>
public sealed record RoomPlacementAck(bool Draining, DateTimeOffset? DrainUntil, bool OpenRefused);

/// <summary>Where a client dials to join a room, and the region it serves.</summary>
public sealed record RoomConnect(ConnectEndpoint Endpoint, string? Region = null);

/// <summary>The matchmaker's answer to a reservation consume: the room on success, else the error and its stable code.</summary>
public sealed record ConsumeReservationResult(bool Ok, string? RoomName, string? Error, string? ErrorCode);
