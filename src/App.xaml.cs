using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using UOAMClient.Services;

namespace UOAMClient;

public partial class App : Application
{
    /// <summary>
    /// Holds an absolute path once set; a relative argument is resolved against the executable's
    /// folder, not the working directory.
    /// </summary>
    public static string? CustomSettingsPath { get; private set; } = null;
    public static string? InitialDeepLinkUri { get; private set; } = null;

    protected override void OnStartup(StartupEventArgs e)
    {
        if (e.Args.Length > 0)
        {
            for (int i = 0; i < e.Args.Length; i++)
            {
                // "settings" is matched case-insensitively and takes the next argument as its
                // value; as the last argument it is ignored.
                if (e.Args[i].ToLower() == "settings" && i + 1 < e.Args.Length)
                {
                    CustomSettingsPath = e.Args[i + 1];
                    if (!Path.IsPathRooted(CustomSettingsPath))
                    {
                        CustomSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CustomSettingsPath);
                    }
                    UOAMClient.Services.DebugLogger.Log("APP", $"Custom settings path requested: {CustomSettingsPath}");
                    // Skips the consumed path so it is not read as a deep link.
                    i++;
                }
                else if (e.Args[i].StartsWith("uoam://", StringComparison.OrdinalIgnoreCase))
                {
                    InitialDeepLinkUri = e.Args[i];
                    UOAMClient.Services.DebugLogger.Log("APP", $"Deep Link startup detected: {InitialDeepLinkUri}");
                    // Attempt to pass to running instance. If successful, shutdown.
                    if (UOAMClient.Services.LinkHandlerService.SendToRunningInstance(InitialDeepLinkUri))
                    {
                        UOAMClient.Services.DebugLogger.Log("APP", "Sent Deep Link to running instance. Exiting.");
                        Shutdown();
                        // Returning skips base.OnStartup, so the StartupUri window is never
                        // created.
                        return;
                    }
                }
            }

        }

        UOAMClient.Services.DebugLogger.Log("APP", "Application starting up...");
        DispatcherUnhandledException += (s, ex) => {
            LogCrash(ex.Exception, "UI Dispatcher");
            // Marking it handled keeps the app running after a UI-thread exception.
            ex.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (s, ex) => {
            if (ex.ExceptionObject is Exception exception)
                LogCrash(exception, "AppDomain");
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ex) => {
            LogCrash(ex.Exception, "TaskScheduler");
            // Marks the fault observed so it is only logged and shown.
            ex.SetObserved();
        };
        
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        UOAMClient.Services.DebugLogger.Log("APP", "Application exiting. Forcing process termination to prevent zombie tasks.");
        base.OnExit(e);
        // Forces the process to end even if background work is still running.
        System.Environment.Exit(0);
    }

    private void LogCrash(Exception ex, string source)
    {
        DebugLogger.LogCrash(ex);
        
        MessageBox.Show(
            $"A critical error has occurred in UOAM and has been logged.\n\nError: {ex.Message}\n\nLocation: Logs\\crash_*.log",
            "UOAM Crash",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        
        // An AppDomain-level exception cannot be recovered, so the process ends with code 1.
        if (source == "AppDomain")
        {
            Environment.Exit(1);
        }
    }
}
