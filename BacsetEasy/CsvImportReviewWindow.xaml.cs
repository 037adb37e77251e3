/*
 * Shows the result of a CSV import check and lets the user decide which suggested Description
 * fixes to keep before the import goes ahead. The constructor fills the grid, the warning list and
 * the summary texts from the report. The buttons then set each correction's Apply flag and close
 * with a dialog result that the caller reads.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace BacsetEasy;

public partial class CsvImportReviewWindow : Window
{
    private readonly CsvImportReport report;
    private readonly ObservableCollection<DescriptionCorrection> corrections;

    public CsvImportReviewWindow(CsvImportReport report)
    {
        InitializeComponent();
        this.report = report;
        corrections = new ObservableCollection<DescriptionCorrection>(report.Corrections);
        CorrectionsGrid.ItemsSource = corrections;
        // An empty warning list is replaced with a single message, so the list never shows up
        // blank.
        WarningsList.ItemsSource = report.Warnings.Count > 0 ? report.Warnings : ["No structural warnings were found."];

        var counts = report.Counts;
        HeaderSummary.Text = $"{report.Rows.Count} objects checked • A:{counts.Analog}  I:{counts.Integer}  D:{counts.Digital}";
        FormatText.Text = report.IsFullBacsetExport ? "Full BACset export" : "FieldLink CSV";
        ObjectCountText.Text = report.Rows.Count.ToString();
        MapText.Text = $"A:{counts.Analog}  I:{counts.Integer}  D:{counts.Digital}";

        // With nothing to correct, the fix section and the second import button are hidden. The
        // main button then just imports, because ApplyCorrections has nothing to apply.
        if (corrections.Count == 0)
        {
            CorrectionSection.Visibility = Visibility.Collapsed;
            ApplyButton.Content = "Import reviewed file";
            ImportWithoutButton.Visibility = Visibility.Collapsed;
        }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var correction in corrections) correction.Apply = true;
        // The flags are changed on the objects directly, so the grid is refreshed to read the new
        // Apply values again.
        CorrectionsGrid.Items.Refresh();
    }

    private void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (var correction in corrections) correction.Apply = false;
        CorrectionsGrid.Items.Refresh();
    }

    private void ApplyAndImport_Click(object sender, RoutedEventArgs e)
    {
        // This commits any checkbox edit still open in the grid, so the last toggle counts before
        // the corrections are applied.
        CorrectionsGrid.CommitEdit();
        CsvIndexFile.ApplyCorrections(corrections);
        DialogResult = true;
    }

    private void ImportWithoutFixes_Click(object sender, RoutedEventArgs e)
    {
        // All flags are cleared and ApplyCorrections is not called, so the rows keep their
        // original descriptions.
        foreach (var correction in corrections) correction.Apply = false;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
