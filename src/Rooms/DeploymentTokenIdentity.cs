using System;
using System.Text;
using System.Text.Json;

namespace VelbeTec.Sdk.Rooms;

/// <summary>
/// Reads platform identity straight out of the deployment token
/// environment variable instead of trusting the caller's own claim.
/// </summary>
public static class DeploymentTokenIdentity
{
    /// <summary>
    /// The deployment token env var.
    /// </summary>
    public const string DeploymentTokenEnv = "VELBETEC_DEPLOYMENT_TOKEN";

    /// <summary>
    /// Resolves this deployment's id from the token env var's deployment_id
    /// claim. Returns null if the variable is unset/empty or carries no
    /// readable claim.
    /// </summary>
    public static string? ResolveDeploymentId(Func<string, string?> getEnv)
    {
        var token = getEnv(DeploymentTokenEnv);
        if (string.IsNullOrWhiteSpace(token))
            return null;
        return ReadDeploymentIdClaim(token);
    }

    public static string? ResolveDeploymentId() => ResolveDeploymentId(Environment.GetEnvironmentVariable);

    /// <summary>
    /// Reads the "deployment_id" claim out of a JWT's payload segment
    /// without verifying the signature. Returns null on any parse failure
    /// or a missing/non-string claim.
    /// </summary>
    internal static string? ReadDeploymentIdClaim(string jwt)
    {
        // Only the second segment is read; a token with fewer than two dot-separated parts yields
        // null.
        var parts = jwt.Split('.');
        if (parts.Length < 2)
            return null;
        try
        {
            var payload = Base64UrlDecode(parts[1]);
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.TryGetProperty("deployment_id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                return idEl.GetString();
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            // Malformed base64 or JSON yields null rather than throwing into startup.
            return null;
        }
        return null;
    }

    private static string Base64UrlDecode(string input)
    {
        // Base64url swaps these two characters and drops padding; restoring both lets Convert
        // decode it. A length of 1 mod 4 is left as is and fails as FormatException.
        var s = input.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            // e.g. a 6-character segment gets "==" to reach 8.
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        var bytes = Convert.FromBase64String(s);
        return Encoding.UTF8.GetString(bytes);
    }
}
