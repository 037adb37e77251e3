/*
 * Tests for ErrorReporter's crash-report handling. Capture writes a report under the redirected
 * data folder, with a context line and with secrets masked. The submission helpers offer the
 * latest report and shorten large ones. A marker file names one pending report until it is cleared
 * or the report disappears. A cooldown gates e-mail launches.
 */
using System.Text;

namespace BacsetEasy.Tests;

/// <summary>
/// The empty class only carries the collection definition; any test class that joins the collection
/// by this name runs with parallelization off.
/// </summary>
[CollectionDefinition(nameof(ErrorReportFolder), DisableParallelization = true)]
public sealed class ErrorReportFolder;

/// <summary>
/// ErrorReporter writes under LocalApplicationData, which on Linux follows XDG_DATA_HOME; the tests point it
/// at a temporary folder and run alone so no other test sees the change.
/// </summary>
[Collection(nameof(ErrorReportFolder))]
public sealed class ErrorReporterTests : IDisposable
{
    /// <summary>
    /// The earlier value, which may be null, is read before the constructor overwrites it, so
    /// Dispose can put it back; setting null removes the variable.
    /// </summary>
    private readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string root = Directory.CreateTempSubdirectory("error-reports-").FullName;

    public ErrorReporterTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        Directory.Delete(root, true);
    }

    [Fact]
    public void Capture_RedactsSecrets_AndTheLatestReportIsOffered()
    {
        // The message plants a password assignment, a dashed key, a mail address, an IP address
        // and a bearer token, next to a dotted build number. The assertions require every secret
        // to be masked while the build number survives, so the IP masking must not match it.
        var path = ErrorReporter.Capture(new InvalidOperationException(
            "Login failed\npassword=hunter2\nkey AF-1234-ABCD-5678-EFGH-9012-IJKL\nmail tech@example.com\n" +
            "from 10.1.2.3 on build 1.1.21\nBearer abcdefghijklmnop"), "Test context");

        Assert.StartsWith(root, path);
        var text = File.ReadAllText(path!);
        Assert.Contains("Context: Test context", text);
        foreach (var secret in new[] { "hunter2", "AF-1234", "tech@example.com", "10.1.2.3", "abcdefghijklmnop" })
            Assert.DoesNotContain(secret, text);
        Assert.Contains("build 1.1.21", text);
        // The report just captured is the newest one, so it is the one offered for submission.
        Assert.Equal(path, ErrorReporter.GetLatestReportForSubmission()?.Path);
    }

    [Fact]
    public void Submission_ShortensLargeReports()
    {
        // An 80,000-character message must shrink to at most 61,440 UTF-8 bytes, with the
        // shortening notice at the very end.
        var path = ErrorReporter.Capture(new Exception(new string('x', 80_000)), "Large");
        var content = ErrorReporter.GetReportForSubmission(path!)!.Value.Content;
        Assert.True(Encoding.UTF8.GetByteCount(content) <= 61440);
        Assert.EndsWith("[report shortened for secure submission]", content);
    }

    [Fact]
    public void PendingMarker_NamesTheReportUntilClearedOrGone()
    {
        var report = ErrorReporter.Capture(new Exception("boom"), "Pending")!;
        // The marker file sits beside the report, under the fixed name pending-report.txt.
        var marker = Path.Combine(Path.GetDirectoryName(report)!, "pending-report.txt");
        ErrorReporter.MarkPending(report);
        Assert.Equal(report, ErrorReporter.GetPendingReport());

        // Clearing with a path other than the marked one leaves the marker in place.
        ErrorReporter.ClearPending(Path.Combine(root, "other.txt"));
        Assert.Equal(report, ErrorReporter.GetPendingReport());
        ErrorReporter.ClearPending(report);
        Assert.Null(ErrorReporter.GetPendingReport());

        ErrorReporter.MarkPending(report);
        // Once the report file is gone, GetPendingReport returns null and also deletes the stale
        // marker.
        File.Delete(report);
        Assert.Null(ErrorReporter.GetPendingReport());
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public void EmailLaunch_WaitsForTheCooldown()
    {
        var first = DateTimeOffset.UtcNow;
        var cooldown = TimeSpan.FromSeconds(45);
        // MinValue as the last launch means no launch yet. A launch 30 s later falls inside the 45
        // s cooldown, while exactly 45 s later is allowed, so the boundary is inclusive.
        Assert.True(ErrorReporter.IsEmailLaunchAllowed(DateTimeOffset.MinValue, first, cooldown));
        Assert.False(ErrorReporter.IsEmailLaunchAllowed(first, first.AddSeconds(30), cooldown));
        Assert.True(ErrorReporter.IsEmailLaunchAllowed(first, first.AddSeconds(45), cooldown));
    }
}
