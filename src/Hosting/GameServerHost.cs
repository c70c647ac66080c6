using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelbeTec.Sdk.Client;
using VelbeTec.Sdk.Hosting.Uplink;
using VelbeTec.Sdk.Rooms;

namespace VelbeTec.Sdk.Hosting;

/// <summary>
/// Wires a <see cref="PlatformGameServer"/> onto an ASP.NET WebApplication.
/// Lifecycle hooks fire when the platform starts/stops this process; the
/// /rpc endpoint and the two-frame handshake drive user-implemented callbacks.
/// </summary>
internal static class GameServerHost
{
    /// <summary>
    /// Largest accepted player message (reassembled across WebSocket
    /// continuation frames), in bytes. Stops a connection from buffering
    /// unbounded memory.
    /// </summary>
    private const int MaxPlayerMessageBytes = 1024 * 1024;

    /// <summary>
    /// Env var that selects the dial-in uplink. The existing listener is the
    /// legacy path and stays the default.
    /// </summary>
    internal const string UplinkModeEnvVar = "VELBETEC_UPLINK_MODE";

    /// <summary>The dial-in mode token.</summary>
    internal const string UplinkModeDialIn = "dial-in";

    /// <summary>
    /// Opt-in override for how long a process may sit between
    /// <c>WebSocket.AcceptAsync</c> and a complete handshake. The default
    /// (<see cref="DefaultHandshakeTimeout"/>) applies when it is unset.
    /// </summary>
    internal const string HandshakeTimeoutVar = "VELBETEC_HANDSHAKE_TIMEOUT_SECONDS";

    private static readonly GhostSessionPool GhostPool = new();

    /// <summary>
    /// Shared serializer options for the /rpc envelopes and RPC results, so the
    /// per-request lambda does not allocate options per request.
    /// </summary>
    private static readonly JsonSerializerOptions RpcJsonOptions = new();

    /// <summary>
    /// Default bound from <c>WebSocket.AcceptAsync</c> to a complete session
    /// handshake. Override via <see cref="HandshakeTimeoutVar"/>.
    /// </summary>
    private static readonly TimeSpan DefaultHandshakeTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long a push-table admission waits for the platform's join verdict
    /// (<c>join_ack</c>) before refusing with <c>reservation_invalid</c>.
    /// </summary>
    private static readonly TimeSpan JoinAckTimeout = TimeSpan.FromSeconds(5);

    public static void Map<TServer>(WebApplication app) where TServer : PlatformGameServer, new() =>
        Map(app, typeof(TServer));

    private static PlatformGameServer CreateServer(Type serverType)
    {
        if (!typeof(PlatformGameServer).IsAssignableFrom(serverType) || serverType.IsAbstract)
            throw new InvalidOperationException(serverType.FullName + " is not a concrete PlatformGameServer.");
        if (serverType.GetConstructor(Type.EmptyTypes) is null)
            throw new InvalidOperationException(serverType.FullName + " must have a public parameterless constructor.");
        return (PlatformGameServer)Activator.CreateInstance(serverType)!;
    }

    public static void Map(WebApplication app, Type serverType)
    {
        var server = CreateServer(serverType);

        // Bind the runtime surface. The `Platform.*` static facade in this
        // package forwards to whatever the host registered here.
        var lifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
        var loggerFactory = app.Services.GetRequiredService<ILoggerFactory>();
        var logger = loggerFactory.CreateLogger("VelbeTec.Sdk.GameServer");
        var platformClient = app.Services.GetRequiredService<IPlatformClient>();

        // Kill-switch handler: the platform told us this launch ended. Exit
        // promptly and nonzero so the stop is not read as a voluntary shutdown.
        Platform.OnLaunchEnded(reason =>
        {
            logger.LogCritical("The platform no longer accepts this process ({Reason}); stopping so its launcher starts a fresh one.", reason);
            // The exit code is set before stopping, so the process exits nonzero even though the
            // shutdown itself is orderly.
            Environment.ExitCode = 1;
            lifetime.StopApplication();
        });

        // Lets the platform remove live player sessions.
        Platform.RegisterRoomOperator(LivePlayerSessions.Operator);

        // The dial-in mode is captured up front because both BuildUplink and
        // the bind path below (which decides whether to skip the listener)
        // need it.
        var dialInMode = UplinkDialInModeRequested();

        // Uplink-routed RPCs funnel into the same dispatch arm as the legacy
        // /rpc HTTP endpoint.
        var uplink = BuildUplink(
            loggerFactory,
            logger,
            dispatch: (call, ct) => DispatchUplinkCallAsync(server, logger, call, ct),
            onTicketOffer: (roomName, playerId, parameters, ct) =>
                server.DispatchTicketOfferAsync(roomName, playerId, parameters, ct),
            dialInMode: dialInMode);
        Platform.SetUplink(uplink);

        // Startup runs on a background task so a slow OnStartupAsync does not hold up
        // ApplicationStarted; its failure is only logged.
        lifetime.ApplicationStarted.Register(() =>
        {
            _ = Task.Run(async () =>
            {
                try { await server.DispatchStartupAsync(); }
                catch (Exception e) { logger.LogError(e, "OnStartupAsync threw."); }
            });
        });
        // Shutdown blocks the stopping callback until game code finishes, so its cleanup runs
        // before the host tears down services.
        lifetime.ApplicationStopping.Register(() =>
        {
            try { server.DispatchShutdownAsync().GetAwaiter().GetResult(); }
            catch (Exception e) { logger.LogError(e, "OnShutdownAsync threw."); }
        });

        app.MapGet("/", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                // A plain HTTP request to the game endpoint is refused; only WebSocket upgrades
                // reach the handshake.
                ctx.Response.StatusCode = 426; // Upgrade Required
                await ctx.Response.WriteAsync("WebSocket connection required");
                return;
            }
            var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            await HandleConnectionAsync(socket, ctx, server, platformClient, logger, lifetime.ApplicationStopping);
        });

        app.MapPost("/rpc", async (HttpContext ctx, CancellationToken ct) =>
        {
            // The credential is resolved on every request, so a key rotated in the environment
            // takes effect without a restart.
            if (!PlatformEdgeKey.Matches(ctx, PlatformEdgeKey.Resolve()))
            {
                logger.LogWarning("POST /rpc rejected: no valid platform credential presented.");
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsync("unauthorized", ct);
                return;
            }

            RpcRequestEnvelope? req;
            try
            {
                req = await JsonSerializer.DeserializeAsync<RpcRequestEnvelope>(ctx.Request.Body, RpcJsonOptions, ct);
            }
            catch (JsonException e)
            {
                logger.LogWarning(e, "POST /rpc: malformed JSON envelope");
                await WriteJsonAsync(ctx, 400, new RpcResponseEnvelope(Status: "error", Message: "malformed RPC envelope"), ct);
                return;
            }

            // A JSON literal null deserializes to a null envelope without throwing, so it is
            // rejected here alongside a missing method name.
            if (req is null || string.IsNullOrWhiteSpace(req.MethodName))
            {
                await WriteJsonAsync(ctx, 400, new RpcResponseEnvelope(Status: "error", Message: "method_name required"), ct);
                return;
            }

            var callerInfo = ReconstructCaller(req);
            var reqContext = new RpcRequestContext(
                req.MethodName,
                req.PlayerId,
                req.DisplayName,
                req.PayloadBase64,
                callerInfo,
                ReceivedAt: DateTimeOffset.UtcNow);
            try
            {
                var result = await server.DispatchRpcAsync(reqContext, ct);
                // An RpcFailure still returns HTTP 200; the error travels in the envelope status,
                // not in the HTTP code.
                var (status, message, returned) = ToOutcome(result);
                await WriteJsonAsync(ctx, 200, new RpcResponseEnvelope(
                    Status: status,
                    Message: message,
                    Result: returned), ct);
            }
            catch (VelbeTec.Sdk.Rpc.RpcBindException bindEx)
            {
                logger.LogWarning("POST /rpc argument binding failed: {Reason}", bindEx.Message);
                await WriteJsonAsync(ctx, 400, new RpcResponseEnvelope(
                    Status: "error",
                    Message: bindEx.Message), ct);
            }
            catch (Exception e)
            {
                logger.LogError(e, "OnRpcAsync threw method={Method} player={PlayerId}", req.MethodName, req.PlayerId);
                await WriteJsonAsync(ctx, 500, new RpcResponseEnvelope(
                    Status: "error",
                    Message: e.Message), ct);
            }
        });

        // The process's uplink has two faces: with dial-in requested (and not
        // in platform-service mode) the SDK dials the platform once the host
        // has started; otherwise the platform connects to the /uplink listener.
        // Only who dials changes — the frames and their correlation are the same.
        if (!uplink.PlatformServiceMode && dialInMode)
        {
            // The API URL is read here at mapping time; an unparseable value throws before the
            // host runs.
            var uplinkUri = BuildDialInUplinkUri(Platform.Deployment.ApiUrl);
            // Dialing waits until the host has started, and it stops with ApplicationStopping.
            lifetime.ApplicationStarted.Register(() =>
                uplink.RunDialInClientAsync(uplinkUri, Platform.Deployment.Slug, lifetime.ApplicationStopping));
        }
        else
        {
            // Default: the legacy uplink listener.
            app.MapGet("/uplink", (HttpContext ctx) =>
                uplink.HandleAsync(ctx, lifetime.ApplicationStopping));
        }
    }

    /// <summary>
    /// True when <c>VELBETEC_UPLINK_MODE=dial-in</c>. The legacy listener stays
    /// the default; operators set the env var explicitly to switch.
    /// </summary>
    internal static bool UplinkDialInModeRequested() =>
        string.Equals(
            Environment.GetEnvironmentVariable(UplinkModeEnvVar),
            UplinkModeDialIn,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The `wss://`/`ws://` endpoint a dial-in uplink dials, derived from the
    /// API URL the platform injected. The scheme mirrors the URL's, so
    /// `https` promotes to `wss` while any other base yields `ws://`; the path
    /// is always <c>/uplink</c>. An unparseable base throws
    /// <see cref="UriFormatException"/>.
    /// </summary>
    internal static Uri BuildDialInUplinkUri(string apiUrl)
    {
        var baseUri = new Uri(apiUrl);
        var scheme = string.Equals(baseUri.Scheme, "https", StringComparison.OrdinalIgnoreCase)
            ? "wss"
            : "ws";
        return new UriBuilder(apiUrl) { Scheme = scheme, Path = "/uplink" }.Uri;
    }

    /// <summary>
    /// Runs a relayed uplink RPC through the same <c>OnRpcAsync</c> arm the
    /// legacy /rpc endpoint uses. No HTTP framing turns a server-side failure
    /// into a 500; every path returns a frame so the sender's waiter resolves.
    /// </summary>
    internal static async Task<UplinkRpcResult> DispatchUplinkCallAsync(
        PlatformGameServer server,
        ILogger logger,
        UplinkRpcCall call,
        CancellationToken ct)
    {
        var callerInfo = ReconstructCallerFromUplink(call);
        var reqContext = new RpcRequestContext(
            call.MethodName,
            call.PlayerId,
            call.DisplayName,
            call.PayloadBase64,
            callerInfo,
            ReceivedAt: call.ReceivedAtUnixMs is { } ms
                ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
                : null,
            OneWay: call.OneWay);
        try
        {
            var result = await server.DispatchRpcAsync(reqContext, ct);
            var (status, message, returned) = ToOutcome(result);
            // The call Id is echoed on every result so the sender can match the reply to its
            // waiting request.
            return new UplinkRpcResult { Id = call.Id, Status = status, Message = message, Result = returned };
        }
        catch (VelbeTec.Sdk.Rpc.RpcBindException bindEx)
        {
            logger.LogWarning("Uplink RPC argument binding failed: {Reason}", bindEx.Message);
            return new UplinkRpcResult { Id = call.Id, Status = "error", Message = bindEx.Message };
        }
        catch (Exception e)
        {
            logger.LogError(e, "Uplink OnRpcAsync threw method={Method} player={PlayerId}", call.MethodName, call.PlayerId);
            return new UplinkRpcResult { Id = call.Id, Status = "error", Message = e.Message };
        }
    }

    /// <summary>
    /// Builds the process's uplink face. <c>PLATFORM_SERVICE_ID</c> present
    /// (with an API URL and a mint secret) puts the uplink in platform-service
    /// mode with a service-token minter; otherwise the legacy uplink is used.
    /// </summary>
    private static UplinkServer BuildUplink(
        ILoggerFactory loggerFactory,
        ILogger logger,
        Func<UplinkRpcCall, CancellationToken, Task<UplinkRpcResult>> dispatch,
        Func<string, string, JsonElement?, CancellationToken, Task<bool>> onTicketOffer,
        bool dialInMode)
    {
        // A blank or whitespace-only service id counts as unset after trimming.
        var serviceId = Environment.GetEnvironmentVariable("PLATFORM_SERVICE_ID")?.Trim();
        if (string.IsNullOrEmpty(serviceId))
            return new UplinkServer(loggerFactory, dispatch, minter: null, serviceId: null, onTicketOffer, dialInMode: dialInMode);

        var apiUrl = Environment.GetEnvironmentVariable("PLATFORM_API_URL")?.Trim();
        var mintSecret = Environment.GetEnvironmentVariable("PLATFORM_SERVICE_SECRET")
            ?? Environment.GetEnvironmentVariable("PLATFORM_API_KEY");
        // A partial configuration falls back to the legacy uplink instead of failing startup; only
        // an error is logged.
        if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrWhiteSpace(mintSecret))
        {
            logger.LogError(
                "PLATFORM_SERVICE_ID={Service} is set but PLATFORM_API_URL / mint secret is missing — falling back to legacy uplink.",
                serviceId);
            return new UplinkServer(loggerFactory, dispatch, minter: null, serviceId: null, onTicketOffer, dialInMode: dialInMode);
        }

        var minter = new PlatformServiceTokenClient(
            new HttpClient { BaseAddress = new Uri(apiUrl.TrimEnd('/') + "/") },
            new SharedSecretPlatformServiceIdentity(mintSecret),
            serviceId,
            loggerFactory.CreateLogger("VelbeTec.Sdk.Mint"));
        logger.LogInformation("Uplink in platform-service mode: service={Service}.", serviceId);
        return new UplinkServer(loggerFactory, dispatch, minter, serviceId, onTicketOffer, dialInMode: dialInMode);
    }

    private static CallerInfo? ReconstructCaller(RpcRequestEnvelope req)
    {
        // No caller kind means no caller info at all, rather than an Unknown caller.
        if (string.IsNullOrWhiteSpace(req.CallerKind)) return null;
        // Matching is case- and whitespace-insensitive; any unrecognized kind becomes Unknown
        // rather than being rejected.
        var kind = req.CallerKind!.Trim().ToLowerInvariant() switch
        {
            "server" => CallerKind.Server,
            "player" => CallerKind.Player,
            "system" => CallerKind.System,
            _ => CallerKind.Unknown,
        };
        // The provider list is comma-separated; blank entries are dropped and entries are trimmed,
        // so "a, ,b" gives ["a","b"].
        var providers = string.IsNullOrWhiteSpace(req.PlayerProviders)
            ? Array.Empty<string>()
            : req.PlayerProviders!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return new CallerInfo(
            Kind: kind,
            Project: req.ProjectId ?? string.Empty,
            Env: req.Env ?? string.Empty,
            KeyId: req.CallerKeyId ?? string.Empty,
            PlayerId: string.IsNullOrWhiteSpace(req.PlayerId) ? null : req.PlayerId,
            PlayerProviders: providers);
    }

    /// <summary>
    /// This mirrors ReconstructCaller field for field, so the uplink and HTTP paths build the same
    /// caller from the same inputs.
    /// </summary>
    private static CallerInfo? ReconstructCallerFromUplink(UplinkRpcCall call)
    {
        if (string.IsNullOrWhiteSpace(call.CallerKind)) return null;
        var kind = call.CallerKind!.Trim().ToLowerInvariant() switch
        {
            "server" => CallerKind.Server,
            "player" => CallerKind.Player,
            "system" => CallerKind.System,
            _ => CallerKind.Unknown,
        };
        var providers = string.IsNullOrWhiteSpace(call.PlayerProviders)
            ? Array.Empty<string>()
            : call.PlayerProviders!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return new CallerInfo(
            Kind: kind,
            Project: call.ProjectId ?? string.Empty,
            Env: call.Env ?? string.Empty,
            KeyId: call.CallerKeyId ?? string.Empty,
            PlayerId: string.IsNullOrWhiteSpace(call.PlayerId) ? null : call.PlayerId,
            PlayerProviders: providers);
    }

    internal readonly record struct RpcOutcome(string Status, string? Message, JsonElement? Result);

    /// <summary>
    /// Typed <see cref="VelbeTec.Sdk.Rpc.RpcFailure"/> (and only typed failures) gets the
    /// <c>error</c> wire status. Anything else — void/null or a normal result
    /// object — is a success, with the result serialized to JSON.
    /// </summary>
    internal static RpcOutcome ToOutcome(object? result)
    {
        if (result is VelbeTec.Sdk.Rpc.RpcFailure fail) return new RpcOutcome("error", fail.Error, null);
        // A null result serializes to no result element, not a JSON null.
        return new RpcOutcome("ok", null, result is null ? null : JsonSerializer.SerializeToElement(result, RpcJsonOptions));
    }

    private static async Task WriteJsonAsync<T>(HttpContext ctx, int status, T payload, CancellationToken ct)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await JsonSerializer.SerializeAsync(ctx.Response.Body, payload, RpcJsonOptions, ct);
    }

    /// <summary>
    /// Handles one player connection: handshake, reservation gate, session
    /// verification, then the connect/receive/disconnect lifecycle with an
    /// optional reconnect grace period.
    /// </summary>
    private static async Task HandleConnectionAsync(
        WebSocket socket,
        HttpContext ctx,
        PlatformGameServer server,
        IPlatformClient platformClient,
        ILogger logger,
        CancellationToken hostStopping)
    {
        var handshake = await ReadHandshakeAsync(socket, hostStopping);
        if (handshake.Error is not null)
        {
            logger.LogWarning("Handshake failed: {Error}", handshake.Error);
            await TryCloseAsync(socket, WebSocketCloseStatus.PolicyViolation, handshake.Error, logger);
            return;
        }

        var hs = handshake.Message!;
        // Push admission and consume-on-connect are exclusive. Only one path decides the
        // reservation for a connection.
        var admissionPush = Platform.IsAdmissionPush;
        var reservation = admissionPush
            ? await TryAdmitFromPushTableAsync(hs, logger, hostStopping)
            : await TryConsumeReservationWithCodeAsync(hs, logger, hostStopping);
        // A NotApplicable outcome passes through like Allowed; only Refused closes the socket.
        if (reservation.Gate == ReservationGate.Refused)
        {
            // The platform's stable error code, if any, becomes the close reason, and it is
            // truncated to the close-frame budget.
            await TryCloseAsync(socket, WebSocketCloseStatus.PolicyViolation, reservation.ErrorCode ?? "matchmaking reservation invalid or missing", logger);
            return;
        }

        // Verification runs after the reservation gate, so on the push path a ticket has already
        // been taken from the table and confirmed by join_ack by the time this can fail.
        if (!await TryVerifyAsync(platformClient, hs, logger, hostStopping))
        {
            // A ticket already taken from the push table is released back to the platform.
            if (admissionPush && reservation.Gate == ReservationGate.Allowed && hs.ReservationToken is not null)
                Platform.SendTicketRelease(hs.ReservationToken, "reservation_invalid", "session verify failed");
            await TryCloseAsync(socket, WebSocketCloseStatus.PolicyViolation, "session verify failed", logger);
            return;
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in ctx.Request.Headers)
            headers[name] = value.ToString();

        // The await using disposes the session when this method returns, including after it is
        // parked in the ghost pool.
        await using var session = new PlayerSession(hs.PlayerId, hs.DisplayName, headers, socket, hostStopping, reservation.RoomName);
        // The session is registered before the connect callback, so the platform's room operator
        // can remove it from the moment game code sees it.
        LivePlayerSessions.Add(session);
        // The reconnect check happens after the new session exists, so a parked ghost for the same
        // player is claimed by this connection.
        var reconnected = GhostPool.TryReconnect(hs.PlayerId);
        // Callbacks below run with this player as the invocation caller.
        Platform.SetInvocationCaller(CallerContext.ForPlayer(hs.PlayerId, null));

        var reason = DisconnectReason.ClientClosed;
        try
        {
            if (reconnected)
                await server.DispatchReconnectedAsync(session);
            else
                await server.DispatchConnectedAsync(session);
            reason = await RunReceiveLoopAsync(socket, session, server, logger, hostStopping);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Unhandled exception in player loop.");
            reason = DisconnectReason.Error;
        }
        finally
        {
            // Removal happens in finally so an operator cannot target a session whose loop has
            // already ended, even after an exception.
            LivePlayerSessions.Remove(session);
        }

        // An operator removal overrides whatever reason the loop reported.
        if (session.RemovedByOperator)
            reason = DisconnectReason.Kicked;

        // A player removed by the operator gets no reconnect grace.
        var grace = session.RemovedByOperator ? TimeSpan.Zero : server.ReconnectGrace;
        // An empty player id would make the ghost-pool key ambiguous, so parking requires one. The
        // handshake already rejects a blank id.
        if (grace > TimeSpan.Zero && !string.IsNullOrEmpty(hs.PlayerId))
        {
            // While parked, OnPlayerDisconnected is deferred. The callback fires it with the
            // stored reason only if the grace period runs out, and it sets the caller again
            // because it runs outside this connection's flow.
            GhostPool.Park(hs.PlayerId, session, reason, grace, (s, r) =>
            {
                Platform.SetInvocationCaller(CallerContext.ForPlayer(hs.PlayerId, null));
                try { server.DispatchDisconnectedAsync(s, r).GetAwaiter().GetResult(); }
                catch (Exception e) { logger.LogError(e, "OnPlayerDisconnected (grace-expired) threw."); }
            });
            // The disconnect callback is left to the ghost pool, so it must not also fire here.
            return;
        }

        try { await server.DispatchDisconnectedAsync(session, reason); }
        catch (Exception e) { logger.LogError(e, "OnPlayerDisconnected threw."); }
    }

    /// <summary>
    /// Reads whole player messages (reassembled across continuation frames)
    /// and dispatches them until the peer closes, the host stops or the
    /// socket fails. Returns why the loop ended.
    /// </summary>
    internal static async Task<DisconnectReason> RunReceiveLoopAsync(
        WebSocket socket,
        PlayerSession session,
        PlatformGameServer server,
        ILogger logger,
        CancellationToken hostStopping)
    {
        var rentBuffer = ArrayPool<byte>.Shared.Rent(8192);
        try
        {
            while (!hostStopping.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                // A fresh stream per message means a message abandoned by a close or an error
                // leaves nothing behind for the next one.
                using var messageStream = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(rentBuffer), hostStopping);
                    // A close frame arriving mid-message discards the partial message rather than
                    // dispatching it.
                    if (result.MessageType == WebSocketMessageType.Close)
                        return DisconnectReason.ClientClosed;
                    messageStream.Write(rentBuffer, 0, result.Count);
                    // The size is checked after every fragment, so at most one rented buffer's
                    // worth of bytes can exceed MaxPlayerMessageBytes before the connection
                    // closes.
                    if (messageStream.Length > MaxPlayerMessageBytes)
                    {
                        logger.LogWarning("Player message exceeded {Max} bytes -- closing connection.", MaxPlayerMessageBytes);
                        await TryCloseAsync(socket, WebSocketCloseStatus.MessageTooBig, "message too large", logger);
                        return DisconnectReason.Error;
                    }
                } while (!result.EndOfMessage);

                var payload = messageStream.ToArray();
                // An exception from game code is logged and the loop continues, so one bad message
                // does not drop the player.
                try { await server.DispatchMessageAsync(session, payload); }
                catch (Exception e) { logger.LogError(e, "OnPlayerMessage threw."); }
            }
            return DisconnectReason.ClientClosed;
        }
        catch (OperationCanceledException)
        {
            return DisconnectReason.ServerShutdown;
        }
        catch (WebSocketException)
        {
            return DisconnectReason.Error;
        }
        finally
        {
            // The buffer goes back to the pool on every exit path, including the early returns
            // inside the loop.
            ArrayPool<byte>.Shared.Return(rentBuffer);
        }
    }

    /// <summary>
    /// The decoded handshake, or in <see cref="Error"/> the reason it was
    /// rejected (then <see cref="Message"/> is null).
    /// </summary>
    private readonly record struct HandshakeResult(HandshakeMessage? Message, string? Error);

    /// <summary>
    /// Reads the frame-1 handshake the platform sends on accept. Bounded to
    /// 4 KiB so a peer sending a huge or unframed message cannot make us
    /// buffer unbounded memory. The whole read is bounded by
    /// <see cref="HandshakeTimeout"/>.
    /// </summary>
    private static async Task<HandshakeResult> ReadHandshakeAsync(WebSocket socket, CancellationToken ct)
    {
        // The linked source ends the read on either host shutdown or the handshake deadline,
        // whichever comes first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The deadline covers every fragment read together, so a peer trickling small fragments
        // cannot extend it.
        cts.CancelAfter(HandshakeTimeout());

        var rentBuffer = ArrayPool<byte>.Shared.Rent(4096);
        try
        {
            using var messageStream = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                try
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(rentBuffer), cts.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    return new HandshakeResult(null, "handshake timed out");
                }

                if (result.MessageType == WebSocketMessageType.Close)
                    return new HandshakeResult(null, "client closed before handshake");
                messageStream.Write(rentBuffer, 0, result.Count);
                // The check runs after each fragment is appended, so a message that crosses 4096
                // bytes in any fragment is rejected before the next read. The 4096-byte rented
                // buffer may be larger, and a single read can return up to its full length.
                if (messageStream.Length > 4096)
                    return new HandshakeResult(null, "handshake too large");
            } while (!result.EndOfMessage);

            HandshakeMessage? hs;
            try
            {
                hs = JsonSerializer.Deserialize<HandshakeMessage>(messageStream.ToArray());
            }
            catch (JsonException)
            {
                return new HandshakeResult(null, "handshake not valid JSON");
            }

            // Both PlayerId and Token are required.
            if (hs is null || string.IsNullOrWhiteSpace(hs.PlayerId) || string.IsNullOrWhiteSpace(hs.Token))
                return new HandshakeResult(null, "handshake missing playerId or token");
            return new HandshakeResult(hs, null);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rentBuffer);
        }
    }

    /// <summary>
    /// Resolves <see cref="HandshakeTimeoutVar"/>, falling back to
    /// <see cref="DefaultHandshakeTimeout"/> when it is unset or not a positive
    /// integer number of seconds.
    /// </summary>
    internal static TimeSpan HandshakeTimeout()
    {
        // Non-numeric, zero or negative values fall back to the default, so a bad setting can
        // never disable the timeout. For example, "30" gives 30 seconds and "-5" gives 10.
        if (!int.TryParse(Environment.GetEnvironmentVariable(HandshakeTimeoutVar), out var seconds) || seconds <= 0)
            return DefaultHandshakeTimeout;
        return TimeSpan.FromSeconds(seconds);
    }

    private static async Task<bool> TryVerifyAsync(IPlatformClient client, HandshakeMessage hs, ILogger logger, CancellationToken ct)
    {
        try { return await client.VerifySessionAsync(hs.PlayerId, hs.Token, ct); }
        catch (Exception e)
        {
            logger.LogError(e, "Session verify call failed.");
            return false;
        }
    }

    /// <summary>
    /// Outcome of the server-side reservation check. <c>NotApplicable</c> means
    /// matchmaking is not enabled, so pre-matchmaking behaviour is unchanged.
    /// <c>Refused</c> strictly denies: a client that cannot be matched to a
    /// reservation is exactly the bypass the reservation exists to prevent.
    /// </summary>
    internal enum ReservationGate
    {
        NotApplicable,
        Allowed,
        Refused
    }

    /// <summary>
    /// Consume-on-connect: the server — not the platform — redeems the
    /// player's single-use reservation token, taken from the player's
    /// handshake.
    /// </summary>
    internal static async Task<ReservationGate> TryConsumeReservationAsync(
        HandshakeMessage hs,
        ILogger logger,
        CancellationToken ct)
    {
        return (await TryConsumeReservationWithCodeAsync(hs, logger, ct)).Gate;
    }

    /// <summary>
    /// Result of an admission attempt.
    ///
    /// <c>Gate</c> is the allow/refuse verdict; <c>ErrorCode</c> carries the
    /// stable refusal code (such as <c>reservation_invalid</c>); and
    /// <c>RoomName</c> carries the room the admission was issued for so the
    /// player lands in the right room.
    /// </summary>
    internal readonly record struct ReservationOutcome(
        ReservationGate Gate,
        string? ErrorCode,
        string? RoomName = null);

    /// <summary>
    /// Admits a player via the pushed ticket table (<c>"admission_push"</c> in the
    /// negotiated features). The <c>reservation_token</c> is a push-table ticket;
    /// the SDK sends a typed <c>join_request</c> upward and awaits
    /// <c>join_ack</c>. Success marks the player admitted for its room by the
    /// ticket path.
    ///
    /// Failures are refused rather than falling back.
    /// </summary>
    internal static async Task<ReservationOutcome> TryAdmitFromPushTableAsync(
        HandshakeMessage hs,
        ILogger logger,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(hs.ReservationToken))
        {
            logger.LogWarning(
                "admission_push is negotiated but the handshake from {PlayerId} carried no reservationToken.",
                hs.PlayerId);
            return new ReservationOutcome(ReservationGate.Refused, null);
        }

        // Resolve the ticket locally — the platform pushed it onto this
        // process before the handshake. Missing or expired tickets refuse
        // with a stable code.
        if (!PushAdmissionTable.TryTake(hs.ReservationToken, hs.PlayerId, out var roomName) || roomName is null)
        {
            logger.LogWarning(
                "push-admission ticket for player {PlayerId} not found locally (expired, already used, or never offered).",
                hs.PlayerId);
            return new ReservationOutcome(ReservationGate.Refused, "reservation_invalid");
        }

        // Tell the platform which room this player just connected to, and
        // wait for the verdict.
        var ack = await Platform.SendJoinAndAwaitAckAsync(
            correlationId: null,
            roomName,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            hs.PlayerId,
            hs.ReservationToken,
            JoinAckTimeout,
            ct);

        if (ack is null)
        {
            logger.LogWarning(
                "join_ack not received for player {PlayerId} room={Room} within {Timeout}; refusing.",
                hs.PlayerId, roomName, JoinAckTimeout);
            return new ReservationOutcome(ReservationGate.Refused, "reservation_invalid");
        }
        if (!ack.Ok)
        {
            logger.LogWarning(
                "join_ack refused for player {PlayerId} room={Room}: {Reason}",
                hs.PlayerId, roomName, ack.Reason);
            // The platform's refusal reason is passed through as the close code.
            return new ReservationOutcome(ReservationGate.Refused, ack.Reason);
        }

        // The player is marked admitted only after the platform confirms the join.
        RoomPresence.MarkAdmittedViaTicket(roomName, hs.PlayerId);
        return new ReservationOutcome(ReservationGate.Allowed, null, roomName);
    }

    internal static async Task<ReservationOutcome> TryConsumeReservationWithCodeAsync(
        HandshakeMessage hs,
        ILogger logger,
        CancellationToken ct)
    {
        // With matchmaking disabled, connections are admitted with no reservation at all, as
        // before matchmaking existed.
        if (!RoomPresence.IsEnabled())
        {
            return new ReservationOutcome(ReservationGate.NotApplicable, null);
        }

        if (string.IsNullOrWhiteSpace(hs.ReservationToken))
        {
            // Matchmaking is enabled but the player presented no reservation: there
            // cannot be a consume proof. Treat as refused.
            logger.LogWarning(
                "Matchmaking is enabled for this function but the handshake from {PlayerId} carried no reservationToken.",
                hs.PlayerId);
            return new ReservationOutcome(ReservationGate.Refused, null);
        }

        var deploymentSlug = Platform.Deployment.Slug;
        try
        {
            var result = await Platform.Matchmaking.ConsumeReservation(
                deploymentSlug,
                hs.ReservationToken,
                hs.PlayerId,
                ct);
            // On success the room comes from the platform's reply and is handed to the new
            // session.
            if (result.Ok)
            {
                return new ReservationOutcome(ReservationGate.Allowed, null, RoomName: result.RoomName);
            }

            logger.LogWarning(
                "Matchmaking reservation refused for player {PlayerId} slug={Slug}: {Error}",
                hs.PlayerId,
                deploymentSlug,
                result.Error);
            return new ReservationOutcome(ReservationGate.Refused, result.ErrorCode);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Matchmaking :consume call failed; refusing connection.");
            return new ReservationOutcome(ReservationGate.Refused, null);
        }
    }

    /// <summary>
    /// Cap, in UTF-8 bytes, applied to every WebSocket close reason. RFC 6455
    /// §5.5 limits the reason to 123 bytes (it shares a 125-byte control-frame
    /// payload with the 2-byte status); exceeding that makes
    /// <c>CloseAsync</c> throw, which <see cref="TryCloseAsync"/> swallows, so
    /// the intended close frame would be lost. This cap stays well inside the
    /// limit.
    /// </summary>
    private const int MaxCloseReasonUtf8Bytes = 100;

    /// <summary>
    /// Truncates a close reason to at most <paramref name="maxUtf8Bytes"/>
    /// bytes of UTF-8, backing up to a codepoint boundary so the result is
    /// still valid UTF-8 — WebSocket close reasons must decode as UTF-8.
    /// A reason already within the budget is returned unchanged.
    /// </summary>
    internal static string TruncateCloseReason(string reason, int maxUtf8Bytes = MaxCloseReasonUtf8Bytes)
    {
        // Byte length, not character count, is what the close-frame limit measures.
        var bytes = Encoding.UTF8.GetBytes(reason);
        if (bytes.Length <= maxUtf8Bytes) return reason;
        // Back up over UTF-8 continuation bytes (10xxxxxx) so the cut lands
        // on a codepoint boundary.
        var end = maxUtf8Bytes;
        while (end > 0 && (bytes[end] & 0xC0) == 0x80) end--;
        // Only whole codepoints before the cut are decoded, so the result stays within the budget
        // and is valid UTF-8. A budget of zero returns an empty string.
        return Encoding.UTF8.GetString(bytes, 0, end);
    }

    private static async Task TryCloseAsync(WebSocket socket, WebSocketCloseStatus status, string reason, ILogger logger)
    {
        try
        {
            // Closing is attempted only on an open socket; a socket already closing or closed is
            // left alone.
            if (socket.State == WebSocketState.Open)
                await socket.CloseAsync(status, TruncateCloseReason(reason), CancellationToken.None);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "TryCloseAsync failed to close the websocket cleanly (best-effort).");
        }
    }
}
