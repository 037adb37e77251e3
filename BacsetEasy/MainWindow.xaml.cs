/*
 * Main window code that gates field-equipment commissioning tools behind a license check and
 * reports license state in the Settings panel. The constructor wires the grids, timers and COM
 * port lists, then either creates the licensing client and entitlement manager (normal start) or
 * skips them and unlocks everything (preview start). License results from startup, the periodic
 * timer and the Settings buttons all go through ApplyLicenseResult, which stores the entitlement,
 * refreshes status text and colours, and enables or locks the tabs. Each async license action
 * guards on licenseBusy and brackets its work with SetLicenseBusy(true) and SetLicenseBusy(false).
 * Trial write reservations are requested online with the saved activation token.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.NetworkInformation;
using System.IO.Ports;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace BacsetEasy;

public partial class MainWindow : Window
{
    private const string CarelFactoryRestartPassword = "1234";
    /// <summary>
    /// Starts as a disconnected placeholder, so the Closed handler can always dispose it without a
    /// null check.
    /// </summary>
    private ICardConnection connection = new DisconnectedCardConnection();
    private readonly ObservableCollection<IndexRow> rows = [];
    private readonly ObservableCollection<BacnetPointValue> bacnetPoints = [];
    /// <summary>
    /// Ticks are wired to RefreshBacnetPointsAsync in the constructor.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer bacnetPollTimer = new();
    private DeviceInfo? selectedDevice;
    private bool ignoreDeviceSelection;
    private string? currentCsvPath;
    private bool bacnetPollBusy;
    /// <summary>
    /// Default object range for BACnet range reads: analog values 1 through 50.
    /// </summary>
    private string bacnetRangeType = "analog-value";
    private uint bacnetRangeFirst = 1;
    private uint bacnetRangeLast = 50;
    private bool bacnetRangeMode;
    private bool bacnetTabOpened;
    private bool bacnetTableExpanded;
    private BacnetTableWindow? bacnetTableWindow;
    private bool indexReadBusy;
    private bool manualObjectReadBusy;
    private bool handlingConnectionLoss;
    private bool restoringLastMode;
    /// <summary>
    /// True for a normal start and false for a preview start; it also decides whether licensing
    /// objects exist and whether the mode is saved on closing.
    /// </summary>
    private readonly bool persistModePreferences;
    /// <summary>
    /// Both licensing objects stay null on a preview start, and every license handler returns early
    /// when the manager is null.
    /// </summary>
    private readonly TellaNex.Licensing.LicensingClient? licensingClient;
    private readonly TellaNex.Licensing.EntitlementManager? entitlementManager;
    /// <summary>
    /// Periodic online recheck every six hours, running only while the window persists preferences
    /// and the license allows paid features.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer licenseValidationTimer = new()
    {
        Interval = TimeSpan.FromHours(6)
    };
    /// <summary>
    /// Until a real result arrives, the window treats itself as unactivated, so gated controls and
    /// buttons start locked.
    /// </summary>
    private TellaNex.Licensing.EntitlementResult currentEntitlement = new(
        TellaNex.Licensing.EntitlementStatus.ActivationRequired,
        "Activate a license to continue.");
    /// <summary>
    /// Mirrors the last value passed to SetLicenseGatedUi.
    /// </summary>
    private bool licenseAllowsOperations;
    /// <summary>
    /// Shared guard: while true, the activate, check, deactivate and background refresh paths all
    /// return without starting a second license call.
    /// </summary>
    private bool licenseBusy;

    private bool errorReportEmailBusy;
    private bool errorReportSendBusy;

    /// <summary>
    /// Starts at the earliest representable time, so any comparison with the current time finds the
    /// block already over.
    /// </summary>
    private DateTimeOffset directReportBlockedUntilUtc = DateTimeOffset.MinValue;
    private readonly TellaNex.Licensing.WindowsLicenseStateStore? licenseStateStore;
    private const string TrialCardProgram = "card_program";
    private const string TrialAddressChange = "address_change";
    private const string TrialPointWrite = "point_write";
    /// <summary>
    /// Holds a validation rule per numeric text box.
    /// </summary>
    private readonly Dictionary<TextBox, NumericFieldRule> numericFieldRules = [];

    public MainWindow() : this(false)
    {
    }

    internal MainWindow(bool suppressFirstRunAbout)
    {
        // A preview start suppresses the first-run About and turns off saving of mode preferences.
        persistModePreferences = !suppressFirstRunAbout;
        licenseStateStore = new TellaNex.Licensing.WindowsLicenseStateStore(
            LicenseConfiguration.ProductId);
        InitializeComponent();
        ConfigureNumericFields();
        ConfigureTextFieldValidation();
        IndexGrid.ItemsSource = rows;
        BacnetPointsGrid.ItemsSource = bacnetPoints;
        // All three grids share one size handler for responsive column layout.
        IndexGrid.SizeChanged += ResponsiveGrid_SizeChanged;
        BacnetPointsGrid.SizeChanged += ResponsiveGrid_SizeChanged;
        ModbusGrid.SizeChanged += ResponsiveGrid_SizeChanged;
        // Each tick passes false to the BACnet refresh.
        bacnetPollTimer.Tick += async (_, _) => await RefreshBacnetPointsAsync(false);
        licenseValidationTimer.Tick += async (_, _) => await RefreshLicenseInBackgroundAsync();
        MainTabs.SelectionChanged += (_, _) =>
        {
            // Only the first switch to the BACnet points tab expands the manual panel; later
            // visits leave it as the user set it.
            if (!bacnetTabOpened && MainTabs.SelectedItem == BacnetPointsTab)
            {
                bacnetTabOpened = true;
                BacnetManualPanel.IsExpanded = true;
            }
        };
        RefreshComPorts(ComPortBox, false);
        RefreshComPorts(ModbusComBox, false);
        ComPortBox.DropDownOpened += ComPortBox_DropDownOpened;
        ModbusComBox.DropDownOpened += ComPortBox_DropDownOpened;
        ComPortBox.ToolTip = "Windows COM port for the USB-to-RS485 adapter. FieldLink automatically selects a detected FTDI port; open the list to refresh or override it.";
        ModbusComBox.ToolTip = "Windows COM port for Modbus RTU. FieldLink automatically selects a detected FTDI port; open the list to refresh or override it.";
        CarelProfileBox.ItemsSource = CarelModbusMap.Profiles;
        // Preselects the second CARREL Modbus profile in the list.
        CarelProfileBox.SelectedIndex = 1;
        CarelTypeBox.SelectionChanged += (_, _) => UpdateCarelNumericLimits();
        // ToString(3) keeps major, minor and build; the literal is used only when the assembly
        // reports no version.
        var appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.1.19";
        AboutVersionText.Text = "Version " + appVersion;

        if (persistModePreferences)
        {
            licensingClient = new TellaNex.Licensing.LicensingClient(
                LicenseConfiguration.ApiBaseUrl,
                LicenseConfiguration.ProductId,
                appVersion);
            entitlementManager = new TellaNex.Licensing.EntitlementManager(
                licensingClient,
                licenseStateStore,
                LicenseConfiguration.MaximumOfflineDays);
            LicenseDeviceText.Text = Environment.MachineName;
            LicenseFingerprintText.Text = licensingClient.DeviceFingerprintSuffix;
            // Everything stays locked and Settings is shown until MainWindow_Loaded validates the
            // saved registration.
            SetLicenseGatedUi(false);
            MainTabs.SelectedItem = SettingsTab;

            Loaded += MainWindow_Loaded;
            // The current mode is saved on closing so RestoreLastMode can bring it back next
            // start.
            Closing += (_, _) => SaveLastMode();
        }
        else
        {
            LicenseDeviceText.Text = Environment.MachineName;
            LicenseFingerprintText.Text = "preview";
            // A preview start has no licensing, so all tools are unlocked immediately.
            SetLicenseGatedUi(true);
        }

        Closed += async (_, _) =>
        {
            licenseValidationTimer.Stop();
            // The timer is stopped first so no license tick runs while the connection and client
            // are being released.
            await connection.DisposeAsync();
            licensingClient?.Dispose();
        };
    }


    /// <summary>
    /// Validates the saved registration once the window is shown; only when paid features are
    /// allowed does it restore the last mode and show the first-run About. A failure becomes an
    /// Error result that locks the tools, and the exception is reported.
    /// </summary>
    private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        if (entitlementManager is null)
        {
            return;
        }

        SetLicenseBusy(true, "Checking saved registration…");
        try
        {
            var entitlement = await entitlementManager.ValidateAsync(true);
            ApplyLicenseResult(entitlement);
            if (entitlement.CanUsePaidFeatures)
            {
                RestoreLastMode();
                ShowAboutOnFirstRun();
            }
        }
        catch (Exception exception)
        {
            // This result carries no last-validated time, unlike the background and manual check
            // failures, which carry the previous one forward.
            ApplyLicenseResult(new TellaNex.Licensing.EntitlementResult(
                TellaNex.Licensing.EntitlementStatus.Error,
                "The saved registration could not be checked. Open Settings and try Check now."));
            ErrorReporter.Capture(exception, "License startup check");
        }
        finally
        {
            SetLicenseBusy(false);
        }
    }

    /// <summary>
    /// Locks or unlocks the connection panel and every tool tab except Settings; locking also
    /// forces Settings to be the selected tab, so the user is not left on a disabled page.
    /// </summary>
    private void SetLicenseGatedUi(bool enabled)
    {
        licenseAllowsOperations = enabled;
        ConnectionPanel.IsEnabled = enabled;
        foreach (var tab in new[] { EasyTab, CardSettingsTab, IndexNamesTab, BacnetPointsTab, MaintenanceTab, ModbusTab })
        {
            tab.IsEnabled = enabled;
        }

        if (!enabled)
        {
            MainTabs.SelectedItem = SettingsTab;
        }
    }

    /// <summary>
    /// Recomputes button and input states from the busy flag and the current entitlement, so it
    /// must run after currentEntitlement changes. Activate needs a valid email and key and no paid
    /// access yet; Check and Deactivate need a last-validated time. A null or blank message leaves
    /// the details text unchanged.
    /// </summary>
    private void SetLicenseBusy(bool busy, string? message = null)
    {
        licenseBusy = busy;
        if (!string.IsNullOrWhiteSpace(message))
        {
            LicenseStatusDetails.Text = message;
        }

        LicenseActivateButton.IsEnabled = !busy && !currentEntitlement.CanUsePaidFeatures
            && IsValidEmail(LicenseEmailBox.Text)
            && IsValidLicenseKey(LicenseKeyBox.Password);
        LicenseCheckButton.IsEnabled = !busy && currentEntitlement.LastValidatedUtc.HasValue;
        LicenseDeactivateButton.IsEnabled = !busy && currentEntitlement.LastValidatedUtc.HasValue;
        LicenseEmailBox.IsEnabled = !busy && !currentEntitlement.CanUsePaidFeatures;
        LicenseKeyBox.IsEnabled = !busy && !currentEntitlement.CanUsePaidFeatures;
    }

    /// <summary>
    /// Single place where a license result reaches the UI: stores it, updates every status field,
    /// switches gating and the validation timer, then re-runs SetLicenseBusy with the current busy
    /// flag so button states follow the new entitlement.
    /// </summary>
    private void ApplyLicenseResult(TellaNex.Licensing.EntitlementResult result)
    {
        currentEntitlement = result;
        // The trial guard sits above the plain Active arm; swapped, trials would show as Licensed.
        var status = result.Status switch
        {
            TellaNex.Licensing.EntitlementStatus.ActivationRequired => "Action required",
            TellaNex.Licensing.EntitlementStatus.Active when result.IsTrial => "Evaluation mode",
            TellaNex.Licensing.EntitlementStatus.Active => "Licensed",
            TellaNex.Licensing.EntitlementStatus.OfflineGrace => "Offline grace",
            TellaNex.Licensing.EntitlementStatus.Expired => "Expired",
            TellaNex.Licensing.EntitlementStatus.Deactivated => "Deactivated",
            _ => "Action required"
        };
        LicenseStateText.Text = status;
        // Only an offline-grace result with a deadline gets the reconnect time appended, formatted
        // in local time.
        LicenseStatusDetails.Text = result.Status == TellaNex.Licensing.EntitlementStatus.OfflineGrace && result.OfflineUntilUtc is not null
            ? $"{result.Message} Reconnect by {result.OfflineUntilUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)}."
            : result.Message;
        LicenseProductText.Text = string.IsNullOrWhiteSpace(result.ProductName) ? LicenseConfiguration.ProductName : result.ProductName;
        LicenseLastCheckedText.Text = result.LastValidatedUtc?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "Never";
        LicenseExpiryText.Text = result.ExpiresAt?.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) ?? "No expiration reported";
        LicenseAccessText.Text = result.IsTrial
            ? $"Evaluation — programs {result.TrialCardProgramsRemaining}, address changes {result.TrialAddressChangesRemaining}, point writes {result.TrialPointWritesRemaining} remaining"
            : result.CanUsePaidFeatures ? "Permanent licensed access" : "Not available";
        // Three colour pairs: Active, OfflineGrace, and every other status.
        var success = result.Status == TellaNex.Licensing.EntitlementStatus.Active;
        var offline = result.Status == TellaNex.Licensing.EntitlementStatus.OfflineGrace;
        LicenseStatusPanel.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(success ? "#E3F3F0" : offline ? "#FFF6DC" : "#FCE9E6"));
        LicenseStatusPanel.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(success ? "#B9DDD6" : offline ? "#EAD28A" : "#E7B8AF"));
        SetLicenseGatedUi(result.CanUsePaidFeatures);
        // The timer only runs while paid use is allowed, so expired or deactivated states stop
        // periodic checks.
        if (persistModePreferences && result.CanUsePaidFeatures)
        {
            licenseValidationTimer.Start();
        }
        else
        {
            licenseValidationTimer.Stop();
        }

        // A transport index of 3 or more shows Modbus mode; indices 0 to 2 show BACnet mode.
        ProtocolBadge.Text = (result.IsTrial ? "TRIAL · " : "")
            + (TransportBox.SelectedIndex >= 3 ? "MODBUS MODE" : "BACNET MODE");
        ProtocolBadge.ToolTip = result.IsTrial
            ? $"Evaluation Mode: {result.TrialCardProgramsRemaining} card program, {result.TrialAddressChangesRemaining} address change, and {result.TrialPointWritesRemaining} point writes remain. Reads and discovery are unlimited."
            : "Current connection mode.";
        FooterStatus.Text = result.CanUsePaidFeatures
            ? result.IsTrial
                ? $"Evaluation Mode — {result.TrialCardProgramsRemaining} program, {result.TrialAddressChangesRemaining} address change, {result.TrialPointWritesRemaining} point writes remaining."
                : offline
                    ? "License is using offline grace — commissioning tools remain available."
                    : "License verified — commissioning tools are available."
            : "Registration is required before connecting to field equipment.";
        // Passing the unchanged flag refreshes the buttons without altering the busy state.
        SetLicenseBusy(licenseBusy);
    }

    /// <summary>
    /// Timer-driven recheck; it skips when there is no manager, when another license call is in
    /// progress, or when paid use is already off, so the timer never revives a locked license by
    /// itself.
    /// </summary>
    private async Task RefreshLicenseInBackgroundAsync()
    {
        if (entitlementManager is null || licenseBusy || !currentEntitlement.CanUsePaidFeatures)
        {
            return;
        }

        SetLicenseBusy(true, "Refreshing the license online…");
        try
        {
            ApplyLicenseResult(await entitlementManager.ValidateAsync(true));
        }
        catch (Exception exception)
        {
            ApplyLicenseResult(new TellaNex.Licensing.EntitlementResult(
                TellaNex.Licensing.EntitlementStatus.Error,
                "The background license check could not be completed. Open Settings and try Check now.",
                currentEntitlement.LastValidatedUtc));
            ErrorReporter.Capture(exception, "Background license check");
        }
        finally
        {
            SetLicenseBusy(false);
        }
    }

    private async void LicenseActivate_Click(object sender, RoutedEventArgs e)
    {
        if (entitlementManager is null || licenseBusy)
        {
            return;
        }

        var email = LicenseEmailBox.Text.Trim();
        var key = LicenseKeyBox.Password.Trim();
        // Validation runs on trimmed values, while the button enable check in SetLicenseBusy uses
        // the raw box text.
        if (!IsValidEmail(email) || !IsValidLicenseKey(key))
        {
            LicenseStatusDetails.Text = "Enter a valid purchase email and the complete AF-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX license key.";
            return;
        }

        SetLicenseBusy(true, "Activating this device…");
        try
        {
            var result = await entitlementManager.ActivateAsync(key, email);
            ApplyLicenseResult(result);
            // The email is cleared only on success; the key is cleared in finally for every
            // outcome.
            LicenseEmailBox.Clear();
            RestoreLastMode();
            ShowAboutOnFirstRun();
        }
        catch (TellaNex.Licensing.LicenseApiException exception)
        {
            // API errors show the server message directly and are not sent to the error reporter.
            ApplyLicenseResult(new TellaNex.Licensing.EntitlementResult(
                TellaNex.Licensing.EntitlementStatus.Error,
                exception.Message));
        }
        catch (Exception exception)
        {
            ApplyLicenseResult(new TellaNex.Licensing.EntitlementResult(
                TellaNex.Licensing.EntitlementStatus.Error,
                "Activation could not be completed. Try again or contact support."));
            ErrorReporter.Capture(exception, "License activation");
        }
        finally
        {
            LicenseKeyBox.Clear();
            SetLicenseBusy(false);
        }
    }

    private async void LicenseCheck_Click(object sender, RoutedEventArgs e)
    {
        if (entitlementManager is null || licenseBusy)
        {
            return;
        }

        SetLicenseBusy(true, "Checking the license online…");
        try
        {
            ApplyLicenseResult(await entitlementManager.ValidateAsync(true));
        }
        catch (Exception exception)
        {
            ApplyLicenseResult(new TellaNex.Licensing.EntitlementResult(
                TellaNex.Licensing.EntitlementStatus.Error,
                "The license check could not be completed. Try again or contact support.",
                currentEntitlement.LastValidatedUtc));
            ErrorReporter.Capture(exception, "Manual license check");
        }
        finally
        {
            SetLicenseBusy(false);
        }
    }

    private async void LicenseDeactivate_Click(object sender, RoutedEventArgs e)
    {
        if (entitlementManager is null || licenseBusy)
        {
            return;
        }

        // Nothing is sent unless the user confirms with Yes.
        var confirmed = MessageBox.Show(
            "Deactivate FieldLink on this Windows device?\n\nAn internet connection is required. The server activation will be released before the local registration is removed.",
            "Deactivate this device",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
        if (!confirmed)
        {
            return;
        }

        SetLicenseBusy(true, "Deactivating this device…");
        try
        {
            // Only a successful reply replaces the entitlement; on failure the current result and
            // gating stay as they were.
            ApplyLicenseResult(await entitlementManager.DeactivateAsync());
        }
        catch (TellaNex.Licensing.LicenseApiException exception)
        {
            LicenseStatusDetails.Text = "Deactivation is incomplete: " + exception.Message
                + " The local registration was kept so you can retry.";
        }
        catch (Exception exception)
        {
            LicenseStatusDetails.Text = "Deactivation is incomplete. The local registration was kept so you can retry or contact support.";
            ErrorReporter.Capture(exception, "License deactivation");
        }
        finally
        {
            SetLicenseBusy(false);
        }
    }

    private void LicenseSupport_Click(object sender, RoutedEventArgs e)
    {
        OpenWebPage("https://www.vendor.example");
    }

    private void LicenseRecovery_Click(object sender, RoutedEventArgs e)
    {
        OpenWebPage("https://www.vendor.example/recover-license/");
    }

    private void LicensePurchase_Click(object sender, RoutedEventArgs e)
    {
        OpenWebPage("https://www.vendor.example/store/fieldlink/");
    }

    /// <summary>
    /// Returns null for a non-trial license, meaning no reservation is needed. For a trial, it
    /// needs the licensing client and a saved activation token, asks the server to reserve one
    /// operation of the given type, and returns a lease holding the reservation id. Every failure
    /// throws before any controller write.
    /// </summary>
    private async Task<TrialOperationLease?> AuthorizeTrialOperationAsync(string operationType)
    {
        if (!currentEntitlement.IsTrial)
        {
            return null;
        }

        if (licensingClient is null)
        {
            throw new InvalidOperationException("The licensing connection is unavailable.");
        }

        var state = licenseStateStore?.Load();
        if (state is null || string.IsNullOrWhiteSpace(state.ActivationToken))
        {
            throw new InvalidOperationException("Activate the trial before writing.");
        }

        FooterStatus.Text = "Checking the Evaluation Mode write allowance online…";
        var result = await licensingClient.AuthorizeTrialOperationAsync(state.ActivationToken, operationType);
        // Runs before the reservation check, so the server reply is applied even when it carries
        // no reservation.
        ApplyTrialUsage(result);
        if (string.IsNullOrWhiteSpace(result.TrialOperationId))
        {
            throw new InvalidOperationException("The trial server did not return a write reservation. No controller write was attempted.");
        }

        return new TrialOperationLease(result.TrialOperationId);
    }
}
