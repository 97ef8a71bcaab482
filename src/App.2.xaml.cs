using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using UOAMClient.Services;

namespace UOAMClient
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string? InitialDeepLinkUri { get; private set; }
        /// <summary>
        /// Always an absolute path after OnStartup, either from the command line or from
        /// ResolveDefaultSettingsPath.
        /// </summary>
        public static string CustomSettingsPath { get; private set; } = string.Empty;

        /// <summary>
        /// When running from a build output folder three or four levels below the repository root,
        /// the Data folder beside the solution file is used, so every build configuration shares
        /// one settings file. Otherwise a Data folder next to the executable is used and created if
        /// it is missing.
        /// </summary>
        private static string ResolveDefaultSettingsPath()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var repoRootCandidates = new[]
            {
                Path.Combine(baseDir, "..", "..", "..", "Data"),
                Path.Combine(baseDir, "..", "..", "..", "..", "Data")
            };

            foreach (var candidate in repoRootCandidates)
            {
                var fullPath = Path.GetFullPath(candidate);
                // The solution file is what proves the candidate is the repository's Data folder
                // rather than an unrelated folder with the same name.
                var slnPath = Path.Combine(fullPath, "..", "UOAMClient.sln");
                if (File.Exists(slnPath))
                    return Path.Combine(fullPath, "settings.json");
            }

            // Created here so that a later settings save has a folder to write into.
            var dataDir = Path.Combine(baseDir, "Data");
            Directory.CreateDirectory(dataDir);
            return Path.Combine(dataDir, "settings.json");
        }

        /// <summary>
        /// Before anything else, every other running copy of this program is closed. Copies are
        /// matched by process name first and then by executable file name.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            try
            {
                var exePath = Environment.ProcessPath
                              ?? System.Reflection.Assembly.GetEntryAssembly()?.Location;

                if (!string.IsNullOrEmpty(exePath))
                {
                    var exeName = Path.GetFileName(exePath);
                    var currentPid = Process.GetCurrentProcess().Id;

                    // Each process is checked inside its own try block, so a process that exits or
                    // denies access partway through does not stop the scan.
                    foreach (var process in Process.GetProcesses())
                    {
                        try
                        {
                            if (process.Id == currentPid)
                                continue;

                            // The cheap name comparison comes first. Reading module paths is only
                            // tried for processes with a different name, which covers a renamed
                            // executable.
                            var isMatch = string.Equals(process.ProcessName, "UOAMClient", StringComparison.OrdinalIgnoreCase);

                            if (!isMatch)
                            {
                                string? checkPath = null;
                                try
                                {
                                    // Reading MainModule of another user's or an elevated process
                                    // can throw. Such processes are skipped rather than treated as
                                    // matches.
                                    checkPath = process.MainModule?.FileName;
                                    if (string.IsNullOrEmpty(checkPath))
                                    {
                                        checkPath = NativeMethods.GetProcessPath(process.Id);
                                    }
                                }
                                catch
                                {
                                    continue;
                                }
                                
                                if (string.IsNullOrEmpty(checkPath))
                                    continue;

                                isMatch = string.Equals(Path.GetFileName(checkPath), exeName, StringComparison.OrdinalIgnoreCase);
                            }

                            if (isMatch)
                            {
                                Console.WriteLine($"Closing existing instance: PID {process.Id}");
                                
                                // CloseMainWindow returns false when there is no window to signal,
                                // and the process is then killed straight away.
                                if (!process.CloseMainWindow())
                                {
                                    process.Kill();
                                }
                                
                                // A process still running after 3 s is killed. The 1.5 s pause
                                // gives it time to release its files before this instance opens
                                // them.
                                if (!process.WaitForExit(3000))
                                {
                                    process.Kill();
                                    System.Threading.Thread.Sleep(1500);
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // Only the first argument is checked for a link.
            if (e.Args.Length > 0 && e.Args[0].StartsWith("uoam://", StringComparison.OrdinalIgnoreCase))
                InitialDeepLinkUri = e.Args[0];

            var customSettingsPath = e.Args.FirstOrDefault(a => !a.StartsWith("uoam://", StringComparison.OrdinalIgnoreCase));
            CustomSettingsPath = string.IsNullOrEmpty(customSettingsPath)
                ? ResolveDefaultSettingsPath()
                : Path.GetFullPath(customSettingsPath);
            Console.WriteLine($"Using settings path: {CustomSettingsPath}");

            DebugLogger.Log("LINK", $"Loaded. Args count: {e.Args.Length}, InitialDeepLink: {InitialDeepLinkUri}");


            // These handlers are attached only after the startup work above, so they never see
            // exceptions from it.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Console.WriteLine("Unhandled Dispatcher Exception: " + e.Exception.Message);
            MessageBox.Show($"An error occurred: {e.Exception.Message}", "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after a UI-thread
            // exception; the user only sees the message box.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Exceptions on other threads are only logged here; the runtime still ends the process
            // afterwards.
            Console.WriteLine("Unhandled Domain Exception: " + ((Exception)e.ExceptionObject).Message);
        }
    }
}
