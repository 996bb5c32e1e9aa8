/*
 * Pairs this PC with a staff credential. RedeemAsync settles the staff name and mints a fresh
 * device token, its SHA-256 hex hash and a new phone id. token.IsInternet then picks one of two
 * redemption paths, and each sends only the hash, never the raw token. The pair-code path goes
 * through LicenseServerClient, while the internet path posts JSON straight to the relay named in
 * the token. Both build a PairedPc holding the raw token plus the server's relay details, save it
 * through the shared PairedPcStore and return it in a Result.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TallyBarcodeBridge.SaathiClient.Crypto;
using TallyBarcodeBridge.SaathiClient.Models;
using TallyBarcodeBridge.SaathiClient.Storage;

namespace TallyBarcodeBridge.SaathiClient.Pairing;

/// <summary>
/// Redeems a pair code and stores the resulting credential locally. The staff member's
/// full name is required here and pinned on the credential.
/// <para>
/// Pair codes go to the cloud licence server's <c>POST /api/v1/tbb/redeem</c>.
/// Internet tokens hit the relay's <c>POST /api/v1/install/redeem-pair-code</c>.
/// Either way the result is a phoneId + device token.
/// </para>
/// </summary>
public sealed class PairingClient
{
    /// <summary>
    /// Web defaults, used only when serializing the relay request body.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts =
        new(JsonSerializerDefaults.Web);

    private readonly PairedPcStore _store;

    public PairingClient(PairedPcStore store) => _store = store;

    /// <summary>
    /// Redeem the pair code. <paramref name="userFullName"/> is what the user typed in the
    /// Pairing dialog; <paramref name="token"/>'s own UserFullName wins if set.
    /// </summary>
    public async Task<Result<PairedPc>> RedeemAsync(
        PairToken token, string userFullName, string? deviceLabel = null,
        CancellationToken ct = default)
    {
        // A non-blank name carried by the token overrides the typed one, and both are trimmed; a
        // null typed name becomes empty and is rejected just below.
        var name = !string.IsNullOrWhiteSpace(token.UserFullName)
            ? token.UserFullName.Trim()
            : (userFullName ?? "").Trim();
        if (name.Length == 0)
            return Result<PairedPc>.Err("Enter the staff member's full name before pairing.");

        // The raw token is kept only in the saved PairedPc, and the server only ever receives its
        // hash from the next line.
        var deviceToken = TokenGen.RandomBase64Url(32);
        var deviceTokenHash = TokenGen.Sha256Hex(deviceToken);
        var phoneId = TokenGen.NewPhoneId();
        var osVersion = Environment.OSVersion.VersionString;

        return token.IsInternet
            ? await RedeemViaRelayAsync(token, name, deviceToken, deviceTokenHash, phoneId,
                osVersion, deviceLabel, ct)
            : await RedeemViaPairCodeAsync(token, name, deviceToken, deviceTokenHash, phoneId,
                osVersion, deviceLabel, ct);
    }

    /// <summary>Pair code: redeems the code through <see cref="LicenseServerClient"/>.</summary>
    private async Task<Result<PairedPc>> RedeemViaPairCodeAsync(
        PairToken token, string name, string deviceToken, string deviceTokenHash,
        string phoneId, string osVersion, string? deviceLabel, CancellationToken ct)
    {
        // A server client is created per redemption and disposed when this method returns.
        using var server = new LicenseServerClient(null);
        var redeemed = await server.RedeemPairCodeAsync(
            token.Token, phoneId, deviceTokenHash, deviceLabel, osVersion, name, ct);
        // Server errors pass through unchanged, so nothing is saved on failure.
        if (redeemed.IsErr) return Result<PairedPc>.Err(redeemed.Error);
        var r = redeemed.Value;

        // Empty company and firm names become null, and without a label the install id is
        // embedded, giving "TBB Saathi (Staff) [id]".
        var paired = new PairedPc
        {
            Id = phoneId,
            Label = deviceLabel ?? "TBB Saathi (Staff) [" + r.InstallId + "]",
            DeviceToken = deviceToken,
            RelayBaseUrl = r.RelayBaseUrl,
            RelayPairId = r.PairId,
            Role = r.Role,
            ActiveCompany = string.IsNullOrEmpty(r.TallyCompany) ? null : r.TallyCompany,
            UserFullName = name,
            CaFirmName = string.IsNullOrEmpty(r.CaFirmName) ? null : r.CaFirmName,
            CaFirmLogoUrl = r.CaFirmLogoUrl,
            PairedAt = DateTime.UtcNow
        };
        // Saving happens only after the server accepted the redemption.
        _store.Save(paired);
        return Result<PairedPc>.Ok(paired);
    }

    /// <summary>Internet: relay's redeem-pair-code.</summary>
    private async Task<Result<PairedPc>> RedeemViaRelayAsync(
        PairToken token, string name, string deviceToken, string deviceTokenHash,
        string phoneId, string osVersion, string? deviceLabel, CancellationToken ct)
    {
        var relayBaseUrl = (token.RelayBaseUrl ?? "").Trim();
        var ott = token.Token;
        var installId = (token.InstallId ?? "").Trim();
        // The relay address, install id and one-time token all come from the scanned token and are
        // all required.
        if (relayBaseUrl.Length == 0 || installId.Length == 0 || ott.Length == 0)
            return Result<PairedPc>.Err("Invalid internet pair code (missing fields).");

        // The trailing slash matters because a base like ".../tbb" without one would have its last
        // segment replaced by the relative path in the post. The 35-second timeout surfaces as an
        // OperationCanceledException.
        var http = new HttpClient
        {
            BaseAddress = new Uri(relayBaseUrl.EndsWith('/') ? relayBaseUrl : relayBaseUrl + "/"),
            Timeout = TimeSpan.FromSeconds(35)
        };
        try
        {
            var body = new Dictionary<string, object?>
            {
                ["ott"] = ott,
                ["phoneId"] = phoneId,
                ["deviceTokenHash"] = deviceTokenHash,
                ["deviceLabel"] = deviceLabel,
                ["osVersion"] = osVersion,
            };
            if (!string.IsNullOrEmpty(name))
                body["userFullName"] = name;

            using var resp = await http.PostAsJsonAsync("api/v1/install/redeem-pair-code", body, JsonOpts, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            // An empty response body is parsed as "{}", so the error-field lookups yield null and
            // the generic message applies.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            var r = doc.RootElement;

            // On a non-success status the relay's errorCode and errorMessage are turned into user
            // wording.
            if (!resp.IsSuccessStatusCode)
            {
                var code = Json.Str(r, "errorCode");
                var msg = Json.Str(r, "errorMessage");
                return Result<PairedPc>.Err(RelayPairError(code, msg));
            }

            // Values from the response win over the token's. Role falls back to the token's role
            // and then "Owner", and company falls back to the token's company. The firm name and
            // logo stay unset on this path.
            var paired = new PairedPc
            {
                Id = phoneId,
                Label = deviceLabel ?? "TBB Saathi (Staff) [" + Json.StrOr(r, "installId", installId) + "]",
                DeviceToken = deviceToken,
                RelayBaseUrl = Json.StrOr(r, "relayBaseUrl", relayBaseUrl),
                RelayPairId = Json.StrOr(r, "pairId", ""),
                Role = Json.StrOr(r, "role", token.Role ?? "Owner").Trim(),
                ActiveCompany = string.IsNullOrEmpty(Json.Str(r, "tallyCompany"))
                    ? (string.IsNullOrEmpty(token.TallyCompany) ? null : token.TallyCompany)
                    : Json.Str(r, "tallyCompany"),
                UserFullName = name,
                PairedAt = DateTime.UtcNow
            };
            _store.Save(paired);
            return Result<PairedPc>.Ok(paired);
        }
        catch (OperationCanceledException)
        {
            // This also catches cancellation requested through ct, not only the client timeout.
            return Result<PairedPc>.Err("Couldn't reach the relay in time. Check your internet and try again.");
        }
        catch (JsonException)
        {
            return Result<PairedPc>.Err("The relay sent an unreadable response. Try again.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // These come before the general catch, which would otherwise report local file or
            // permission errors as a lost connection.
            return Result<PairedPc>.Err("Couldn't save the pairing on this PC: " + ex.Message);
        }
        catch (Exception)
        {
            // Everything else, such as an HttpRequestException on a failed connection, is shown as
            // a connectivity problem.
            return Result<PairedPc>.Err("No internet connection. Connect to Wi-Fi and try again.");
        }
        finally
        {
            // The client is created per call outside a using, so it is disposed here on every
            // exit.
            http.Dispose();
        }
    }

    /// <summary>
    /// Known relay codes get fixed wording. For an unknown or missing code, the relay's
    /// errorMessage is used, and if that is null a generic line is shown.
    /// </summary>
    private static string RelayPairError(string? code, string? message) => code switch
    {
        "OTT_INVALID_OR_EXPIRED" =>
            "This pairing code has already been used or has expired. Ask for a fresh one (codes are valid for 5 minutes).",
        "LICENSE_PHONE_CAP_EXCEEDED" =>
            "The CA's licence has no free device slots. Ask them to upgrade or revoke an unused device.",
        "REDEEM_RATE_LIMIT_EXCEEDED" =>
            "Too many pairing attempts from this network. Wait a minute and try again.",
        "INSTALL_GONE" =>
            "The CA's TBB that issued this code is no longer registered. Ask them to re-issue it.",
        _ => message ?? "Pairing failed. Please try again."
    };
}
