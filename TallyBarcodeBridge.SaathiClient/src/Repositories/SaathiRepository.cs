using System.Net.Http.Json;
using System.Text.Json;
using Serilog;
using TallyBarcodeBridge.SaathiClient.Models;
using TallyBarcodeBridge.SaathiClient.Relay;
using TallyBarcodeBridge.SaathiClient.Storage;

namespace TallyBarcodeBridge.SaathiClient.Repositories;

/// <summary>
/// The paired PC's documents and reminders: lists read from the <see cref="ApiCache"/> that the
/// <see cref="RelayInboxPoller"/> fills, and the calls that change them on the relay.
/// </summary>
public sealed class SaathiRepository
{
    /// <summary>
    /// Shown for every failure other than an unreadable file or a refusal, so a user can't tell a
    /// timeout from a broken connection.
    /// </summary>
    private const string Unreachable = "Could not reach your CA's relay. Check your internet and try again.";

    private readonly PairedPc _pc;
    private readonly ApiCache _cache;
    private readonly RelayInboxPoller _poller;
    private readonly ILogger _log;

    public SaathiRepository(PairedPc pc, ApiCache cache, RelayInboxPoller poller, ILogger log)
    {
        _pc = pc;
        _cache = cache;
        _poller = poller;
        _log = log;
    }

    /// <summary>
    /// Reads only what the last poll cached, so a change made on the relay shows here only after
    /// PollAsync has run.
    /// </summary>
    public IReadOnlyList<SaathiSubmission> MySubmissions() =>
        _cache.Get(RelayInboxPoller.Key(_pc, "submissions")).Items().Select(SaathiSubmission.FromJson).ToList();

    public IReadOnlyList<PendingReminder> MyReminders() =>
        _cache.Get(RelayInboxPoller.Key(_pc, "reminders")).Items().Select(PendingReminder.FromJson).ToList();

    public Task TriggerRefreshAsync() => _poller.PollAsync();

    /// <summary>Uploads the file to the CA. Null when the relay has it, else the text to show.</summary>
    public async Task<string?> SendDocumentAsync(string path, IntakeKind kind, string note)
    {
        // The whole file is held in memory and then base64-encoded, which grows it by a third: a 3
        // MB file is sent as 4 MB of text.
        byte[] bytes;
        // Read errors are returned before any network call, so they show the file's own message,
        // not the relay text.
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "Couldn't read the file: " + ex.Message; }
        try
        {
            var body = new Dictionary<string, object?>
            {
                ["kind"] = kind switch
                {
                    IntakeKind.Invoice => "invoice",
                    IntakeKind.BankStatement => "bank-statement",
                    IntakeKind.Receipt => "receipt",
                    _ => "other",
                },
                ["note"] = note,
                ["fileName"] = Path.GetFileName(path),
                ["contentType"] = ContentType(path),
                ["dataBase64"] = Convert.ToBase64String(bytes),
            };
            // The relative path relies on the poller's client having a base address.
            using var resp = await _poller.Http.PostAsJsonAsync("submissions", body);
            if (!resp.IsSuccessStatusCode)
            {
                var text = await resp.Content.ReadAsStringAsync();
                string? msg = null;
                // A body that isn't JSON is ignored, and the status-code message below is shown
                // instead.
                try { using var doc = JsonDocument.Parse(text); msg = doc.RootElement.Str("errorMessage"); } catch (JsonException) { }
                return msg ?? $"Your CA's relay refused the document ({(int)resp.StatusCode}). Please try again.";
            }
            // Polls at once so MySubmissions includes the new document when this returns.
            await _poller.PollAsync();
            return null;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Sending {Path} failed", path);
            return Unreachable;
        }
    }

    public async Task<Result<RelayDocument>> OpenSubmissionAsync(SaathiSubmission s)
    {
        try
        {
            // A relay-given PhotoUrl wins; otherwise the id is escaped into the document route.
            using var resp = await _poller.Http.GetAsync(s.PhotoUrl ?? $"submissions/{Uri.EscapeDataString(s.Id)}/document");
            if (!resp.IsSuccessStatusCode)
                return Result<RelayDocument>.Err($"Couldn't fetch the document ({(int)resp.StatusCode}).");
            return Result<RelayDocument>.Ok(new RelayDocument
            {
                Filename = resp.Content.Headers.ContentDisposition?.FileName?.Trim('"'),
                Bytes = await resp.Content.ReadAsByteArrayAsync(),
            });
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Opening submission {Id} failed", s.Id);
            return Result<RelayDocument>.Err(Unreachable);
        }
    }

    public async Task<bool> MarkReminderCompletedAsync(long id)
    {
        try
        {
            // Any non-success status, such as an unknown id, gives false, the same as a network
            // failure.
            using var resp = await _poller.Http.PostAsync($"reminders/{id}/complete", null);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Completing reminder {Id} failed", id);
            return false;
        }
    }

    /// <summary>
    /// The extension is matched case-insensitively; anything unlisted is sent as octet-stream.
    /// </summary>
    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".pdf" => "application/pdf",
        ".csv" => "text/csv",
        _ => "application/octet-stream",
    };
}
