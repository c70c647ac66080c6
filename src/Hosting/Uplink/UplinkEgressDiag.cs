namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// Cumulative, process-wide counters for the game_server's uplink egress — never reset on read. Every path that
/// SKIPS a send because the socket is not open, or that SENDS it and fails, is counted here. Atomic increments
/// isolate writers.
/// </summary>
public static class UplinkEgressDiag
{
    /// <summary>
    /// Only ever incremented; nothing in this class resets the counters.
    /// </summary>
    private static long _skippedSocketNotOpen;
    private static long _sendFailed;

    public static long SkippedSocketNotOpen => Interlocked.Read(ref _skippedSocketNotOpen);
    public static long SendFailed => Interlocked.Read(ref _sendFailed);

    public static void CountSkippedSocketNotOpen() => Interlocked.Increment(ref _skippedSocketNotOpen);
    public static void CountSendFailed() => Interlocked.Increment(ref _sendFailed);
}
