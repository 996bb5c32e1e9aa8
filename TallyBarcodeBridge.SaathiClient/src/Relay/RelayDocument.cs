namespace TallyBarcodeBridge.SaathiClient.Relay;

/// <summary>A submitted document as the relay hands it back.</summary>
public sealed class RelayDocument
{
    public string? Filename { get; init; }
    public byte[] Bytes { get; init; } = Array.Empty<byte>();
}
