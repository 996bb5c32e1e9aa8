using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TallyBarcodeBridge.SaathiClient.Models;

namespace TallyBarcodeBridge.SaathiClient.Pairing;

/// <summary>
/// Client for the cloud licence-validation server: redeems a one-time pair token for a paired
/// PC's device credentials ("Pair with code"). The phone only needs plain HTTPS JSON.
/// </summary>
public sealed class LicenseServerClient : IDisposable
{
    /// <summary>Base URL of the licence/pair server.</summary>
    public const string DefaultBaseUrl = "https://pairing.example";

    /// <summary>
    /// One client owns one HttpClient for its lifetime; Dispose releases it, so callers should keep
    /// a single instance rather than one per request.
    /// </summary>
    private readonly HttpClient _http;

    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    public LicenseServerClient(string? baseUrl = null)
    {
        // Trimming then re-adding one slash makes relative paths like "api/v1/tbb/redeem" append
        // to the base path instead of replacing its last segment.
        // SAATHI_LICENSE_URL points the client at another server, such as a local stand-in.
        var b = (baseUrl ?? Environment.GetEnvironmentVariable("SAATHI_LICENSE_URL") ?? DefaultBaseUrl).TrimEnd('/');
        _http = new HttpClient { BaseAddress = new Uri(b + "/"), Timeout = TimeSpan.FromSeconds(35) };
    }

    /// <summary>Redeem a pair-code token. <c>deviceTokenHash</c> = hex SHA-256 of the random
    /// device token the phone invented; only its hash goes to the server. The optional <paramref name="userFullName"/>
    /// is sent only when it is not empty.</summary>
    public async Task<Result<RedeemResponse>> RedeemPairCodeAsync(
        string pairToken, string phoneId, string deviceTokenHash,
        string? deviceLabel, string? osVersion, string? userFullName, CancellationToken ct = default)
    {
        // Optional fields are left out of the body entirely rather than sent as null; label and OS
        // are sent even when empty, the full name only when non-empty.
        var body = new Dictionary<string, object?>
        {
            ["pairToken"] = pairToken,
            ["phoneId"] = phoneId,
            ["deviceTokenHash"] = deviceTokenHash,
        };
        if (deviceLabel is not null) body["deviceLabel"] = deviceLabel;
        if (osVersion is not null) body["osVersion"] = osVersion;
        if (!string.IsNullOrEmpty(userFullName)) body["userFullName"] = userFullName;

        try
        {
            // A non-2xx status does not throw here; it falls through to the success check below so
            // the server's errorCode can still be read.
            using var resp = await _http.PostAsJsonAsync("api/v1/tbb/redeem", body, JsonOpts, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            JsonElement root;
            // Clone lets the root outlive the disposed document. An empty body parses as "{}" and
            // then fails the success check, not the parse.
            try { using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw); root = doc.RootElement.Clone(); }
            catch { return Result<RedeemResponse>.Err("The licence server sent an unreadable response. Try again."); }

            // Only a JSON literal true counts; a missing field, "true" as a string or 1 all mean
            // failure.
            var success = root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
            if (!resp.IsSuccessStatusCode || !success)
            {
                // With no errorCode the fallback "SERVER_ERROR" has no case in FriendlyMessage, so
                // the server's errorMessage or a generic text with that code is shown.
                var code = root.StrOr("errorCode", "SERVER_ERROR");
                return Result<RedeemResponse>.Err(FriendlyMessage(code, root.Str("errorMessage")));
            }

            // Missing fields become defaults, e.g. Role "Owner" and WorkerId "main", so an empty
            // PairId or InstallId is possible and not rejected here.
            return Result<RedeemResponse>.Ok(new RedeemResponse
            {
                PairId = root.StrOr("pairId", ""), InstallId = root.StrOr("installId", ""),
                RelayBaseUrl = root.StrOr("relayBaseUrl", ""), Role = root.StrOr("role", "Owner"),
                TallyCompany = root.StrOr("tallyCompany", ""), WorkerId = root.StrOr("workerId", "main"),
                CaFirmName = root.StrOr("caFirmName", "your CA"), CaFirmLogoUrl = root.Str("caFirmLogoUrl"),
            });
        }
        catch (OperationCanceledException) { return Result<RedeemResponse>.Err("The licence server didn't respond in time. Check your internet and try again."); }
        catch (Exception) { return Result<RedeemResponse>.Err("Could not reach the licence server. Check your internet and try again."); }
    }

    /// <summary>Map a stable server <c>errorCode</c> to the friendly message shown to the owner.</summary>
    private static string FriendlyMessage(string code, string? serverMessage) => code switch
    {
        "PAIR_TOKEN_FORMAT_INVALID" => "That pair code isn't in the right format. Check for typos and try again.",
        "PAIR_TOKEN_NOT_FOUND" => "Pair code not recognised. Double-check the code with your CA.",
        "PAIR_TOKEN_ALREADY_REDEEMED" => "This pair code has already been used. Ask your CA for a fresh code.",
        "PAIR_TOKEN_CANCELLED" or "PAIR_TOKEN_LAPSED" => "This pair code is no longer active. Ask your CA for a fresh code.",
        "CA_PRACTICE_REVOKED" => "Your CA's licence is no longer active. Please contact them.",
        "PHONE_CAP_EXCEEDED" => "Your CA's licence has no free device slots. Ask them to free one or upgrade.",
        "INSTALL_UNKNOWN" => "Your CA's main TBB isn't currently registered with the relay. Please contact them.",
        "RELAY_UNREACHABLE" => "Could not reach the relay. Check your internet and try again.",
        "TOO_MANY_ATTEMPTS" => "Too many attempts from this network. Try again in a few minutes.",
        _ => serverMessage ?? $"Pair-code redeem failed ({code}). Please try again.",
    };

    public void Dispose() => _http.Dispose();
}
