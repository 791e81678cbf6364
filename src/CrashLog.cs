/*
 * Logs an exception as a one-line type summary to the session log and as a timestamped full entry
 * in errors.log beside it; failures while writing the file are swallowed.
 */
namespace ObtaRix.Desktop;

internal static class CrashLog {
    private static readonly object Gate = new();

    internal static void Write(string source, Exception? error = null) {
        SessionLog.Write("Exception " + source + " " + error?.GetType().Name);
        try {
            var directory = SessionLog.LogDirectory;
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "errors.log");
            lock (Gate) {
                // Past 2 MiB, errors.log overwrites errors.log.old, so at most two files are kept.
                if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024) File.Move(path, path + ".old", true);
                File.AppendAllText(path, $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}] {source}: {error}{Environment.NewLine}");
            }
        } catch { }
    }
}
