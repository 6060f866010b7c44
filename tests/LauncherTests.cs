/*
 * Drives the launcher assembly through reflection and checks three of its jobs: importing game
 * files with "--preparar", installing the client runtime from a manifest, and starting the client.
 * Call and Field reach non-public static members, so the tests can run Main and InstallRuntime
 * directly and read or patch the Names and Hashes tables. Folders come from Setup, and each test
 * deletes what it creates, because the data folder sits under the shared test base directory.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

public class LauncherTests
{
    private static readonly Type Launcher = Assembly.Load("JogarElbelix").GetType("JogarElbelix", true);
    private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
    private static readonly string Destination = Path.Combine(Data, "things", "860");

    private static object Call(string method, params object[] args)
    {
        // The exception is unwrapped so Assert.Throws<IOException> sees the launcher's own
        // exception and not TargetInvocationException.
        try { return Launcher.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    private static string[] Field(string name) =>
        (string[])Launcher.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>
    /// The cast makes the string array a single argument; otherwise it would be taken as the params
    /// array itself and Main would get two arguments.
    /// </summary>
    private static int Prepare(string folder) => (int)Call("Main", (object)new[] { "--preparar", folder });

    [Fact]
    public void PrepareRejectsFilesThatAreNotTheExpectedOnes()
    {
        var source = Setup.NewFolder();
        // Each file gets the right name but content whose hash cannot match the table.
        foreach (var name in Field("Names")) File.WriteAllText(Path.Combine(source, name), "other " + name);
        Assert.Equal(2, Prepare(source));
        // After a rejection nothing may be imported: the destination is absent or empty.
        Assert.False(Directory.Exists(Destination) && Directory.GetFileSystemEntries(Destination).Length > 0);
        Directory.Delete(source, true);
    }

    [Fact]
    public void PrepareImportsMatchingFilesAndReplacesAStaleOne()
    {
        var names = Field("Names");
        var hashes = Field("Hashes");
        // Field returns the launcher's live array, so writing hashes[i] changes what it expects;
        // the clone is copied back in finally so other tests see the original table.
        var saved = (string[])hashes.Clone();
        var source = Setup.NewFolder();
        try
        {
            for (int i = 0; i < names.Length; i++)
            {
                File.WriteAllText(Path.Combine(source, names[i]), "test data " + i);
                hashes[i] = Setup.Sha(Path.Combine(source, names[i]));
            }
            Directory.CreateDirectory(Destination);
            // A wrong file already in place must be overwritten by the import.
            File.WriteAllText(Path.Combine(Destination, names[1]), "stale");
            Assert.Equal(0, Prepare(source));
            foreach (var name in names)
                Assert.Equal(File.ReadAllBytes(Path.Combine(source, name)), File.ReadAllBytes(Path.Combine(Destination, name)));
        }
        finally
        {
            saved.CopyTo(hashes, 0);
            Directory.Delete(source, true);
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
        }
    }

    [Fact]
    public void InstallRuntimeCopiesAValidManifestAndRejectsEachBreach()
    {
        var root = Setup.NewFolder();
        var bin = Path.Combine(root, "bin");
        var plain = Setup.Entry(root, "a.dll", "A");
        // The "+" in the name becomes "_plus_" in the cache path, so "b+c.dll" is read from
        // cache/b_plus_c.dll.
        var plus = Setup.Entry(root, "b+c.dll", "BC");
        Setup.Manifest(root, "[" + plain + "," + plus + "]");
        Call("InstallRuntime", root);
        Assert.Equal("A", File.ReadAllText(Path.Combine(bin, "a.dll")));
        Assert.Equal("BC", File.ReadAllText(Path.Combine(bin, "b+c.dll")));
        Directory.Delete(bin, true);

        // Cases, in order: a cache path other than the one derived from the name, a duplicated
        // entry, a sha256 that does not match the file, and an empty document; each must throw and
        // leave no bin folder.
        foreach (var manifest in new[]
        {
            "[" + Setup.Entry(root, "d.dll", "D", cache: "modules/client_runtime/cache/a.dll") + "]",
            "[" + plain + "," + plain + "]",
            "[" + Setup.Entry(root, "e.dll", "E", sha: new string('A', 64)) + "]",
            // An empty document deserializes to null; Mono's serializer refuses a "null" one
            // outright, where .NET Framework returns null for it.
            ""
        })
        {
            Setup.Manifest(root, manifest);
            Assert.Throws<IOException>(() => Call("InstallRuntime", root));
            // The manifest is the failure message, so a failing case shows which one it was.
            Assert.False(Directory.Exists(bin), manifest);
        }

        // The cache file changes after plus recorded its hash, so only the checksum no longer
        // matches.
        File.WriteAllText(Path.Combine(root, "modules/client_runtime/cache/b_plus_c.dll"), "changed");
        Setup.Manifest(root, "[" + plain + "," + plus + "]");
        var checksum = Assert.Throws<IOException>(() => Call("InstallRuntime", root));
        Assert.Contains("checksum failed: b+c.dll", checksum.Message);
        Assert.False(Directory.Exists(bin));
        Directory.Delete(root, true);
    }

    [Fact]
    public void StartInstallsTheRuntimeAndRunsTheClientWithBinFirstOnPath()
    {
        var dir = Setup.Install();
        File.WriteAllText(Path.Combine(dir, "update-config.json"), "{}");
        Setup.Manifest(dir, "[" + Setup.Entry(dir, "a.dll", "A") + "," + Setup.Entry(dir, "b+c.dll", "BC") + "]");
        var launcher = Setup.Start(dir, "mono", "JogarElbelix.exe");
        // With standard input closed, a read from it gets end of input and does not wait.
        launcher.StandardInput.Close();
        // The output is read to the end before waiting for exit, so a full pipe cannot stall the
        // child.
        var output = launcher.StandardOutput.ReadToEnd();
        Assert.Equal(0, Setup.Exit(launcher));
        Assert.Equal("A", File.ReadAllText(Path.Combine(dir, "bin", "a.dll")));
        Assert.Equal("BC", File.ReadAllText(Path.Combine(dir, "bin", "b+c.dll")));
        Assert.Contains("client folder: " + dir, output);
        // bin must come first on the client's PATH, directly followed by the separator.
        Assert.Contains("client PATH: " + Path.Combine(dir, "bin") + Path.PathSeparator, output);
        Directory.Delete(dir, true);
    }
}
