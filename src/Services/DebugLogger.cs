/*
 * Writes diagnostic text to date-stamped files under the folder that AppLogPaths resolves. The
 * static constructor fixes one daily debug log path and creates its folder on first use. Log
 * appends a timestamped line to that file, but only for CRASH, CRASH_FAIL and ERROR categories.
 * LogCrash writes a separate, fuller crash report file, then records a one-line summary through
 * Log. Errors raised while writing are caught and dropped.
 */
using System;
using System.IO;
using System.Windows;
using System.Text;

namespace UOAMClient.Services
{
    public static class DebugLogger
    {
        /// <summary>
        /// Set once per process, so a process that runs past midnight keeps writing to the file
        /// named for the day it started.
        /// </summary>
        private static readonly string LogFilePath;
        
        
        static DebugLogger()
        {
            LogFilePath = AppLogPaths.Get($"debug_{DateTime.Now:yyyyMMdd}.log");
            try
            {
                // GetDirectoryName can return null or empty for a bare file name, which the check
                // below skips.
                string dir = Path.GetDirectoryName(LogFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch {}
        }

        public static void Log(string category, string message)
        {
            try
            {
                // Every other category returns here before any formatting or file access happens.
                if (category != "CRASH" && category != "CRASH_FAIL" && category != "ERROR") return;
                string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
                string line = $"[{timestamp}] [{category}] {message}\n";
                // Only the file name is passed to AppendText, not the full path built in the
                // static constructor.
                AppLogPaths.AppendText(Path.GetFileName(LogFilePath), line);
            }
            catch {}
        }
        
        // Shortcut methods
        public static void LogZoom(string context, double zoomValue) => Log("ZOOM", $"{context}: {zoomValue}");
        public static void LogHouseIcon(string context, string details) => Log("HOUSE_ICON", context + ": " + details);

        public static void LogCrash(Exception ex)
        {
            // Write a rich crash report to crash_YYYYMMDD_HHmmss.log
            try
            {
                // The name has one-second resolution, so two crashes in the same second target the
                // same file and WriteAllText overwrites the first report.
                string crashFile = AppLogPaths.Get($"crash_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"UOAM Client Crash Report - {DateTime.Now}");
                sb.AppendLine(new string('-', 50));
                sb.AppendLine($"Exception: {ex.GetType().FullName}");
                sb.AppendLine($"Message:   {ex.Message}");
                sb.AppendLine($"Source:    {ex.Source}");
                if (ex.InnerException != null)
                {
                    sb.AppendLine(new string('-', 30));
                    sb.AppendLine($"Inner Exception: {ex.InnerException.GetType().Name}");
                    sb.AppendLine($"Message:         {ex.InnerException.Message}");
                    sb.AppendLine($"Stack Trace:\n{ex.InnerException.StackTrace}");
                }
                sb.AppendLine(new string('-', 50));
                sb.AppendLine("Stack Trace:");
                sb.AppendLine(ex.StackTrace);
                sb.AppendLine(new string('-', 50));
                sb.AppendLine("System Info:");
                sb.AppendLine($"OS: {Environment.OSVersion}");
                sb.AppendLine($"64-Bit: {Environment.Is64BitProcess}");
                // Integer division truncates, e.g. 157,286,399 bytes gives 153,599 after the first
                // division and 149 MB after the second.
                sb.AppendLine($"Working Set: {Environment.WorkingSet / 1024 / 1024} MB");
                sb.AppendLine($"CLR Version: {Environment.Version}");
                sb.AppendLine(new string('-', 50));
                sb.AppendLine("Loaded Assemblies:");
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try {
                        // The per-assembly try means one assembly whose name cannot be read drops
                        // only its own line, not the rest of the list.
                        if (assembly.IsDynamic) continue;
                        sb.AppendLine($"- {assembly.GetName().Name} v{assembly.GetName().Version}");
                    } catch {}
                }

                File.WriteAllText(crashFile, sb.ToString());
                Log("CRASH", "Critical Crash logged to " + Path.GetFileName(crashFile) + ": " + ex.Message);
            }
            catch (Exception writeEx)
            {
                // Reached if building or writing the report fails; the daily log then keeps both
                // the write error and the original exception message.
                Log("CRASH_FAIL", "Failed to write crash log: " + writeEx.Message + " | Original Error: " + ex.Message);
            }
        }
    }
}
