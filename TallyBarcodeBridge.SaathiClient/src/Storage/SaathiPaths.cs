namespace TallyBarcodeBridge.SaathiClient.Storage;

/// <summary>Where the program keeps its pairing, its state and its logs.</summary>
public static class SaathiPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TBB Saathi Staff");

    public static string LogDir => Path.Combine(Root, "logs");

    public static void EnsureRoot() => Directory.CreateDirectory(Root);
}
