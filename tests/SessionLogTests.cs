/*
 * Tests one SessionLog session from Start to Finish. A latest.log left over from an earlier
 * session is gzipped under its last-write date. The session's summary log and detailed log are
 * each gzipped under today's date, and both end with a "Client exited" line.
 */
using System.IO.Compression;
using Xunit;

namespace ObtaRix.Desktop;

public class SessionLogTests
{
    private static string Unzip(string path)
    {
        using var reader = new StreamReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress));
        return reader.ReadToEnd();
    }

    [Fact]
    public void StartWriteFinishArchivesBothLogs()
    {
        var directory = Directory.CreateTempSubdirectory("obtarix-log-").FullName;
        try
        {
            var leftover = Path.Combine(directory, "latest.log");
            File.WriteAllText(leftover, "earlier session");
            // The fixed date makes the leftover's archive name predictable: 2020-01-02-1.log.gz.
            File.SetLastWriteTime(leftover, new DateTime(2020, 1, 2));
            SessionLog.Start(directory);
            SessionLog.Write("summary line");
            // With the second argument true, the line goes only to the detailed log; plain lines
            // go to both logs.
            SessionLog.Write("detail line", true);
            SessionLog.Finish();

            Assert.Equal("earlier session", Unzip(Path.Combine(directory, "2020-01-02-1.log.gz")));
            Assert.False(File.Exists(leftover));
            Assert.False(File.Exists(Path.Combine(directory, "latest详细.log")));
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            var summary = Unzip(Path.Combine(directory, today + "-1.log.gz"));
            var detail = Unzip(Path.Combine(directory, today + "-详细-1.log.gz"));
            Assert.Contains("summary line", summary);
            Assert.DoesNotContain("detail line", summary);
            Assert.Contains("summary line", detail);
            Assert.Contains("detail line", detail);
            Assert.Contains("Client exited", summary);
            Assert.Contains("Client exited", detail);
        }
        finally { Directory.Delete(directory, true); }
    }
}
