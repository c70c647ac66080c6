/*
 * Connects this game server to the platform over a WebSocket and carries traffic both ways. The
 * socket is either accepted on an inbound request (one legacy socket, or one per project in
 * platform-service mode) or dialed out in dial-in mode. Live connections sit in a keyed map that
 * Route consults for every outgoing frame, and each connection serializes its sends through its
 * own lock. Inbound messages are reassembled and dispatched by their "type" field. Request/reply
 * exchanges (data queries, join acks, authority writes) park a TaskCompletionSource under a
 * request id or reservation token before sending, and the matching reply frame completes it.
 * Recorded subscriptions are replayed on every new connection.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using VelbeTec.Sdk.Hosting;
using VelbeTec.Sdk.Rooms;
using VelbeTec.Sdk.Util;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// Game-server-side end of the platform uplink. The monolith dials <c>GET /uplink</c> (or, in dial-in mode, this
/// process dials the platform itself); over that socket the platform calls <c>rpc_call</c>/<c>rpc_batch</c> and this
/// process may push <c>log</c>/<c>publish</c>/data frames back. JSON-first (UTF-8 frames) — same pattern as
/// <c>EdgeRpcServer</c> but a WebSocket instead of HTTP <c>POST</c>.
/// <para>Platform-service mode (a <see cref="PlatformServiceTokenClient"/> was injected) keys one connection per
/// project; each connection sends a <c>hello</c> carrying a minted bearer and re-mints it on
/// <see cref="TokenRefreshInterval"/>. A NEW connection under the same key closes the stale one.</para>
/// </summary>
// ALLOC-AUDIT: not on a per-tick hot path (EXEC rooms/dispatch bodies).
// Per-connection send lock, JSON upgrade buffers. Non-routing/diagnostic paths. audit-class:INFRASTRUCTURE
internal sealed class UplinkServer : ISdkUplink
{
    /// <summary>
    /// Advertised in the dial-in capability list and named in the log line when the ack reports the
    /// authority as disabled.
    /// </summary>
    internal const string AuthorityCapability = "authoritative_state_v1";
    /// <summary>
    /// Upper bound on sends of one authority-governed write in RunAuthorityWriteAsync, counting
    /// attempts spent waiting for a missing connection. After the fourth inconclusive attempt the
    /// outcome is Unknown.
    /// </summary>
    internal const int AuthorityWriteMaxAttempts = 4;

    /// <summary>
    /// Serves both as an advertised capability and as the inbound frame type that HandleFrameAsync
    /// routes to HandleRoomCreateAsync.
    /// </summary>
    internal const string RoomCreateCapability = "room_create";
    /// <summary>
    /// Checked against the trimmed name. A longer name is dropped without any room_create_result
    /// reply.
    /// </summary>
    internal const int MaxRequestedRoomNameLength = 256;
    internal const string ProcessLaunchCapability = "process_launch";
    /// <summary>
    /// Like RoomCloseCapability, this doubles as an inbound frame type. Both are advertised only
    /// when Platform.HasRoomOperator is true.
    /// </summary>
    internal const string ParticipantRemoveCapability = "participant_remove";
    internal const string RoomCloseCapability = "room_close";
    internal const string DeleteWhereCapability = "delete_where";

    // Wire protocol v2. Alongside v1 per-call frames, one step tick may send a `rpc_batch` carrying several
    // calls and gets one result frame back per non-one-way call, in the same order.
    private readonly ILogger _logger;
    /// <summary>
    /// Invoked for each rpc_call and for each call inside an rpc_batch. Its result is serialized
    /// back unless the call is one-way.
    /// </summary>
    private readonly Func<UplinkRpcCall, CancellationToken, Task<UplinkRpcResult>> _rpcDispatch;
    /// <summary>
    /// Called as (room name, player id, params, token) for each ticket_offer. When it is null,
    /// every offer is accepted.
    /// </summary>
    private readonly Func<string, string, JsonElement?, CancellationToken, Task<bool>>? _onTicketOffer;
    /// <summary>
    /// Resolved once at construction and compared against each inbound request by AuthOk. When it
    /// is null outside dial-in mode, the constructor logs that every request will be rejected.
    /// </summary>
    private readonly byte[]? _expectedKey;

    /// <summary>
    /// Platform-service mode only (null = legacy/monolith behaviour): mints the token each platform-service
    /// connection carries in its <c>hello</c>.
    /// </summary>
    private readonly PlatformServiceTokenClient? _mintClient;

    /// <summary>Platform-service mode only (null = legacy/monolith): the service identity sent in every
    /// platform-service <c>hello</c>.</summary>
    private readonly string? _serviceId;

    /// <summary>
    /// Route key for legacy inbound sockets and for platform-service sockets dialed without
    /// project/env. Route falls back to this entry when a project-keyed socket is absent or closed.
    /// </summary>
    private const string LegacyKey = "";

    /// <summary>key → live connection. Legacy: the single <see cref="LegacyKey"/> (""); dial-in:
    /// <see cref="DialInKey"/>; platform-service: keyed by project id. A NEW connection under the same key
    /// closes the stale one.</summary>
    private readonly ConcurrentDictionary<string, Conn> _conns = new(StringComparer.Ordinal);

    /// <summary>
    /// Subscriptions, recorded so a RECONNECT can re-register them. A subscribe is otherwise sent once, at
    /// registration — <see cref="RestoreSubscriptions"/> resubscribes everything on the new socket.
    /// Keyed + valued by strings the SUBSCRIBE frame already carries, so recording changes nothing on the wire.
    /// </summary>
    private readonly ConcurrentDictionary<(string? ClientKey, string Entity), (string ProjectId, string KeyPath, bool RowDeletes)> _subscriptions = new();

    /// <summary>
    /// Local client room key → project id, platform-service mode only. A room's uplink traffic must reach the
    /// SAME project's socket its player connection was accepted on — publish frames carry no project id (their
    /// <c>Group</c> is the only routing attribute they have): <see cref="RegisterRoomIdentity"/> records the
    /// mapping, and <see cref="Route"/> consults this map on every frame, falling back to the key itself and then
    /// to the legacy socket.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _clientKeyToProject = new(StringComparer.Ordinal);

    /// <summary>Outstanding authority replies (<c>data_write_result</c>/<c>authority_context</c>) by request id.</summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement?>> _authorityReplies = new(StringComparer.Ordinal);

    /// <summary>
    /// Supplies "now" for NearlyExpired, ExpiresAt and context parsing so tests can move time.
    /// Instance-scoped, unlike the static authority timings.
    /// </summary>
    private TimeProvider _authorityClock = TimeProvider.System;

    /// <summary>
    /// Caps how long QueryDataAsync waits for a data_result. It is linked with the caller's token,
    /// so whichever fires first ends the wait.
    /// </summary>
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Log lines queued (dial-in mode) while no socket is attached and flushed when the next connection is
    /// swapped in. Bounded: the oldest lines are dropped.
    /// </summary>
    public const int MaxBufferedLogLines = 200;

    /// <summary>
    /// Holds already-serialized log frames. TryLog fills it only in dial-in mode, and SwapIn drains
    /// it to the next open connection.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> _bufferedLogs = new();

    /// <summary>Dial-in mode only: the ONE logical connection this process holds.</summary>
    internal const string DialInKey = "__dialin__";

    /// <summary>This process's identity. Regenerated on every process start by design.</summary>
    private static readonly string DialInProcessInstanceId = Guid.NewGuid().ToString("N");

    /// <summary>How long the dial-in client waits for the platform's <c>uplink_hello_ack</c>.</summary>
    private static readonly TimeSpan DialInAckTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Backoff base/cap around <see cref="RunDialInLoopAsync"/>'s reconnect loop.</summary>
    private static readonly TimeSpan DialInBackoffBase = TimeSpan.FromSeconds(1);
    /// <summary>
    /// DialInBackoffDelay clamps the exponential term to this value before applying jitter, so one
    /// delay can still reach up to 36 seconds.
    /// </summary>
    private static readonly TimeSpan DialInBackoffMax = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Selects the dial-in buffering behaviour in TryLog and suppresses the missing-key error in
    /// the constructor.
    /// </summary>
    private readonly bool _dialInMode;
    /// <summary>
    /// Incremented once per successful dial-in handshake. A value above 1 after increment marks a
    /// reconnect, which fires the reconnect handler.
    /// </summary>
    private int _dialInGeneration;
    /// <summary>
    /// One counter shared by every inbound connection, whatever its key. Any inbound connection
    /// after the first in this process is treated as a reconnect by RestoreSubscriptions.
    /// </summary>
    private int _inboundGeneration;

    /// <summary>
    /// Read into a local once per data_update frame. Replacing it mid-frame does not affect a call
    /// already in progress.
    /// </summary>
    private Action<UplinkDataUpdate>? _dataUpdateHandler;

    /// <summary>
    /// The reconnect handler. Fires once per uplink reconnect on the NEW socket AFTER the restored
    /// subscriptions have been (re)registered on that socket. Null = nothing installed, no behaviour change.
    /// </summary>
    private Action? _reconnected;

    /// <summary>Receive cap per frame.</summary>
    private const int DialInMaxFrameBytes = 1 * 1024 * 1024; // 1 MiB

    /// <summary>
    /// Period of the PeriodicTimer in RunTokenRefreshLoopAsync. The first re-mint happens one full
    /// interval after the connection starts, not immediately.
    /// </summary>
    private static readonly TimeSpan TokenRefreshInterval = TimeSpan.FromMinutes(45);

    /// <summary>
    /// How close to expiry an authority context may get before a write refreshes it first.
    /// </summary>
    internal static readonly TimeSpan AuthorityContextRefreshMargin = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long to wait for the authority's answer before treating the try as inconclusive and sending the
    /// same operation again.
    /// </summary>
    private static TimeSpan _authorityAttemptTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Back-off when the authority says the same operation is still running.</summary>
    private static TimeSpan _authorityPendingDelay = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// One default options instance reused for every frame serialize and deserialize in this class.
    /// </summary>
    private static readonly JsonSerializerOptions FrameJsonOptions = new();

    internal static readonly TimeSpan DefaultRoomCreateTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Static, so a test override applies to every instance until it is reset. It bounds both the
    /// create call and the total time before an answer is sent.
    /// </summary>
    private static TimeSpan _roomCreateTimeout = DefaultRoomCreateTimeout;

    /// <summary>TX lock wait / send time are CPU-adjacent diagnostics, not gameplay counters.</summary>
    private static long _txCount;
    /// <summary>
    /// The accumulators below are static and shared across instances. Times are stored as whole
    /// microseconds so they fit Interlocked long arithmetic. RecordTx and RecordRx zero them after
    /// each roughly one-second report.
    /// </summary>
    private static long _txLockUs;
    private static long _txLockMaxUs;
    private static long _txSendUs;
    private static long _txSendMaxUs;
    private static long _txBytes;
    private static long _txLastLogTicks;
    private static long _rxCount;
    private static long _rxBytes;
    private static long _rxLastLogTicks;
    /// <summary>
    /// When this environment variable is "1" or "true" (any case), every sent and received frame is
    /// logged at Debug with credentials redacted.
    /// </summary>
    private const string UplinkTraceEnvVar = "VELBETEC_UPLINK_TRACE";
    /// <summary>
    /// Trace text longer than this many characters is cut and annotated with its full length.
    /// </summary>
    private const int UplinkTraceMaxChars = 4096;
    private const string UplinkTraceRedactedValue = "***";
    private const string UplinkTraceTx = "TX";
    private const string UplinkTraceRx = "RX";
    /// <summary>
    /// Read once at construction, so changing the environment variable later has no effect on this
    /// instance.
    /// </summary>
    private readonly bool _traceEnabled;

    public UplinkServer(
        ILoggerFactory loggerFactory,
        Func<UplinkRpcCall, CancellationToken, Task<UplinkRpcResult>> rpcDispatch,
        PlatformServiceTokenClient? minter = null,
        string? serviceId = null,
        Func<string, string, JsonElement?, CancellationToken, Task<bool>>? onTicketOffer = null,
        bool dialInMode = false)
    {
        _logger = loggerFactory.CreateLogger("VelbeTec.Sdk.Uplink");
        _rpcDispatch = rpcDispatch;
        _mintClient = minter;
        _serviceId = serviceId;
        _onTicketOffer = onTicketOffer;
        // Null means no key is configured. AuthOk then receives null for every inbound request.
        _expectedKey = PlatformEdgeKey.Resolve();
        _dialInMode = dialInMode;
        // Dial-in mode does not accept inbound requests through this key, so only the other modes
        // log the misconfiguration.
        if (_expectedKey == null && !dialInMode)
        {
            _logger.LogError("PLATFORM_UPLINK_KEY / PLATFORM_API_KEY not set on the game_server -- the /uplink and /rpc endpoints will REJECT every request (401) until a key is configured. Cloud Run deploys mount platform-api-key; local dev (local/start.sh, Run-Local.ps1) sets a shared key.");
        }
        _traceEnabled = ResolveUplinkTraceEnabled();
    }

    /// <summary>
    /// Set from the dial-in ack: true only when its admission field is exactly "push".
    /// </summary>
    public bool IsAdmissionPush { get; private set; }

    /// <summary>
    /// Set once in RunDialInClientAsync before the reconnect loop starts. It is either the
    /// deployment id claim or this process's generated id.
    /// </summary>
    public string? InstanceId { get; private set; }

    /// <summary>
    /// Platform-service mode is defined solely by whether a token minter was injected.
    /// </summary>
    internal bool PlatformServiceMode => _mintClient != null;

    /// <summary>
    /// Reflects only dial-in handshakes. Inbound connections use a separate counter that is not
    /// exposed.
    /// </summary>
    public int ConnectionGeneration => _dialInGeneration;

    /// <summary>
    /// True if any registered connection under any key is open, even when Route would not pick it
    /// for a given key.
    /// </summary>
    public bool IsConnected => _conns.Values.Any(c => c.Socket.State == WebSocketState.Open);

    /// <summary>
    /// Changes static fields, so it affects every UplinkServer in the process.
    /// </summary>
    internal static void SetAuthorityTimingForTesting(TimeSpan attemptTimeout, TimeSpan pendingDelay)
    {
        _authorityAttemptTimeout = attemptTimeout;
        _authorityPendingDelay = pendingDelay;
    }

    internal static void ResetAuthorityTimingForTesting()
    {
        _authorityAttemptTimeout = TimeSpan.FromSeconds(5);
        _authorityPendingDelay = TimeSpan.FromMilliseconds(200);
    }

    internal void SetAuthorityClockForTesting(TimeProvider clock)
    {
        _authorityClock = clock;
    }

    /// <summary>
    /// Uses the same routing as writes, so a missing or closed socket yields null even if an older
    /// context existed.
    /// </summary>
    internal UplinkAuthorityContext? AuthorityContextFor(string? projectId) => Route(projectId)?.Authority;

    /// <summary>
    /// Chooses between two write paths. Without an enabled authority context, the write goes out
    /// fire-and-forget and the result is Unconfirmed. With one, a data_write frame carrying epoch,
    /// retry session and a fresh operation id is sent and confirmed by RunAuthorityWriteAsync.
    /// NotSent is returned only when nothing left the process.
    /// </summary>
    public async Task<UplinkWriteOutcome> WriteDataAsync(string projectId, string entity, string op, string id, JsonElement data, string? actingPlayer, string? expectedRevision, CancellationToken ct)
    {
        var conn = Route(projectId);
        // Nothing is queued here. Unlike log lines, a write is not buffered for a later
        // connection.
        if (conn == null)
            return UplinkWriteOutcome.NotSent("the uplink is not connected; nothing was sent");

        // An empty or whitespace op becomes "upsert". The default is applied here and again in
        // TryWriteData.
        var operation = string.IsNullOrWhiteSpace(op) ? "upsert" : op;
        var context = conn.Authority;
        if (context == null || !context.Enabled)
        {
            // A conditional write cannot be honoured by the fire-and-forget path, so it is refused
            // rather than sent without its condition.
            if (!string.IsNullOrEmpty(expectedRevision))
                return UplinkWriteOutcome.NotSent("expected_revision needs an environment governed by the state authority");
            TryWriteData(projectId, entity, operation, id, data, actingPlayer);
            return UplinkWriteOutcome.Unconfirmed;
        }

        // Refreshes the context before building the frame when expiry is within the refresh
        // margin. If the refresh fails, the old context is kept and used anyway.
        if (context.NearlyExpired(_authorityClock.GetUtcNow()))
            context = await RefreshAuthorityContextAsync(conn, ct) ?? context;

        // Doubles as the request id the reply is matched on. Every retry resends the same bytes,
        // so the authority sees the same operation id each time.
        var operationId = Guid.NewGuid().ToString("D");
        var authority = new Dictionary<string, object?>
        {
            ["epoch"] = context.Epoch,
            ["retry_session"] = context.RetrySession,
            ["operation_id"] = operationId,
            ["operation"] = operation,
        };
        if (!string.IsNullOrEmpty(expectedRevision))
            authority["expected_revision"] = expectedRevision;

        var frame = new Dictionary<string, object?>
        {
            ["type"] = "data_write",
            ["request_id"] = operationId,
            ["project_id"] = FrameProject(conn, projectId),
            ["entity"] = entity,
            ["op"] = operation,
            ["id"] = id,
            ["data"] = data,
            ["authority"] = authority,
        };
        if (!string.IsNullOrWhiteSpace(actingPlayer))
            frame["acting_player"] = actingPlayer;

        // Serialized once so every attempt sends byte-identical content.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, FrameJsonOptions);
        return await RunAuthorityWriteAsync(projectId, operationId, context, bytes, ct);
    }

    /// <summary>
    /// Sends the frame up to four times and stops at the first Accepted or Rejected reply. Route is
    /// re-resolved on every attempt because the connection may have been swapped. Retrying is
    /// abandoned with Unknown when the live context has moved to a new epoch or the retry session
    /// has expired. A reply other than accepted or rejected means the operation is still running,
    /// so the loop sleeps pendingDelay times the attempt number. With the default 200 ms, that is
    /// 200, 400 and then 600 ms.
    /// </summary>
    private async Task<UplinkWriteOutcome> RunAuthorityWriteAsync(string projectId, string operationId, UplinkAuthorityContext context, byte[] bytes, CancellationToken ct)
    {
        string? lastDetail = null;
        for (var attempt = 1; attempt <= AuthorityWriteMaxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var conn = Route(projectId);
            var current = conn?.Authority;
            // Only an enabled context with a different epoch stops the write. A missing or
            // disabled current context lets the retry continue.
            if (current != null && current.Enabled && current.Epoch != context.Epoch)
                return Unknown(operationId, context.Epoch, "the state authority changed epoch before this write was confirmed; it was not sent again");
            // Expiry is not checked on the first attempt, so a write always gets at least one send
            // even with a nearly expired context.
            if (attempt > 1 && _authorityClock.GetUtcNow() >= context.ExpiresAt)
                return Unknown(operationId, context.Epoch, "the retry session expired before this write was confirmed; it was not sent again");

            // A missing connection uses up an attempt after waiting a full attempt timeout. Four
            // missing connections in a row give Unknown after about four timeouts.
            if (conn == null)
            {
                lastDetail = "the uplink was not connected";
                await DelayQuietly(_authorityAttemptTimeout, ct);
                continue;
            }

            var reply = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The waiter is registered before the send so a fast reply cannot arrive with nobody
            // listening.
            _authorityReplies[operationId] = reply;
            JsonElement? answer;
            try
            {
                await SendAsync(conn, bytes);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(_authorityAttemptTimeout);
                answer = await reply.Task.WaitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                lastDetail = "no data_write_result arrived in time";
                continue;
            }
            catch (InvalidOperationException ex)
            {
                lastDetail = ex.Message;
                continue;
            }
            finally
            {
                // Removes the entry only if it still holds this attempt's waiter. The next attempt
                // registers a new one under the same id.
                _authorityReplies.TryRemove(new KeyValuePair<string, TaskCompletionSource<JsonElement?>>(operationId, reply));
            }

            // A null answer comes from ReleaseAuthorityWaiters when the dial-in connection ends.
            if (answer is not { ValueKind: JsonValueKind.Object } resultFrame)
            {
                lastDetail = "the uplink closed before the write was confirmed";
                continue;
            }

            var outcome = ReadOutcome(resultFrame, operationId, context.Epoch);
            switch (outcome.Status)
            {
                case UplinkWriteStatus.Accepted:
                    return outcome;
                case UplinkWriteStatus.Rejected:
                    // When an earlier attempt timed out, a later epoch or session rejection says
                    // nothing about whether the first send applied, so the result is reported as
                    // Unknown.
                    if (attempt > 1 && outcome.Rejection is "retry_session_expired" or "epoch_mismatch")
                        return Unknown(operationId, context.Epoch, "a retry was refused (" + outcome.Rejection + ") after an earlier attempt went unanswered; the first attempt may have applied");
                    if (outcome.Rejection is "epoch_mismatch" or "retry_session_expired" or "retry_session_invalid")
                        _ = RefreshAuthorityContextAsync(conn, CancellationToken.None);
                    return outcome;
            }

            // Reached for any outcome other than accepted or rejected, which ReadOutcome maps to
            // Unknown.
            lastDetail = "the same operation is still in flight on the state authority";
            await DelayQuietly(_authorityPendingDelay * attempt, ct);
        }

        _logger.LogWarning("Uplink authority write {OperationId} outcome unknown: {Detail}", operationId, lastDetail);
        return Unknown(operationId, context.Epoch, $"no confirmed outcome after {AuthorityWriteMaxAttempts} attempts: {lastDetail}");
    }

    /// <summary>
    /// Builds an Unknown outcome that carries only the operation id, epoch and detail. Every other
    /// field is empty.
    /// </summary>
    private static UplinkWriteOutcome Unknown(string operationId, string? epoch, string detail) =>
        new(UplinkWriteStatus.Unknown, operationId, epoch, null, false, null, null, null, detail);

    /// <summary>
    /// Turns a data_write_result frame into an outcome. Missing text fields fall back to the
    /// request's operation id and epoch. For example, an authority object holding only outcome
    /// "rejected" and rejection "epoch_mismatch" becomes Rejected, with the caller's operation id
    /// and epoch, deleted false, and no data, revision or error code.
    /// </summary>
    internal static UplinkWriteOutcome ReadOutcome(JsonElement frame, string operationId, string? epoch)
    {
        if (!frame.TryGetProperty("authority", out var authority) || authority.ValueKind != JsonValueKind.Object)
            return new UplinkWriteOutcome(UplinkWriteStatus.Unknown, operationId, epoch, null, false, null, null, null, "data_write_result carried no authority result");

        // Anything other than the two known words, including a missing field, maps to Unknown,
        // which the write loop treats as still in flight.
        var status = UplinkAuthorityContext.Text(authority, "outcome") switch
        {
            "accepted" => UplinkWriteStatus.Accepted,
            "rejected" => UplinkWriteStatus.Rejected,
            _ => UplinkWriteStatus.Unknown,
        };
        var deleted = authority.TryGetProperty("deleted", out var deletedValue) && deletedValue.ValueKind == JsonValueKind.True;
        // Cloned so the data stays valid after the frame's JsonDocument is disposed.
        JsonElement? data = authority.TryGetProperty("data", out var dataValue) && dataValue.ValueKind == JsonValueKind.Object
            ? dataValue.Clone()
            : null;
        // Kept only when the value parses as a 32-bit integer. Strings or out-of-range numbers
        // become null.
        int? errorCode = authority.TryGetProperty("error_code", out var codeValue) && codeValue.TryGetInt32(out var code)
            ? code
            : null;

        return new UplinkWriteOutcome(
            status,
            UplinkAuthorityContext.Text(authority, "operation_id") ?? operationId,
            UplinkAuthorityContext.Text(authority, "epoch") ?? epoch,
            UplinkAuthorityContext.Text(authority, "revision"),
            deleted,
            data,
            UplinkAuthorityContext.Text(authority, "rejection"),
            errorCode,
            UplinkAuthorityContext.Text(authority, "detail"));
    }

    /// <summary>
    /// Asks the platform for a fresh authority context on the given connection and waits up to one
    /// attempt timeout. It returns null, leaving conn.Authority unchanged, when no reply arrives,
    /// the reply has no authority object, the send fails, or the new context is disabled. Only an
    /// enabled context replaces the connection's current one.
    /// </summary>
    private async Task<UplinkAuthorityContext?> RefreshAuthorityContextAsync(Conn conn, CancellationToken ct)
    {
        var requestId = "ctx-" + Guid.NewGuid().ToString("N");
        var reply = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _authorityReplies[requestId] = reply;
        try
        {
            // The waiter is registered before this send so the reply cannot be missed.
            await SendAsync(conn, JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                ["type"] = "authority_context_request",
                ["request_id"] = requestId,
            }, FrameJsonOptions));

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(_authorityAttemptTimeout);
            var answer = await reply.Task.WaitAsync(timeout.Token);
            if (answer is not { ValueKind: JsonValueKind.Object } frame
                || !frame.TryGetProperty("authority", out var authority)
                || authority.ValueKind != JsonValueKind.Object)
                return null;

            var context = UplinkAuthorityContext.FromContext(authority, _authorityClock.GetUtcNow());
            if (!context.Enabled)
                return null;
            conn.Authority = context;
            return context;
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException)
        {
            _logger.LogDebug(ex, "authority_context_request went unanswered; keeping the current retry session.");
            return null;
        }
        finally
        {
            // Always unregisters, whether the reply came, timed out or failed to send.
            _authorityReplies.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Completes the waiter whose id matches the frame's request_id. A frame with no id, or one
    /// whose waiter has already gone, is ignored. The frame is cloned because its document is
    /// disposed once HandleFrameAsync returns.
    /// </summary>
    private void CompleteAuthorityReply(JsonElement frame)
    {
        var requestId = UplinkAuthorityContext.Text(frame, "request_id");
        if (requestId != null && _authorityReplies.TryGetValue(requestId, out var reply))
            reply.TrySetResult(frame.Clone());
    }

    /// <summary>
    /// Completes every outstanding authority waiter with null, whatever connection it was sent on.
    /// Pending writes then see "uplink closed" and move to their next attempt.
    /// </summary>
    private void ReleaseAuthorityWaiters()
    {
        foreach (var reply in _authorityReplies.Values)
            reply.TrySetResult(null);
    }

    /// <summary>
    /// Waits without treating the delay itself as a failure. Cancellation by the caller's token
    /// still propagates.
    /// </summary>
    private static async Task DelayQuietly(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }
    }

    private static bool ResolveUplinkTraceEnabled()
    {
        var value = Environment.GetEnvironmentVariable(UplinkTraceEnvVar);
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes a Debug log entry for one frame when tracing is on. JSON frames are re-serialized
    /// with credentials masked, and non-JSON bytes are logged as raw UTF-8. Text past 4096
    /// characters is cut. A 5000-character frame shows its first 4096 characters plus a note giving
    /// 5000. The len field is the byte count, not the character count.
    /// </summary>
    private void TraceFrame(string direction, byte[] frameBytes)
    {
        if (!_traceEnabled)
            return;

        string text;
        try
        {
            using var doc = JsonDocument.Parse(frameBytes);
            text = RedactFrameJson(doc.RootElement);
        }
        catch (JsonException)
        {
            text = Encoding.UTF8.GetString(frameBytes);
        }

        var length = text.Length;
        if (length > UplinkTraceMaxChars)
            text = text[..UplinkTraceMaxChars] + $" ...<truncated, {length} chars total>";

        _logger.LogDebug("[UPLINK-{Direction}] len={Length} {Text}", direction, frameBytes.Length, text);
    }

    /// <summary>
    /// Rewrites the element into a buffer through WriteRedacted and returns the result as a string.
    /// </summary>
    private static string RedactFrameJson(JsonElement root)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            WriteRedacted(writer, root);
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Copies the JSON tree recursively. A property whose name matches IsRedactedKey and whose
    /// value is a string is written as "***". A matching key holding an object or array is copied
    /// with its contents checked recursively.
    /// </summary>
    private static void WriteRedacted(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject())
                {
                    writer.WritePropertyName(property.Name);
                    if (IsRedactedKey(property.Name) && property.Value.ValueKind == JsonValueKind.String)
                    {
                        writer.WriteStringValue(UplinkTraceRedactedValue);
                        continue;
                    }
                    WriteRedacted(writer, property.Value);
                }
                writer.WriteEndObject();
                return;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                    WriteRedacted(writer, item);
                writer.WriteEndArray();
                return;
            default:
                element.WriteTo(writer);
                return;
        }
    }

    /// <summary>
    /// Matching ignores case, so "Authorization" and "SESSION_TOKEN" are masked too.
    /// </summary>
    private static bool IsRedactedKey(string name) =>
        string.Equals(name, "session_token", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "authorization", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unreliable by default. The flag is simply copied into the frame.
    /// </summary>
    public void TryPublish(string group, string eventType, JsonElement data)
    {
        TryPublish(group, eventType, data, false);
    }

    /// <summary>
    /// Drops the event silently when no socket is open for the group's route. The event type
    /// defaults to "snapshot" when blank.
    /// </summary>
    public void TryPublish(string group, string eventType, JsonElement data, bool reliable)
    {
        var conn = RouteForPublish(group);
        if (conn == null)
            return;

        var serializeTs = PerfCpuProbe.Begin();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new UplinkPublish
        {
            Group = group,
            EventType = string.IsNullOrWhiteSpace(eventType) ? "snapshot" : eventType,
            Data = data,
            Reliable = reliable,
        }, FrameJsonOptions);
        PerfCpuProbe.End(3, serializeTs);
        // The send is not awaited, and failures are only logged at Debug by
        // SendFireAndForgetAsync.
        _ = SendFireAndForgetAsync(conn, bytes);
    }

    /// <summary>
    /// Serializes before routing so the same bytes can be buffered. It returns true when the line
    /// was sent or buffered in dial-in mode, and false when no socket is open in the other modes.
    /// </summary>
    public bool TryLog(string message, string level, JsonElement? data)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new UplinkLog { Message = message, Level = level, Data = data }, FrameJsonOptions);
        var conn = Route(null);
        if (conn != null)
        {
            _ = SendFireAndForgetAsync(conn, bytes);
            return true;
        }

        if (!_dialInMode)
            return false;

        _bufferedLogs.Enqueue(bytes);
        // Drops the oldest lines to keep the queue at 200. Adding a 201st line evicts the first
        // one queued.
        while (_bufferedLogs.Count > MaxBufferedLogLines)
            _bufferedLogs.TryDequeue(out _);
        return true;
    }

    /// <summary>
    /// Sent on whichever socket Route(null) picks. It returns false without buffering when none is
    /// open.
    /// </summary>
    public bool TryReportProcessEnded(UplinkProcessEnded ended)
    {
        var conn = Route(null);
        if (conn == null)
            return false;

        _ = SendFireAndForgetAsync(conn, JsonSerializer.SerializeToUtf8Bytes(ended, FrameJsonOptions));
        return true;
    }

    /// <summary>
    /// Drains the queue onto the new connection. Each line is sent without awaiting, and each send
    /// takes the connection's send lock on its own.
    /// </summary>
    private void FlushBufferedLogs(Conn conn)
    {
        while (_bufferedLogs.TryDequeue(out var bytes))
            _ = SendFireAndForgetAsync(conn, bytes);
    }

    /// <summary>
    /// The unconfirmed write path. Nothing reports whether the platform applied it, and nothing is
    /// sent or buffered when no socket is open.
    /// </summary>
    public void TryWriteData(string projectId, string entity, string op, string id, JsonElement data, string? actingPlayer = null)
    {
        var conn = Route(projectId);
        if (conn == null)
            return;

        var serializeTs = PerfCpuProbe.Begin();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new UplinkDataWrite
        {
            ProjectId = FrameProject(conn, projectId),
            Entity = entity,
            Op = string.IsNullOrWhiteSpace(op) ? "upsert" : op,
            Id = id,
            Data = data,
            ActingPlayer = string.IsNullOrWhiteSpace(actingPlayer) ? null : actingPlayer,
        }, FrameJsonOptions);
        PerfCpuProbe.End(3, serializeTs);
        _ = SendFireAndForgetAsync(conn, bytes);
    }

    /// <summary>
    /// Routed by the given key, so platform-service rooms reach their own project's socket. It
    /// returns false when none is open.
    /// </summary>
    public bool TrySendRoomPresence(string? routeKey, UplinkRoomPresence frame)
    {
        var conn = Route(routeKey);
        if (conn == null)
            return false;

        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, FrameJsonOptions);
        _ = SendFireAndForgetAsync(conn, bytes);
        return true;
    }

    public void TrySubscribe(string projectId, string? clientKey, string entity, string keyPath)
    {
        // Row deletes are requested by default.
        TrySubscribe(projectId, clientKey, entity, keyPath, true);
    }

    /// <summary>
    /// Records the subscription before routing, so a subscribe issued while disconnected is still
    /// sent when the next connection replays it. The record key is (clientKey, entity), so
    /// subscribing again replaces the earlier project, key path and flag.
    /// </summary>
    public void TrySubscribe(string projectId, string? clientKey, string entity, string keyPath, bool rowDeletes)
    {
        _subscriptions[(clientKey, entity)] = (projectId, keyPath, rowDeletes);
        // Routes by client key when one is given, so the subscription follows the room's
        // registered project.
        var conn = Route(clientKey ?? projectId);
        if (conn == null)
            return;

        var bytes = JsonSerializer.SerializeToUtf8Bytes(new UplinkSubscribeData
        {
            ProjectId = FrameProject(conn, projectId),
            ClientKey = clientKey,
            Entity = entity,
            KeyPath = keyPath,
            RowDeletes = rowDeletes,
        }, FrameJsonOptions);
        _ = SendFireAndForgetAsync(conn, bytes);
    }

    public void TryUnsubscribe(string projectId, string? clientKey, string entity)
    {
        // The record is removed even when no socket is open, so the next reconnect does not bring
        // the subscription back.
        _subscriptions.TryRemove((clientKey, entity), out _);
        var conn = Route(clientKey ?? projectId);
        if (conn == null)
            return;

        var bytes = JsonSerializer.SerializeToUtf8Bytes(new UplinkUnsubscribeData
        {
            ProjectId = FrameProject(conn, projectId),
            ClientKey = clientKey,
            Entity = entity,
        }, FrameJsonOptions);
        _ = SendFireAndForgetAsync(conn, bytes);
    }

    /// <summary>
    /// Flattens the query outcome: a missing reply, failure or not-found all become null.
    /// </summary>
    public async Task<JsonElement?> TryQueryDataAsync(string projectId, string entity, string id, CancellationToken ct)
    {
        var outcome = await QueryDataAsync(projectId, entity, id, ct);
        return outcome == null || !outcome.Found ? null : outcome.Data;
    }

    /// <summary>
    /// Sends a data_query and waits up to five seconds for the data_result with the same request
    /// id. Any failure, including a send error, timeout or caller cancellation, is logged at Debug
    /// and returns null instead of throwing.
    /// </summary>
    public async Task<UplinkQueryOutcome?> QueryDataAsync(string projectId, string entity, string id, CancellationToken ct)
    {
        var conn = Route(projectId);
        if (conn == null)
            return null;

        var requestId = Guid.NewGuid().ToString("N");
        var tcs = new TaskCompletionSource<UplinkDataResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Waiters are per connection, and the frame handler looks up the reply only in the
        // receiving connection's Pending map.
        conn.Pending[requestId] = tcs;
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new UplinkDataQuery
            {
                RequestId = requestId,
                ProjectId = FrameProject(conn, projectId),
                Entity = entity,
                Id = id,
            }, FrameJsonOptions);
            await SendAsync(conn, bytes);

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(QueryTimeout);
            var result = await tcs.Task.WaitAsync(timeoutCts.Token);
            return new UplinkQueryOutcome(result.Found, result.Data, result.Authority);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Uplink data_query failed entity={Entity} id={Id}", entity, id);
            return null;
        }
        finally
        {
            // Removes the waiter in every case. The connection teardown loop also cancels any
            // entries still present.
            conn.Pending.TryRemove(requestId, out _);
        }
    }

    public void SetDataUpdateHandler(Action<UplinkDataUpdate> handler)
    {
        _dataUpdateHandler = handler;
    }

    public void SetReconnectedHandler(Action handler)
    {
        _reconnected = handler;
    }

    /// <summary>
    /// Re-sends every recorded subscription through TrySubscribe, each routed by its own key. The
    /// reconnect handler runs only on a reconnect, and only after the subscriptions have been sent.
    /// An exception from the handler is logged and does not stop the connection.
    /// </summary>
    private void RestoreSubscriptions(bool reconnected)
    {
        foreach (var ((clientKey, entity), (projectId, keyPath, rowDeletes)) in _subscriptions)
            TrySubscribe(projectId, clientKey, entity, keyPath, rowDeletes);

        if (!reconnected)
            return;

        try
        {
            _reconnected?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Uplink reconnect handler threw.");
        }
    }

    /// <summary>
    /// Ignored outside platform-service mode or when either value is empty. A later call for the
    /// same client key overwrites the earlier project.
    /// </summary>
    public void RegisterRoomIdentity(string clientKey, string projectId)
    {
        if (!PlatformServiceMode || string.IsNullOrEmpty(clientKey) || string.IsNullOrEmpty(projectId))
            return;
        _clientKeyToProject[clientKey] = projectId;
    }

    /// <summary>
    /// Chooses the socket for a key. In platform-service mode the key is first mapped through the
    /// room registry, then looked up as a project, and falls back to the legacy socket. For
    /// example, key "room-a" registered to project "p1" uses the "p1" socket when it is open,
    /// otherwise the legacy socket. In the other modes the legacy entry is preferred over the
    /// dial-in one. The result is null unless the chosen socket is open.
    /// </summary>
    private Conn? Route(string? key)
    {
        Conn? conn;
        if (PlatformServiceMode)
        {
            if (!string.IsNullOrEmpty(key))
            {
                // An unregistered key is treated as the project id itself.
                var project = _clientKeyToProject.GetValueOrDefault(key, key);
                conn = _conns.GetValueOrDefault(project);
                if (conn != null && conn.Socket.State == WebSocketState.Open)
                    return conn;
            }
            conn = _conns.GetValueOrDefault(LegacyKey);
        }
        else
        {
            conn = _conns.GetValueOrDefault(LegacyKey) ?? _conns.GetValueOrDefault(DialInKey);
        }

        return conn != null && conn.Socket.State == WebSocketState.Open ? conn : null;
    }

    /// <summary>
    /// Publish frames carry only a group, so the client key is taken from the group name and used
    /// for routing. When no key can be extracted, the whole group is used.
    /// </summary>
    private Conn? RouteForPublish(string group)
    {
        if (!PlatformServiceMode)
            return Route(null);
        var clientKey = DisplayNames.ExtractClientKey(group) ?? group;
        return Route(clientKey);
    }

    /// <summary>
    /// A connection opened with a project always stamps its own project on outgoing frames.
    /// Project-less connections use the caller's value.
    /// </summary>
    private static string FrameProject(Conn conn, string passed) => conn.Project.Length > 0 ? conn.Project : passed;

    /// <summary>
    /// Checks the key first, so unauthenticated callers get 401 even for non-WebSocket requests. A
    /// non-WebSocket request then gets 426. Only after both checks does mode decide how the socket
    /// is accepted.
    /// </summary>
    public async Task HandleAsync(HttpContext ctx, CancellationToken hostStopping)
    {
        if (!AuthOk(ctx))
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsync("unauthorized");
            return;
        }

        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 426;
            await ctx.Response.WriteAsync("WebSocket required");
            return;
        }

        if (PlatformServiceMode)
            await HandlePlatformServiceAsync(ctx, hostStopping);
        else
            await HandleLegacyAsync(ctx, hostStopping);
    }

    /// <summary>
    /// Prefers the deployment token, but only when its deployment_id claim can be read. The
    /// instance id is then that deployment id and there is no executor override. Otherwise the
    /// first non-empty of three key variables is used with this process's generated id and the
    /// given slug. The result is null when nothing usable is set.
    /// </summary>
    private static DialInCredential? ResolveDialInCredential(string? executorSlug)
    {
        var deploymentToken = Environment.GetEnvironmentVariable("VELBETEC_DEPLOYMENT_TOKEN")?.Trim();
        if (!string.IsNullOrEmpty(deploymentToken))
        {
            var deploymentId = DeploymentTokenIdentity.ReadDeploymentIdClaim(deploymentToken);
            if (!string.IsNullOrEmpty(deploymentId))
                return new DialInCredential(deploymentToken, deploymentId, null);
        }

        var serverKey = (Environment.GetEnvironmentVariable("VELBETEC_SERVER_KEY")
            ?? Environment.GetEnvironmentVariable("PLATFORM_API_KEY")
            ?? Environment.GetEnvironmentVariable("PLATFORM_FUNCTION_TOKEN"))?.Trim();
        if (!string.IsNullOrEmpty(serverKey))
            return new DialInCredential(serverKey, DialInProcessInstanceId, executorSlug);

        return null;
    }

    /// <summary>
    /// Exponential backoff with ±20% jitter. Attempt 1 gives about 1 s (0.8–1.2 s), attempt 3 gives
    /// 4 s (3.2–4.8 s), and attempt 6 computes 32 s, clamps it to 30 s, then jitters it to 24–36 s.
    /// </summary>
    internal static TimeSpan DialInBackoffDelay(int attempt)
    {
        var seconds = Math.Min(
            DialInBackoffBase.TotalSeconds * Math.Pow(2, Math.Max(0, attempt - 1)),
            DialInBackoffMax.TotalSeconds);
        var jitter = 0.8 + Random.Shared.NextDouble() * 0.4;
        return TimeSpan.FromSeconds(seconds * jitter);
    }

    /// <summary>
    /// Returns immediately with a warning when no credential is found, so dial-in never starts and
    /// no reconnect is attempted.
    /// </summary>
    public async Task RunDialInClientAsync(Uri uplinkUri, string? executorSlug, CancellationToken hostStopping)
    {
        var credential = ResolveDialInCredential(executorSlug);
        if (credential is not { } resolved)
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VELBETEC_DEPLOYMENT_TOKEN")?.Trim()))
                _logger.LogWarning("Uplink dial-in: {DeploymentTokenEnv} is set but its deployment_id claim could not be read; the dial-in client will not start.", "VELBETEC_DEPLOYMENT_TOKEN");
            else
                _logger.LogWarning("Uplink dial-in: no {DeploymentTokenEnv} or VELBETEC_SERVER_KEY configured; the dial-in client will not start.", "VELBETEC_DEPLOYMENT_TOKEN");
            return;
        }

        InstanceId = resolved.InstanceId;
        await RunDialInLoopAsync(
            ct => RunDialInConnectionAsync(uplinkUri, resolved, ct),
            (delay, ct) => Task.Delay(delay, ct),
            hostStopping);
    }

    /// <summary>
    /// Repeats connectOnce until the host stops, sleeping between tries. A connection that
    /// completed its handshake resets the attempt count to 1, so the next wait is about one second.
    /// Consecutive failures keep raising the attempt number and so the backoff. Exceptions other
    /// than host cancellation are logged and retried.
    /// </summary>
    internal async Task RunDialInLoopAsync(Func<CancellationToken, Task<bool>> connectOnce, Func<TimeSpan, CancellationToken, Task> delay, CancellationToken hostStopping)
    {
        var attempt = 0;
        while (!hostStopping.IsCancellationRequested)
        {
            attempt++;
            try
            {
                // True means the handshake succeeded and the session later ended. False means the
                // ack never came.
                if (await connectOnce(hostStopping))
                    attempt = 1;
            }
            catch (OperationCanceledException) when (hostStopping.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Uplink dial-in connection attempt {Attempt} failed.", attempt);
            }

            if (hostStopping.IsCancellationRequested)
                return;

            try
            {
                // The delay function is injected so tests can skip real waiting.
                await delay(DialInBackoffDelay(attempt), hostStopping);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Owns one client socket for one attempt. The bearer goes into the Authorization header before
    /// connecting. The socket is closed and disposed however the handshake or session ends.
    /// </summary>
    private async Task<bool> RunDialInConnectionAsync(Uri uplinkUri, DialInCredential credential, CancellationToken hostStopping)
    {
        var socket = new ClientWebSocket();
        try
        {
            socket.Options.SetRequestHeader("Authorization", "Bearer " + credential.Bearer);
            await socket.ConnectAsync(uplinkUri, hostStopping);
            return await RunDialInHandshakeAsync(socket, credential, hostStopping);
        }
        finally
        {
            await TryCloseAsync(socket, WebSocketCloseStatus.NormalClosure, "dial-in loop ended");
            socket.Dispose();
        }
    }

    /// <summary>
    /// Runs one dial-in session in a fixed order. It sends the hello, waits up to ten seconds for
    /// the ack, and applies the ack's session token, room config, admission mode and authority
    /// context. Then it increments the generation, swaps the connection in, replays subscriptions,
    /// and runs the receive loop. Cleanup clears the session token, cancels pending queries and
    /// releases authority waiters. It returns true whenever the ack was valid, even if the session
    /// later failed.
    /// </summary>
    private async Task<bool> RunDialInHandshakeAsync(WebSocket socket, DialInCredential credential, CancellationToken hostStopping)
    {
        // No project on this connection, so FrameProject always uses the caller's project id on
        // dial-in frames.
        var conn = new Conn(socket, "", "");
        var hello = new UplinkDialInHello
        {
            ExecutorSlug = credential.ExecutorSlugOverride,
            InstanceId = credential.InstanceId,
            Capabilities = DialInCapabilities(),
        };
        // Sent before the connection is registered, so no other sender can use the socket until
        // the ack has been processed.
        await SendAsync(conn, JsonSerializer.SerializeToUtf8Bytes(hello, FrameJsonOptions));

        var ack = await ReadDialInAckAsync(socket, DialInAckTimeout, hostStopping);
        // An ack without a session token counts as no ack.
        if (ack == null || string.IsNullOrEmpty(ack.SessionToken))
        {
            _logger.LogWarning("Uplink dial-in: no valid hello_ack received; closing.");
            await TryCloseAsync(socket, WebSocketCloseStatus.ProtocolError, "no hello_ack");
            return false;
        }

        Platform.SetUplinkSessionToken(ack.SessionToken);
        if (ack.RoomConfig != null)
            Platform.PublishRoomConfigUpdate(ack.RoomConfig);
        IsAdmissionPush = ack.Admission == "push";
        // Parsed from the ack. A disabled context keeps data writes on the unconfirmed path.
        conn.Authority = UplinkAuthorityContext.Parse(ack.Authority, _authorityClock.GetUtcNow());
        if (conn.Authority is { Enabled: false, Reason: { } reason })
            _logger.LogInformation("Uplink dial-in: {Capability} not enabled ({Reason}); data writes are unconfirmed.", AuthorityCapability, reason);

        // Incremented before the swap so RestoreSubscriptions knows whether this is a reconnect.
        // Only the first handshake in the process sees 1.
        var generation = Interlocked.Increment(ref _dialInGeneration);
        SwapIn(DialInKey, conn);
        _logger.LogInformation("Uplink dial-in connected instance_id={InstanceId}.", credential.InstanceId);
        // Runs after SwapIn so the replayed subscribes can route to this socket.
        RestoreSubscriptions(generation > 1);

        try
        {
            await RunReceiveLoopAsync(conn, hostStopping);
        }
        catch (Exception ex) when (!hostStopping.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Uplink dial-in connection instance_id={InstanceId} ended with an error.", credential.InstanceId);
        }
        finally
        {
            // Removes the entry only if it still holds this connection, so a newer swapped-in
            // connection is left in place.
            _conns.TryRemove(new KeyValuePair<string, Conn>(DialInKey, conn));
            Platform.SetUplinkSessionToken(null);
            // Wakes any data queries still waiting on this socket with cancellation instead of
            // letting them wait out their timeout.
            foreach (var requestId in conn.Pending.Keys)
            {
                if (conn.Pending.TryRemove(requestId, out var pending))
                    pending.TrySetCanceled();
            }
            ReleaseAuthorityWaiters();
        }

        return true;
    }

    internal Task<bool> RunDialInHandshakeForTestingAsync(WebSocket socket, string instanceId, string? executorSlug = null, CancellationToken ct = default) =>
        RunDialInHandshakeAsync(socket, new DialInCredential("test-bearer", instanceId, executorSlug), ct);

    internal static DialInCredential? ResolveDialInCredentialForTesting(string? executorSlug) =>
        ResolveDialInCredential(executorSlug);

    /// <summary>
    /// Reads exactly one message within the deadline and accepts it only as an uplink_hello_ack. A
    /// close frame, a message over 1 MiB, malformed JSON or another type all give null. When the
    /// deadline passes, ReceiveAsync throws OperationCanceledException, which this method does not
    /// catch.
    /// </summary>
    private async Task<UplinkDialInHelloAck?> ReadDialInAckAsync(WebSocket socket, TimeSpan deadline, CancellationToken ct)
    {
        using var deadlineCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadlineCts.CancelAfter(deadline);
        var rentBuffer = ArrayPool<byte>.Shared.Rent(16 * 1024);
        try
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(rentBuffer), deadlineCts.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;
                ms.Write(rentBuffer, 0, result.Count);
                // Checked after each fragment, so a message is refused once its accumulated size
                // passes 1 MiB.
                if (ms.Length > DialInMaxFrameBytes)
                    return null;
            } while (!result.EndOfMessage);

            var bytes = ms.ToArray();
            TraceFrame(UplinkTraceRx, bytes);
            using var doc = JsonDocument.Parse(bytes);
            if (!doc.RootElement.TryGetProperty("type", out var type)
                || type.ValueKind != JsonValueKind.String
                || type.GetString() != "uplink_hello_ack")
                return null;

            return JsonSerializer.Deserialize<UplinkDialInHelloAck>(doc.RootElement, FrameJsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
        finally
        {
            // The rented buffer is returned on every exit path.
            ArrayPool<byte>.Shared.Return(rentBuffer);
        }
    }

    /// <summary>
    /// Serves a monolith socket with no project. It is swapped in under the legacy key before the
    /// hello, so a previous legacy socket is superseded first.
    /// </summary>
    private async Task HandleLegacyAsync(HttpContext ctx, CancellationToken hostStopping)
    {
        var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var conn = new Conn(socket, "", "");
        SwapIn(LegacyKey, conn);
        _logger.LogInformation("Uplink open from monolith (legacy).");
        // Protocol 2 advertises rpc_batch support.
        await SendHelloAsync(conn, new UplinkHello { Protocol = 2, Features = new[] { "rpc_batch" } });
        await RunConnectionAsync(LegacyKey, conn, hostStopping);
    }

    /// <summary>
    /// Reads project and env from the query string before accepting. The connection's own project
    /// decides its map key, so a project-less fallback is keyed as legacy.
    /// </summary>
    private async Task HandlePlatformServiceAsync(HttpContext ctx, CancellationToken hostStopping)
    {
        var project = ctx.Request.Query["project"].ToString();
        var env = ctx.Request.Query["env"].ToString();
        var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var conn = await OpenInboundAsync(socket, project, env, hostStopping);
        var key = conn.Project.Length > 0 ? conn.Project : LegacyKey;
        await RunConnectionAsync(key, conn, hostStopping);
    }

    /// <summary>
    /// When project or env is missing, the socket is served exactly like a legacy connection, with
    /// no token and no refresh loop.
    /// </summary>
    private async Task<Conn> OpenInboundAsync(WebSocket socket, string project, string env, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(project) || string.IsNullOrEmpty(env))
        {
            _logger.LogWarning("Platform-service uplink dialed without project/env; serving as a legacy single socket (pre-cutover / rollback).");
            var legacy = new Conn(socket, "", "");
            SwapIn(LegacyKey, legacy);
            await SendHelloAsync(legacy, new UplinkHello { Protocol = 2, Features = new[] { "rpc_batch" } });
            return legacy;
        }

        return await EstablishPlatformServiceConnAsync(socket, project, project, env, ct);
    }

    /// <summary>
    /// Registers the connection before minting, so a slow mint does not delay superseding the stale
    /// socket for the same key. A failed mint is logged, and the hello is still sent, without
    /// Authorization.
    /// </summary>
    private async Task<Conn> EstablishPlatformServiceConnAsync(WebSocket socket, string routeKey, string project, string env, CancellationToken ct)
    {
        var conn = new Conn(socket, project, env);
        SwapIn(routeKey, conn);

        // The null-forgiving operator relies on callers running only in platform-service mode,
        // where the minter is set.
        var token = await _mintClient!.MintAsync(project, env, ct);
        if (token == null)
            _logger.LogError("Platform-service uplink: token mint FAILED for project={Project} env={Env}; the monolith will reject this connection's data writes.", project, env);

        _logger.LogInformation("Uplink open from monolith (platform-service) service={Service} project={Project} env={Env} minted={Minted}.", _serviceId, project, env, token != null);
        await SendHelloAsync(conn, new UplinkHello
        {
            Protocol = 2,
            Features = new[] { "rpc_batch", "multi_project_uplink" },
            Authorization = token == null ? null : "Bearer " + token.Token,
            Service = _serviceId,
        });
        return conn;
    }

    /// <summary>
    /// Replaces the connection under a key. A different previous connection is flagged as
    /// superseded and closed without awaiting, so its receive loop ends on its own. Buffered log
    /// lines go to the new connection only if its socket is already open.
    /// </summary>
    private void SwapIn(string key, Conn conn)
    {
        // Re-registering the same instance does not close it.
        if (_conns.TryGetValue(key, out var previous) && !ReferenceEquals(previous, conn))
        {
            previous.SupersededBySwapIn = true;
            _ = TryCloseAsync(previous.Socket, WebSocketCloseStatus.NormalClosure, "superseded");
        }

        _conns[key] = conn;
        if (conn.Socket.State == WebSocketState.Open)
            FlushBufferedLogs(conn);
    }

    /// <summary>
    /// Hello failures are logged at Debug and not rethrown. The receive loop then detects the dead
    /// socket.
    /// </summary>
    private async Task SendHelloAsync(Conn conn, UplinkHello hello)
    {
        try
        {
            await SendAsync(conn, JsonSerializer.SerializeToUtf8Bytes(hello, FrameJsonOptions));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Uplink hello send failed.");
        }
    }

    /// <summary>
    /// Re-mints and re-sends the hello every 45 minutes while the socket is open. The loop ends
    /// quietly on cancellation or a closed socket. Any other exception is logged as a warning and
    /// stops the loop.
    /// </summary>
    private async Task RunTokenRefreshLoopAsync(Conn conn, CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TokenRefreshInterval);
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (conn.Socket.State != WebSocketState.Open)
                    return;
                await RefreshTokenOnceAsync(conn, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Uplink token refresh loop crashed project={Project}.", conn.Project);
        }
    }

    /// <summary>
    /// Returns false and leaves the current token in place when minting fails. Otherwise it sends a
    /// new hello with the new bearer.
    /// </summary>
    private async Task<bool> RefreshTokenOnceAsync(Conn conn, CancellationToken ct)
    {
        var token = await _mintClient!.MintAsync(conn.Project, conn.Env, ct);
        if (token == null)
        {
            _logger.LogWarning("Uplink token refresh: mint failed project={Project} env={Env}; keeping the current token.", conn.Project, conn.Env);
            return false;
        }

        await SendHelloAsync(conn, new UplinkHello
        {
            Protocol = 2,
            Features = new[] { "rpc_batch", "multi_project_uplink" },
            Authorization = "Bearer " + token.Token,
            Service = _serviceId,
        });
        _logger.LogInformation("Uplink token refreshed project={Project} env={Env}.", conn.Project, conn.Env);
        return true;
    }

    /// <summary>
    /// Runs one inbound connection to its end. Subscriptions are replayed before receiving begins,
    /// and the token refresh loop runs only for project connections. Teardown order matters: the
    /// refresh loop is cancelled and awaited first, then the map entry is removed only if it still
    /// holds this connection. After that the socket is closed and every pending data query is
    /// cancelled.
    /// </summary>
    private async Task RunConnectionAsync(string key, Conn conn, CancellationToken hostStopping)
    {
        RestoreSubscriptions(Interlocked.Increment(ref _inboundGeneration) > 1);
        using var connCts = CancellationTokenSource.CreateLinkedTokenSource(hostStopping);
        // Cancelled in the finally block independently of host shutdown, so the refresh loop stops
        // when this socket's receive loop ends.
        Task? refresh = conn.Project.Length > 0 ? RunTokenRefreshLoopAsync(conn, connCts.Token) : null;
        try
        {
            try
            {
                await RunReceiveLoopAsync(conn, hostStopping);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Uplink receive loop exited with error.");
            }
        }
        finally
        {
            connCts.Cancel();
            if (refresh != null)
            {
                try
                {
                    // Any exception from the refresh loop during teardown is discarded so cleanup
                    // continues.
                    await refresh;
                }
                catch
                {
                }
            }

            _conns.TryRemove(new KeyValuePair<string, Conn>(key, conn));
            await TryCloseAsync(conn.Socket, WebSocketCloseStatus.NormalClosure, "loop ended");
            foreach (var requestId in conn.Pending.Keys)
            {
                if (conn.Pending.TryRemove(requestId, out var pending))
                    pending.TrySetCanceled();
            }
            _logger.LogInformation("Uplink closed. key={Key} supersededBySwapIn={Superseded}", key, conn.SupersededBySwapIn);
        }
    }

    private bool AuthOk(HttpContext ctx) => PlatformEdgeKey.Matches(ctx, _expectedKey);

    /// <summary>
    /// Reassembles fragmented messages into whole frames and hands each one to HandleFrameAsync
    /// without awaiting, so separate frames can be processed concurrently. It stops on a close
    /// frame, a frame over 1 MiB (after closing with MessageTooBig), host cancellation, or a
    /// WebSocket error, which is logged with the close details.
    /// </summary>
    private async Task RunReceiveLoopAsync(Conn conn, CancellationToken hostStopping)
    {
        var socket = conn.Socket;
        var rentBuffer = ArrayPool<byte>.Shared.Rent(8192);
        try
        {
            while (!hostStopping.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                // A fresh stream per message keeps fragments of different messages apart.
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(rentBuffer), hostStopping);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.LogInformation(
                            "Uplink receive loop ending: remote sent Close frame. CloseStatus={Status} CloseDesc={Desc} supersededBySwapIn={Superseded}",
                            result.CloseStatus?.ToString() ?? "(none)",
                            result.CloseStatusDescription ?? "(none)",
                            conn.SupersededBySwapIn);
                        return;
                    }

                    ms.Write(rentBuffer, 0, result.Count);
                    if (ms.Length > DialInMaxFrameBytes)
                    {
                        _logger.LogWarning("Uplink frame exceeded {Max} bytes -- closing connection.", DialInMaxFrameBytes);
                        await TryCloseAsync(socket, WebSocketCloseStatus.MessageTooBig, "frame too large");
                        return;
                    }
                } while (!result.EndOfMessage);

                var bytes = ms.ToArray();
                RecordRx(bytes.Length);
                // Not awaited, so the next message can be received while earlier ones are still
                // being dispatched.
                _ = HandleFrameAsync(conn, bytes, hostStopping);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException ex)
        {
            _logger.LogInformation(
                "Uplink receive loop ending: WSErrorCode={ErrorCode} CloseStatus={Status} CloseDesc={Desc} supersededBySwapIn={Superseded} Inner={Inner}",
                ex.WebSocketErrorCode,
                socket.CloseStatus?.ToString() ?? "(none)",
                socket.CloseStatusDescription ?? "(none)",
                conn.SupersededBySwapIn,
                ex.InnerException?.Message ?? "(none)");
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rentBuffer);
        }
    }

    /// <summary>
    /// Parses the frame and dispatches on its "type" string. A frame with no string type is
    /// ignored. JSON errors are logged as warnings, and any other exception, including a failed
    /// rpc_result send, is logged as an error and not rethrown.
    /// </summary>
    private async Task HandleFrameAsync(Conn conn, byte[] bytes, CancellationToken ct)
    {
        TraceFrame(UplinkTraceRx, bytes);
        try
        {
            var parseTs = PerfCpuProbe.Begin();
            using var doc = JsonDocument.Parse(bytes);
            if (!doc.RootElement.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
            {
                PerfCpuProbe.End(0, parseTs);
                return;
            }

            var type = typeElement.GetString();
            switch (type)
            {
                case "rpc_call":
                {
                    var call = JsonSerializer.Deserialize<UplinkRpcCall>(doc.RootElement, FrameJsonOptions);
                    PerfCpuProbe.End(0, parseTs);
                    if (call == null)
                        return;
                    var execTs = PerfCpuProbe.Begin();
                    var result = await _rpcDispatch(call, ct);
                    PerfCpuProbe.End(1, execTs);
                    // A one-way call is executed but gets no result frame.
                    if (call.OneWay)
                        return;
                    var serializeTs = PerfCpuProbe.Begin();
                    var resultBytes = JsonSerializer.SerializeToUtf8Bytes(result, FrameJsonOptions);
                    PerfCpuProbe.End(2, serializeTs);
                    await SendRpcResultAsync(conn, resultBytes, call.MethodName);
                    return;
                }
                case "rpc_batch":
                {
                    var batch = JsonSerializer.Deserialize<UplinkRpcBatch>(doc.RootElement, FrameJsonOptions);
                    PerfCpuProbe.End(0, parseTs);
                    if (batch == null)
                        return;
                    // Calls are awaited one by one, so results go back in the same order as the
                    // calls. A failed result send rethrows and abandons the remaining calls in the
                    // batch.
                    foreach (var call in batch.Calls)
                    {
                        var execTs = PerfCpuProbe.Begin();
                        var result = await _rpcDispatch(call, ct);
                        PerfCpuProbe.End(1, execTs);
                        if (call.OneWay)
                            continue;
                        var serializeTs = PerfCpuProbe.Begin();
                        var resultBytes = JsonSerializer.SerializeToUtf8Bytes(result, FrameJsonOptions);
                        PerfCpuProbe.End(2, serializeTs);
                        await SendRpcResultAsync(conn, resultBytes, call.MethodName);
                    }
                    return;
                }
                case "ping":
                {
                    var pong = JsonSerializer.SerializeToUtf8Bytes(new { type = "pong" }, FrameJsonOptions);
                    PerfCpuProbe.End(0, parseTs);
                    await SendAsync(conn, pong);
                    return;
                }
                case "session_token":
                {
                    var frame = JsonSerializer.Deserialize<UplinkSessionTokenFrame>(doc.RootElement, FrameJsonOptions);
                    PerfCpuProbe.End(0, parseTs);
                    if (frame == null || string.IsNullOrEmpty(frame.SessionToken))
                        return;
                    // Replaces the session token taken from the ack. An empty token is ignored.
                    Platform.SetUplinkSessionToken(frame.SessionToken);
                    return;
                }
                case "data_update":
                {
                    var update = JsonSerializer.Deserialize<UplinkDataUpdate>(doc.RootElement, FrameJsonOptions);
                    var handler = _dataUpdateHandler;
                    if (update == null || handler == null)
                    {
                        PerfCpuProbe.End(0, parseTs);
                        return;
                    }
                    try
                    {
                        handler(update);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Uplink data_update handler threw.");
                    }
                    PerfCpuProbe.End(0, parseTs);
                    return;
                }
                case "data_result":
                {
                    var result = JsonSerializer.Deserialize<UplinkDataResult>(doc.RootElement, FrameJsonOptions);
                    if (result == null)
                    {
                        PerfCpuProbe.End(0, parseTs);
                        return;
                    }
                    // Matched only against this connection's waiters. A late result for a request
                    // that already timed out is dropped.
                    if (conn.Pending.TryRemove(result.RequestId, out var waiter))
                        waiter.TrySetResult(result);
                    PerfCpuProbe.End(0, parseTs);
                    return;
                }
                case "data_write_result":
                case "authority_context":
                    // Both reply kinds share the authority waiter table and are matched by
                    // request_id.
                    CompleteAuthorityReply(doc.RootElement);
                    PerfCpuProbe.End(0, parseTs);
                    return;
                case "ticket_offer":
                {
                    var offer = JsonSerializer.Deserialize<UplinkTicketOffer>(doc.RootElement, FrameJsonOptions);
                    PerfCpuProbe.End(0, parseTs);
                    if (offer == null)
                        return;
                    await HandleTicketOfferAsync(conn, offer, ct);
                    return;
                }
                case RoomCreateCapability:
                {
                    var request = JsonSerializer.Deserialize<UplinkRoomCreate>(doc.RootElement, FrameJsonOptions);
                    PerfCpuProbe.End(0, parseTs);
                    if (request == null)
                        return;
                    await HandleRoomCreateAsync(conn, request, ct);
                    return;
                }
                case ParticipantRemoveCapability:
                case RoomCloseCapability:
                {
                    var action = JsonSerializer.Deserialize<UplinkOperatorRoomAction>(doc.RootElement, FrameJsonOptions);
                    PerfCpuProbe.End(0, parseTs);
                    if (action == null)
                        return;
                    // The reply type is picked from the request type, so each operator action
                    // answers with its own result frame.
                    await HandleOperatorRoomActionAsync(conn, action, type == ParticipantRemoveCapability ? "participant_remove_result" : "room_close_result");
                    return;
                }
                case "join_ack":
                {
                    var ack = JsonSerializer.Deserialize<UplinkJoinAck>(doc.RootElement, FrameJsonOptions);
                    PerfCpuProbe.End(0, parseTs);
                    // An ack whose reservation token has no waiter, for example because the wait
                    // timed out, is dropped.
                    if (ack == null || !conn.PendingJoinAcks.TryRemove(ack.ReservationToken, out var waiter))
                        return;
                    waiter.TrySetResult(ack);
                    return;
                }
                case "launch_ended":
                    PerfCpuProbe.End(0, parseTs);
                    Platform.RaiseLaunchEnded(UplinkAuthorityContext.Text(doc.RootElement, "reason") ?? "");
                    return;
                default:
                    _logger.LogDebug("Uplink received unknown frame type: {Type}", type);
                    PerfCpuProbe.End(0, parseTs);
                    return;
            }
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Uplink received malformed frame.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Uplink frame handler threw.");
        }
    }

    /// <summary>
    /// Decides a ticket offer and answers with ticket_result. The decision comes from the callback,
    /// or is yes when no callback is set. A throwing callback means refusal. An accepted offer is
    /// stored in the admission table for expires_in seconds before the reply is sent, so the entry
    /// exists by the time the platform acts on the acceptance.
    /// </summary>
    private async Task HandleTicketOfferAsync(Conn conn, UplinkTicketOffer offer, CancellationToken ct)
    {
        bool accepted;
        try
        {
            accepted = _onTicketOffer == null || await _onTicketOffer(offer.RoomName, offer.PlayerId, offer.Params, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "OnTicketOfferAsync threw for room={Room} player={Player}; refusing.", offer.RoomName, offer.PlayerId);
            accepted = false;
        }

        if (accepted)
            PushAdmissionTable.Store(offer.ReservationToken, offer.RoomName, offer.PlayerId, TimeSpan.FromSeconds(offer.ExpiresIn));

        var result = new UplinkTicketResult
        {
            ReservationToken = offer.ReservationToken,
            Ok = accepted,
            Reason = accepted ? null : "room_refused",
        };
        try
        {
            await SendAsync(conn, JsonSerializer.SerializeToUtf8Bytes(result, FrameJsonOptions));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "ticket_result send failed token={Token}.", offer.ReservationToken);
        }
    }

    /// <summary>
    /// Sends a join presence frame and waits for the join_ack carrying the same reservation token.
    /// It returns null when no socket is open, the send fails, or the timeout or caller token
    /// fires. The waiter is removed in each of those cases.
    /// </summary>
    public async Task<UplinkJoinAck?> SendJoinAndAwaitAckAsync(string? routeKey, string roomName, long seq, string playerId, string reservationToken, TimeSpan timeout, CancellationToken ct)
    {
        var conn = Route(routeKey);
        if (conn == null)
            return null;

        var tcs = new TaskCompletionSource<UplinkJoinAck>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending so an immediate ack finds its waiter. A second join with the
        // same token replaces the earlier waiter.
        conn.PendingJoinAcks[reservationToken] = tcs;
        var join = new UplinkRoomPresence
        {
            RoomName = roomName,
            Seq = seq,
            Event = "join",
            PlayerId = playerId,
            ReservationToken = reservationToken,
        };
        try
        {
            await SendAsync(conn, JsonSerializer.SerializeToUtf8Bytes(join, FrameJsonOptions));
        }
        catch (Exception ex)
        {
            conn.PendingJoinAcks.TryRemove(reservationToken, out _);
            _logger.LogDebug(ex, "room_presence join send failed token={Token}.", reservationToken);
            return null;
        }

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            return await tcs.Task.WaitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            conn.PendingJoinAcks.TryRemove(reservationToken, out _);
            return null;
        }
    }

    /// <summary>
    /// Sent on the default route, with no per-room routing. It returns false when no socket is
    /// open.
    /// </summary>
    public bool TrySendTicketRelease(string reservationToken, string reason, string? detail = null)
    {
        var conn = Route(null);
        if (conn == null)
            return false;

        var release = new UplinkTicketRelease { ReservationToken = reservationToken, Reason = reason, Detail = detail };
        _ = SendFireAndForgetAsync(conn, JsonSerializer.SerializeToUtf8Bytes(release, FrameJsonOptions));
        return true;
    }

    /// <summary>
    /// Wraps the socket in a fresh project-less connection, so its pending maps start empty.
    /// </summary>
    internal Task HandleFrameForTestingAsync(WebSocket socket, byte[] bytes, CancellationToken ct = default) =>
        HandleFrameAsync(new Conn(socket, "", ""), bytes, ct);

    internal async Task EstablishPlatformServiceConnForTestingAsync(WebSocket socket, string project, string env, string? clientKey, CancellationToken ct = default)
    {
        await EstablishPlatformServiceConnAsync(socket, project, project, env, ct);
        if (!string.IsNullOrEmpty(clientKey))
            RegisterRoomIdentity(clientKey, project);
    }

    internal void RegisterConnForTesting(string routeKey, WebSocket socket)
    {
        SwapIn(routeKey, new Conn(socket, "", ""));
    }

    internal void RegisterConnForTesting(string routeKey, WebSocket socket, UplinkAuthorityContext? authority)
    {
        var conn = new Conn(socket, "", "") { Authority = authority };
        SwapIn(routeKey, conn);
    }

    internal void SetAuthorityForTesting(string routeKey, UplinkAuthorityContext? authority)
    {
        if (_conns.TryGetValue(routeKey, out var conn))
            conn.Authority = authority;
    }

    internal Task<bool> RefreshTokenForTestingAsync(string project, CancellationToken ct = default)
    {
        if (!_conns.TryGetValue(project, out var conn))
            return Task.FromResult(false);
        return RefreshTokenOnceAsync(conn, ct);
    }

    internal Task OpenInboundForTestingAsync(WebSocket socket, string project, string env, CancellationToken ct = default) =>
        OpenInboundAsync(socket, project, env, ct);

    /// <summary>
    /// Sends one text frame under the connection's send lock so concurrent senders never interleave
    /// frames. It throws InvalidOperationException when the socket is not open. Send failures are
    /// counted and rethrown. The send itself cannot be cancelled, so a stalled send holds the lock.
    /// Lock wait and send time feed the periodic transmit report.
    /// </summary>
    private async Task SendAsync(Conn conn, byte[] bytes)
    {
        var socket = conn.Socket;
        var sw = Stopwatch.StartNew();
        await conn.SendLock.WaitAsync();
        // Lock wait is measured separately from send time, so contention shows up as its own
        // figure.
        var lockWaitMs = sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        try
        {
            if (socket.State != WebSocketState.Open)
            {
                UplinkEgressDiag.CountSkippedSocketNotOpen();
                throw new InvalidOperationException($"uplink socket is {socket.State}, cannot send");
            }

            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            TraceFrame(UplinkTraceTx, bytes);
        }
        catch
        {
            UplinkEgressDiag.CountSendFailed();
            throw;
        }
        finally
        {
            conn.SendLock.Release();
        }

        PerfCpuProbe.AddMs(5, lockWaitMs + sw.Elapsed.TotalMilliseconds);
        RecordTx(lockWaitMs, sw.Elapsed.TotalMilliseconds, bytes.Length);
    }

    /// <summary>
    /// Accumulates per-frame totals. Once more than a second has passed since the last report, the
    /// one caller that wins the compare-exchange swaps the totals to zero and logs averages. For
    /// example, 50 frames with 25,000 µs of lock wait report a lock-wait average of 0.5 ms. Bytes
    /// are reported as whole KiB.
    /// </summary>
    private void RecordTx(double lockWaitMs, double sendMs, int bytes)
    {
        Interlocked.Increment(ref _txCount);
        Interlocked.Add(ref _txLockUs, (long)(lockWaitMs * 1000));
        Interlocked.Add(ref _txSendUs, (long)(sendMs * 1000));
        Interlocked.Add(ref _txBytes, bytes);
        InterlockedMaxTx(ref _txLockMaxUs, (long)(lockWaitMs * 1000));
        InterlockedMaxTx(ref _txSendMaxUs, (long)(sendMs * 1000));

        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref _txLastLogTicks);
        if (now - last <= TimeSpan.TicksPerSecond)
            return;
        if (Interlocked.CompareExchange(ref _txLastLogTicks, now, last) != last)
            return;

        var count = Interlocked.Exchange(ref _txCount, 0);
        var lockUs = Interlocked.Exchange(ref _txLockUs, 0);
        var lockMaxUs = Interlocked.Exchange(ref _txLockMaxUs, 0);
        var sendUs = Interlocked.Exchange(ref _txSendUs, 0);
        var sendMaxUs = Interlocked.Exchange(ref _txSendMaxUs, 0);
        var totalBytes = Interlocked.Exchange(ref _txBytes, 0);
        if (count <= 0)
            return;

        _logger.LogInformation(
            "[PERF-UPLINK-TX] frames/s={N} lockWait avg/max={La:F1}/{Lm:F1}ms send avg/max={Sa:F1}/{Sm:F1}ms KiB/s={KiB}",
            count, lockUs / 1000.0 / count, lockMaxUs / 1000.0, sendUs / 1000.0 / count, sendMaxUs / 1000.0, totalBytes / 1024);
    }

    /// <summary>
    /// Raises target to val only if val is larger. The compare-exchange loop retries when another
    /// thread changed the value between the read and the write.
    /// </summary>
    private static void InterlockedMaxTx(ref long target, long val)
    {
        long current;
        do
        {
            current = Interlocked.Read(ref target);
            if (val <= current)
                return;
        } while (Interlocked.CompareExchange(ref target, val, current) != current);
    }

    /// <summary>
    /// Same once-per-second reporting scheme as RecordTx, for frame count and bytes only.
    /// </summary>
    private void RecordRx(int bytes)
    {
        Interlocked.Increment(ref _rxCount);
        Interlocked.Add(ref _rxBytes, bytes);

        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref _rxLastLogTicks);
        if (now - last <= TimeSpan.TicksPerSecond)
            return;
        if (Interlocked.CompareExchange(ref _rxLastLogTicks, now, last) != last)
            return;

        var count = Interlocked.Exchange(ref _rxCount, 0);
        var totalBytes = Interlocked.Exchange(ref _rxBytes, 0);
        if (count <= 0)
            return;

        _logger.LogInformation("[PERF-UPLINK-RX] frames/s={N} KiB/s={KiB}", count, totalBytes / 1024);
    }

    /// <summary>
    /// Used where a lost frame is acceptable. Send errors are logged at Debug and never reach the
    /// caller.
    /// </summary>
    private async Task SendFireAndForgetAsync(Conn conn, byte[] bytes)
    {
        try
        {
            await SendAsync(conn, bytes);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Uplink publish send dropped.");
        }
    }

    /// <summary>
    /// When a result cannot be delivered, the socket is aborted so the platform fails its pending
    /// calls at once. The exception is then rethrown to the frame handler, which logs it.
    /// </summary>
    private async Task SendRpcResultAsync(Conn conn, byte[] bytes, string methodName)
    {
        try
        {
            await SendAsync(conn, bytes);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Uplink could not deliver rpc_result for method={Method}; aborting the uplink so the platform fails its pending calls now instead of waiting out the rpc timeout.", methodName);
            try
            {
                conn.Socket.Abort();
            }
            catch
            {
            }
            throw;
        }
    }

    /// <summary>
    /// Closes only an open socket and swallows all errors, so it can be called on already closed or
    /// aborted sockets.
    /// </summary>
    private static async Task TryCloseAsync(WebSocket socket, WebSocketCloseStatus status, string reason)
    {
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.CloseAsync(status, reason, CancellationToken.None);
        }
        catch
        {
        }
    }

    internal static void SetRoomCreateTimeoutForTesting(TimeSpan timeout)
    {
        _roomCreateTimeout = timeout;
    }

    internal static void ResetRoomCreateTimeoutForTesting()
    {
        _roomCreateTimeout = DefaultRoomCreateTimeout;
    }

    /// <summary>
    /// Builds a launch only when both the deployment id and the token are non-empty. A blank image
    /// reference becomes null.
    /// </summary>
    internal static RoomLaunch? LaunchOf(UplinkRoomLaunch? wire)
    {
        if (wire is not { DeploymentId: { Length: > 0 } deploymentId, DeploymentToken: { Length: > 0 } deploymentToken })
            return null;
        return new RoomLaunch(deploymentId, deploymentToken, string.IsNullOrWhiteSpace(wire.ImageRef) ? null : wire.ImageRef);
    }

    /// <summary>
    /// Four capabilities are always advertised. Room creation, process launch and the two operator
    /// actions are added only when the platform has the matching handler. Extra capabilities are
    /// appended in their given order with duplicates skipped.
    /// </summary>
    internal static IReadOnlyList<string> DialInCapabilities()
    {
        var capabilities = new List<string> { "rpc", "admission_push", DeleteWhereCapability, AuthorityCapability };
        if (Platform.HasRoomCreator)
            capabilities.Add(RoomCreateCapability);
        if (Platform.HasProcessLauncher)
            capabilities.Add(ProcessLaunchCapability);
        if (Platform.HasRoomOperator)
        {
            capabilities.Add(ParticipantRemoveCapability);
            capabilities.Add(RoomCloseCapability);
        }
        foreach (var capability in Platform.ExtraUplinkCapabilities)
        {
            if (!capabilities.Contains(capability))
                capabilities.Add(capability);
        }
        return capabilities;
    }

    /// <summary>
    /// Runs a participant removal or room close and answers with the given result type. A request
    /// missing request_id or room_name is dropped without a reply. A participant removal with no
    /// player id answers not ok. A false result or an exception both give reason
    /// operator_action_failed.
    /// </summary>
    private async Task HandleOperatorRoomActionAsync(Conn conn, UplinkOperatorRoomAction action, string resultType)
    {
        var roomName = action.RoomName?.Trim();
        if (string.IsNullOrEmpty(action.RequestId) || string.IsNullOrEmpty(roomName))
        {
            _logger.LogWarning("Uplink {Type} carried no request_id or room_name; dropped.", action.Type);
            return;
        }

        bool ok;
        string? reason = null;
        try
        {
            ok = resultType == "participant_remove_result"
                ? !string.IsNullOrEmpty(action.PlayerId) && Platform.RemoveParticipantFromRoom(roomName, action.PlayerId)
                : Platform.CloseRoomByOperator(roomName);
            if (!ok)
                reason = "operator_action_failed";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Uplink {Type} for room {Room} threw; answering not ok.", action.Type, roomName);
            ok = false;
            reason = "operator_action_failed";
        }

        var result = new UplinkOperatorRoomActionResult
        {
            Type = resultType,
            RequestId = action.RequestId,
            Ok = ok,
            Reason = reason,
        };
        try
        {
            await SendAsync(conn, JsonSerializer.SerializeToUtf8Bytes(result, FrameJsonOptions));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "{Type} send failed room={Room}.", resultType, roomName);
        }
    }

    /// <summary>
    /// Creates a requested room within one timeout measured from receipt, five seconds by default.
    /// A shutting-down host answers instance_draining. When the bound expires mid-call, nothing is
    /// sent. A create that finished but whose total time, including a create that returned just
    /// past the bound, exceeds the timeout is also dropped. Exceptions answer room_create_failed
    /// with the exception type. A successful outcome's follow-up work runs only after the answer is
    /// sent.
    /// </summary>
    private async Task HandleRoomCreateAsync(Conn conn, UplinkRoomCreate request, CancellationToken hostStopping)
    {
        var receivedAt = Stopwatch.GetTimestamp();
        var roomName = request.RoomName?.Trim();
        if (string.IsNullOrEmpty(roomName) || roomName.Length > MaxRequestedRoomNameLength)
        {
            _logger.LogWarning("Uplink room_create carried no usable room_name (length {Length}); dropped.", roomName?.Length ?? 0);
            return;
        }

        RoomCreateOutcome outcome;
        if (hostStopping.IsCancellationRequested)
        {
            outcome = RoomCreateOutcome.Refused("instance_draining", "process stopping");
        }
        else
        {
            using var bound = CancellationTokenSource.CreateLinkedTokenSource(hostStopping);
            bound.CancelAfter(_roomCreateTimeout);
            try
            {
                var launch = LaunchOf(request.Launch);
                // WaitAsync enforces the bound even if the create call ignores its token.
                outcome = await Platform.TryCreateRoomAsync(roomName, request.Attributes, launch, bound.Token).WaitAsync(bound.Token);
            }
            catch (OperationCanceledException) when (hostStopping.IsCancellationRequested)
            {
                outcome = RoomCreateOutcome.Refused("instance_draining", "process stopping");
            }
            catch (OperationCanceledException) when (bound.IsCancellationRequested)
            {
                _logger.LogWarning("room_create for {Room} did not complete within {Bound}; no answer sent.", roomName, _roomCreateTimeout);
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Room creation for {Room} threw; refusing.", roomName);
                outcome = RoomCreateOutcome.Refused("room_create_failed", ex.GetType().Name);
            }
        }

        // Elapsed time counts from receipt, so a result that arrives just after the bound is not
        // answered late.
        if (Stopwatch.GetElapsedTime(receivedAt) > _roomCreateTimeout)
        {
            _logger.LogWarning("room_create for {Room} was answered after {Bound}; the late answer is dropped.", roomName, _roomCreateTimeout);
            return;
        }

        var result = new UplinkRoomCreateResult
        {
            RoomName = roomName,
            Ok = outcome.Ok,
            Reason = outcome.Ok ? null : outcome.Reason,
            Detail = outcome.Ok ? null : outcome.Detail,
        };
        try
        {
            await SendAsync(conn, JsonSerializer.SerializeToUtf8Bytes(result, FrameJsonOptions));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "room_create_result send failed room={Room}.", roomName);
        }

        // Runs without awaiting, after the reply, and only for successful creations. Its failures
        // are only logged.
        if (outcome.Ok && outcome.AfterAnswer is { } afterAnswer)
            _ = RunAfterAnswerAsync(afterAnswer, roomName);
    }

    private async Task RunAfterAnswerAsync(Func<Task> afterAnswer, string roomName)
    {
        try
        {
            await afterAnswer();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Post-answer registration for requested room {Room} threw.", roomName);
        }
    }

    /// <summary>
    /// The dial-in identity: the bearer it dials with, its instance id (the deployment id, or this process's
    /// own id), and an optional executor slug override.
    /// </summary>
    internal readonly record struct DialInCredential(string Bearer, string InstanceId, string? ExecutorSlugOverride);

    /// <summary>One live uplink socket and its per-connection state.</summary>
    private sealed class Conn
    {
        /// <summary>Set when a newer connection under the same key displaces this one.</summary>
        public bool SupersededBySwapIn;

        /// <summary>
        /// The state authority's <c>authoritative_state_v1</c> context, carried onto every <c>data_write</c>.
        /// Null or disabled keeps the fire-and-forget write.
        /// </summary>
        public volatile UplinkAuthorityContext? Authority;

        /// <summary>
        /// The send lock starts with one permit, so exactly one sender at a time uses the socket.
        /// </summary>
        public Conn(WebSocket socket, string project, string env)
        {
            Socket = socket;
            Project = project;
            Env = env;
            SendLock = new SemaphoreSlim(1, 1);
            Pending = new ConcurrentDictionary<string, TaskCompletionSource<UplinkDataResult>>();
            PendingJoinAcks = new ConcurrentDictionary<string, TaskCompletionSource<UplinkJoinAck>>();
        }

        public WebSocket Socket { get; }
        public string Project { get; }
        public string Env { get; }
        public SemaphoreSlim SendLock { get; }
        /// <summary>
        /// Data-query waiters keyed by request id. Both teardown paths cancel entries still
        /// present.
        /// </summary>
        public ConcurrentDictionary<string, TaskCompletionSource<UplinkDataResult>> Pending { get; }

        /// <summary>Outstanding join presence awaiting the platform's join_ack, keyed by reservation_token.</summary>
        public ConcurrentDictionary<string, TaskCompletionSource<UplinkJoinAck>> PendingJoinAcks { get; }
    }
}
