/*
 * Extension readers pull typed values off a JsonElement without throwing. Each returns null, or
 * the fallback for StrOr, when the element is not an object, the property is absent, or its kind
 * does not fit. Int and Long accept JSON numbers and numeric strings alike. Items yields only the
 * object entries of an "items" array.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TallyBarcodeBridge.SaathiClient.Models;

/// <summary>Defensive reads off a <see cref="JsonElement"/> — skip nulls/wrong kinds instead of throwing.</summary>
internal static class Json
{
    public static string? Str(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;

    public static string StrOr(this JsonElement e, string name, string fallback) => e.Str(name) ?? fallback;

    /// <summary>
    /// A number such as 3.7 fails TryGetInt64 and is truncated to 3 through GetDouble. A string
    /// like "12" parses to 12, but "1.5" gives null.
    /// </summary>
    public static int? Int(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
            ? p.ValueKind switch
            {
                JsonValueKind.Number => p.TryGetInt64(out var l) ? (int)l : (int)p.GetDouble(),
                JsonValueKind.String => int.TryParse(p.GetString(), out var i) ? i : null,
                _ => null,
            }
            : null;

    /// <summary>
    /// Works the same way as Int but at long width, so a string "2048" gives 2048.
    /// </summary>
    public static long? Long(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
            ? p.ValueKind switch
            {
                JsonValueKind.Number => p.TryGetInt64(out var l) ? l : (long)p.GetDouble(),
                JsonValueKind.String => long.TryParse(p.GetString(), out var l2) ? l2 : null,
                _ => null,
            }
            : null;

    /// <summary>Yields the objects of the envelope's <c>items</c> array; nothing if it's missing/empty.</summary>
    public static IEnumerable<JsonElement> Items(this JsonElement e)
    {
        // Entries of other kinds inside the array, such as null or bare numbers, are skipped
        // silently.
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Object) yield return item;
    }
}
