/*
 * Runs the PLAY.ps1 PowerShell script beside the executable for one client session, and
 * coordinates retries with the client through session-named files in that directory. A failed run
 * writes an error phase to the session's JSON status file unless one is already there. While the
 * status shows an error, the worker waits for the client to exit or to drop a retry request. A
 * request is acknowledged, then the script runs again. Exit code 2 means bad arguments, 1 a file
 * or process failure, and 0 completion or client exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class ElbelixUpdateWorker
{
    private static int Main(string[] args)
    {
        // The session must be exactly 32 lowercase hex characters, because it is spliced into file
        // names and the script's command line.
        if (args.Length != 2 ||
            !Regex.IsMatch(args[0], "^[a-f0-9]{32}$") ||
            !int.TryParse(args[1], out int clientProcessId) ||
            clientProcessId <= 0)
        {
            return 2;
        }

        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string status = Path.Combine(baseDirectory, ".client-update-" + args[0] + ".json");
        string retryRequest = Path.Combine(baseDirectory, ".client-update-" + args[0] + ".retry");
        string retryAck = Path.Combine(baseDirectory, ".client-update-" + args[0] + ".retry-ack.json");

        while (true)
        {
            try
            {
                var errors = new StringBuilder();
                using (var process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo
                    {
                        FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe"),
                        Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Path.Combine(baseDirectory, "PLAY.ps1") + "\" -ClientSession " + args[0] + " -ClientProcessId " + clientProcessId,
                        WorkingDirectory = baseDirectory,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    // Standard output is read and discarded so the script cannot stall on a full
                    // pipe.
                    process.OutputDataReceived += delegate { };
                    process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                    {
                        if (e.Data != null)
                        {
                            lock (errors)
                            {
                                // Event handlers run on other threads, hence the lock. Whole lines
                                // are appended until 4000 characters are reached, so the text can
                                // run slightly past that.
                                if (errors.Length < 4000) errors.AppendLine(e.Data);
                            }
                        }
                    };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        // A nonzero exit code becomes an exception carrying the captured error
                        // text, so it shares the recording path with a failure to start.
                        throw new IOException(errors.Length > 0 ? errors.ToString() : "The update worker stopped unexpectedly. Please try again.");
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // An error phase already written by the script is kept, so its message wins.
                    // The check expects compact JSON with no spaces.
                    if (!File.Exists(status) || !File.ReadAllText(status).Contains("\"phase\":\"error\""))
                    {
                        string serialized = new JavaScriptSerializer().Serialize(new { phase = "error", progress = 0, message = ex.Message });
                        // Writing to a temporary file first keeps readers from seeing partial
                        // JSON. File.Replace needs an existing target, hence the Move branch.
                        File.WriteAllText(status + ".tmp", serialized, new UTF8Encoding(false));
                        if (File.Exists(status)) File.Replace(status + ".tmp", status, null);
                        else File.Move(status + ".tmp", status);
                    }
                }
                catch
                {
                    // A failure that cannot be recorded exits with 1 rather than as a success.
                    return 1;
                }
            }

            try
            {
                if (!File.Exists(status) || !File.ReadAllText(status).Contains("\"phase\":\"error\"")) break;
                using (Process client = Process.GetProcessById(clientProcessId))
                {
                    while (!client.HasExited && !File.Exists(retryRequest)) Thread.Sleep(150);
                    if (client.HasExited) break;
                }
                string requestId = File.ReadAllText(retryRequest);
                // The status is deleted so the next run starts fresh. The acknowledgement echoes
                // the request file's text as requestId.
                File.Delete(status);
                File.WriteAllText(
                    retryAck,
                    new JavaScriptSerializer().Serialize(new { requestId }),
                    new UTF8Encoding(false));
                // Removing the request stops the next error wait from seeing it and retrying at
                // once.
                File.Delete(retryRequest);
            }
            catch
            {
                return 1;
            }
        }

        return 0;
    }
}
