using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

// Both test classes start processes; they run one at a time, so that no two tests do so at once
// in the one Mono test host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Shared setup: temp folders, install folders laid out by stubs/install, runtime manifests and
/// processes with bounded waits.
/// </summary>
internal static class Setup
{
    public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);

    private static string FindRepo(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/')));

    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "elbelix-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Install()
    {
        var dir = NewFolder();
        Assert.Equal(0, Exit(Start(Repo, Path.Combine(Repo, "stubs", "install"), dir)));
        return dir;
    }

    public static Process Start(string dir, string file, string arguments) =>
        Process.Start(new ProcessStartInfo(file, arguments)
        {
            WorkingDirectory = dir,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });

    public static int Exit(Process process)
    {
        Assert.True(process.WaitForExit(60000), "the process did not end in time");
        return process.ExitCode;
    }

    public static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 600 && !condition(); i++) Thread.Sleep(50);
        Assert.True(condition(), "the awaited condition never came");
    }

    public static string Sha(string path)
    {
        using (var sha = SHA256.Create())
            return string.Concat(sha.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Writes a cache file under root and returns its runtime.json entry; cache and sha256 default
    /// to the values the launcher expects.
    /// </summary>
    public static string Entry(string root, string name, string content, string cache = null, string sha = null)
    {
        cache = cache ?? "modules/client_runtime/cache/" + name.Replace("+", "_plus_");
        var file = Path.Combine(root, cache);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        if (!File.Exists(file)) File.WriteAllText(file, content);
        return "{\"name\":\"" + name + "\",\"cache\":\"" + cache + "\",\"sha256\":\"" + (sha ?? Sha(file)) + "\"}";
    }

    public static void Manifest(string root, string json) =>
        File.WriteAllText(Path.Combine(root, "modules", "client_runtime", "runtime.json"), json);
}
