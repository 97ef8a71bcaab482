using System;
using System.Collections.Concurrent;
using System.IO;

namespace UOAMClient.Services;

/// <summary>Logs every client run new lines in Logs/*.txt; trims files so disk cannot fill up forever.</summary>
public static class AppLogPaths
{
    /// <summary>
    /// Rotation is checked before each append, so a file can grow past 10 MB by the size of one
    /// append before it is moved aside.
    /// </summary>
    private const long MaxLogBytes = 10 * 1024 * 1024; // 10 MB
    private const int MaxRotatedFiles = 3;

    /// <summary>
    /// Locks are keyed by full path and ignore case, so names differing only in case share one
    /// lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> FileLocks =
        new(StringComparer.OrdinalIgnoreCase);

    public static string LogsDirectory
    {
        get
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string Get(string fileName) => Path.Combine(LogsDirectory, fileName);

    /// <summary>Thread-safe append. When the file is large, shifts .log → .log.1 → .log.2 → .log.3 (oldest .3 dropped).</summary>
    public static void AppendText(string fileName, string content)
    {
        try
        {
            var path = Get(fileName);
            var gate = FileLocks.GetOrAdd(path, _ => new object());
            lock (gate)
            {
                // Rotating inside the same lock as the append means no other writer appends to a
                // file while it is being moved.
                RotateIfNeeded(path);
                File.AppendAllText(path, content);
            }
        }
        catch
        {
            // Logging must never crash the caller.
        }
    }

    private static void RotateIfNeeded(string path)
    {
        if (!File.Exists(path))
            return;
        var len = new FileInfo(path).Length;
        if (len < MaxLogBytes)
            return;

        var oldest = $"{path}.{MaxRotatedFiles}";
        if (File.Exists(oldest))
            File.Delete(oldest);

        // Shift from the highest number down (.2 to .3, then .1 to .2) so each move's target has
        // already been freed by the step before.
        for (var i = MaxRotatedFiles - 1; i >= 1; i--)
        {
            var src = $"{path}.{i}";
            var dst = $"{path}.{i + 1}";
            if (File.Exists(src))
                File.Move(src, dst, overwrite: true);
        }

        File.Move(path, path + ".1", overwrite: true);
    }
}
