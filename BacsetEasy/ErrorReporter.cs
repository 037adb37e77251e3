/*
 * Writes crash diagnostics to text files under the user's local application data folder, masks
 * secrets, contact details, machine data and paths in them, and helps the user send one to support
 * through a mailto link. Capture builds and saves a report. The submission getters re-read a saved
 * report, mask it and trim its size. A marker file keeps one report path to offer again later.
 * Three entry points open the email; two of them share a lock and a 45-second cooldown. Almost
 * every step swallows its own failures and returns null, false or a result code instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace BacsetEasy;

internal static class ErrorReporter
{
    internal const string SupportEmail = "support@fieldlink-help.example";
    /// <summary>
    /// Guards lastEmailLaunchUtc so two threads cannot both pass the cooldown check and both open
    /// an email.
    /// </summary>
    private static readonly object EmailLaunchGate = new();
    private static readonly TimeSpan EmailLaunchCooldown = TimeSpan.FromSeconds(45);
    /// <summary>
    /// MinValue means no email has been opened yet in this process, which IsEmailLaunchAllowed
    /// treats as always allowed.
    /// </summary>
    private static DateTimeOffset lastEmailLaunchUtc = DateTimeOffset.MinValue;
    private static string ReportDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FieldLink Configurator", "Error Reports");
    private static string PendingReportFile => Path.Combine(ReportDirectory, "pending-report.txt");

    public static (string Path, string Content)? GetLatestReportForSubmission()
    {
        try
        {
            // Picks the newest file by last write time among names matching the pattern Capture
            // uses; a missing folder or no match gives null.
            var latest = Directory.Exists(ReportDirectory)
                ? new DirectoryInfo(ReportDirectory).GetFiles("FieldLink-error-*.txt").OrderByDescending(x => x.LastWriteTimeUtc).FirstOrDefault()
                : null;
            if (latest == null)
            {
                return null;
            }

            var content = Redact(File.ReadAllText(latest.FullName));
            const int maximumBytes = 60416;
            // Trimming starts only above 61440 UTF-8 bytes and then cuts 1000 characters at a time
            // until the text is at most 60416 bytes. For example, 70000 ASCII bytes shrink in ten
            // steps to 60000, then the marker is added. The Length check stops the loop before the
            // text drops below 1000 characters, even if it is still too large.
            if (Encoding.UTF8.GetByteCount(content) > 61440)
            {
                while (Encoding.UTF8.GetByteCount(content) > maximumBytes && content.Length > 1000)
                {
                    content = content[..^1000];
                }

                content += "\n[report shortened for secure submission]";
            }

            return (latest.FullName, content);
        }
        catch
        {
            return null;
        }
    }

    public static (string Path, string Content)? GetReportForSubmission(string reportPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
            {
                return null;
            }

            // Same masking and size rule as the latest report, but for a path the caller chooses;
            // the returned path is made absolute.
            var content = Redact(File.ReadAllText(reportPath));
            const int maximumBytes = 60416;
            if (Encoding.UTF8.GetByteCount(content) > 61440)
            {
                while (Encoding.UTF8.GetByteCount(content) > maximumBytes && content.Length > 1000)
                {
                    content = content[..^1000];
                }

                content += "\n[report shortened for secure submission]";
            }

            return (Path.GetFullPath(reportPath), content);
        }
        catch
        {
            return null;
        }
    }

    public static string? GetPendingReport()
    {
        try
        {
            if (!File.Exists(PendingReportFile))
            {
                return null;
            }

            // The marker holds one full path. If that report is gone, the stale marker is deleted
            // so it is not offered again.
            var reportPath = File.ReadAllText(PendingReportFile).Trim();
            if (File.Exists(reportPath))
            {
                return reportPath;
            }

            File.Delete(PendingReportFile);
        }
        catch
        {
            // The pending marker is best-effort.
        }

        return null;
    }

    public static void MarkPending(string? reportPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
            {
                return;
            }

            Directory.CreateDirectory(ReportDirectory);
            // Overwrites any earlier marker, so only the last marked report is remembered.
            File.WriteAllText(PendingReportFile, Path.GetFullPath(reportPath));
        }
        catch
        {
            // Offering later is best-effort.
        }
    }

    public static void ClearPending(string? reportPath = null)
    {
        try
        {
            if (!File.Exists(PendingReportFile))
            {
                return;
            }

            // With no path given the marker is always removed. With a path it is removed only when
            // both full paths match, ignoring case, so clearing an older report leaves a newer
            // pending one in place.
            if (!string.IsNullOrWhiteSpace(reportPath) &&
                !string.Equals(Path.GetFullPath(File.ReadAllText(PendingReportFile).Trim()), Path.GetFullPath(reportPath), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            File.Delete(PendingReportFile);
        }
        catch
        {
        }
    }

    public static string? Capture(Exception exception, string context)
    {
        try
        {
            Directory.CreateDirectory(ReportDirectory);
            // The name uses local time down to milliseconds and matches the pattern
            // GetLatestReportForSubmission searches for.
            var file = Path.Combine(ReportDirectory, $"FieldLink-error-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";
            var report = new StringBuilder()
                .AppendLine("FieldLink Configurator diagnostic report")
                .AppendLine($"Captured: {DateTimeOffset.Now:O}")
                .AppendLine($"Version: {version}")
                .AppendLine($"Context: {context}")
                .AppendLine($"Windows: {Environment.OSVersion}")
                .AppendLine($".NET: {Environment.Version}")
                .AppendLine($"Process: {(Environment.Is64BitProcess ? "64-bit" : "32-bit")}")
                .AppendLine()
                .AppendLine(Redact(exception.ToString()))
                .ToString();
            File.WriteAllText(file, report);
            return file;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Asks with a Yes/No dialog and, on Yes, opens the email directly without going through the
    /// cooldown gate.
    /// </summary>
    public static void OfferEmail(string? reportPath, Exception exception, string context)
    {
        var reportText = reportPath ?? "The diagnostic file could not be saved.";
        var result = MessageBox.Show(
            $"FieldLink captured an unexpected error and must close.\n\nDiagnostic report:\n{reportText}\n\nOpen an email addressed to {SupportEmail}? You can review the message before sending it.",
            "FieldLink error captured",
            MessageBoxButton.YesNo,
            MessageBoxImage.Error);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        OpenEmail(reportPath, exception, context, out _);
    }

    public static EmailReportResult OpenReportEmail(string? reportPath, Exception? exception, string context)
    {
        lock (EmailLaunchGate)
        {
            var now = DateTimeOffset.UtcNow;
            // Example: last launch at 10:00:00 and now 10:00:30 is 30 seconds, under 45, so the
            // result is Cooldown.
            if (!IsEmailLaunchAllowed(lastEmailLaunchUtc, now, EmailLaunchCooldown))
            {
                return EmailReportResult.Cooldown;
            }

            // The time is recorded before the report is checked, so NoReport and Failed results
            // also start the wait.
            lastEmailLaunchUtc = now;
        }

        if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
        {
            return EmailReportResult.NoReport;
        }

        if (!OpenEmail(reportPath, exception, context, out var attached))
        {
            return EmailReportResult.Failed;
        }

        return attached ? EmailReportResult.OpenedWithAttachment : EmailReportResult.OpenedWithoutAttachment;
    }

    public static EmailReportResult OfferLatestReport()
    {
        try
        {
            var latest = GetLatestReportForSubmission();
            if (latest == null)
            {
                _ = MessageBox.Show("No FieldLink error report has been captured yet.", "Error reports", MessageBoxButton.OK, MessageBoxImage.Information);
                return EmailReportResult.NoReport;
            }

            // The cooldown is taken only after a report was found, so "no report" messages never
            // start the wait.
            lock (EmailLaunchGate)
            {
                var now = DateTimeOffset.UtcNow;
                if (!IsEmailLaunchAllowed(lastEmailLaunchUtc, now, EmailLaunchCooldown))
                {
                    return EmailReportResult.Cooldown;
                }

                lastEmailLaunchUtc = now;
            }

            var result = OpenEmail(latest.Value.Path, null, "User requested the latest captured report", out var attached);
            return result ? attached ? EmailReportResult.OpenedWithAttachment : EmailReportResult.OpenedWithoutAttachment : EmailReportResult.Failed;
        }
        catch (Exception exception)
        {
            MessageBox.Show($"Could not open the email program.\n\nSend the saved report manually to {SupportEmail}.\n\n" + exception.Message, "Email error report", MessageBoxButton.OK, MessageBoxImage.Error);
            return EmailReportResult.Failed;
        }
    }

    internal static bool IsEmailLaunchAllowed(DateTimeOffset lastLaunchUtc, DateTimeOffset nowUtc, TimeSpan cooldown)
    {
        // The difference is inclusive: exactly 45 seconds after the last launch is allowed.
        return lastLaunchUtc == DateTimeOffset.MinValue || (nowUtc - lastLaunchUtc) >= cooldown;
    }

    public static string RedactForSubmission(string value)
    {
        return Redact(value);
    }

    private static bool OpenEmail(string? reportPath, Exception? exception, string context, out bool attached)
    {
        attached = false;
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";
        // The email body gets the same redaction as a saved report.
        var detail = Redact(exception?.ToString() ?? ReadExcerpt(reportPath));
        if (detail.Length > 1400)
        {
            detail = detail[..1400] + "\n[excerpt shortened]";
        }
        var subject = "FieldLink " + version + " error report";
        var body = $"Please describe what you were doing when the error occurred:\n\n\nAutomatically captured details\nContext: {context}\nReport saved at: {reportPath ?? "not available"}\n\n{detail}";
        // The attach instruction goes first because a mailto link can carry only text, not files.
        body = "IMPORTANT: Email links cannot attach local files automatically. Please attach this saved report before sending:\n" + (reportPath ?? "not available") + "\n\n" + body;
        var uri = $"mailto:{SupportEmail}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
        try
        {
            // Shell execute passes the mailto URI to whatever program the system has registered
            // for it.
            _ = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            return true;
        }
        catch
        {
            MessageBox.Show($"No default email program opened. Send the report manually to {SupportEmail}.\n\nReport: " + (reportPath ?? "not available"), "Email error report", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
    }

    /// <summary>
    /// Always returns text, never null, so the caller's masking and length cut work without null
    /// checks.
    /// </summary>
    private static string ReadExcerpt(string? reportPath)
    {
        if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
        {
            return "No report text was available.";
        }

        try
        {
            return File.ReadAllText(reportPath);
        }
        catch
        {
            return "The report was saved but could not be read for the email preview.";
        }
    }

    private static string Redact(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Key/value secrets keep their key, and the separator becomes '='. For example "password:
        // abc" turns into "password=[redacted]". The value ends at a comma, brace or line end.
        value = Regex.Replace(value, @"(?i)(authorization|password|passphrase|secret|apiKey|licenseKey|activationToken|customerEmail|connectionString)\s*[:=]\s*[^,}\r\n]+", "$1=[redacted]");
        // Matches the AF- prefix followed by at least eight letters, digits or hyphens, in any
        // case.
        value = Regex.Replace(value, @"(?i)\bAF-[A-Z0-9-]{8,}\b", "[license key redacted]");
        value = Regex.Replace(value, @"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", "[email redacted]", RegexOptions.IgnoreCase);
        // Matches three-part or two-part dot-separated tokens that start with eyJ and whose parts
        // are at least 20 characters.
        value = Regex.Replace(value, @"\beyJ[A-Za-z0-9_-]{20,}\.[A-Za-z0-9_-]{20,}(?:\.[A-Za-z0-9_-]{20,})?\b", "[token redacted]");
        value = Regex.Replace(value, @"(?i)\b(?:Bearer|Basic)\s+[A-Za-z0-9+/_=.:-]{8,}", "[authorization redacted]");
        // Any of these keys, plural or not, followed by ':' or '=' loses the rest of its line, not
        // just one value.
        value = Regex.Replace(value, @"(?i)(controller|device|adapter|interface|network|host|ip|bacnet|modbus|register|object|point|value|csv|profile|file|folder|path)s?\s*[:=]\s*[^\r\n]+", "$1=[product data redacted]");
        // Drive-letter and UNC paths are cut from where they start to the end of the line.
        value = Regex.Replace(value, @"(?i)(?:[A-Z]:\\|\\\\)[^\r\n]+", "[path redacted]");
        // Do not remove version numbers such as 1.1.21. Redact only standalone IPv4 addresses.
        value = Regex.Replace(value, @"(?<![\d.])(?:\d{1,3}\.){3}\d{1,3}(?![\d.])", "[network address redacted]");
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            // Runs last to catch profile paths the earlier patterns left, such as ones not
            // starting with a drive letter.
            value = value.Replace(userProfile, "[user profile redacted]", StringComparison.OrdinalIgnoreCase);
        }

        return value;
    }

    internal enum EmailReportResult
    {
        OpenedWithAttachment,
        OpenedWithoutAttachment,
        NoReport,
        Cooldown,
        Failed
    }
}
