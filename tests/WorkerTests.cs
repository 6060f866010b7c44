/*
 * Runs the update worker under mono in fresh install folders and talks to it only through files
 * named .client-update-<session> plus a suffix. ".json" is the status, ".retry" is a retry
 * request, and ".retry-ack.json" is the worker's reply. A sleep process acts as the client whose
 * process id the worker watches. ScriptRuns finds out from /proc whether the worker's PLAY.ps1 is
 * running.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class WorkerTests
{
    /// <summary>
    /// 32 lowercase hex characters; an uppercase copy is rejected below.
    /// </summary>
    private const string Session = "0123456789abcdef0123456789abcdef";

    private static string Status(string dir, string suffix = ".json") => Path.Combine(dir, ".client-update-" + Session + suffix);

    private static Process Worker(string dir, string arguments) => Setup.Start(dir, "mono", "ElbelixUpdateWorker.exe " + arguments);

    // True while PowerShell runs this install folder's PLAY.ps1.
    private static bool ScriptRuns(string dir) =>
        Directory.GetDirectories("/proc").Any(process =>
        {
            // A process can end between the listing and this read, which throws an IOException.
            try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(Path.Combine(dir, "PLAY.ps1")); }
            catch (IOException) { return false; }
        });

    [Fact]
    public void BadArgumentsExitWith2AndLeaveNoFile()
    {
        var dir = Setup.Install();
        // Bad arguments are an uppercase session or a process id of 0; both exit with 2 and write
        // no file.
        Assert.Equal(2, Setup.Exit(Worker(dir, Session.ToUpperInvariant() + " 1")));
        Assert.Equal(2, Setup.Exit(Worker(dir, Session + " 0")));
        Assert.Empty(Directory.GetFiles(dir, ".client-update-*"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void FailureIsRecordedAndARetryRequestRerunsTheScript()
    {
        var dir = Setup.Install();
        var client = Process.Start("sleep", "120");
        try
        {
            var worker = Worker(dir, Session + " " + client.Id);
            // No update-config.json exists yet, so the first run records an error.
            Setup.WaitFor(() => File.Exists(Status(dir)));
            var status = File.ReadAllText(Status(dir));
            Assert.Contains("\"phase\":\"error\"", status);
            Assert.Contains("update-config.json is missing.", status);

            File.WriteAllText(Path.Combine(dir, "update-config.json"), "{}");
            // The retry comes after the config is written; the worker acknowledges it by request
            // id, removes both files and exits 0.
            File.WriteAllText(Status(dir, ".retry"), "request-1");
            Assert.Equal(0, Setup.Exit(worker));
            Assert.Equal("{\"requestId\":\"request-1\"}", File.ReadAllText(Status(dir, ".retry-ack.json")));
            Assert.False(File.Exists(Status(dir, ".retry")));
            Assert.False(File.Exists(Status(dir)));
        }
        finally { client.Kill(); }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void AnEarlierErrorIsKeptAndTheClientEndingEndsTheWorker()
    {
        var dir = Setup.Install();
        const string earlier = "{\"phase\":\"error\",\"progress\":0,\"message\":\"earlier\"}";
        // A status from an earlier run must survive unchanged.
        File.WriteAllText(Status(dir), earlier);
        var client = Process.Start("sleep", "120");
        var worker = Worker(dir, Session + " " + client.Id);
        // The worker runs the script once; ending the client afterwards must end the worker with
        // 0.
        Setup.WaitFor(() => ScriptRuns(dir));
        Setup.WaitFor(() => !ScriptRuns(dir));
        // Gives the worker time to reach its wait for the client: a client gone before that is exit 1.
        Thread.Sleep(1000);
        client.Kill();
        Assert.Equal(0, Setup.Exit(worker));
        Assert.Equal(earlier, File.ReadAllText(Status(dir)));
        Directory.Delete(dir, true);
    }
}
