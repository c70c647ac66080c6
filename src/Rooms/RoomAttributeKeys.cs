using System.Text.Json;

namespace VelbeTec.Sdk.Rooms;

/// <summary>
/// Reserved room-attribute keys the platform sets when it creates a room from a
/// matchmaking match. Games read them via <see cref="World.RoomInfo.Attributes"/>.
/// </summary>
public static class RoomAttributeKeys
{
    /// <summary>Platform-set. Value: the in-game player id (= the session's PlayerId = the CAS sub) of the matchmaking ticket's owner,
    /// i.e. who the platform is sending. In-game players are CAS accounts, so an authenticated client presents their token and we look up the room by that
    /// <c>RequestedByPlayerId</c> — no shadow player-id map. Set by the platform on the create request; apps must not set it themselves.
    /// <para><b>Matchmaking ⇒ always present; direct create ⇒ always absent.</b> Branch on it
    /// (set = the platform created for this one player, skip your lobby/"waiting" state; unset = a host created directly, show a lobby) rather than checking
    /// every key you might want.</para></summary>
    public const string RequestedByPlayerId = "requested_by_player_id";

    /// <summary>Convenience: <see cref="RequestedByPlayerId"/> pulled out of raw room attributes, or <c>null</c> if absent/malformed.</summary>
    public static string? RequestedBy(JsonElement? attributes)
    {
        // Only a JSON object with a non-empty string value counts; a missing property, null, a
        // number, an empty string or a non-object attributes root all fall through to null, so
        // callers can treat null as a direct create.
        if (attributes is { ValueKind: JsonValueKind.Object } a
            && a.TryGetProperty(RequestedByPlayerId, out var e) && e.ValueKind == JsonValueKind.String
            && e.GetString() is { Length: > 0 } s) return s;
        // Absent and malformed are not told apart here, so a bad value sends the game down the
        // lobby branch.
        return null;
    }

}
