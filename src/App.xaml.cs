using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using UOAMClient.Services;

namespace UOAMClient;

public partial class App : Application
{
    /// <summary>
    /// Always an absolute path after OnStartup, either from the command line or from
    /// ResolveDefaultSettingsPath. A relative argument is resolved against the executable's
    /// folder, not the working directory.
    /// </summary>
    public static string CustomSettingsPath { get; private set; } = string.Empty;
    public static string? InitialDeepLinkUri { get; private set; } = null;

    /// <summary>
    /// Looks three and then four folders above the executable for a Data folder whose parent holds
    /// UOAMClient.sln. For example, with base "&lt;root&gt;\bin\Debug\net\", the first candidate
    /// becomes "&lt;root&gt;\Data" and is chosen if "&lt;root&gt;\UOAMClient.sln" exists. If
    /// neither candidate matches, a Data folder next to the executable is created if it is missing.
    /// Only this fallback creates a folder.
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
            var slnPath = Path.Combine(fullPath, "..", "UOAMClient.sln");
            if (File.Exists(slnPath))
                return Path.Combine(fullPath, "settings.json");
        }

        var dataDir = Path.Combine(baseDir, "Data");
        Directory.CreateDirectory(dataDir);
        return Path.Combine(dataDir, "settings.json");
    }

    /// <summary>
    /// A uoam:// link is first handed to a running copy, and this copy then exits. Otherwise every
    /// other running copy of this program is closed before anything else.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        string? settingsArgument = null;
        if (e.Args.Length > 0)
        {
            // The keyword "settings" (any case) takes the next argument and overwrites any earlier
            // value. A plain argument only fills an empty slot, so the first plain one wins. For
            // example, ["a.json","settings","b.json"] gives b.json. A lone trailing "settings" has
            // no next argument, so it is itself taken as a plain path.
            for (int i = 0; i < e.Args.Length; i++)
            {
                if (e.Args[i].ToLower() == "settings" && i + 1 < e.Args.Length)
                {
                    settingsArgument = e.Args[i + 1];
                    UOAMClient.Services.DebugLogger.Log("APP", $"Custom settings path requested: {settingsArgument}");
                    i++;
                }
                else if (e.Args[i].StartsWith("uoam://", StringComparison.OrdinalIgnoreCase))
                {
                    // If forwarding fails, the link stays in InitialDeepLinkUri and start-up goes
                    // on as a normal launch, including closing other copies.
                    InitialDeepLinkUri = e.Args[i];
                    UOAMClient.Services.DebugLogger.Log("APP", $"Deep Link startup detected: {InitialDeepLinkUri}");
                    // Attempt to pass to running instance. If successful, shutdown.
                    if (UOAMClient.Services.LinkHandlerService.SendToRunningInstance(InitialDeepLinkUri))
                    {
                        UOAMClient.Services.DebugLogger.Log("APP", "Sent Deep Link to running instance. Exiting.");
                        // WPF still loads StartupUri after OnStartup returns, so it is cleared
                        // first: the forwarding copy creates no main window.
                        StartupUri = null;
                        Shutdown();
                        return;
                    }
                }
                else
                {
                    // A plain argument that is not a link is taken as the settings path.
                    settingsArgument ??= e.Args[i];
                }
            }

        }

        // This runs after link forwarding, so a copy that hands its link over and exits never
        // closes the copy that received it.
        CloseOtherInstances();

        CustomSettingsPath = string.IsNullOrEmpty(settingsArgument)
            ? ResolveDefaultSettingsPath()
            : Path.GetFullPath(settingsArgument, AppDomain.CurrentDomain.BaseDirectory);
        Console.WriteLine($"Using settings path: {CustomSettingsPath}");

        UOAMClient.Services.DebugLogger.Log("APP", "Application starting up...");
        DebugLogger.Log("LINK", $"Loaded. Args count: {e.Args.Length}, InitialDeepLink: {InitialDeepLinkUri}");
        // The exception is marked handled after logging, so the UI thread keeps running after the
        // message box is dismissed.
        DispatcherUnhandledException += (s, ex) => {
            Console.WriteLine("Unhandled Dispatcher Exception: " + ex.Exception.Message);
            LogCrash(ex.Exception, "UI Dispatcher");
            ex.Handled = true;
        };

        // A domain-level exception cannot be marked handled. LogCrash ends the process with code 1
        // for this source. Exception objects that are not of type Exception are ignored.
        AppDomain.CurrentDomain.UnhandledException += (s, ex) => {
            if (ex.ExceptionObject is Exception exception)
            {
                Console.WriteLine("Unhandled Domain Exception: " + exception.Message);
                LogCrash(exception, "AppDomain");
            }
        };

        // Marked observed after logging, so the faulted task raises nothing further.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ex) => {
            LogCrash(ex.Exception, "TaskScheduler");
            ex.SetObserved();
        };
        
        base.OnStartup(e);
    }

    /// <summary>
    /// Every other running copy of this program is closed. Copies are matched by process name
    /// first and then by executable file name.
    /// </summary>
    private static void CloseOtherInstances()
    {
        // Any failure outside the per-process block, such as reading the executable path or
        // listing processes, silently ends the sweep.
        try
        {
            var exePath = Environment.ProcessPath
                          ?? System.Reflection.Assembly.GetEntryAssembly()?.Location;

            if (!string.IsNullOrEmpty(exePath))
            {
                var exeName = Path.GetFileName(exePath);
                var currentPid = Process.GetCurrentProcess().Id;

                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        if (process.Id == currentPid)
                            continue;

                        // Matching by process name needs no access rights to the other process.
                        // The file-name check below catches copies whose process name differs but
                        // whose executable file name equals this one's.
                        var isMatch = string.Equals(process.ProcessName, "UOAMClient", StringComparison.OrdinalIgnoreCase);

                        if (!isMatch)
                        {
                            string? checkPath = null;
                            // MainModule can throw for processes this one may not inspect, and
                            // such processes are skipped. An empty result falls back to the
                            // limited-rights native query.
                            try
                            {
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
                            
                            // CloseMainWindow returns false when there is no main window to
                            // signal, and the process is then killed at once. Either way the code
                            // waits up to 3000 ms. If the process is still alive, it is killed
                            // again and the thread pauses 1500 ms before moving to the next
                            // process.
                            if (!process.CloseMainWindow())
                            {
                                process.Kill();
                            }
                            
                            if (!process.WaitForExit(3000))
                            {
                                process.Kill();
                                System.Threading.Thread.Sleep(1500);
                            }
                        }
                    }
                    catch { }
                    finally
                    {
                        // The finally block also runs when a continue leaves the try block, so
                        // every enumerated Process is disposed.
                        process.Dispose();
                    }
                }
            }
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        UOAMClient.Services.DebugLogger.Log("APP", "Application exiting. Forcing process termination to prevent zombie tasks.");
        base.OnExit(e);
        // Environment.Exit ends the process even if foreground threads are still running after WPF
        // shutdown.
        System.Environment.Exit(0);
    }

    /// <summary>
    /// Writes the crash log, then shows a modal box on the calling thread. Only the "AppDomain"
    /// source terminates the process here; the other sources return to their handlers.
    /// </summary>
    private void LogCrash(Exception ex, string source)
    {
        DebugLogger.LogCrash(ex);
        
        MessageBox.Show(
            $"A critical error has occurred in UOAM and has been logged.\n\nError: {ex.Message}\n\nLocation: Logs\\crash_*.log",
            "UOAM Crash",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        
        if (source == "AppDomain")
        {
            Environment.Exit(1);
        }
    }
}

/// <summary>
/// Win32 calls used at start-up.
/// </summary>
internal static class NativeMethods
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// The full image path of a process, read with limited rights so it works where MainModule is
    /// denied; null on failure.
    /// </summary>
    public static string? GetProcessPath(int processId)
    {
        // Returns null when the process cannot be opened or the query fails. On input, size is the
        // buffer capacity of 1024 characters; on success it becomes the count of characters
        // written, which trims the result. The handle is closed on every path once it has been
        // opened.
        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (handle == IntPtr.Zero)
            return null;
        try
        {
            var buffer = new StringBuilder(1024);
            uint size = (uint)buffer.Capacity;
            return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, (int)size) : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}
