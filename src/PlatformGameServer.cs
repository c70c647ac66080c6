using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using VelbeTec.Sdk.Client;
using VelbeTec.Sdk.Hosting;
using VelbeTec.Sdk.Rooms;
using VelbeTec.Sdk.Rpc;

namespace VelbeTec.Sdk;

/// <summary>
/// Base class for a game server: override the lifecycle, player and RPC hooks.
/// </summary>
public abstract class PlatformGameServer
{
    /// <summary>
    /// Hosts <typeparamref name="TServer"/> on ASP.NET Core until the host stops: the player WebSocket at
    /// <c>/</c>, <c>POST /rpc</c> and the platform uplink. <paramref name="args"/> go to the web host
    /// (e.g. <c>--urls http://127.0.0.1:5080</c>).
    /// </summary>
    public static Task RunAsync<TServer>(string[] args) where TServer : PlatformGameServer, new()
        => Build<TServer>(args).RunAsync();

    internal static WebApplication Build<TServer>(string[] args) where TServer : PlatformGameServer, new()
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<IPlatformClient, PlatformHttpClient>();
        var app = builder.Build();
        app.UseWebSockets();
        var loggerFactory = app.Services.GetRequiredService<ILoggerFactory>();
        SdkLogging.Factory = loggerFactory;
        RoomTickDiagnostics.Logger = loggerFactory.CreateLogger("VelbeTec.Sdk.Rooms");
        var perfLogger = loggerFactory.CreateLogger("VelbeTec.Sdk.Perf");
        PerfCpuProbe.Start(perfLogger, app.Lifetime.ApplicationStopping);
        PerfThreadCpuProbe.Start(perfLogger, app.Lifetime.ApplicationStopping);
        GameServerHost.Map<TServer>(app);
        return app;
    }

    /// <summary>
    /// Lifecycle hooks default to no-ops so a game overrides only what it uses.
    /// </summary>
    protected virtual Task OnStartupAsync() => Task.CompletedTask;
    protected virtual Task OnShutdownAsync() => Task.CompletedTask;

    /// <summary>
    /// Vets a player's ticket before a slot is reserved: return false from
    /// here to deny matchmaking. <paramref name="parameters"/> is null when
    /// the ticket carried none.
    /// </summary>
    /// <remarks>
    /// The base implementation accepts everyone, so games that don't gate
    /// admission don't have to override anything.
    /// </remarks>
    protected virtual Task<bool> OnTicketOfferAsync(string roomName, string playerId, JsonElement? parameters, CancellationToken ct)
        => Task.FromResult(true);

    protected virtual Task OnPlayerConnected(PlayerSession session) => Task.CompletedTask;
    protected virtual Task OnPlayerMessage(PlayerSession session, byte[] message) => Task.CompletedTask;
    protected virtual Task OnPlayerDisconnected(PlayerSession session, DisconnectReason reason) => Task.CompletedTask;

    /// <summary>
    /// How long a dropped player's seat is held for a reconnect; 30 seconds
    /// by default.
    /// </summary>
    protected internal virtual TimeSpan ReconnectGrace => TimeSpan.FromSeconds(30);

    /// <summary>
    /// Invoked (instead of OnPlayerConnected) when a player rejoins a seat
    /// that's still within its reconnect grace window. Defaults to the
    /// connect path; override to restore state rather than treat them as a
    /// fresh join.
    /// </summary>
    protected virtual Task OnPlayerReconnected(PlayerSession session) => OnPlayerConnected(session);

    /// <summary>
    /// Handles an in-room RPC call that no attribute-bound method handles.
    /// The returned value is this RPC's response (null by default).
    /// </summary>
    protected virtual Task<object?> OnRpcAsync(RpcRequestContext request, CancellationToken ct)
        => Task.FromResult<object?>(null);

    // Framework entry points.
    internal Task DispatchStartupAsync() => OnStartupAsync();
    internal Task DispatchShutdownAsync() => OnShutdownAsync();
    internal Task DispatchConnectedAsync(PlayerSession session) => OnPlayerConnected(session);
    /// <summary>
    /// Reconnect routes to OnPlayerReconnected, whose default forwards to OnPlayerConnected;
    /// overriding the connect hook alone therefore covers both paths.
    /// </summary>
    internal Task DispatchReconnectedAsync(PlayerSession session) => OnPlayerReconnected(session);
    internal Task DispatchMessageAsync(PlayerSession session, byte[] message) => OnPlayerMessage(session, message);
    internal Task DispatchDisconnectedAsync(PlayerSession session, DisconnectReason reason) => OnPlayerDisconnected(session, reason);
    /// <summary>
    /// A false result denies the ticket before any slot is reserved; the default accepts everyone.
    /// </summary>
    internal Task<bool> DispatchTicketOfferAsync(string roomName, string playerId, JsonElement? parameters, CancellationToken ct)
        => OnTicketOfferAsync(roomName, playerId, parameters, ct);

    /// <summary>
    /// The caller is set before dispatch so both the attribute-bound path and OnRpcAsync observe
    /// the same invocation caller for this request.
    /// </summary>
    internal async Task<object?> DispatchRpcAsync(RpcRequestContext request, CancellationToken ct)
    {
        // Publish the caller for this request: the request's own caller.
        Platform.SetInvocationCaller(CallerContext.From(request.Caller));

        // A method the dispatcher knows takes the dispatcher path; anything
        // else falls through to this server's own OnRpcAsync.
        var dispatcher = RpcDispatcher.For(GetType());
        // Methods the dispatcher maps take priority, so a game overriding OnRpcAsync never sees
        // calls for attribute-bound names; only unmatched names reach it.
        return dispatcher.HasMethod(request.MethodName)
            ? await dispatcher.DispatchAsync(this, request, ct)
            : await OnRpcAsync(request, ct);
    }
}
