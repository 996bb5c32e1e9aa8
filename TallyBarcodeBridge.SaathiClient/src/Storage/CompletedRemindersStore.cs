namespace TallyBarcodeBridge.SaathiClient.Storage;

/// <summary>The reminder ids this PC marked completed for one pair, one id a line on disk.</summary>
public sealed class CompletedRemindersStore
{
    private readonly string _path;
    private readonly HashSet<long> _ids = new();

    public CompletedRemindersStore(string relayPairId)
    {
        _path = Path.Combine(SaathiPaths.Root, "completed-reminders-" + relayPairId + ".txt");
        if (File.Exists(_path))
            foreach (var line in File.ReadAllLines(_path))
                if (long.TryParse(line, out var id)) _ids.Add(id);
    }

    public bool Contains(long id) => _ids.Contains(id);

    public void Add(long id)
    {
        if (!_ids.Add(id)) return;
        SaathiPaths.EnsureRoot();
        File.AppendAllText(_path, id + Environment.NewLine);
    }
}
