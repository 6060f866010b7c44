/*
 * Launches the game client after making sure the two data files in data/things/860 match known
 * SHA-256 digests. When they don't, it imports them from a folder given on the command line, from
 * a per-user folder, or from a folder the user picks. Main runs this import only for "--preparar
 * <folder>" or when update-config.json is absent, and with --preparar it stops after importing.
 * Otherwise it copies checksum-verified DLLs listed in runtime.json into bin, starts the client
 * with bin prepended to PATH, and recolors its caption through DWM. Every write goes through a
 * temp copy that is rehashed before it replaces the target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class JogarElbelix
{
    /// <summary>
    /// The HRESULT this returns is discarded by ConfigureWindow, so a failed attribute call is
    /// silent.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>
    /// One entry of runtime.json; all three fields are required and are checked entry by entry in
    /// InstallRuntime.
    /// </summary>
    public sealed class RuntimeFile
    {
        public string name { get; set; }
        public string cache { get; set; }
        public string sha256 { get; set; }
    }

    /// <summary>
    /// Yields 64 lowercase hex characters with no dashes (BitConverter's "A1-B2-..." becomes
    /// "a1b2..."), so plain equality against the lowercase manifest digests works.
    /// </summary>
    private static string Hash(string path)
    {
        using (var stream = File.OpenRead(path))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Works in two passes: every entry and cache file is validated before bin is created or
    /// written, so a bad manifest leaves bin untouched. A missing manifest makes this a no-op.
    /// </summary>
    private static void InstallRuntime(string root)
    {
        var manifest = Path.Combine(root, "modules", "client_runtime", "runtime.json");
        if (!File.Exists(manifest)) return;
        var files = new JavaScriptSerializer().Deserialize<RuntimeFile[]>(File.ReadAllText(manifest));
        // Rejects a null result, for example JSON "null", and manifests with more than 256
        // entries.
        if (files == null || files.Length > 256) throw new IOException("Invalid client runtime manifest.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var destination = Path.Combine(root, "bin");
        // Refuses a bin that is a reparse point (symlink or junction), so the copies cannot land
        // outside the install folder.
        if (Directory.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new IOException("The client runtime directory must not be a link.");
        foreach (var item in files)
        {
            // The name must be lowercase [a-z0-9_+.-] ending in .dll with no "..". The cache path
            // must equal the path derived from the name, so "a+b.dll" requires
            // "modules/client_runtime/cache/a_plus_b.dll". The digest must be 64 lowercase hex
            // characters. A repeated name, compared case-insensitively, makes seen.Add return
            // false.
            if (item == null || item.name == null || item.cache == null || item.sha256 == null
                || !Regex.IsMatch(item.name, @"\A[a-z0-9_+.-]+\.dll\z") || item.name.Contains("..")
                || item.cache != "modules/client_runtime/cache/" + item.name.Replace("+", "_plus_")
                || !Regex.IsMatch(item.sha256, @"\A[a-f0-9]{64}\z") || !seen.Add(item.name))
                throw new IOException("Invalid client runtime entry.");
            // A missing cache file makes File.OpenRead throw, and Main reports that error like any
            // other.
            if (Hash(Path.Combine(root, item.cache)) != item.sha256)
                throw new IOException("Client runtime checksum failed: " + item.name + ". Run the installer to repair it.");
        }
        Directory.CreateDirectory(destination);
        foreach (var item in files)
        {
            var destinationFile = Path.Combine(destination, item.name);
            if (File.Exists(destinationFile) && (File.GetAttributes(destinationFile) & FileAttributes.ReparsePoint) != 0) throw new IOException("A client runtime file must not be a link.");
            // A file that already has the right digest is skipped, so repeated launches do not
            // recopy.
            if (File.Exists(destinationFile) && Hash(destinationFile) == item.sha256) continue;
            // The temp file sits in the same directory, so Replace or Move stays on one volume.
            var temporaryFile = Path.Combine(destination, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.Copy(Path.Combine(root, item.cache), temporaryFile);
                // Rehashing catches a cache file that changed between the first-pass check and the
                // copy.
                if (Hash(temporaryFile) != item.sha256) throw new IOException("Client runtime changed during installation.");
                // The null backup argument means the replaced file is not kept.
                if (File.Exists(destinationFile)) File.Replace(temporaryFile, destinationFile, null);
                else File.Move(temporaryFile, destinationFile);
            }
            finally { if (File.Exists(temporaryFile)) File.Delete(temporaryFile); }
        }
    }

    /// <summary>
    /// Polls up to 200 times, about 100 ms apart, for the main window. It gives up silently if the
    /// process exits first or no window appears.
    /// </summary>
    private static void ConfigureWindow(Process client)
    {
        for (int attempt = 0; attempt < 200 && !client.HasExited; attempt++)
        {
            // Refresh is needed because Process caches MainWindowHandle after the first read.
            client.Refresh();
            var window = client.MainWindowHandle;
            if (window != IntPtr.Zero)
            {
                Thread.Sleep(250);
                var darkMode = 0;
                // DWM attributes 20, 35 and 36 are immersive dark mode, caption color and text
                // color. A COLORREF is 0x00BBGGRR, so 0x00FFFFFF is a white caption and 0 is black
                // text. Each value is a 4-byte int.
                var captionColor = 0x00FFFFFF;
                var textColor = 0;
                DwmSetWindowAttribute(window, 20, ref darkMode, 4);
                DwmSetWindowAttribute(window, 35, ref captionColor, 4);
                DwmSetWindowAttribute(window, 36, ref textColor, 4);
                return;
            }
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Parallel to every hash array: index 0 is Tibia.dat and index 1 is Tibia.spr.
    /// </summary>
    private static readonly string[] Names = { "Tibia.dat", "Tibia.spr" };
    /// <summary>
    /// The only digests accepted for source files and for freshly copied files, that is, Matches
    /// with installed false.
    /// </summary>
    private static readonly string[] Hashes =
    {
        "70559b03fc33cecbcd168602fa176e88a5214fd9436224033304fa5d212079c1",
        "672351b1a3dd0f45da7c76bca35a1d8f7fbf1db3be65e080aeb1d8789c61a575"
    };
    /// <summary>
    /// This array and the five below are accepted only when installed is true, which Main passes
    /// only for the destination check.
    /// </summary>
    private static readonly string[] StoreHashes =
    {
        "0598f8c6e003bd8571f70fe655bcbd4927016baa3eea4da6aee1675544c314e5",
        "71ddb439468f946ecb46f17bef715dd43c77a2da7c626b4667a40eba6bd72f0a"
    };
    private static readonly string[] PreviousValhallaStoreHashes =
    {
        "0598f8c6e003bd8571f70fe655bcbd4927016baa3eea4da6aee1675544c314e5",
        "eb771e3d9145a668740ef0d08c15e86eef2d1bd0c85e075cec1572760f038975"
    };
    private static readonly string[] RedrawStoreHashes =
    {
        "687f5f7f98a6d988a01339278a2ed3e8f96db7c1abf4b8c7896b87f228750c7f",
        "46ddba6781c266eec1624160bd62e59cdf2d6b5c4baee5f3896038dc5a87c855"
    };
    private static readonly string[] ArtRevisionStoreHashes =
    {
        "0618307135f259ea6dceaf6d5a5cad5a3fd113b96a1da5f4d8973e39cf81ff37",
        "b1249e21de901c5f1a95e70655f361cd366b4ffb914d35c486e2bd57e0526af9"
    };
    private static readonly string[] PreviousStoreHashes =
    {
        "0618307135f259ea6dceaf6d5a5cad5a3fd113b96a1da5f4d8973e39cf81ff37",
        "7a0dd00e87868b02a3c2ff5d7911d7de8dcaaa9778db74aa93bb43311f2f1fea"
    };
    private static readonly string[] OlderStoreHashes =
    {
        "434f80d6f495dd66c9c4afe285485a04f52863b6c3d946b136178fe5a2c9cc53",
        "a6c3042e6eca6376c8fe588bfddae50ec98a69bbd40e6707572f435af1799b61"
    };

    /// <summary>
    /// A missing file returns false rather than throwing. BitConverter's hex is uppercase, hence
    /// the case-insensitive comparisons.
    /// </summary>
    private static bool Matches(string path, int index, bool installed = false)
    {
        if (!File.Exists(path)) return false;
        using (var stream = File.OpenRead(path))
        using (var sha = SHA256.Create())
        {
            var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            return (String.Equals(actual, Hashes[index], StringComparison.OrdinalIgnoreCase)
                || (installed && (String.Equals(actual, StoreHashes[index], StringComparison.OrdinalIgnoreCase)
                    || String.Equals(actual, PreviousValhallaStoreHashes[index], StringComparison.OrdinalIgnoreCase)
                    || String.Equals(actual, RedrawStoreHashes[index], StringComparison.OrdinalIgnoreCase)
                    || String.Equals(actual, ArtRevisionStoreHashes[index], StringComparison.OrdinalIgnoreCase)
                    || String.Equals(actual, PreviousStoreHashes[index], StringComparison.OrdinalIgnoreCase)
                    || String.Equals(actual, OlderStoreHashes[index], StringComparison.OrdinalIgnoreCase))));
        }
    }

    /// <summary>
    /// Both files must match for the folder to count as valid.
    /// </summary>
    private static bool Valid(string dir, bool installed = false)
    {
        return Matches(Path.Combine(dir, Names[0]), 0, installed) && Matches(Path.Combine(dir, Names[1]), 1, installed);
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // The executable's own folder, so the paths do not depend on the current directory.
        var root = AppDomain.CurrentDomain.BaseDirectory;
        var destination = Path.Combine(root, "data", "things", "860");
        // Preparation mode needs exactly two arguments, the second being the source folder.
        bool prepare = args.Length == 2 && args[0] == "--preparar";
        try
        {
            // When update-config.json exists and the launcher is not preparing, the data check is
            // skipped entirely.
            if (prepare || !File.Exists(Path.Combine(root, "update-config.json")))
            {
                // Passing installed true lets any store digest satisfy the destination, so
                // accepted files are left alone.
                if (!Valid(destination, true))
                {
                    var source = prepare ? args[1] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BrandInfo.DataFolder, "original-v2");
                    // With --preparar an invalid folder skips the dialog and fails at the check
                    // below.
                    if (!Valid(source) && !prepare)
                    {
                        using (var browser = new FolderBrowserDialog())
                        {
                            browser.Description = "Selecione a pasta do Tibia 8.60 v2 que contém Tibia.dat e Tibia.spr.";
                            // Cancelling exits with code 1 without launching.
                            if (browser.ShowDialog() != DialogResult.OK) return 1;
                            source = browser.SelectedPath;
                        }
                    }
                    if (!Valid(source)) throw new IOException("Os arquivos selecionados não são os do Tibia 8.60 v2.");
                    Directory.CreateDirectory(destination);
                    for (int i = 0; i < Names.Length; i++)
                    {
                        var targetFile = Path.Combine(destination, Names[i]);
                        // Only Hashes count here, so once a file has failed the check above, a
                        // file carrying a store digest is also overwritten with the source copy.
                        if (Matches(targetFile, i)) continue;
                        var temporary = Path.Combine(destination, Guid.NewGuid().ToString("N") + ".tmp");
                        try
                        {
                            File.Copy(Path.Combine(source, Names[i]), temporary);
                            // Guards against the source file changing between validation and copy.
                            if (!Matches(temporary, i)) throw new IOException("O arquivo mudou durante a importação.");
                            if (File.Exists(targetFile)) File.Replace(temporary, targetFile, null);
                            else File.Move(temporary, targetFile);
                        }
                        finally { if (File.Exists(temporary)) File.Delete(temporary); }
                    }
                }
            }
            // Preparation mode stops after importing and returns 0.
            if (!prepare)
            {
                InstallRuntime(root);
                var exe = Path.Combine(root, "LanvaZa-window.exe");
                // Falls back to LanvaZa.exe when LanvaZa-window.exe is absent.
                if (!File.Exists(exe)) exe = Path.Combine(root, "LanvaZa.exe");
                // UseShellExecute must be false for EnvironmentVariables to take effect.
                var info = new ProcessStartInfo(exe) { WorkingDirectory = root, UseShellExecute = false };
                var nativeDirectory = Path.Combine(root, "bin");
                // Prepends bin to PATH so the client can find the DLLs that InstallRuntime copied
                // there.
                if (Directory.Exists(nativeDirectory)) info.EnvironmentVariables["PATH"] = nativeDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
                // The launcher waits only for ConfigureWindow, then disposes its handle; the
                // client keeps running.
                using (var client = Process.Start(info)) ConfigureWindow(client);
            }
            return 0;
        }
        catch (Exception error)
        {
            // In preparation mode errors are reported only through exit code 2, with no dialog.
            if (!prepare) MessageBox.Show(error.Message, BrandInfo.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
    }
}
