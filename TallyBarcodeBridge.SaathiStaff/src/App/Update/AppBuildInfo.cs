using System.Globalization;
using System.Reflection;

namespace TallyBarcodeBridge.App.Update;

/// <summary>What is installed: the program's assembly version, when it was built, and where it is.</summary>
internal static class AppBuildInfo
{
    private static readonly Assembly Program = typeof(AppBuildInfo).Assembly;
    // The build stamps its time into the assembly; without it, the file's time stands in.
    private static readonly string? Stamp =
        Program.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildUtc")?.Value;

    public static string Version { get; } = Program.GetName().Version!.ToString(3);
    public static string ExecutablePath { get; } = Program.Location;
    public static bool BuildTimeIsApproximate => Stamp is null;
    public static DateTime? BuildUtc { get; } = Stamp is not null
        ? DateTime.Parse(Stamp, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
        : File.Exists(ExecutablePath) ? File.GetLastWriteTimeUtc(ExecutablePath) : null;
}
