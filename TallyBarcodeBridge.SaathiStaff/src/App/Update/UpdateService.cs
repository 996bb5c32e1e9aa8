using System.Diagnostics;
using System.Text.Json;

namespace TallyBarcodeBridge.App.Update;

/// <summary>The program as the update server knows it, and how its installer is run.</summary>
public sealed class UpdateProduct
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string InstallerArguments { get; init; } = "";
}

/// <summary>The update server's latest release of a product.</summary>
public sealed class UpdateManifest
{
    public string Version { get; init; } = "";
    public DateTime? ReleasedAt { get; init; }
    public long SizeBytes { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    public bool Mandatory { get; init; }
    public string DownloadUrl { get; init; } = "";
}

public sealed class UpdateCheckResult
{
    public bool Ok { get; init; }
    public string ErrorMessage { get; init; } = "";
    public UpdateManifest? Manifest { get; init; }
    public bool UpdateAvailable { get; init; }
}

/// <summary>Asks the update server for the latest release, downloads its installer and starts it.</summary>
public static class UpdateService
{
    public const string DefaultServerUrl = "https://updates.example";

    /// <summary>SAATHI_UPDATE_URL points the program at another update server, such as a local stand-in.</summary>
    public static string ServerUrl => Environment.GetEnvironmentVariable("SAATHI_UPDATE_URL") ?? DefaultServerUrl;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    public static async Task<UpdateCheckResult> CheckAsync(string serverUrl, UpdateProduct product, CancellationToken ct)
    {
        try
        {
            using var resp = await Http.GetAsync(
                $"{serverUrl.TrimEnd('/')}/api/v1/updates/{Uri.EscapeDataString(product.Id)}/latest", ct);
            resp.EnsureSuccessStatusCode();
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(await resp.Content.ReadAsStringAsync(), JsonOpts)!;
            return new UpdateCheckResult
            {
                Ok = true,
                Manifest = manifest,
                UpdateAvailable = Version.TryParse(manifest.Version, out var latest) && latest > Version.Parse(AppBuildInfo.Version),
            };
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult { ErrorMessage = ex.Message };
        }
    }

    /// <summary>Downloads the installer into the temp folder, reporting bytes so far and the total.</summary>
    public static async Task<string> DownloadAsync(UpdateManifest manifest, UpdateProduct product,
        IProgress<(long downloaded, long total)> progress, CancellationToken ct)
    {
        var path = Path.Combine(Path.GetTempPath(), $"{product.Id}-setup-{manifest.Version}.exe");
        using var resp = await Http.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? manifest.SizeBytes;
        using var source = await resp.Content.ReadAsStreamAsync();
        using var target = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int n;
        while ((n = await source.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
        {
            await target.WriteAsync(buffer, 0, n, ct);
            done += n;
            progress.Report((done, total));
        }
        return path;
    }

    /// <summary>Starts the installer; the caller then ends the program so the installer can replace it.</summary>
    public static void LaunchInstallerAndExit(string installerPath, UpdateProduct product) =>
        Process.Start(new ProcessStartInfo(installerPath, product.InstallerArguments) { UseShellExecute = false });
}
