namespace VelbeTec.Sdk.Util;

/// <summary>Room and group names of the form <c>clientKey:name</c>, which carry the end client they belong to.</summary>
internal static class DisplayNames
{
    /// <summary>The client key before the first ':' (e.g. "acme" from "acme:lobby"); null when the name carries none.</summary>
    public static string? ExtractClientKey(string? name)
    {
        var colon = name?.IndexOf(':') ?? -1;
        return colon > 0 && colon < name!.Length - 1 ? name[..colon] : null;
    }
}
