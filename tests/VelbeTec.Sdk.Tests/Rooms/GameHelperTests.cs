using System.Security.Cryptography;
using System.Text.Json;
using VelbeTec.Sdk.Rooms;

namespace VelbeTec.Sdk.Tests.Rooms;

public class GameHelperTests
{
    /// <summary>
    /// Env looks keys up in the given pairs. An unknown key yields the default tuple, so its Value
    /// is null, just like an unset variable.
    /// </summary>
    static Func<string, string?> Env(params (string Key, string? Value)[] vars) =>
        key => vars.FirstOrDefault(v => v.Key == key).Value;

    [Fact]
    public void ConnectEndpointComesFromThePlatformEnv()
    {
        // Whitespace around the IP is trimmed, and a "/udp" suffix on the mapping key sets the
        // transport.
        var endpoint = EdgegapConnectSource.Resolve(
            Env(("ARBITRIUM_PUBLIC_IP", " 10.0.0.5 "), ("ARBITRIUM_PORTS_MAPPING", """{"7190/udp":31500}""")), 7190);
        Assert.Equal(new ConnectEndpoint("10.0.0.5", 31500, "udp"), endpoint);
    }

    /// <summary>
    /// A bare port key means "ws". Values may be numbers, numeric strings or objects with
    /// external_port, and a bare key wins over a suffixed one (the 31504 case). Array entries match
    /// only on a numeric internal_port. No match, or text that isn't JSON, falls back to the
    /// internal port 7190 over "ws".
    /// </summary>
    [Theory]
    [InlineData("""{"7190":31501}""", 31501, "ws")]
    [InlineData("""{"7190/udp":"31502"}""", 31502, "udp")]
    [InlineData("""{"7190/tcp":{"external_port":31503}}""", 31503, "tcp")]
    [InlineData("""{"7190":{"external_port":"31504"},"7190/udp":1}""", 31504, "ws")]
    [InlineData("""[{"internal_port":80,"external_port":1},{"internal_port":7190,"external_port":31505,"protocol":"udp"}]""", 31505, "udp")]
    [InlineData("""[{"internal_port":"7190","external_port":1},{"internal_port":7190,"external_port":31507}]""", 31507, "ws")]
    [InlineData("""{"80":31506}""", 7190, "ws")]
    [InlineData("not json", 7190, "ws")]
    public void PortsMappingShapes(string mapping, int port, string transport) =>
        Assert.Equal(new ConnectEndpoint("h", port, transport),
            EdgegapConnectSource.Resolve(Env(("VELBETEC_PUBLIC_HOST", "h"), ("VELBETEC_PORTS_MAPPING", mapping)), 7190));

    /// <summary>
    /// The host comes from VELBETEC_PUBLIC_HOST, then VELBETEC_PUBLIC_IP, then ARBITRIUM_PUBLIC_IP.
    /// A blank value counts as unset, and no host at all gives a null endpoint. Port 1 shows that
    /// the VELBETEC mapping is read before the ARBITRIUM one.
    /// </summary>
    [Theory]
    [InlineData("host.example", "1.1.1.1", "2.2.2.2", "host.example")]
    [InlineData(" ", "1.1.1.1", "2.2.2.2", "1.1.1.1")]
    [InlineData(null, null, "2.2.2.2", "2.2.2.2")]
    [InlineData(null, " ", null, null)]
    public void HostPrecedenceAndNeutralMappingFirst(string? host, string? ip, string? edgegap, string? expected)
    {
        var endpoint = EdgegapConnectSource.Resolve(Env(
            ("VELBETEC_PUBLIC_HOST", host), ("VELBETEC_PUBLIC_IP", ip), ("ARBITRIUM_PUBLIC_IP", edgegap),
            ("VELBETEC_PORTS_MAPPING", """{"7190":1}"""), ("ARBITRIUM_PORTS_MAPPING", """{"7190":2}""")), 7190);
        Assert.Equal(expected is null ? null : new ConnectEndpoint(expected, 1, "ws"), endpoint);
    }

    /// <summary>
    /// Only the middle of three dot-separated segments is read. A non-string or absent id gives
    /// null, and so do a segment that isn't a decodable JSON object, a token without dots and an
    /// empty token.
    /// </summary>
    [Theory]
    [InlineData("h.eyJkZXBsb3ltZW50X2lkIjoiZGVwLTEifQ.s", "dep-1")]
    [InlineData("h.eyJkZXBsb3ltZW50X2lkIjoiZH4_Pj4_In0.s", "d~?>>?")]
    [InlineData("h.eyJkZXBsb3ltZW50X2lkIjoiZGVwPz5-fiJ9.s", "dep?>~~")]
    [InlineData("h.eyJkZXBsb3ltZW50X2lkIjo3fQ.s", null)]
    [InlineData("h.eyJzdWIiOiJ4In0.s", null)]
    [InlineData("no-dots", null)]
    [InlineData("h.!!!!.s", null)]
    [InlineData("h.abcde.s", null)]
    [InlineData("", null)]
    public void DeploymentIdIsReadFromTheTokenPayload(string token, string? expected) =>
        Assert.Equal(expected, DeploymentTokenIdentity.ResolveDeploymentId(Env((DeploymentTokenIdentity.DeploymentTokenEnv, token))));

    /// <summary>
    /// Only a non-empty string counts. An empty string, a number, a non-object root or no
    /// attributes all give null.
    /// </summary>
    [Theory]
    [InlineData("""{"requested_by_player_id":"p1"}""", "p1")]
    [InlineData("""{"requested_by_player_id":""}""", null)]
    [InlineData("""{"requested_by_player_id":7}""", null)]
    [InlineData("""["p1"]""", null)]
    [InlineData(null, null)]
    public void RequestedByIsANonEmptyStringOrNull(string? attributes, string? expected) =>
        Assert.Equal(expected, RoomAttributeKeys.RequestedBy(attributes is null ? null : JsonDocument.Parse(attributes).RootElement));

    [Fact]
    public void SnapshotWireQuantizesAndMaps()
    {
        // Q1 rounds to one decimal place (1.26 -> 1.3); Q2 rounds to two (1.234 -> 1.23).
        Assert.Equal(1.3f, SnapshotWire.Q1(1.26f));
        Assert.Equal(1.23f, SnapshotWire.Q2(1.234f));
        // The two-argument selector receives each item's index. A null source yields an empty
        // result rather than throwing.
        Assert.Equal(new[] { "0:a", "1:b" }, SnapshotWire.Map(new[] { "a", "b" }, (s, i) => $"{i}:{s}"));
        Assert.Empty(SnapshotWire.Map<string, string>(null!, s => s));
    }

    [Fact]
    public void RosterPutsTheLocalPlayerFirstFiltersAndCaps()
    {
        // The local player b moves to the front and the bot is filtered out. The cap applies after
        // filtering, so cap 2 gives b, a.
        var players = new[] { new Pl("a"), new Pl("b"), new Pl("bot", bot: true), new Pl("c") };
        string[] Ordered(int cap) => SnapshotRoster.Ordered(players, players[1], p => !p.IsBot, cap, p => p.Id);
        Assert.Equal(new[] { "b", "a", "c" }, Ordered(10));
        Assert.Equal(new[] { "b", "a" }, Ordered(2));
    }

    [Fact]
    public void RosterHashDependsOnlyOnTheSetOfIds()
    {
        // Duplicates and empty ids are dropped, and order doesn't matter. The hash is lowercase
        // hex SHA-256 of the sorted ids joined by newlines.
        var hash = RosterHash.Compute(new[] { "b", "a", "", "a" });
        Assert.Equal(RosterHash.Compute(new[] { "a", "b" }), hash);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("a\nb"u8)), hash);
        Assert.NotEqual(RosterHash.Compute(new[] { "a" }), hash);
    }
}
