using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// Fail-closed access to the platform api key on the GAME-SERVER'S OWN bearer-guarded routes — the
/// <c>/uplink</c> WebSocket and the <c>/rpc</c> control plane. This is NOT the key the platform uses to call
/// out (every authored route's <c>[Require("platform.api")]</c> gate still trips no matter what this table does).
///
/// <para><b>Key source: the SAME</b> precedence <see cref="Middleware.PlatformApiKeyAuthMiddleware"/> uses —
/// <c>PLATFORM_UPLINK_KEY</c> ?? <c>PLATFORM_API_KEY</c>. Cloud Run deploys mount <c>platform-api-key</c>, and
/// <c>local/start.sh</c> / <c>Run-Local.ps1</c> set a shared key for local dev, which is exactly what this
/// context bearer is checked against.</para>
///
/// <para><b>Fail closed when UNCONFIGURED.</b> If neither key is set, <see cref="Resolve"/> returns null and
/// <see cref="Matches"/> is false for EVERY request — a game_server with no key never opens its edge, it is not
/// merely an unauthenticated game_server. There is deliberately no "unset means open" path.</para>
/// </summary>
internal static class PlatformEdgeKey
{
    /// <summary>The env var consulted first for the key.</summary>
    internal const string UplinkKeyVar = "PLATFORM_UPLINK_KEY";

    /// <summary>
    /// The env var consulted when <see cref="UplinkKeyVar"/> is unset — the PLATFORM's own key, mounted from the
    /// <c>platform-api-key</c> secret in cloud deploys.
    /// </summary>
    internal const string ApiKeyVar = "PLATFORM_API_KEY";

    /// <summary>The one-line operator-facing reason the game_server's edge is closed (boot log + every 401).</summary>
    internal const string UnconfiguredWarning =
        "PLATFORM_UPLINK_KEY / PLATFORM_API_KEY not set on the game_server -- the /uplink and /rpc endpoints will REJECT every request (401) until a key is configured. Cloud Run deploys mount platform-api-key; local dev (local/start.sh, Run-Local.ps1) sets a shared key.";

    /// <summary>
    /// The key the game_server's edge will accept, or null when the chosen env var carries no non-blank value.
    /// Same source, same shape as the gate's userinfo: the raw UTF-8 bytes of the trimmed env string, compared as such.
    /// </summary>
    internal static byte[] Resolve()
    {
        // The uplink key wins whenever it is set at all, even if blank; a blank
        // PLATFORM_UPLINK_KEY does not fall through to PLATFORM_API_KEY and so leaves the edge
        // closed.
        string? raw = Environment.GetEnvironmentVariable(UplinkKeyVar) ?? Environment.GetEnvironmentVariable(ApiKeyVar);
        string? trimmed = raw?.Trim();
        // Whitespace-only counts as unset, so a key of "   " resolves to null and every request is
        // refused rather than matching an empty bearer.
        return string.IsNullOrWhiteSpace(trimmed) ? null : Encoding.UTF8.GetBytes(trimmed);
    }

    /// <summary>
    /// True ONLY when <paramref name="ctx"/> carries <c>Authorization: Bearer &lt;key&gt;</c> whose token equals
    /// <paramref name="expectedKey"/>. False when the key is unconfigured — never "unset means allow".
    ///
    /// <para>Compared via SHA-256 digests, the same shape <see cref="Middleware.PlatformApiKeyAuthMiddleware"/> uses for userinfo: the
    /// digests are fixed-length, so no length gate can leak the key's length.</para>
    /// </summary>
    internal static bool Matches(HttpContext ctx, byte[]? expectedKey)
    {
        // Unconfigured key means reject, never allow; callers pass the result of Resolve straight
        // in.
        if (expectedKey is null)
            return false;
        string header = ctx.Request.Headers.Authorization.ToString();
        // The scheme match ignores case, so "bearer abc" is accepted the same as "Bearer abc".
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return false;
        // The token is trimmed to match Resolve, which trims the configured key, so stray spaces
        // on either side never cause a mismatch.
        byte[] presented = Encoding.UTF8.GetBytes(header.AsSpan("Bearer ".Length).Trim().ToString());

        // Both buffers are 32 bytes because SHA-256 always yields 32; hashing first lets keys of
        // any length compare in fixed time.
        Span<byte> presentedHash = stackalloc byte[32];
        Span<byte> expectedHash = stackalloc byte[32];
        SHA256.HashData(presented, presentedHash);
        SHA256.HashData(expectedKey, expectedHash);
        // FixedTimeEquals takes the same time wherever the digests first differ, so response
        // timing does not reveal how much of the token was right.
        return CryptographicOperations.FixedTimeEquals(presentedHash, expectedHash);
    }
}
