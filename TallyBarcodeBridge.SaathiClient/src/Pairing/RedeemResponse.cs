namespace TallyBarcodeBridge.SaathiClient.Pairing;

/// <summary>What the licence server hands back for a redeemed pair code.</summary>
public sealed class RedeemResponse
{
    public string PairId { get; init; } = "";
    public string InstallId { get; init; } = "";
    public string RelayBaseUrl { get; init; } = "";
    public string Role { get; init; } = "";
    public string TallyCompany { get; init; } = "";
    public string WorkerId { get; init; } = "";
    public string CaFirmName { get; init; } = "";
    public string? CaFirmLogoUrl { get; init; }
}
