using System.Collections.Concurrent;
using System.Text.Json;

namespace TallyBarcodeBridge.SaathiClient.Storage;

/// <summary>The relay's latest answers, in memory, by key.</summary>
public sealed class ApiCache
{
    private readonly ConcurrentDictionary<string, JsonElement> _entries = new();

    public void Set(string key, JsonElement value) => _entries[key] = value;

    /// <summary>
    /// A key never set gives default(JsonElement), whose ValueKind is Undefined, rather than an
    /// exception.
    /// </summary>
    public JsonElement Get(string key) => _entries.TryGetValue(key, out var v) ? v : default;
}
