using System.IO;
using System.IO.Compression;

namespace ObtaRix.Desktop;

// Process-wide run log. latest.log gets every message not marked detail-only;
// latest详细.log gets all of them. When the client exits, both are compressed under the
// date they were last written, and a leftover from an earlier session is compressed
// before a new file takes its name.
internal static class SessionLog {
    private static readonly object Gate = new();
    private static StreamWriter? summary;
    private static StreamWriter? detail;

    internal static string LogDirectory {
        get {
            var process = Environment.ProcessPath;
            // Under dotnet.exe the program's own base directory is used instead of the host's.
            return Path.Combine(
                process is not null && !Path.GetFileName(process).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)
                    ? Path.GetDirectoryName(process)!
                    : AppContext.BaseDirectory,
                "logs");
        }
    }

    private static StreamWriter? Open(string directory, string name) {
        try {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, name);
            if (File.Exists(path))
                Archive(path);   // leftover of a session that ended without compressing it
            return new StreamWriter(
                new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            return null;        // a broken log never stops the program it records
        }
    }

    internal static void Start(string directory) {
        lock (Gate) {
            summary = Open(directory, "latest.log");
            detail = Open(directory, "latest详细.log");
            Write("Client started");
        }
    }

    internal static void Write(string message, bool detailOnly = false) {
        lock (Gate) {
            var line = $"[{DateTimeOffset.Now:HH:mm:ss.fff zzz}] {message.ReplaceLineEndings(" ")}";
            WriteLine(detail, line);
            if (!detailOnly) WriteLine(summary, line);
        }
    }

    private static void WriteLine(StreamWriter? output, string line) {
        try { output?.WriteLine(line); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* keep running */ }
    }

    internal static void Finish() {
        lock (Gate) {
            // Written while the writers are still open, so the exit line reaches both files; the
            // lock is reentrant.
            Write("Client exited");
            foreach (var output in new[] { summary, detail }) {
                if (output is null) continue;
                try {
                    // Read the path before Dispose and close the writer before Archive, since
                    // Archive must reopen and then delete the file.
                    var path = ((FileStream)output.BaseStream).Name;
                    output.Dispose();
                    // If archiving fails, the file keeps its latest name and is archived by the
                    // next Start.
                    Archive(path);
                } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* keep running */ }
            }
            // With both cleared, any later Write is dropped and a second Finish only writes
            // nothing.
            detail = null;
            summary = null;
        }
    }

    // yyyy-MM-dd plus the first free counter; "详细" keeps the two apart
    // when a normal and a detail log from the same day share that slot.
    private static void Archive(string file) {
        // The date is the file's last write, not the archiving day.
        var basePath = Path.Combine(Path.GetDirectoryName(file)!, File.GetLastWriteTime(file).ToString("yyyy-MM-dd"));
        if (Path.GetFileName(file) == "latest详细.log") basePath += "-详细";

        // With -1 and -2 already present, this picks -3.
        var number = 1;
        while (File.Exists($"{basePath}-{number}.log.gz")) number++;

        // Compress beside the target and rename last, so an interrupted compression
        // never leaves a file that looks finished.
        var target = $"{basePath}-{number}.log.gz";
        var temporary = target + ".tmp";
        using (var input = File.OpenRead(file))
        using (var output = File.Create(temporary))
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
            input.CopyTo(gzip);
        File.Move(temporary, target);
        File.Delete(file);
    }
}
