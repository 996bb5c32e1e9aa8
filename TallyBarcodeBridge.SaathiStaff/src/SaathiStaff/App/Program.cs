/*
 * Starts the staff app: it prepares the data and log folders, sets up a daily-rolling Serilog file
 * log, then builds the session from the paired-PC store and the API cache. If the store reports no
 * pairing, the pairing dialog must succeed first, and its result starts the session. Otherwise the
 * session starts from the stored pairing. The shell form then runs until the user closes it.
 */
using System.Windows.Forms;
using Serilog;
using TallyBarcodeBridge.SaathiClient.Storage;
using TallyBarcodeBridge.SaathiStaff.App.Forms;

namespace TallyBarcodeBridge.SaathiStaff.App;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs the UI thread to run in a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        SaathiPaths.EnsureRoot();
        // The log folder is created before the logger is built so the file sink can write there
        // from the first message.
        Directory.CreateDirectory(SaathiPaths.LogDir);
        // A new file starts each day, each file is capped at 1 GiB (1024 × 1024 × 1024 bytes), and
        // only the 14 newest files are kept.
        var logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(SaathiPaths.LogDir, "saathi-staff-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024L * 1024 * 1024,
                retainedFileCountLimit: 14,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        Log.Logger = logger;
        Log.Information("TBB Saathi (Staff) starting; root={Root}", SaathiPaths.Root);

        var store = new PairedPcStore();
        var cache = new ApiCache();
        using var session = new AppSession(store, cache, logger);

        // First-run / not-yet-paired: do the paste-a-code dance before handing off to the window.
        if (!store.IsPaired)
        {
            using var pairing = new PairingForm(store);
            // Closing or cancelling the dialog, or an OK without a Result, exits the app without
            // opening the shell.
            if (pairing.ShowDialog() != DialogResult.OK || pairing.Result is null)
            {
                Log.Information("Pairing cancelled at startup; exiting.");
                return;
            }
            session.StartFor(pairing.Result);
        }
        else
        {
            session.StartFromStore();
        }

        Application.Run(new StaffShellForm(session));
        Log.Information("TBB Saathi (Staff) exiting.");
        Log.CloseAndFlush();
    }
}
