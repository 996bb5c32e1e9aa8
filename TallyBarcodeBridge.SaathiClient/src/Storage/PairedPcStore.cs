using System.Text.Json;
using TallyBarcodeBridge.SaathiClient.Models;

namespace TallyBarcodeBridge.SaathiClient.Storage;

/// <summary>The stored pairing of this PC, kept as JSON under <see cref="SaathiPaths.Root"/>.</summary>
public sealed class PairedPcStore
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
    private static string FilePath => Path.Combine(SaathiPaths.Root, "paired-pc.json");

    public PairedPc? Active { get; private set; }

    /// <summary>
    /// A stored pairing counts only when it is also configured.
    /// </summary>
    public bool IsPaired => Active?.IsConfigured == true;

    public PairedPcStore()
    {
        // The file is read once, here, so a Save made through another instance is not seen by this
        // one.
        if (File.Exists(FilePath))
            Active = JsonSerializer.Deserialize<PairedPc>(File.ReadAllText(FilePath), JsonOpts);
    }

    public void Save(PairedPc pc)
    {
        SaathiPaths.EnsureRoot();
        File.WriteAllText(FilePath, JsonSerializer.Serialize(pc, JsonOpts));
        Active = pc;
    }

    public void Clear()
    {
        // A missing file is not an error, so Clear also works on an unpaired PC.
        File.Delete(FilePath);
        Active = null;
    }
}
