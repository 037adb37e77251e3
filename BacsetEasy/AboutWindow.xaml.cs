/*
 * Shows the about dialog, filling its version label with the running assembly's three-part
 * version, or a fixed string when none is set, and closing from the click handler.
 */
using System.Reflection;
using System.Windows;

namespace BacsetEasy;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version "
            + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.1.19");
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
