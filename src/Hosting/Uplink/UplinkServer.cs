/*
 * Defines the JSON frames the uplink exchanges: a data lookup result, and subscribe and
 * unsubscribe requests, each defaulting its "type" discriminator. It also defines the authority
 * context parsed from backend acknowledgements. Parse checks that the payload is an object with
 * enabled set to true, then hands it to FromContext. FromContext requires an epoch and a retry
 * session, and turns the relative retry window into an absolute expiry from the caller's clock.
 * Missing or malformed fields produce Disabled with a reason instead of a half-filled context.
 */
using System.Text.Json;

namespace VelbeTec.Sdk.Hosting.Uplink;

internal sealed record UplinkDataResult
{
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string Type { get; init; } = "data_result";

    [System.Text.Json.Serialization.JsonPropertyName("request_id")]
    public string RequestId { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("entity")]
    public string Entity { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("found")]
    public bool Found { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("data")]
    public JsonElement Data { get; init; }

    /// <summary>
    /// Omitted when null, so results without a stamp carry no authority key at all.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("authority")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public UplinkAuthorityStamp? Authority { get; init; }
}

internal sealed record UplinkSubscribeData
{
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string Type { get; init; } = "subscribe_data";

    [System.Text.Json.Serialization.JsonPropertyName("project_id")]
    public string? ProjectId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("client_key")]
    public string? ClientKey { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("entity")]
    public string Entity { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("key_path")]
    public string KeyPath { get; init; } = "";

    /// <summary>
    /// When true, the subscription asks for <c>row_deletes</c>. Left out of the
    /// frame when false.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("row_deletes")]
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool RowDeletes { get; init; }
}

internal sealed record UplinkUnsubscribeData
{
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string Type { get; init; } = "unsubscribe_data";

    [System.Text.Json.Serialization.JsonPropertyName("project_id")]
    public string? ProjectId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("client_key")]
    public string? ClientKey { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("entity")]
    public string Entity { get; init; } = "";
}

/// <summary>
/// The authority context the backend hands to the uplink, parsed from its
/// <c>authority_context</c> payload.
/// </summary>
internal sealed record UplinkAuthorityContext(
    bool Enabled,
    string Epoch,
    string RetrySession,
    DateTimeOffset ExpiresAt,
    string? Reason)
{
    public static readonly UplinkAuthorityContext Disabled = new(false, "", "", DateTimeOffset.MinValue, null);

    /// <summary>Parses a backend <c>data_ack.authority_context</c> payload.</summary>
    public static UplinkAuthorityContext Parse(JsonElement? ack, DateTimeOffset now)
    {
        // A null or non-object payload yields Disabled with no reason. This check also keeps
        // TryGetProperty from running on a non-object element.
        if (ack is not { ValueKind: JsonValueKind.Object } ctx)
            return Disabled;

        // Only a JSON true enables the context; a string "true" or the number 1 counts as
        // disabled.
        var enabled = ctx.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True;
        var reason = Text(ctx, "reason");
        if (!enabled)
            return Disabled with { Reason = reason };

        return FromContext(ctx, now);
    }

    /// <summary>
    /// Builds an enabled context directly from an <c>authority_context</c>
    /// envelope, using the same fields as <see cref="Parse"/> but without
    /// requiring an enabled flag.
    /// </summary>
    public static UplinkAuthorityContext FromContext(JsonElement ctx, DateTimeOffset now)
    {
        var epoch = Text(ctx, "epoch");
        var retrySession = Text(ctx, "retry_session");
        // Both identifiers are mandatory; if either is absent, empty or not a string, the context
        // falls back to disabled with "invalid_context".
        if (string.IsNullOrEmpty(epoch) || string.IsNullOrEmpty(retrySession))
            return Disabled with { Reason = "invalid_context" };

        // A missing or non-integer window becomes 0, so the expiry equals now. A value of 30000
        // gives an expiry 30 seconds after now.
        var retryWindowMs = ctx.TryGetProperty("retry_window_ms", out var r) && r.TryGetInt64(out var rms) ? rms : 0L;
        return new UplinkAuthorityContext(true, epoch, retrySession, now.AddMilliseconds(retryWindowMs), null);
    }

    /// <summary>
    /// Also true once the context has already expired, since the difference is then negative.
    /// </summary>
    public bool NearlyExpired(DateTimeOffset now) => ExpiresAt - now < UplinkServer.AuthorityContextRefreshMargin;

    /// <summary>
    /// Returns null for an absent property or a non-string value; numbers are not converted to
    /// text.
    /// </summary>
    internal static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
