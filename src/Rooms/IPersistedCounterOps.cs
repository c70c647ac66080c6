/*
 * Declares what a room needs to manage one persisted integer counter per player, addressed by a
 * client key and a row id.
 */
using System.Text.Json;
using VelbeTec.Sdk.Data;

namespace VelbeTec.Sdk.Rooms;

internal interface IPersistedCounterOps<TPlayer> where TPlayer : RoomPlayer
{
    string Entity { get; }
    bool DeleteOnLeave { get; }
    bool DeleteOnIdle { get; }
    string KeyOf(TPlayer player);
    void Bump(string clientKey, TPlayer player);
    void DeleteRow(string clientKey, string id);
    void Subscribe(string clientKey);
    void Unsubscribe(string clientKey);
    int ReadValue(JsonElement data, bool isDelete);
    /// <summary>
    /// The callback receives the loaded int value and returns the resulting player.
    /// </summary>
    Task HydrateAsync(string clientKey, string id,
                      Func<int, TPlayer> mergeUnderLock, CancellationToken ct);
}
