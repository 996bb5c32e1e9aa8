using System.Net.Http.Headers;
using System.Text.Json;
using Serilog;
using TallyBarcodeBridge.SaathiClient.Models;
using TallyBarcodeBridge.SaathiClient.Storage;

namespace TallyBarcodeBridge.SaathiClient.Relay;

/// <summary>
/// Fetches the pair's submissions and reminders from the relay, at once and then every
/// thirty seconds, and keeps each good answer in the <see cref="ApiCache"/>. A failed fetch
/// is logged and the last lists stay.
/// </summary>
public sealed class RelayInboxPoller : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly PairedPc _pc;
    private readonly ApiCache _cache;
    private readonly ILogger _log;
    private Timer? _timer;

    /// <summary>The pair's relay calls, authenticated with the paired PC's device token.</summary>
    internal HttpClient Http { get; }

    public RelayInboxPoller(PairedPc pc, ApiCache cache, ILogger log)
    {
        _pc = pc;
        _cache = cache;
        _log = log;
        Http = new HttpClient
        {
            BaseAddress = new Uri(pc.RelayBaseUrl.TrimEnd('/') + "/api/v1/pairs/" + Uri.EscapeDataString(pc.RelayPairId) + "/"),
            Timeout = TimeSpan.FromSeconds(35),
        };
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pc.DeviceToken);
    }

    internal static string Key(PairedPc pc, string list) => pc.RelayPairId + "/" + list;

    public void Start() => _timer = new Timer(_ => _ = PollAsync(), null, TimeSpan.Zero, Interval);

    /// <summary>Fetches both lists now; returns when both fetches have ended.</summary>
    internal async Task PollAsync()
    {
        foreach (var list in new[] { "submissions", "reminders" })
        {
            try
            {
                var text = await Http.GetStringAsync(list);
                using var doc = JsonDocument.Parse(text);
                _cache.Set(Key(_pc, list), doc.RootElement.Clone());
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "Relay poll of {List} failed; keeping the last list", list);
            }
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        Http.Dispose();
    }
}
