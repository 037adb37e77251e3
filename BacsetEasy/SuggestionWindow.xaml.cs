/*
 * Opens the user's suggestion as a pre-addressed mail draft in the default mail program, and shows
 * the support address in a message box when no program opens.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace BacsetEasy;

public partial class SuggestionWindow : Window
{
    public SuggestionWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Hands the suggestion to the default mail program as a mailto link; nothing is sent without the user.
    /// </summary>
    private void Send_Click(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only text opens no mail draft, and focus goes back to the text box.
        if (string.IsNullOrWhiteSpace(SuggestionText.Text))
        {
            SuggestionText.Focus();
            return;
        }

        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";
        // Subject and body are both percent-escaped, so spaces, ampersands and line breaks in the
        // suggestion cannot end the query parts early.
        var uri = $"mailto:{ErrorReporter.SupportEmail}?subject={Uri.EscapeDataString($"FieldLink {version} suggestion")}&body={Uri.EscapeDataString(SuggestionText.Text)}";
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            DialogResult = true;
        }
        catch
        {
            // Any failure to start the mail handler lands here, and the window stays open with the
            // text intact.
            MessageBox.Show($"No default email program opened. Send the suggestion to {ErrorReporter.SupportEmail}.",
                "Send a suggestion", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
