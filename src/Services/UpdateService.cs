using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;

namespace UOAMClient.Services
{
    /// <summary>
    /// Checks for a newer version, downloads and stages it, and puts it in place once the program
    /// has exited.
    ///
    /// The info file at the info URL is plain text: its first line is the version (e.g. 1.2.0),
    /// the rest are the patch notes. The download URL serves a zip of the program's folder.
    /// </summary>
    public class UpdateService
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

        private readonly string _updateInfoUrl;
        private readonly string _updateDownloadUrl;

        /// <summary>
        /// Staged files wait in Update/files beside the program; Update/ready says they are
        /// complete.
        /// </summary>
        internal static string UpdateDirectory => Path.Combine(AppContext.BaseDirectory, "Update");
        private static string StagedFilesDirectory => Path.Combine(UpdateDirectory, "files");
        private static string ReadyMarker => Path.Combine(UpdateDirectory, "ready");

        public string? LatestVersion { get; private set; }
        public string? PatchNotes { get; private set; }
        public string CurrentVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.1.4";

        public UpdateService(string updateInfoUrl, string updateDownloadUrl)
        {
            _updateInfoUrl = updateInfoUrl;
            _updateDownloadUrl = updateDownloadUrl;
        }

        /// <summary>
        /// True when the info URL names a version newer than this build's; false when the URL is
        /// empty, unreachable or not newer.
        /// </summary>
        public async Task<bool> CheckForUpdatesAsync()
        {
            if (string.IsNullOrWhiteSpace(_updateInfoUrl))
                return false;

            try
            {
                var info = await Http.GetStringAsync(_updateInfoUrl);
                var lines = info.Replace("\r\n", "\n").Split('\n', 2);
                LatestVersion = lines[0].Trim();
                PatchNotes = lines.Length > 1 ? lines[1].Trim() : null;

                var latest = ParseVersion(LatestVersion);
                var current = ParseVersion(CurrentVersion);
                return latest != null && current != null && latest > current;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Update check failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Missing parts count as 0, so 1.1.4 equals 1.1.4.0; a leading "v" is allowed.
        /// </summary>
        private static Version? ParseVersion(string? text)
        {
            if (!Version.TryParse(text?.Trim().TrimStart('v', 'V'), out var version))
                return null;
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        /// <summary>
        /// Downloads the zip, reporting percent 0-100, and stages its files for ApplyPendingUpdate.
        /// False on any failure.
        /// </summary>
        public async Task<bool> DownloadAndApplyUpdateAsync(IProgress<int>? progress)
        {
            if (string.IsNullOrWhiteSpace(_updateDownloadUrl))
                return false;

            var zipPath = Path.Combine(Path.GetTempPath(), $"uoam_update_{Guid.NewGuid():N}.zip");
            try
            {
                progress?.Report(0);
                using (var response = await Http.GetAsync(_updateDownloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    var total = response.Content.Headers.ContentLength;
                    await using var source = await response.Content.ReadAsStreamAsync();
                    await using var target = File.Create(zipPath);
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read));
                        received += read;
                        // Without a length the percent stays at 0 until the end.
                        if (total > 0)
                            progress?.Report((int)Math.Min(99, received * 100 / total.Value));
                    }
                }

                if (Directory.Exists(UpdateDirectory))
                    Directory.Delete(UpdateDirectory, true);
                ZipFile.ExtractToDirectory(zipPath, StagedFilesDirectory);
                File.WriteAllText(ReadyMarker, LatestVersion ?? string.Empty);
                progress?.Report(100);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Update download failed: {ex.Message}");
                return false;
            }
            finally
            {
                try { File.Delete(zipPath); } catch { }
            }
        }

        /// <summary>
        /// With an update staged, starts a script that waits for this process to exit, copies the
        /// staged files over the program's own and restarts it. With nothing staged it does
        /// nothing; the marker is taken away, so a second call does nothing either.
        /// </summary>
        public static void ApplyPendingUpdate()
        {
            if (!File.Exists(ReadyMarker))
                return;

            try
            {
                var appDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                var exePath = Environment.ProcessPath ?? Path.Combine(appDirectory, "UOAMClient.exe");
                var processId = Environment.ProcessId;
                var scriptPath = Path.Combine(Path.GetTempPath(), $"uoam_update_{processId}.cmd");
                File.WriteAllText(scriptPath, string.Join("\r\n",
                    "@echo off",
                    ":wait",
                    $"tasklist /FI \"PID eq {processId}\" 2>NUL | find \"{processId}\" >NUL",
                    "if not errorlevel 1 (timeout /t 1 /nobreak >NUL & goto wait)",
                    $"xcopy /E /Y /Q /I \"{StagedFilesDirectory}\\*\" \"{appDirectory}\\\" >NUL",
                    $"rmdir /S /Q \"{UpdateDirectory}\"",
                    $"start \"\" \"{exePath}\"",
                    "del \"%~f0\""));

                File.Delete(ReadyMarker);
                Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{scriptPath}\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                Console.WriteLine("Update will be applied after exit.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not apply the staged update: {ex.Message}");
            }
        }
    }
}
