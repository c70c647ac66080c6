/*
 * Fingerprints a player set so that order, repeated IDs and null or empty IDs don't change the
 * hash.
 */
using System.Security.Cryptography;
using System.Text;

namespace VelbeTec.Sdk.Rooms;

/// <summary>Lowercase hex SHA-256 of the sorted, deduplicated, newline-joined player-UUID set.</summary>
internal static class RosterHash
{
    public static string Compute(IEnumerable<string> playerIds)
    {
        // Ordinal dedupe and sort make the output culture-independent; for example, [b, a, b] and
        // [a, b] both become "a\nb" before hashing.
        var normalized = playerIds
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        var joined = string.Join('\n', normalized);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(joined)));
    }
}
