using System.Text.Json;

namespace VelbeTec.Sdk.Data;

/// <summary>Tolerant reads of fields out of runtime-data rows.</summary>
internal static class JsonRead
{
    /// <summary>The field as an int; null when the row is not an object, or the field is absent or not an integer.</summary>
    public static int? Int(JsonElement element, string field) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(field, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var number) ? number : null;
}

/// <summary>What changed between two rows, as a patch of top-level fields.</summary>
internal static class JsonMergeDiff
{
    /// <summary>
    /// The top-level fields of <paramref name="row"/> that are new or differ from <paramref name="prior"/>; empty when
    /// nothing changed. Null when the change cannot be said as such a patch: either side is not an object, or a field
    /// of <paramref name="prior"/> is gone from <paramref name="row"/>.
    /// </summary>
    public static Dictionary<string, JsonElement>? Diff(JsonElement prior, JsonElement row)
    {
        if (prior.ValueKind != JsonValueKind.Object || row.ValueKind != JsonValueKind.Object) return null;
        foreach (var field in prior.EnumerateObject())
            if (!row.TryGetProperty(field.Name, out _)) return null;
        var changed = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var field in row.EnumerateObject())
            if (!prior.TryGetProperty(field.Name, out var before) || !JsonElement.DeepEquals(before, field.Value))
                changed[field.Name] = field.Value;
        return changed;
    }
}
