using System.Text.Json;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>The uplink as <see cref="Platform"/> uses it; <see cref="UplinkServer"/> is the implementation.</summary>
internal interface ISdkUplink
{
    bool IsAdmissionPush { get; }
    void TryPublish(string group, string eventType, JsonElement data);
    bool TryLog(string message, string level, JsonElement? data);
    bool TrySendRoomPresence(string? routeKey, UplinkRoomPresence frame);
    Task<UplinkJoinAck?> SendJoinAndAwaitAckAsync(string? routeKey, string roomName, long seq, string playerId, string reservationToken, TimeSpan timeout, CancellationToken ct);
    bool TrySendTicketRelease(string reservationToken, string reason, string? detail = null);
    void RegisterRoomIdentity(string clientKey, string projectId);
    Task<UplinkWriteOutcome> WriteDataAsync(string projectId, string entity, string op, string id, JsonElement data, string? actingPlayer, string? expectedRevision, CancellationToken ct);
    void TrySubscribe(string projectId, string? clientKey, string entity, string keyPath);
    void TryUnsubscribe(string projectId, string? clientKey, string entity);
    Task<UplinkQueryOutcome?> QueryDataAsync(string projectId, string entity, string id, CancellationToken ct);
    void SetDataUpdateHandler(Action<UplinkDataUpdate> handler);
    void SetReconnectedHandler(Action handler);
}

/// <summary>Lets the platform remove players from a room, or close a room, on an operator's word.</summary>
internal interface IRoomOperator
{
    bool RemoveParticipant(string roomName, string playerId);
    bool CloseRoom(string roomName);
}

/// <summary>How a runtime-data write ended.</summary>
public enum UplinkWriteStatus
{
    /// <summary>The state authority applied it.</summary>
    Accepted,
    /// <summary>The state authority refused it; see <see cref="UplinkWriteOutcome.Rejection"/>.</summary>
    Rejected,
    /// <summary>No confirmed outcome: it may or may not have applied.</summary>
    Unknown,
    /// <summary>Nothing was sent.</summary>
    NotSent,
    /// <summary>Sent fire-and-forget, as no state authority governs this environment.</summary>
    Unconfirmed,
}

/// <summary>The outcome of a runtime-data write, with what the state authority said of it.</summary>
public sealed record UplinkWriteOutcome(
    UplinkWriteStatus Status,
    string? OperationId,
    string? Epoch,
    string? Revision,
    bool Deleted,
    JsonElement? Data,
    string? Rejection,
    int? ErrorCode,
    string? Detail)
{
    public static UplinkWriteOutcome NotSent(string detail) => new(UplinkWriteStatus.NotSent, null, null, null, false, null, null, null, detail);

    public static readonly UplinkWriteOutcome Unconfirmed = new(UplinkWriteStatus.Unconfirmed, null, null, null, false, null, null, null, null);
}

/// <summary>A <c>data_query</c> answer: whether the row exists, the row, and the authority's stamp on it.</summary>
internal sealed record UplinkQueryOutcome(bool Found, JsonElement Data, UplinkAuthorityStamp? Authority);
