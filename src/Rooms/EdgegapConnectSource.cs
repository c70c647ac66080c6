using System;
using System.Text.Json;

namespace VelbeTec.Sdk.Rooms;

/// <summary>
/// The external host, port and transport a player connects to.
/// </summary>
public sealed record ConnectEndpoint(string Host, int Port, string Transport);

/// <summary>
/// Reads the game server's own connect endpoint off the env vars the hosting
/// platform injects at deploy time. Returns null if no public host or IP is
/// set, which a caller handles by falling through to another source.
/// </summary>
public static class EdgegapConnectSource
{
    /// <summary>
    /// The platform-neutral public-address signal: a resolvable host name,
    /// or an IP literal.
    /// </summary>
    public const string NeutralPublicHostEnv = "VELBETEC_PUBLIC_HOST";

    public const string NeutralPublicIpEnv = "VELBETEC_PUBLIC_IP";

    public const string NeutralPortsMappingEnv = "VELBETEC_PORTS_MAPPING";

    public const string PublicIpEnv = "ARBITRIUM_PUBLIC_IP";

    public const string PortsMappingEnv = "ARBITRIUM_PORTS_MAPPING";

    private const string DefaultTransport = "ws";

    /// <summary>
    /// Resolves this game server's connect endpoint: host from the neutral
    /// host, neutral IP or Edgegap IP variable (first set wins), port and
    /// transport from the ports mapping, falling back to
    /// <paramref name="listenPort"/> and "ws".
    /// </summary>
    public static ConnectEndpoint? Resolve(Func<string, string?> getEnv, int listenPort)
    {
        var neutralHost = getEnv(NeutralPublicHostEnv);
        string? host;
        // Prefer the portable neutral signal; keep ARBITRIUM fallback temporarily.
        if (!string.IsNullOrWhiteSpace(neutralHost))
        {
            host = neutralHost;
        }
        else
        {
            var neutralIp = getEnv(NeutralPublicIpEnv);
            // Host precedence is neutral host, then neutral IP, then the Edgegap variable;
            // whitespace-only values count as unset.
            host = !string.IsNullOrWhiteSpace(neutralIp) ? neutralIp : getEnv(PublicIpEnv);
        }
        if (string.IsNullOrWhiteSpace(host))
            return null;

        // The neutral ports mapping wins over the Edgegap one whenever it is non-blank.
        var neutralPorts = getEnv(NeutralPortsMappingEnv);
        var portsMapping = !string.IsNullOrWhiteSpace(neutralPorts)
            ? neutralPorts
            : getEnv(PortsMappingEnv);
        var (externalPort, portProtocol) = ResolveExternalPortAndTransport(portsMapping, listenPort);
        // A missing mapping keeps the listen port and "ws". The host is trimmed, but a port entry
        // that can't be read also falls back.
        return new ConnectEndpoint(host.Trim(), externalPort ?? listenPort, portProtocol ?? DefaultTransport);
    }

    public static ConnectEndpoint? Resolve(int listenPort) => Resolve(Environment.GetEnvironmentVariable, listenPort);

    /// <summary>
    /// Parses either ports-mapping shape: a flat JSON object keyed by
    /// internal port ("7190", "7190/udp" or "7190/tcp") whose value is a
    /// number, a numeric string or {"external_port": N,...}, or an array of
    /// {"internal_port", "external_port", "protocol"} objects. Returns null
    /// if the value is absent, the internal port isn't present, or neither
    /// shape matches.
    /// </summary>
    internal static int? ResolveExternalPort(string? portsMappingJson, int listenPort)
    {
        return ResolveExternalPortAndTransport(portsMappingJson, listenPort).Port;
    }

    /// <summary>
    /// Same as ResolveExternalPort, but also reports the matched entry's
    /// protocol when the mapping names one. A bare "7190" key carries no
    /// protocol (null); a "7190/udp" or "7190/tcp" key or the array shape's
    /// "protocol" field does.
    /// </summary>
    internal static (int? Port, string? Protocol) ResolveExternalPortAndTransport(string? portsMappingJson, int listenPort)
    {
        if (string.IsNullOrWhiteSpace(portsMappingJson))
            return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(portsMappingJson);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // Keys are tried in order bare, /udp, /tcp, and the first present wins even if its
                // value can't be read as a port; e.g. listen 7190 with {"7190/tcp": 31500} yields
                // (31500, "tcp").
                foreach (var (key, protocol) in new[] { (listenPort.ToString(), (string?)null), ($"{listenPort}/udp", (string?)"udp"), ($"{listenPort}/tcp", (string?)"tcp") })
                {
                    if (root.TryGetProperty(key, out var value))
                        return (ReadPort(value), protocol);
                }
            }
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in root.EnumerateArray())
                {
                    // Array entries need an integer internal_port equal to the listen port; the
                    // first match wins.
                    if (entry.TryGetProperty("internal_port", out var internalElement)
                        && internalElement.ValueKind == JsonValueKind.Number
                        && internalElement.TryGetInt32(out var internalPort)
                        && internalPort == listenPort
                        && entry.TryGetProperty("external_port", out var externalElement))
                    {
                        string? protocol = entry.TryGetProperty("protocol", out var p) && p.ValueKind == JsonValueKind.String
                            ? p.GetString()
                            : null;
                        return (ReadPort(externalElement), protocol);
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Unparseable JSON is treated as no mapping, so Resolve falls back to the listen port.
            return (null, null);
        }
        return (null, null);
    }

    /// <summary>
    /// Reads a port out of a bare JSON number, a numeric string, or an
    /// object carrying an external_port field.
    /// </summary>
    private static int? ReadPort(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Number when value.TryGetInt32(out var bare):
                return bare;
            // Some mapping shapes may serialize ports as JSON strings.
            case JsonValueKind.String when int.TryParse(value.GetString(), out var parsedPort):
                return parsedPort;
            case JsonValueKind.Object when value.TryGetProperty("external_port", out var external):
                // Recursing lets {"external_port": "31500"} resolve through the string case.
                return ReadPort(external);
            default:
                return null;
        }
    }
}
