using System.Net.WebSockets;

namespace VelbeTec.Sdk;

/// <summary>
/// One connected player: who it is, the headers it connected with, and the room its admission named.
/// </summary>
public sealed class PlayerSession : IAsyncDisposable
{
    private readonly WebSocket _socket;
    private readonly CancellationToken _hostStopping;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    internal PlayerSession(string id, string displayName, IReadOnlyDictionary<string, string> headers, WebSocket socket, CancellationToken hostStopping, string? admittedRoomName)
    {
        Id = id;
        DisplayName = displayName;
        Headers = headers;
        _socket = socket;
        _hostStopping = hostStopping;
        AdmittedRoomName = admittedRoomName;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public IReadOnlyDictionary<string, string> Headers { get; }

    /// <summary>The room the player's reservation or ticket named; null when admission named none.</summary>
    public string? AdmittedRoomName { get; }

    /// <summary>True once the platform's room operator removed this session.</summary>
    public bool RemovedByOperator { get; private set; }

    /// <summary>Sends one message to the player; sends are serialized, as a WebSocket allows one at a time.</summary>
    public async Task SendAsync(ReadOnlyMemory<byte> message, bool text = true)
    {
        await _sendLock.WaitAsync(_hostStopping);
        try { await _socket.SendAsync(message, text ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, _hostStopping); }
        finally { _sendLock.Release(); }
    }

    /// <summary>Marks the session removed and closes its socket with <paramref name="reason"/>.</summary>
    internal async Task CloseForOperatorAsync(string reason)
    {
        RemovedByOperator = true;
        try
        {
            if (_socket.State == WebSocketState.Open)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
    }

    public ValueTask DisposeAsync()
    {
        _sendLock.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>Why a player's connection ended.</summary>
public enum DisconnectReason
{
    ClientClosed,
    ServerShutdown,
    Error,
    Kicked,
}
