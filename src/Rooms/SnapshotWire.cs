namespace VelbeTec.Sdk.Rooms;

/// <summary>Common wire-snapshot shaping: quantization for small JSON bodies and list mapping.</summary>
public static class SnapshotWire
{
    /// <summary>Round to 1 decimal — keeps small JSON bodies short.</summary>
    public static float Q1(float value) => (float)Math.Round(value * 10f) / 10f;

    /// <summary>Round to 2 decimals — trims angle/aim float churn.</summary>
    public static float Q2(float value) => (float)Math.Round(value * 100f) / 100f;

    public static TWire[] Map<T, TWire>(IReadOnlyList<T> items, Func<T, TWire> map)
    {
        // A null or empty list yields an empty array, never null.
        if (items is null || items.Count == 0) return [];
        var wire = new TWire[items.Count];
        for (var i = 0; i < items.Count; i++) wire[i] = map(items[i]);
        return wire;
    }

    /// <summary>Index-aware map — for senders that need a slot-style index alongside each item.</summary>
    public static TWire[] Map<T, TWire>(IReadOnlyList<T> items, Func<T, int, TWire> map)
    {
        if (items is null || items.Count == 0) return [];
        var wire = new TWire[items.Count];
        for (var i = 0; i < items.Count; i++) wire[i] = map(items[i], i);
        return wire;
    }
}
