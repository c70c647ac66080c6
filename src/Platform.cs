using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using VelbeTec.Sdk.Hosting.Uplink;
using VelbeTec.Sdk.Matchmaking;
using VelbeTec.Sdk.Rooms;
using VelbeTec.Sdk.Util;

namespace VelbeTec.Sdk;

/// <summary>
/// The platform as game and room code reach it. The host registers the uplink, the room operator and the
/// kill-switch handler here; with no uplink registered every send does nothing and reports false or null.
/// </summary>
public static class Platform
{
    private static ISdkUplink? _uplink;
    private static IRoomOperator? _roomOperator;
    private static Func<string, JsonElement?, RoomLaunch?, CancellationToken, Task<RoomCreateOutcome>>? _roomCreator;
    private static Action<string>? _launchEnded;
    private static volatile string? _uplinkSessionToken;
    private static readonly AsyncLocal<CallerContext?> Caller = new();
    private static readonly HttpClient Http = new();

    /// <summary>Serializer options that keep property names exactly as declared.</summary>
    public static readonly JsonSerializerOptions VerbatimJson = new() { PropertyNamingPolicy = null };

    /// <summary>Installs the uplink: data updates fan out to the rooms of their client, and a reconnect re-reports every room's roster.</summary>
    internal static void SetUplink(ISdkUplink uplink)
    {
        _uplink = uplink;
        uplink.SetDataUpdateHandler(update => RoomLoad.DispatchDataUpdate(update.ClientKey, new RuntimeDataUpdate(
            update.Entity,
            update.Id,
            update.Data,
            IsDelete: update.Op == "delete",
            IsDeleteWhere: update.Op == UplinkServer.DeleteWhereCapability)));
        uplink.SetReconnectedHandler(RoomLoad.ReportRosters);
    }

    internal static bool IsAdmissionPush => _uplink?.IsAdmissionPush ?? false;

    /// <summary>Publishes <paramref name="payload"/> to <paramref name="group"/> as a snapshot.</summary>
    public static void Publish(string group, object payload) => PublishGroupEvent(group, payload, "snapshot");

    /// <summary>Publishes <paramref name="payload"/> to <paramref name="group"/> as an event of <paramref name="eventType"/>.</summary>
    public static void PublishGroupEvent(string group, object payload, string eventType) =>
        _uplink?.TryPublish(group, eventType, ToElement(payload));

    /// <summary>Sends a log line to the platform; false when no uplink is set (a dial-in uplink buffers it while it is down).</summary>
    public static Task<bool> Log(string message, LogLevel level, object? data = null, CancellationToken ct = default) =>
        Task.FromResult(_uplink?.TryLog(message, level.ToString().ToLowerInvariant(), data is null ? null : ToElement(data)) ?? false);

    internal static bool SendRoomPresence(string? routeKey, UplinkRoomPresence frame) =>
        _uplink?.TrySendRoomPresence(routeKey, frame) ?? false;

    internal static Task<UplinkJoinAck?> SendJoinAndAwaitAckAsync(string? correlationId, string roomName, long seq, string playerId, string reservationToken, TimeSpan timeout, CancellationToken ct) =>
        _uplink?.SendJoinAndAwaitAckAsync(correlationId, roomName, seq, playerId, reservationToken, timeout, ct) ?? Task.FromResult<UplinkJoinAck?>(null);

    internal static bool SendTicketRelease(string reservationToken, string reason, string? detail = null) =>
        _uplink?.TrySendTicketRelease(reservationToken, reason, detail) ?? false;

    internal static void RegisterRoomIdentity(string? clientKey, string? projectId) =>
        _uplink?.RegisterRoomIdentity(clientKey ?? "", projectId ?? "");

    /// <summary>Kept as the bearer of the SDK's platform API calls while the uplink holds it.</summary>
    internal static void SetUplinkSessionToken(string? token) => _uplinkSessionToken = token;

    /// <summary>Applies the platform's room capacity to every live room that has not overridden its own.</summary>
    internal static void PublishRoomConfigUpdate(RoomConfigAck config)
    {
        if (config.Capacity is { } capacity) RoomLoad.ApplyCapacity(capacity);
    }

    internal static void RegisterRoomOperator(IRoomOperator roomOperator) => _roomOperator = roomOperator;

    internal static bool HasRoomOperator => _roomOperator is not null;

    internal static bool RemoveParticipantFromRoom(string roomName, string playerId) =>
        _roomOperator?.RemoveParticipant(roomName, playerId) ?? false;

    internal static bool CloseRoomByOperator(string roomName) => _roomOperator?.CloseRoom(roomName) ?? false;

    /// <summary>
    /// Registers how this process creates a room when the platform asks (<c>room_create</c>). A process that hosts
    /// rooms reports their presence, and its players must then bring a reservation.
    /// </summary>
    public static void RegisterRoomCreator(Func<string, JsonElement?, RoomLaunch?, CancellationToken, Task<RoomCreateOutcome>> creator)
    {
        _roomCreator = creator;
        RoomPresence.SetEnabled(true);
    }

    internal static bool HasRoomCreator => _roomCreator is not null;

    /// <summary>
    /// Runs the room creator. A created room is bound to the client its name carries and to this deployment's
    /// project, and its roster is reported once the answer is sent.
    /// </summary>
    internal static async Task<RoomCreateOutcome> TryCreateRoomAsync(string roomName, JsonElement? attributes, RoomLaunch? launch, CancellationToken ct)
    {
        if (_roomCreator is not { } creator)
            return RoomCreateOutcome.Refused("room_create_unsupported", "no room creator is registered");
        var outcome = await creator(roomName, attributes, launch, ct);
        if (!outcome.Ok) return outcome;
        RoomLoad.BindIdentity(roomName, DisplayNames.ExtractClientKey(roomName), Deployment.ProjectId);
        var afterAnswer = outcome.AfterAnswer;
        return outcome with
        {
            AfterAnswer = async () =>
            {
                RoomLoad.ReportRoster(roomName);
                if (afterAnswer is not null) await afterAnswer();
            },
        };
    }

    /// <summary>This code launches no processes.</summary>
    internal static bool HasProcessLauncher => false;

    /// <summary>This code adds no uplink capabilities of its own.</summary>
    internal static IReadOnlyList<string> ExtraUplinkCapabilities => Array.Empty<string>();

    /// <summary>Sets what runs when the platform ends this launch.</summary>
    internal static void OnLaunchEnded(Action<string> handler) => _launchEnded = handler;

    internal static void RaiseLaunchEnded(string reason) => _launchEnded?.Invoke(reason);

    /// <summary>The caller of the request or player callback now running; null outside one.</summary>
    public static CallerContext? InvocationCaller => Caller.Value;

    internal static void SetInvocationCaller(CallerContext? caller) => Caller.Value = caller;

    /// <summary>POSTs JSON to the platform API, with the uplink session token (else PLATFORM_API_KEY) as bearer.</summary>
    internal static Task<HttpResponseMessage> PostApiAsync(string path, object body, CancellationToken ct)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(Deployment.ApiUrl.TrimEnd('/') + "/"), path))
        {
            Content = JsonContent.Create(body),
        };
        var bearer = _uplinkSessionToken ?? Environment.GetEnvironmentVariable("PLATFORM_API_KEY")?.Trim();
        if (!string.IsNullOrEmpty(bearer))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        return Http.SendAsync(request, ct);
    }

    private static JsonElement ToElement(object value) =>
        value as JsonElement? ?? JsonSerializer.SerializeToElement(value, VerbatimJson);

    /// <summary>One runtime-data change for a room: the row, or its delete, or a bulk delete that named no rows.</summary>
    public sealed record RuntimeDataUpdate(string Entity, string Id, JsonElement Data, bool IsDelete, bool IsDeleteWhere);

    /// <summary>The deployment this process runs for, from the environment the platform sets.</summary>
    public static class Deployment
    {
        /// <summary>PLATFORM_API_URL: the platform API's base URL.</summary>
        public static string ApiUrl => Environment.GetEnvironmentVariable("PLATFORM_API_URL")?.Trim() ?? "";

        /// <summary>PLATFORM_DEPLOYMENT_SLUG: this deployment's slug.</summary>
        public static string? Slug => Environment.GetEnvironmentVariable("PLATFORM_DEPLOYMENT_SLUG")?.Trim();

        /// <summary>PLATFORM_PROJECT_ID: the project this deployment belongs to.</summary>
        public static string? ProjectId => Environment.GetEnvironmentVariable("PLATFORM_PROJECT_ID")?.Trim();
    }

    /// <summary>
    /// Runtime data of the end client a room runs for, keyed by its client key. Writes are confirmed by the state
    /// authority when the platform runs one, else sent fire-and-forget.
    /// </summary>
    public static class RuntimeData
    {
        private static readonly JsonElement EmptyRow = JsonDocument.Parse("{}").RootElement;

        public static Task<UplinkWriteOutcome> Write(string clientKey, string entity, string id, object data, string? ownerId = null, CancellationToken ct = default) =>
            WriteAsync(clientKey, entity, "upsert", id, ToElement(data), ownerId, ct);

        public static Task<UplinkWriteOutcome> Delete(string clientKey, string entity, string id, CancellationToken ct = default) =>
            WriteAsync(clientKey, entity, "delete", id, EmptyRow, null, ct);

        /// <summary>Adds each numeric field of <paramref name="fields"/> to the row.</summary>
        public static Task<UplinkWriteOutcome> Increment(string clientKey, string entity, string id, object fields, CancellationToken ct = default) =>
            WriteAsync(clientKey, entity, "increment", id, ToElement(fields), null, ct);

        public static void Subscribe(string clientKey, string entity, string keyPath) =>
            _uplink?.TrySubscribe(clientKey, clientKey, entity, keyPath);

        public static void Unsubscribe(string clientKey, string entity) =>
            _uplink?.TryUnsubscribe(clientKey, clientKey, entity);

        /// <summary>The row, or null when it does not exist (or no uplink is set); throws when no answer came.</summary>
        public static async Task<JsonElement?> ReadAsync(string clientKey, string entity, string id, CancellationToken ct = default)
        {
            if (_uplink is null) return null;
            var outcome = await _uplink.QueryDataAsync(clientKey, entity, id, ct)
                ?? throw new InvalidOperationException($"no answer to the read of {entity}/{id}");
            return outcome.Found ? outcome.Data : null;
        }

        private static Task<UplinkWriteOutcome> WriteAsync(string clientKey, string entity, string op, string id, JsonElement data, string? actingPlayer, CancellationToken ct) =>
            _uplink?.WriteDataAsync(clientKey, entity, op, id, data, actingPlayer, null, ct)
            ?? Task.FromResult(UplinkWriteOutcome.NotSent("no uplink is set"));
    }

    /// <summary>The platform's matchmaker.</summary>
    public static class Matchmaking
    {
        /// <summary>Redeems a player's single-use reservation (<c>POST v1/matchmaking/reservations:consume</c>).</summary>
        public static async Task<ConsumeReservationResult> ConsumeReservation(string? deploymentSlug, string reservationToken, string playerId, CancellationToken ct)
        {
            using var resp = await PostApiAsync("v1/matchmaking/reservations:consume", new ConsumeRequest(deploymentSlug, reservationToken, playerId), ct);
            var body = await resp.Content.ReadFromJsonAsync<ConsumeResponse>(ct);
            return resp.IsSuccessStatusCode && !string.IsNullOrEmpty(body?.RoomName)
                ? new ConsumeReservationResult(true, body.RoomName, null, null)
                : new ConsumeReservationResult(false, null, body?.Error ?? $"status {(int)resp.StatusCode}", body?.ErrorCode);
        }

        private sealed record ConsumeRequest(
            [property: JsonPropertyName("deployment_slug")] string? DeploymentSlug,
            [property: JsonPropertyName("reservation_token")] string ReservationToken,
            [property: JsonPropertyName("player_id")] string PlayerId);

        private sealed record ConsumeResponse(
            [property: JsonPropertyName("room_name")] string? RoomName,
            [property: JsonPropertyName("error")] string? Error,
            [property: JsonPropertyName("error_code")] string? ErrorCode);
    }
}
