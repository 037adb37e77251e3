using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace BacsetEasy;

/// <summary>
/// Shows a saved diagnostic report, right after a crash or at the next start when recovered is true, and offers
/// to open, copy or send it. The pending marker is cleared once the report has been sent or e-mailed, and for a
/// recovered report when the window closes, so one report is offered only once at startup.
/// </summary>
public partial class CrashReportWindow : Window
{
    private readonly string reportPath;
    private readonly Exception? exception;
    private readonly string context;
    private readonly string? content;

    public CrashReportWindow(string reportPath, Exception? exception, string context, bool recovered)
    {
        InitializeComponent();
        this.reportPath = reportPath;
        this.exception = exception;
        this.context = context;
        // The preview is the redacted text that a direct send would deliver, not the raw file.
        content = ErrorReporter.GetReportForSubmission(reportPath)?.Content;
        HeaderText.Text = recovered
            ? "FieldLink closed unexpectedly last time. A diagnostic report was saved."
            : "FieldLink captured an unexpected error and must close. A diagnostic report was saved.";
        PathText.Text = reportPath;
        ReportText.Text = content ?? "The report could not be read.";
        SendButton.IsEnabled = content is not null;
        if (recovered) Closed += (_, _) => ErrorReporter.ClearPending(reportPath);
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true }); }
        catch (Exception openException) { StatusText.Text = "The report could not be opened: " + openException.Message; }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(ReportText.Text);
        StatusText.Text = "Report copied to the clipboard.";
    }

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        var result = ErrorReporter.OpenReportEmail(reportPath, exception, context);
        StatusText.Text = result switch
        {
            ErrorReporter.EmailReportResult.OpenedWithAttachment => "Email app opened with the saved report attached.",
            ErrorReporter.EmailReportResult.OpenedWithoutAttachment => "Default email app opened — attach the saved report shown above.",
            ErrorReporter.EmailReportResult.NoReport => "The saved report is no longer available.",
            ErrorReporter.EmailReportResult.Cooldown => "Already requested — another email will not be opened.",
            _ => "Email program did not open; use the saved report manually."
        };
        if (result is ErrorReporter.EmailReportResult.OpenedWithAttachment or ErrorReporter.EmailReportResult.OpenedWithoutAttachment)
            ErrorReporter.ClearPending(reportPath);
    }

    /// <summary>
    /// Sends the redacted report once, the way the Help tab does, with the saved activation; the button stays
    /// disabled afterwards so one report is not delivered twice.
    /// </summary>
    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var state = new TellaNex.Licensing.WindowsLicenseStateStore(LicenseConfiguration.ProductId).Load();
        if (content is null || state is null || string.IsNullOrWhiteSpace(state.ActivationToken))
        {
            StatusText.Text = "Activate FieldLink first, or use Open default email app.";
            return;
        }

        SendButton.IsEnabled = false;
        StatusText.Text = "Securely sending one redacted report…";
        try
        {
            using var client = new TellaNex.Licensing.LicensingClient(LicenseConfiguration.ApiBaseUrl,
                LicenseConfiguration.ProductId, Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.1.19");
            var result = await client.SubmitErrorReportAsync(state.ActivationToken, content);
            if (result.Success) ErrorReporter.ClearPending(reportPath);
            StatusText.Text = result.Success
                ? "✓ Report delivered directly. No customer email was used."
                : "The report was not accepted. Nothing was reported as delivered.";
        }
        catch (Exception sendException)
        {
            ErrorReporter.Capture(sendException, "Direct diagnostic report submission");
            StatusText.Text = "Direct delivery failed. Nothing was reported as sent; use Open default email app.";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
