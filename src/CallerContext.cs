namespace VelbeTec.Sdk;

/// <summary>Who made a call, as the platform relayed it.</summary>
public enum CallerKind
{
    Unknown,
    Server,
    Player,
    System,
}

/// <summary>The caller the platform stated for an RPC: kind, project, environment, key id and player.</summary>
public sealed record CallerInfo(
    CallerKind Kind,
    string Project,
    string Env,
    string KeyId,
    string? PlayerId,
    IReadOnlyList<string> PlayerProviders);

/// <summary>The caller of the code now running, published through <see cref="Platform.InvocationCaller"/>.</summary>
public sealed record CallerContext(CallerInfo? Info)
{
    public CallerKind Kind => Info?.Kind ?? CallerKind.Unknown;
    public string? PlayerId => Info?.PlayerId;

    public static CallerContext From(CallerInfo? info) => new(info);

    public static CallerContext ForPlayer(string playerId, IReadOnlyList<string>? providers) =>
        new(new CallerInfo(CallerKind.Player, "", "", "", playerId, providers ?? Array.Empty<string>()));
}

/// <summary>One RPC as the server's handlers see it.</summary>
public sealed record RpcRequestContext(
    string MethodName,
    string? PlayerId,
    string? DisplayName,
    string? PayloadBase64,
    CallerInfo? Caller,
    DateTimeOffset? ReceivedAt,
    bool OneWay = false);
