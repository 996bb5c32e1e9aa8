using System.Windows.Forms;
using TallyBarcodeBridge.App.Update;
using TallyBarcodeBridge.SaathiClient.Models;
using TallyBarcodeBridge.SaathiClient.Storage;
using TallyBarcodeBridge.SaathiStaff.App;
using TallyBarcodeBridge.SaathiStaff.App.Forms;
using Xunit;

namespace TallyBarcodeBridge.Tests;

public class ProgramTests
{
    private static readonly UpdateProduct Product = new() { Id = "tbb-saathi-staff", DisplayName = "TBB Saathi (Staff)" };

    [Fact]
    public async Task Start_RestoresTheStoredPairing_AndUnpairClearsIt()
    {
        await Stand.PairAsync();
        // A new store reads what PairAsync saved to disk.
        var store = new PairedPcStore();
        using var session = new AppSession(store, new ApiCache(), Serilog.Core.Logger.None);
        session.StartFromStore();
        Assert.True(session.IsPaired);
        Assert.NotNull(session.Repo);
        session.Unpair();
        Assert.False(session.IsPaired);
        // Unpair must delete the file as well as clear the session.
        Assert.Null(new PairedPcStore().Active);
    }

    [Fact]
    public void Home_GreetsByFirstName_NamesTheCa_AndEachTileOpensItsForm()
    {
        var opened = new List<string>();
        // The leading space tests that the greeting trims and uses only the first word.
        using var home = new HomePanel(new PairedPc { UserFullName = " Asha Rani Rao", CaFirmName = "Mehta & Co" },
            () => opened.Add("send"), () => opened.Add("subs"), () => opened.Add("reminders"));
        var texts = home.Controls.OfType<Label>().Select(l => l.Text).ToList();
        Assert.Contains("Hi Asha", texts);
        Assert.Contains(texts, t => t.Contains("Mehta & Co"));
        // OnClick is protected, so it is invoked by reflection; this raises Click without needing
        // a message loop.
        var onClick = typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        // Tiles are expected in one FlowLayoutPanel, in the order send, submissions, reminders.
        foreach (Control tile in home.Controls.OfType<FlowLayoutPanel>().Single().Controls)
            onClick.Invoke(tile, new object[] { EventArgs.Empty });
        Assert.Equal(new[] { "send", "subs", "reminders" }, opened);
    }

    [Fact]
    public async Task CheckForUpdates_ReadsTheManifest_OrSaysTheServerIsUnreachable()
    {
        var result = await UpdateService.CheckAsync(Stand.Server.BaseUrl, Product, default);
        Assert.True(result.Ok);
        Assert.True(result.UpdateAvailable);
        // The stub answers with the version it was constructed with, so this value must match it.
        Assert.Equal("9.9.9", result.Manifest!.Version);
        // The size comes from SaathiInstaller.exe beside the test binaries, so that file must
        // exist and not be empty.
        Assert.True(result.Manifest.SizeBytes > 0);
        Assert.NotEmpty(result.Manifest.Notes);

        var down = await UpdateService.CheckAsync("http://127.0.0.1:" + Stand.FreePort(), Product, default);
        Assert.False(down.Ok);
        Assert.NotEmpty(down.ErrorMessage);
    }

    private sealed class Seen : IProgress<(long downloaded, long total)>
    {
        public readonly List<(long downloaded, long total)> Reports = new();
        public void Report((long downloaded, long total) value) => Reports.Add(value);
    }

    [Fact]
    public async Task Download_WritesTheServedInstaller_ReportingUpToTheTotal()
    {
        var manifest = (await UpdateService.CheckAsync(Stand.Server.BaseUrl, Product, default)).Manifest!;
        var seen = new Seen();
        var path = await UpdateService.DownloadAsync(manifest, Product, seen, default);
        var served = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SaathiInstaller.exe"));
        Assert.Equal(served, File.ReadAllBytes(path));
        // The final progress report must be (total, total).
        Assert.Equal((served.LongLength, served.LongLength), seen.Reports.Last());
    }
}
