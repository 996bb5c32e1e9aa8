using System;
using System.Collections.Generic;

namespace TallyBarcodeBridge.SaathiClient.Pairing;

/// <summary>
/// A parsed pair token from the &quot;Pair with code&quot; wizard.
///
/// • <c>code</c> — a plain pair code from the CA. Redeemed over the INTERNET via the
///   cloud licence server (<c>/api/v1/tbb/redeem</c>); the response carries the paired PC's
///   device token + relay URL. No desktop scan needed.
/// • <c>internet</c> — the <c>casaathi://pair?…</c> deep link a paired desktop TBB shows for
///   inviting ANOTHER phone. Redeemed straight against the relay as a device with the carried
///   one-time invite; no cloud server involved.
/// </summary>
public sealed class PairToken
{
    public string Mode { get; init; } = "code";          // "code" | "internet"
    public string Token { get; init; } = "";             // the pair code, or the one-time OTT
    public string? RelayBaseUrl { get; init; }            // internet mode only
    public string? InstallId { get; init; }               // internet mode only
    public string? Role { get; init; }                    // internet mode only (Accountant/Viewer)
    public string? TallyCompany { get; init; }
    public string? WorkerId { get; init; }
    public string? UserFullName { get; init; }            // optional personalisation carried in the link

    public bool IsPairCode => Mode == "code";             // cloud licence server
    public bool IsInternet => Mode == "internet";         // relay invite, no cloud server

    /// <summary>Parse a scanned / pasted string. Accepts a plain pair code or a <c>casaathi://pair</c> deep link.</summary>
    public static PairToken? TryParse(string? input)
    {
        // Null, empty and whitespace-only input all return null; anything else is at least a bare
        // pair code.
        var raw = (input ?? "").Trim();
        if (raw.Length == 0) return null;

        // Only the casaathi scheme with host "pair" is read as a link; any other URI, even http,
        // falls through and is kept whole as a bare code.
        if (raw.StartsWith("casaathi://", StringComparison.OrdinalIgnoreCase) &&
            Uri.TryCreate(raw, UriKind.Absolute, out var uri) &&
            string.Equals(uri.Host, "pair", StringComparison.OrdinalIgnoreCase))
        {
            var q = ParseQuery(uri.Query);
            // A link with no mode defaults to "lan", which matches neither branch below, so it is
            // rejected.
            var mode = (q.GetValueOrDefault("mode") ?? "lan").ToLowerInvariant();
            var company = q.GetValueOrDefault("company");
            var worker = q.GetValueOrDefault("worker");

            if (mode == "code")
            {
                // A cloud-server pair code from the licence server.
                var code = q.GetValueOrDefault("code") ?? q.GetValueOrDefault("token");
                // "code" wins over "token" when both are present; a blank value rejects the whole
                // link.
                if (string.IsNullOrWhiteSpace(code)) return null;
                var name = q.GetValueOrDefault("name")?.Trim();
                // A name that is blank after trimming is stored as null so it is not sent to the
                // server.
                return new PairToken { Mode = "code", Token = code!, UserFullName = string.IsNullOrEmpty(name) ? null : name };
            }
            if (mode == "internet")
            {
                var relay = q.GetValueOrDefault("relay");
                var iid = q.GetValueOrDefault("iid");
                var ott = q.GetValueOrDefault("ott");
                // An empty value such as "ott=" passes this check because ParseQuery stores ""
                // rather than null; only a missing key rejects.
                if (relay is null || iid is null || ott is null) return null;
                return new PairToken { Mode = "internet", Token = ott, RelayBaseUrl = relay, InstallId = iid,
                    Role = q.GetValueOrDefault("role"), TallyCompany = company, WorkerId = worker };
            }
            // Any other mode is rejected — only cloud pair codes + relay invites are supported.
            return null;
        }

        // A bare pair code typed or pasted directly.
        return new PairToken { Mode = "code", Token = raw };
    }

    /// <summary>
    /// Keys are case-sensitive and a repeated key keeps its last value, e.g. "a=1&amp;a=2" gives a
    /// = "2". A part with no "=" maps to "".
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        var q = query.StartsWith('?') ? query[1..] : query;
        if (q.Length == 0) return dict;
        foreach (var part in q.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = part.IndexOf('=');
            if (idx < 0) { dict[Uri.UnescapeDataString(part)] = ""; continue; }
            var key = Uri.UnescapeDataString(part[..idx]);
            // Splitting at the first "=" keeps later "=" in the value, e.g. "ott=ab==" gives
            // "ab==".
            var value = Uri.UnescapeDataString(part[(idx + 1)..]);
            dict[key] = value;
        }
        return dict;
    }
}
