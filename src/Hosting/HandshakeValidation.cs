/*
 * Defines the JSON shape of a client handshake and a process-wide registry of live player
 * sessions, with an operator object that closes sessions by player or by room. Callers pair Add
 * and Remove; the operator only scans whatever is registered at that moment.
 */
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Hosting;

internal sealed record HandshakeMessage(
    [property: JsonPropertyName("playerId")] string PlayerId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("reservationToken")] string? ReservationToken = null);

internal static class LivePlayerSessions
{
    /// <summary>
    /// The byte value is never read; the dictionary serves as a concurrent set keyed by session.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<PlayerSession, byte> Sessions = new();

    internal const string RemovedByOperatorReason = "removed_by_operator";
    internal const string RoomClosedByOperatorReason = "room_closed_by_operator";

    internal static readonly VelbeTec.Sdk.Hosting.Uplink.IRoomOperator Operator = new SessionOperator();

    internal static int Count => Sessions.Count;

    internal static void Add(PlayerSession session) => Sessions.TryAdd(session, 0);

    internal static void Remove(PlayerSession session) => Sessions.TryRemove(session, out _);

    private sealed class SessionOperator : VelbeTec.Sdk.Hosting.Uplink.IRoomOperator
    {
        public bool RemoveParticipant(string roomName, string playerId)
        {
            foreach (var session in Sessions.Keys)
            {
                if (!string.Equals(session.Id, playerId, StringComparison.Ordinal)) continue;
                // A session with no admitted room still matches, so it is closed whatever room
                // name is passed.
                if (session.AdmittedRoomName is not null && !string.Equals(session.AdmittedRoomName, roomName, StringComparison.Ordinal)) continue;
                // The close is started but not awaited, so this returns before any session has
                // finished closing.
                _ = session.CloseForOperatorAsync(LivePlayerSessions.RemovedByOperatorReason);
            }
            // True is returned even when no session matched the player.
            return true;
        }

        public bool CloseRoom(string roomName)
        {
            foreach (var session in Sessions.Keys)
            {
                if (!string.Equals(session.AdmittedRoomName, roomName, StringComparison.Ordinal)) continue;
                _ = session.CloseForOperatorAsync(LivePlayerSessions.RoomClosedByOperatorReason);
            }
            return true;
        }
    }
}
