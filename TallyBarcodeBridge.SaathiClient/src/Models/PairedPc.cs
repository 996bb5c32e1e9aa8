using System;
using System.Text.Json.Serialization;

namespace TallyBarcodeBridge.SaathiClient.Models;

/// <summary>
/// A PC this mobile client is paired with — plain shared data from
/// <c>PairDeviceShared</c>. Run on Android it always uses the internet relay; the desktop's LAN
/// transport is never used.
/// </summary>
public sealed class PairedPc
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>
    /// Both this and RelayBaseUrl must be non-empty for IsConfigured; an empty token alone marks
    /// the PC as unpaired.
    /// </summary>
    public string DeviceToken { get; init; } = "";
    public string RelayBaseUrl { get; init; } = "";
    public string RelayPairId { get; init; } = "";
    public string Role { get; init; } = "Owner";              // Owner | Accountant | Viewer
    public string UserFullName { get; init; } = "";              // the asker's own name, for voice-call sign-off ("I am calling on behalf of <UserFirstName>")
    public string? ActiveCompany { get; init; }
    /// <summary>
    /// The default is taken when the object is built, so a record deserialised without pairedAt
    /// gets the load time.
    /// </summary>
    public DateTime PairedAt { get; init; } = DateTime.UtcNow;

    /// <summary>"Company", from a cloud-server pair — shown via the i-button info sheet.</summary>
    public string? CaFirmName { get; init; }
    public string? CaFirmLogoUrl { get; init; }

    /// <summary>Just the user's FIRST name — the caller's name on a &quot;Tap to call&quot; voice reminder.</summary>
    [JsonIgnore]
    public string UserFirstName
    {
        // Splits at the first space only, e.g. "  Asha Rani Rao " gives "Asha"; an empty or blank
        // name gives "".
        get { var t = UserFullName.Trim(); var sp = t.IndexOf(' '); return sp < 0 ? t : t[..sp]; }
    }

    [JsonIgnore]
    public bool IsConfigured =>
        !string.IsNullOrEmpty(RelayBaseUrl) && !string.IsNullOrEmpty(DeviceToken);
}
