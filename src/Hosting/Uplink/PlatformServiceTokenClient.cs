using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// How a game_server proves what it IS to the platform's token-mint endpoint (RFC 0017).
///
/// <para>An interface rather than a config field so the proof of identity can get stronger without touching
/// anything else: today it wraps a shared infrastructure secret, and the same seam is where a Cloud Run
/// metadata-server ID token slots in once the platform runs somewhere that can mint one. Also the seam that
/// makes the minter testable.</para>
/// </summary>
internal interface IPlatformServiceIdentity
{
    /// <summary>
    /// The full <c>Authorization</c> header value, or <c>null</c> when there is no identity to present — the
    /// caller does not attempt the exchange in that case.
    /// </summary>
    ValueTask<string?> GetAuthorizationAsync(CancellationToken ct);
}

/// <summary>
/// A <see cref="IPlatformServiceIdentity"/> backed by the single shared infrastructure secret — the same
/// <c>PLATFORM_API_KEY</c> everything in the local dev image shares (RFC 0017 §3).
///
/// <para>"Infrastructure" names what this grants: the ability to exchange identity for a scoped credential,
/// which acts by injection and is not authority. Presenting it grants nothing, so a compromised secret yields
/// service tokens rather than the gate bearer.</para>
/// </summary>
internal sealed class SharedSecretPlatformServiceIdentity : IPlatformServiceIdentity
{
    /// <summary>
    /// Kept only to test for blankness on each call; the header itself is built once in the
    /// constructor.
    /// </summary>
    private string? _secret;
    private readonly string _header;

    /// <param name="secret">The raw shared secret, or blank/null when unconfigured (then every exchange no-ops).</param>
    public SharedSecretPlatformServiceIdentity(string? secret)
    {
        _secret = secret;
        // With a null secret this builds "Bearer ", which is never returned because
        // GetAuthorizationAsync checks the secret first.
        _header = "Bearer " + (_secret ?? string.Empty).Trim();
    }

    /// <summary>
    /// Blank or null secret yields null, which tells MintAsync to skip the request and log instead.
    /// </summary>
    public ValueTask<string?> GetAuthorizationAsync(CancellationToken ct)
        => ValueTask.FromResult(string.IsNullOrWhiteSpace(_secret) ? null : _header);
}

/// <summary>
/// What the minter returns: a ready-to-send bearer and its absolute expiry.
/// </summary>
/// <param name="Token">A signed platform JWT, value-only — never safe to place in a URL.</param>
/// <param name="Exp">When it stops verifying, on the platform's own clock; refresh before this, not after.</param>
internal sealed record MintedServiceToken(string Token, DateTimeOffset Exp);

/// <summary>
/// Narrow client for the platform's <c>internal/platform-services/mint-token</c> endpoint.
///
/// <para>Failure is represented as null, never thrown: a caller that cannot get a token gets back what it has
/// now, and the limitation must be visible as a warning rather than turning a valid configuration into an
/// unreachable database.</para>
/// </summary>
internal sealed class PlatformServiceTokenClient
{
    private readonly HttpClient _http;
    private readonly IPlatformServiceIdentity _identity;
    private readonly string _service;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    public PlatformServiceTokenClient(
        HttpClient http,
        IPlatformServiceIdentity identity,
        string service,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        _http = http;
        _identity = identity;
        _service = service;
        _logger = logger;
    }

    /// <summary>
    /// Asks the platform for a token scoped to <paramref name="projectId"/>. Null on any failure — no identity,
    /// transport error, non-2xx, or a malformed body — with the reason logged.
    /// </summary>
    public async Task<MintedServiceToken?> MintAsync(string projectId, string env, CancellationToken ct)
    {
        // A null or blank value from the identity source means there is nothing to present, so no
        // request is sent.
        string? assertion = await _identity.GetAuthorizationAsync(ct);
        if (string.IsNullOrWhiteSpace(assertion))
        {
            _logger.LogWarning(
                "Platform-service mint skipped: no infrastructure identity configured for service '{Service}'.",
                _service);
            return null;
        }

        // Everything after the identity check is inside one catch, so transport errors,
        // cancellation and JSON failures all come back as null rather than throwing.
        try
        {
            // The path is relative, so the HttpClient must have a BaseAddress set; otherwise the
            // send throws and the catch turns it into null.
            using var req = new HttpRequestMessage(HttpMethod.Post, "internal/platform-services/mint-token")
            {
                Content = JsonContent.Create(new MintRequest(_service, projectId, env)),
            };
            // The identity source supplies the whole scheme-and-credential value, so it is attached as given.
            req.Headers.TryAddWithoutValidation("Authorization", assertion);

            using var resp = await _http.SendAsync(req, ct);
            // Any non-2xx is treated as a denial; the status code is logged but the response body
            // is not read.
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Platform-service mint denied: service={Service} project={Project} env={Env} status={Status}.",
                    _service, projectId, env, (int)resp.StatusCode);
                return null;
            }

            MintResponse? body = await resp.Content.ReadFromJsonAsync<MintResponse>(ct);
            // A body with a missing or blank token is refused here so callers never get a
            // usable-looking empty bearer.
            if (body is null || string.IsNullOrWhiteSpace(body.Token))
            {
                _logger.LogWarning(
                    "Platform-service mint returned an empty token: service={Service} project={Project} env={Env}.",
                    _service, projectId, env);
                return null;
            }

            // Exp is Unix seconds; for example 1700000000 becomes 2023-11-14T22:13:20Z.
            return new MintedServiceToken(body.Token, DateTimeOffset.FromUnixTimeSeconds(body.Exp));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Platform-service mint failed: service={Service} project={Project} env={Env}.",
                _service, projectId, env);
            return null;
        }
    }

    /// <summary>Wire body for the mint endpoint, named per the RFC 0017 protocol.</summary>
    private sealed record MintRequest(
        [property: JsonPropertyName("service")] string Service,
        [property: JsonPropertyName("project_id")] string ProjectId,
        [property: JsonPropertyName("env")] string Env);

    /// <summary>Wire body of a mint response.</summary>
    private sealed record MintResponse(
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("exp")] long Exp);
}
