/*
 * Starts the application in one of three modes, chosen from the command-line arguments. A
 * self-test mode exits with the test result. Two render modes build a window, draw it to a PNG
 * file and exit. Otherwise a session-wide mutex limits the program to one interactive instance,
 * the main window opens, and any crash report left by an earlier session is offered once the
 * dispatcher is idle. Error handlers are installed before any mode runs, so faults in each mode
 * are captured.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace BacsetEasy;

public partial class App : Application
{
    /// <summary>
    /// Stays null in the self-test and render modes and when another instance already owns the
    /// name. OnExit relies on this to decide whether to release the mutex.
    /// </summary>
    private Mutex instanceMutex;
    // A fatal input/handler fault may itself be the error being reported. This one-shot flag
    // prevents an infinite dialog loop while preserving the original diagnostic first.
    private bool handlingFatalError;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ConfigureErrorCapture();
        // Exit code 0 means the self-test passed and 1 means it failed; the process ends here,
        // before any window or mutex exists.
        if (e.Args.Contains("--self-test", StringComparer.OrdinalIgnoreCase))
        {
            Environment.Exit(LicensingSelfTest.Run() ? 0 : 1);
            return;
        }

        // Expected arguments are the flag, a CSV index file to load, and the path of the PNG to
        // write.
        if (
            e.Args.Length >= 3
            && e.Args[0].Equals("--render-import-review", StringComparison.OrdinalIgnoreCase)
        )
        {
            var window = new CsvImportReviewWindow(CsvIndexFile.ReadWithReport(e.Args[1]));
            MainWindow = window;
            window.Show();
            // Forces measure and arrange now so that ActualWidth and ActualHeight hold real sizes
            // before rendering.
            window.UpdateLayout();
            // RenderTargetBitmap rejects a zero size, so each side is rounded up and clamped to at
            // least 1; for example, 800.4 becomes 801. At 96 DPI, one pixel equals one
            // device-independent unit.
            int width = Math.Max(1, (int)Math.Ceiling(window.ActualWidth));
            int height = Math.Max(1, (int)Math.Ceiling(window.ActualHeight));
            var bitmap = new RenderTargetBitmap(
                width,
                height,
                96,
                96,
                System.Windows.Media.PixelFormats.Pbgra32
            );
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            string outputPath = Path.GetFullPath(e.Args[2]);
            // Creates the target folder when it is missing, so File.Create does not fail on a new
            // path.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
            using (var output = File.Create(outputPath))
            {
                encoder.Save(output);
            }

            window.Close();
            Environment.Exit(0);
            return;
        }

        // The arguments here are the output PNG path, an optional scenario word that picks a tab
        // or pre-sets fields, and an optional "minimum" that shrinks the window to its minimum
        // size. An unknown scenario renders the default state.
        if (e.Args.Length >= 2 && e.Args[0].Equals("--render-main",
            StringComparison.OrdinalIgnoreCase))
        {
            var window = new MainWindow(true);
            MainWindow = window;
            window.Show();
            if (e.Args.Length >= 3 &&
                e.Args[2].Equals("bacnet", StringComparison.OrdinalIgnoreCase))
                window.MainTabs.SelectedItem = window.BacnetPointsTab;
            else if (e.Args.Length >= 3 &&
                e.Args[2].Equals("indexes", StringComparison.OrdinalIgnoreCase))
                window.MainTabs.SelectedItem = window.IndexNamesTab;
            else if (e.Args.Length >= 3 &&
                e.Args[2].Equals("cardsettings", StringComparison.OrdinalIgnoreCase))
                window.MainTabs.SelectedItem = window.CardSettingsTab;
            else if (e.Args.Length >= 3 &&
                e.Args[2].Equals("cardsettings-invalid", StringComparison.OrdinalIgnoreCase))
            {
                window.MainTabs.SelectedItem = window.CardSettingsTab;
                window.DeviceInstanceBox.Text = "";
                window.StationBox.Text = "";
            }
            else if (e.Args.Length >= 3 &&
                e.Args[2].Equals("easy-invalid", StringComparison.OrdinalIgnoreCase))
            {
                window.EasyInstanceBox.Text = "";
                window.EasyStationBox.Text = "";
                window.LocalMacBox.Text = "";
            }
            else if (e.Args.Length >= 3 && e.Args[2].Equals("modbus",
                StringComparison.OrdinalIgnoreCase))
            {
                window.ModbusModeBox.SelectedIndex = 1;
                window.TransportBox.SelectedIndex = 3;
            }
            else if (
                e.Args.Length >= 3
                && e.Args[2].Equals("carel", StringComparison.OrdinalIgnoreCase)
            )
            {
                window.ModbusModeBox.SelectedIndex = 0;
                window.TransportBox.SelectedIndex = 3;
            }
            else if (e.Args.Length >= 3 && e.Args[2].Equals("settings",
                StringComparison.OrdinalIgnoreCase))
            {
                window.MainTabs.SelectedItem = window.SettingsTab;
            }

            // Applied after the scenario setup and before UpdateLayout, so the capture reflects
            // the reduced size.
            if (e.Args.Length >= 4 && e.Args[3].Equals("minimum",
                StringComparison.OrdinalIgnoreCase))
            {
                window.Width = window.MinWidth;
                window.Height = window.MinHeight;
            }
            window.UpdateLayout();
            int width = Math.Max(1, (int)Math.Ceiling(window.ActualWidth));
            int height = Math.Max(1, (int)Math.Ceiling(window.ActualHeight));
            var bitmap = new RenderTargetBitmap(
                width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32
            );
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            string outputPath = Path.GetFullPath(e.Args[1]);
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
            using (var output = File.Create(outputPath))
            {
                encoder.Save(output);
            }
            window.Close();
            Environment.Exit(0);
            return;
        }

        // The Local\ prefix scopes the name to the current user session. The initial ownership is
        // granted only when this call creates the mutex.
        instanceMutex = new Mutex(true, @"Local\TellaNex.FieldLinkConfigurator", out bool created);
        if (!created)
        {
            MessageBox.Show(
                "FieldLink Configurator is already open. Use the existing window so only one program owns the BACnet or Modbus connection.",
                "FieldLink is already running", MessageBoxButton.OK, MessageBoxImage.Information
            );
            // The duplicate instance never owned the mutex, so the field is cleared. This stops
            // OnExit from calling ReleaseMutex, which throws for a non-owner.
            instanceMutex.Dispose();
            instanceMutex = null;
            Shutdown();
            return;
        }

        MainWindow = new MainWindow();
        MainWindow.Show();
        MainWindow.Activate();
        // ApplicationIdle defers the check until the main window is shown, so it can own the
        // recovered-report dialog.
        Dispatcher.BeginInvoke(() => OfferPendingReportAtStartup(), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (instanceMutex is not null)
        {
            // A mutex must be released by the thread that acquired it; both OnStartup and OnExit
            // run on the dispatcher thread.
            instanceMutex.ReleaseMutex();
            instanceMutex.Dispose();
        }
        base.OnExit(e);
    }

    private void ConfigureErrorCapture()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            // A second fault while the first is being reported shuts down at once, with no further
            // dialog.
            if (handlingFatalError)
            {
                args.Handled = true;
                Shutdown(-1);
                return;
            }

            handlingFatalError = true;
            string report = ErrorReporter.Capture(args.Exception, "Unhandled user-interface error");
            // Marking the exception handled stops WPF's default crash handling. The report is also
            // stored as pending, so the next startup can offer it if the dialog fails.
            args.Handled = true;
            ErrorReporter.MarkPending(report);
            if (!string.IsNullOrWhiteSpace(report))
            {
                // Any failure while showing the dialog is swallowed, so Shutdown below is still
                // reached.
                try { new CrashReportWindow(report, args.Exception, "Unhandled user-interface error", false).ShowDialog(); }
                catch { }
            }
            Shutdown(-1);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // This path shows no dialog; the report is only captured and marked pending. Exception
            // objects of non-Exception types are ignored.
            if (args.ExceptionObject is Exception ex)
                ErrorReporter.MarkPending(ErrorReporter.Capture(ex, "Unhandled application error"));
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // Background task faults are recorded without being marked pending. SetObserved keeps
            // them from escalating further.
            ErrorReporter.Capture(args.Exception, "Unobserved background task error");
            args.SetObserved();
        };
    }

    private void OfferPendingReportAtStartup()
    {
        string report = ErrorReporter.GetPendingReport();
        if (string.IsNullOrWhiteSpace(report)) return;
        // A failure to show the recovered report is swallowed so that startup continues with the
        // main window.
        try
        {
            var window = new CrashReportWindow(report, null, "Recovered from the previous FieldLink session", true)
            {
                Owner = MainWindow
            };
            window.ShowDialog();
        }
        catch { }
    }
}
