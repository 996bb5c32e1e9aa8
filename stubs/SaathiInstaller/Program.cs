// STAND-IN for the program's installer, which can't run here. It installs nothing: it only
// records that it ran, with its arguments, as a line in saathi-installer-ran.log in the temp
// folder, and exits.
using System;
using System.IO;

internal static class Program
{
    private static void Main(string[] args) =>
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "saathi-installer-ran.log"),
            DateTime.UtcNow.ToString("o") + " ran with: " + string.Join(" ", args) + Environment.NewLine);
}
