using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Client;

/// <summary>The platform's session service as the host uses it: is this the player's own session token?</summary>
public interface IPlatformClient
{
    Task<bool> VerifySessionAsync(string playerId, string token, CancellationToken ct);
}

/// <summary>
/// <see cref="IPlatformClient"/> over the platform API at PLATFORM_API_URL: <c>POST v1/sessions/verify</c>.
/// Anything but a 2xx answer with <c>"valid": true</c> is a refusal.
/// </summary>
internal sealed class PlatformHttpClient : IPlatformClient
{
    public async Task<bool> VerifySessionAsync(string playerId, string token, CancellationToken ct)
    {
        using var resp = await Platform.PostApiAsync("v1/sessions/verify", new VerifyRequest(playerId, token), ct);
        if (!resp.IsSuccessStatusCode) return false;
        var body = await resp.Content.ReadFromJsonAsync<VerifyResponse>(ct);
        return body?.Valid == true;
    }

    private sealed record VerifyRequest(
        [property: JsonPropertyName("player_id")] string PlayerId,
        [property: JsonPropertyName("token")] string Token);

    private sealed record VerifyResponse([property: JsonPropertyName("valid")] bool Valid);
}
