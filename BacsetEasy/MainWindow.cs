/*
 * Handles several main-window features: it charges trial-limited controller writes against a
 * server lease, keeps the chosen connection and Modbus mode between runs, lists serial ports, and
 * runs the help, legal and error-report buttons. It also drives the Modbus and CAREL read/write
 * screen. A trial write obtains a lease, runs the operation, then completes or releases the lease
 * and copies the server's remaining counts into memory and into stored license state.
 * RestoreLastMode raises restoringLastMode while it changes selections, so handlers that call
 * SaveLastMode do not rewrite the file halfway through. Every Modbus read or write builds its
 * options with GetModbusOptions and calls ReleaseBacnetSerialIfNeeded before it reaches
 * ModbusReader.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NModbus;
using NModbus.Serial;

namespace BacsetEasy;

public partial class MainWindow
{
    /// <summary>
    /// Wraps an operation in trial accounting. A null lease means no trial accounting applies, so
    /// the operation just runs. With a lease, a successful operation completes it, or releases it
    /// when wroteToController reports false. A failed operation releases it, and the original
    /// exception is always rethrown.
    /// </summary>
    private async Task ExecuteTrialLimitedAsync(
        string operationType,
        Func<Task> operation,
        Func<bool>? wroteToController = null)
    {
        var lease = await AuthorizeTrialOperationAsync(operationType);
        // Separates a failed operation from a failure in the bookkeeping afterwards. Only a failed
        // operation releases the lease; if completion itself throws, the catch skips the release.
        var operationSucceeded = false;
        try
        {
            await operation();
            operationSucceeded = true;
            if (lease is null) return;

            // State is reloaded after the operation rather than captured before it. If it is
            // missing, this throws into the catch, but operationSucceeded is already true, so no
            // release is attempted.
            var state = licenseStateStore.Load() ?? throw new InvalidOperationException(
                "The trial activation was lost before verification could be recorded.");
            // With no delegate, null == false is false, so the lease is completed. A delegate
            // returning true also completes it; only an explicit false releases it.
            var done = wroteToController?.Invoke() == false
                ? await licensingClient!.ReleaseTrialOperationAsync(
                    state.ActivationToken,
                    lease.Id)
                : await licensingClient!.CompleteTrialOperationAsync(
                    state.ActivationToken,
                    lease.Id);
            ApplyTrialUsage(done);
        }
        catch
        {
            if (lease is not null && !operationSucceeded)
            {
                try
                {
                    // Cleanup is skipped when the client or the stored activation is gone. Its own
                    // failure is captured and swallowed, so the rethrow below still raises the
                    // operation's exception.
                    if (licenseStateStore.Load() is { } state && licensingClient is not null)
                    {
                        var release = await licensingClient.ReleaseTrialOperationAsync(
                            state.ActivationToken,
                            lease.Id);
                        ApplyTrialUsage(release);
                    }
                }
                catch (Exception cleanupException)
                {
                    ErrorReporter.Capture(
                        cleanupException,
                        "Release failed trial write reservation");
                }
            }
            // A bare throw keeps the original exception and stack trace for the click handler that
            // reports it.
            throw;
        }
    }

    /// <summary>
    /// Ignores non-trial results. Otherwise it copies the three remaining counts into the in-memory
    /// entitlement and, when saved state exists, into the store too. It then re-applies the
    /// entitlement so the UI shows the new counts.
    /// </summary>
    private void ApplyTrialUsage(TellaNex.Licensing.LicenseApiResult result)
    {
        if (!result.IsTrial) return;
        currentEntitlement = currentEntitlement with
        {
            IsTrial = true,
            TrialCardProgramsRemaining = result.TrialCardProgramsRemaining,
            TrialAddressChangesRemaining = result.TrialAddressChangesRemaining,
            TrialPointWritesRemaining = result.TrialPointWritesRemaining
        };
        // Without saved license state only the in-memory entitlement changes.
        if (licenseStateStore.Load() is { } existing)
        {
            licenseStateStore.Save(existing with
            {
                IsTrial = true,
                TrialCardProgramsRemaining = result.TrialCardProgramsRemaining,
                TrialAddressChangesRemaining = result.TrialAddressChangesRemaining,
                TrialPointWritesRemaining = result.TrialPointWritesRemaining
            });
        }
        ApplyLicenseResult(currentEntitlement);
    }
    private static string LastModePath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FieldLink Configurator", "last-mode.json");
    /// <summary>
    /// Missing file or JSON null falls back to connection type 0, Modbus mode 1, local MAC 100, no
    /// COM port and 38400 baud. Any exception, including malformed JSON, leaves the controls as
    /// they were.
    /// </summary>
    private void RestoreLastMode()
    {
        try
        {
            var path = LastModePath();
            var present = File.Exists(path);
            var saved = present
                ? System.Text.Json.JsonSerializer.Deserialize<LastModeState>(File.ReadAllText(path))
                : new LastModeState(0, 1, 100, null, 38400);
            // Deserializing the literal JSON null yields null, which also gets the defaults.
            saved ??= new LastModeState(0, 1, 100, null, 38400);
            // Must be set before any selection changes, because selection handlers call
            // SaveLastMode, which returns early while this flag is true.
            restoringLastMode = true;
            // Clamping keeps a stale index inside the list; for example, a saved 7 with two items
            // becomes 1.
            ModbusModeBox.SelectedIndex = Math.Clamp(saved.ModbusMode, 0, ModbusModeBox.Items.Count - 1);
            // Shows the panels for the restored mode immediately, without relying on the change
            // handler.
            ApplyModbusModeUi();
            TransportBox.SelectedIndex = Math.Clamp(saved.ConnectionType, 0, TransportBox.Items.Count - 1);
            // Only 0–127 is accepted; a missing value or 200 shows 100.
            LocalMacBox.Text = saved.LocalMac is >= 0 and <= 127 ? saved.LocalMac.Value.ToString(CultureInfo.InvariantCulture) : "100";
            // Only the five listed rates are restored; any other saved baud leaves the box
            // unchanged.
            if (saved.DiscoveryBaud is 9600 or 19200 or 38400 or 76800 or 115200)
                SelectByContent(DiscoveryBaudBox, saved.DiscoveryBaud.Value.ToString(CultureInfo.InvariantCulture));
            // The saved port is chosen only if it is already listed. The refresh below then keeps
            // it while it is present, or else picks the first port.
            if (!string.IsNullOrWhiteSpace(saved.ComPort) && ComPortBox.Items.Contains(saved.ComPort))
                ComPortBox.SelectedItem = saved.ComPort;
            RefreshComPorts(ComPortBox, false);
            var savedName = (TransportBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "saved connection";
            FooterStatus.Text = present
                ? $"Ready — restored {savedName}."
                : "Ready — choose a connection and find a device.";
        }
        catch
        {
            // A malformed convenience file is simply ignored.
        }
        finally
        {
            // Cleared in finally so a failed restore cannot leave saving disabled for the rest of
            // the session.
            restoringLastMode = false;
        }
    }

    /// <summary>
    /// Writes nothing when preferences are off, during a restore, or when the license blocks
    /// operations.
    /// </summary>
    private void SaveLastMode()
    {
        if (!persistModePreferences || restoringLastMode || !licenseAllowsOperations) return;
        try
        {
            var path = LastModePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // An unparsable or out-of-range MAC is stored as null, which a later restore shows as
            // 100.
            var mac = short.TryParse(LocalMacBox.Text, out var parsedMac) && parsedMac is >= 0 and <= 127
                ? parsedMac
                : (short?)null;
            var selectedBaud = DiscoveryBaudBox.SelectedItem as ComboBoxItem;
            var baud = selectedBaud is not null &&
                int.TryParse(selectedBaud.Content?.ToString(), out var parsedBaud)
                ? parsedBaud
                : (int?)null;
            // Math.Max turns -1, meaning no selection, into 0 so the restore clamp always gets a
            // valid start.
            var state = new LastModeState(
                Math.Max(0, TransportBox.SelectedIndex),
                Math.Max(0, ModbusModeBox.SelectedIndex),
                mac,
                ComPortBox.SelectedItem?.ToString(),
                baud);
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(state));
        }
        catch
        {
            // Mode restore is optional and must never block the application.
        }
    }

    private void ComPortBox_DropDownOpened(object sender, EventArgs e)
    {
        if (sender is ComboBox comboBox) RefreshComPorts(comboBox, manual: true);
    }

    /// <summary>
    /// Sorts by the number after the first three characters: "COM12" gives 12. A non-numeric suffix
    /// gives int.MaxValue, so such names sort last.
    /// </summary>
    private static int PortSortKey(string port) => int.TryParse(port.AsSpan(3), out var value) ? value : int.MaxValue;

    /// <summary>
    /// Reads PortName under each device instance's Device Parameters key beneath the FTDIBUS
    /// enumerator. It keeps only names starting with COM, deduplicated without regard to case. A
    /// missing key or any registry error yields whatever was collected, possibly nothing.
    /// </summary>
    private static IReadOnlyList<string> GetFtdiComPorts()
    {
        var ports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var ftdi = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\FTDIBUS");
            if (ftdi is null) return ports.ToArray();

            foreach (var device in ftdi.GetSubKeyNames())
            using (var deviceKey = ftdi.OpenSubKey(device))
            {
                // A device subkey that cannot be opened is skipped rather than ending the scan.
                if (deviceKey is null) continue;
                foreach (var instance in deviceKey.GetSubKeyNames())
                using (var parameters = deviceKey.OpenSubKey($"{instance}\\Device Parameters"))
                {
                    var port = parameters?.GetValue("PortName")?.ToString();
                    if (!string.IsNullOrWhiteSpace(port) && port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                        ports.Add(port);
                }
            }
        }
        catch
        {
            // A restricted or unusual registry should not block serial discovery.
        }
        return ports.ToArray();
    }

    /// <summary>
    /// Lists the COM ports present now, FTDI adapters first, each group in port-number order. The
    /// current choice is kept while its port is present; otherwise the first port is selected, a
    /// detected FTDI adapter when there is one. Opening the list (manual) reports what was found.
    /// </summary>
    private void RefreshComPorts(ComboBox box, bool manual)
    {
        var ftdi = GetFtdiComPorts();
        // Present ports come from SerialPort, so registry entries for unplugged adapters never
        // appear. Example: COM10, COM3 and COM5 with COM5 listed as FTDI order as COM5, COM3,
        // COM10.
        var ports = SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(port => ftdi.Contains(port, StringComparer.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(PortSortKey).ThenBy(port => port, StringComparer.OrdinalIgnoreCase).ToList();
        // Captured before Clear, which drops the selection.
        var current = box.SelectedItem as string;
        box.Items.Clear();
        foreach (var port in ports) box.Items.Add(port);
        box.SelectedItem = current is not null && ports.Contains(current) ? current : ports.FirstOrDefault();
        // Any present FTDI port sorts first, so checking ports[0] is enough to report whether one
        // was found.
        if (manual)
            FooterStatus.Text = ports.Count == 0
                ? "No COM ports found. Connect the USB-to-RS485 adapter; Help links the FTDI driver if it still does not appear."
                : $"{ports.Count} COM port(s) found{(ftdi.Contains(ports[0], StringComparer.OrdinalIgnoreCase) ? $"; FTDI adapter on {ports[0]}" : "")}.";
    }

    private void ShowAboutOnFirstRun()
    {
        try
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(2) ?? "1.0";
            var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FieldLink Configurator");
            var marker = Path.Combine(appData, $"about-shown-{version}.txt");
            if (File.Exists(marker)) return;
            Directory.CreateDirectory(appData);
            File.WriteAllText(marker, DateTimeOffset.Now.ToString("O"));
            new AboutWindow { Owner = this }.ShowDialog();
        }
        catch
        {
            MainTabs.SelectedItem = AboutTab;
        }
    }

    /// <summary>
    /// UseShellExecute hands the URL or path to the system's default handler.
    /// </summary>
    private static void OpenWebPage(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    private void FtdiDrivers_Click(object sender, RoutedEventArgs e) => OpenWebPage("https://ftdichip.com/drivers/vcp-drivers/");
    private void FtdiGuide_Click(object sender, RoutedEventArgs e) => OpenWebPage("https://ftdichip.com/wp-content/uploads/2023/11/AN_396_FTDI_Drivers_Installation_Guide_for_Windows_10_11.pdf");

    private void Suggestion_Click(object sender, RoutedEventArgs e)
    {
        new SuggestionWindow { Owner = this }.ShowDialog();
    }

    private void ViewEula_Click(object sender, RoutedEventArgs e) => OpenLegalDocument("EULA.txt");
    private void ViewPrivacy_Click(object sender, RoutedEventArgs e) => OpenLegalDocument("PRIVACY_POLICY.txt");

    /// <summary>
    /// Looks in the Legal folder beside the executable and opens the file with its default viewer;
    /// otherwise it shows an informational message.
    /// </summary>
    private static void OpenLegalDocument(string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Legal", fileName);
        if (File.Exists(path))
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return;
        }

        MessageBox.Show(
            "The packaged legal document could not be found.",
            "FieldLink legal documents",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// The busy flag stops a second click from re-entering while the first is running. Task.Yield
    /// lets the status text render before OfferLatestReport runs. The 350 ms delay keeps the button
    /// disabled briefly after the result appears.
    /// </summary>
    private async void EmailErrorReport_Click(object sender, RoutedEventArgs e)
    {
        if (errorReportEmailBusy) return;
        errorReportEmailBusy = true;
        EmailErrorReportButton.IsEnabled = false;
        EmailErrorReportStatus.Text = "Opening the Windows default email app…";
        try
        {
            await Task.Yield();
            var result = ErrorReporter.OfferLatestReport();
            EmailErrorReportStatus.Text = result switch
            {
                ErrorReporter.EmailReportResult.OpenedWithAttachment => "Email app opened with the saved report attached.",
                ErrorReporter.EmailReportResult.OpenedWithoutAttachment => "Default email app opened — attach the saved report shown in the message.",
                ErrorReporter.EmailReportResult.NoReport => "No saved error report is available yet.",
                ErrorReporter.EmailReportResult.Cooldown => "Already requested — another email will not be opened.",
                _ => "Email program did not open; use the saved report manually."
            };
            await Task.Delay(TimeSpan.FromMilliseconds(350));
        }
        finally
        {
            EmailErrorReportButton.IsEnabled = true;
            errorReportEmailBusy = false;
        }
    }

    /// <summary>
    /// Sends only after every check passes: not already sending, client present, outside the
    /// 45-second block, a saved report exists, an activation token exists, and the user confirms.
    /// </summary>
    private async void SendErrorReport_Click(object sender, RoutedEventArgs e)
    {
        if (errorReportSendBusy || licensingClient is null) return;
        if (DateTimeOffset.UtcNow < directReportBlockedUntilUtc)
        {
            EmailErrorReportStatus.Text = "A direct report was already requested. Please wait before trying again.";
            return;
        }
        var latest = ErrorReporter.GetLatestReportForSubmission();
        if (latest is null)
        {
            EmailErrorReportStatus.Text = "No saved error report is available yet.";
            MessageBox.Show("No FieldLink error report has been captured yet.", "Error reports", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var state = licenseStateStore.Load();
        if (state is null || string.IsNullOrWhiteSpace(state.ActivationToken))
        {
            EmailErrorReportStatus.Text = "Activate FieldLink first, or use Open default email app as the fallback.";
            return;
        }
        // The size shown is the UTF-8 byte count of the content, formatted with group separators,
        // such as 12,345.
        var confirmation = MessageBox.Show(
            $"Send this redacted diagnostic report directly to Northbeam Controls?\n\nFile: {Path.GetFileName(latest.Value.Path)}\nSize: {System.Text.Encoding.UTF8.GetByteCount(latest.Value.Content):N0} bytes\n\nNo customer email address or email program is used. BACnet/Modbus values, CSV contents, passwords, license keys, tokens, and email addresses are excluded or redacted.",
            "Send diagnostic report",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmation != MessageBoxResult.Yes) return;

        errorReportSendBusy = true;
        // The block starts when sending begins, so a failed or rejected attempt also waits 45
        // seconds.
        directReportBlockedUntilUtc = DateTimeOffset.UtcNow.AddSeconds(45);
        SendErrorReportButton.IsEnabled = EmailErrorReportButton.IsEnabled = false;
        EmailErrorReportStatus.Text = "Securely sending one redacted report…";
        try
        {
            // result.Success decides the message; a thrown exception is captured and shown as a
            // failed delivery.
            var result = await licensingClient.SubmitErrorReportAsync(state.ActivationToken, latest.Value.Content);
            EmailErrorReportStatus.Text = result.Success
                ? "✓ Report delivered directly to Northbeam Controls. No customer email was used."
                : "The report was not accepted. Nothing was reported as delivered.";
        }
        catch (Exception exception)
        {
            ErrorReporter.Capture(exception, "Direct diagnostic report submission");
            EmailErrorReportStatus.Text = "Direct delivery failed. Nothing was reported as sent; use Open default email app or try later.";
        }
        finally
        {
            SendErrorReportButton.IsEnabled = EmailErrorReportButton.IsEnabled = true;
            errorReportSendBusy = false;
        }
    }

    /// <summary>
    /// Indexes 0–2 are BACnet transports: 0 and 2 show IP options, 1 shows serial options, 2 also
    /// shows router options. Index 3 and above selects Modbus. Without a license it only switches
    /// to the settings tab.
    /// </summary>
    private async void Transport_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        if (!licenseAllowsOperations)
        {
            MainTabs.SelectedItem = SettingsTab;
            return;
        }

        SaveLastMode();
        // Example: index 3 sets modbus true, and the Modbus transport box below is set to 0; index
        // 4 sets it to 1.
        var modbus = TransportBox.SelectedIndex >= 3;
        IpOptions.Visibility = !modbus && TransportBox.SelectedIndex is 0 or 2 ? Visibility.Visible : Visibility.Collapsed;
        SerialOptions.Visibility = !modbus && TransportBox.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        RouterOptions.Visibility = !modbus && TransportBox.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        BacnetDiscoveryPanel.Visibility = modbus ? Visibility.Collapsed : Visibility.Visible;
        BacnetPointsTab.Visibility = MaintenanceTab.Visibility = IndexNamesTab.Visibility = CardSettingsTab.Visibility = EasyTab.Visibility = modbus ? Visibility.Collapsed : Visibility.Visible;
        ModbusTab.Visibility = modbus ? Visibility.Visible : Visibility.Collapsed;
        ProtocolBadge.Text = (currentEntitlement.IsTrial ? "TRIAL · " : "") + (modbus ? "MODBUS MODE" : "BACNET MODE");
        HeaderTitle.Text = modbus ? "CAREL Modbus reader and override" : "CAREL card setup without the guesswork";
        ConnectionSubtitle.Text = modbus
            ? "Set the connection, then use the Modbus screen."
            : "Find a card, then select it.";
        ConnectionTip.Text = modbus
            ? "Modbus reads are safe. Register and coil overrides require expert mode and confirmation."
            : "Finding cards is read-only. No controller values change until you confirm Program card or Change address.";
        if (modbus)
        {
            // Entering Modbus disposes the BACnet connection, replaces it with a disconnected
            // placeholder, and disables connected controls.
            await connection.DisposeAsync();
            connection = new DisconnectedCardConnection();
            SetConnectedControls(connected: false);
            ModbusTransportBox.SelectedIndex = TransportBox.SelectedIndex == 3 ? 0 : 1;
            MainTabs.SelectedItem = ModbusTab;
            ApplyModbusModeUi();
        }
        else
        {
            MainTabs.SelectedItem = EasyTab;
        }
    }

    private void ModbusTransport_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        ModbusRtuOptions.Visibility = ModbusTransportBox.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        ModbusTcpOptions.Visibility = ModbusTransportBox.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ModbusMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        SaveLastMode();
        ApplyModbusModeUi();
    }

    /// <summary>
    /// Index 0 is CAREL mode; any other index is standard mode. Switching clears the other mode's
    /// write-enable box, so writes must be re-armed after each change. The header is rewritten only
    /// while a Modbus transport is selected.
    /// </summary>
    private void ApplyModbusModeUi()
    {
        var carel = ModbusModeBox.SelectedIndex == 0;
        CarelReadPanel.Visibility = carel ? Visibility.Visible : Visibility.Collapsed;
        GenericReadPanel.Visibility = GenericIndexScanPanel.Visibility = GenericWriteSection.Visibility = carel ? Visibility.Collapsed : Visibility.Visible;
        CarelPointColumn.Visibility = carel ? Visibility.Visible : Visibility.Collapsed;
        if (carel)
        {
            ModbusWriteEnableBox.IsChecked = false;
            ModbusPageTitle.Text = "Read CAREL Modbus points";
            ModbusPageSubtitle.Text = "Use CAREL A, I, and D index numbers; FieldLink handles the address conversion.";
            if (TransportBox.SelectedIndex >= 3) HeaderTitle.Text = "CAREL Modbus commissioning";
            ModbusStatus.Text = "CAREL mode ready — choose the matching configuration and read A, I, or D points.";
        }
        else
        {
            CarelWriteEnableBox.IsChecked = false;
            ModbusPageTitle.Text = "Read standard Modbus registers";
            ModbusPageSubtitle.Text = "Use raw coil or register addresses from the device manufacturer's Modbus map.";
            if (TransportBox.SelectedIndex >= 3) HeaderTitle.Text = "Standard Modbus reader and override";
            ModbusStatus.Text = "Standard mode ready — enter raw addresses from the manufacturer register map.";
        }
    }

    private async void ModbusRead_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var options = GetModbusOptions();
            // Runs before the read with the same options.
            await ReleaseBacnetSerialIfNeeded(options);
            ModbusStatus.Text = "Reading…";
            var values = await ModbusReader.ReadAsync(options);
            ModbusGrid.ItemsSource = values;
            ModbusStatus.Text = $"✓ Read {values.Count} value(s) from unit {options.UnitId}. No writes performed.";
        }
        catch (Exception exception)
        {
            ErrorReporter.Capture(exception, "Modbus read");
            ModbusStatus.Text = "Read failed.";
            MessageBox.Show(exception.Message, "Modbus read", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Ignores the change before the window loads or when no profile is selected. Otherwise it
    /// shows the profile's limits and re-bounds the index boxes.
    /// </summary>
    private void CarelProfile_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || CarelProfileBox.SelectedItem is not CarelModbusProfile profile) return;
        CarelProfileStatus.Text = $"Limits — D:{profile.MaxDigital:N0}  A:{profile.MaxAnalog:N0}  I:{profile.MaxInteger:N0}; Integer offset {profile.IntegerOffset:N0}.";
        UpdateCarelNumericLimits();
    }

    /// <summary>Bounds the CAREL index boxes to 1 through the selected profile's limit for the selected type.</summary>
    private void UpdateCarelNumericLimits()
    {
        if (CarelProfileBox.SelectedItem is not CarelModbusProfile profile || CarelTypeBox.SelectedItem is not ComboBoxItem item) return;
        var carelType = item.Content?.ToString();
        // Digital uses MaxDigital, Integer uses MaxInteger, and any other type uses MaxAnalog. For
        // example, an Integer limit of 500 bounds both boxes to 1–500.
        var limit = (ulong)(carelType == "Digital" ? profile.MaxDigital : carelType == "Integer" ? profile.MaxInteger : profile.MaxAnalog);
        numericFieldRules[CarelIndexStartBox] = new(1, limit, $"CAREL {carelType} start index");
        numericFieldRules[CarelWriteIndexBox] = new(1, limit, $"CAREL {carelType} index");
    }

    private async void CarelRead_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (CarelProfileBox.SelectedItem is not CarelModbusProfile profile)
                throw new InvalidOperationException("Select a CAREL mapping profile.");
            var carelType = ((ComboBoxItem)CarelTypeBox.SelectedItem).Content!.ToString()!;
            // Count stays within 1–125, the Modbus standard's per-request register limit.
            if (!int.TryParse(CarelIndexStartBox.Text, out var first) ||
                !ushort.TryParse(CarelIndexCountBox.Text, out var count) || count is < 1 or > 125)
                throw new FormatException("CAREL start index must be a number and count must be 1–125.");
            var map = CarelModbusMap.Resolve(profile, carelType, first);
            // Sends the last index of the range through the same mapping as the first, so a range
            // whose end the mapping rejects fails before anything is read. The returned value is
            // not used.
            CarelModbusMap.Resolve(profile, carelType, first + count - 1);

            // The trimmed text is written back before GetModbusOptions reads the unit box.
            ModbusUnitBox.Text = ModbusUnitBox.Text.Trim();
            // Keeps the connection settings but replaces type, start address and count with the
            // mapped values.
            var options = GetModbusOptions() with { DataType = map.Type, StartAddress = map.Address, Count = count };
            await ReleaseBacnetSerialIfNeeded(options);
            ModbusStatus.Text = $"Reading CAREL {carelType} indexes {first}–{first + count - 1}…";
            // The i-th value is labelled with index first + i; a start of 10 with count 3 labels
            // indexes 10, 11 and 12.
            var values = (await ModbusReader.ReadAsync(options))
                .Select((value, i) => value with { CarelPoint = CarelModbusMap.Label(carelType, first + i), CarelType = carelType })
                .ToList();
            ModbusGrid.ItemsSource = values;
            ModbusStatus.Text = $"✓ Read {values.Count} CAREL {carelType} index(es) using {profile.Name}.";
        }
        catch (Exception exception)
        {
            ErrorReporter.Capture(exception, "CAREL Modbus read");
            ModbusStatus.Text = "CAREL Modbus read failed.";
            MessageBox.Show(exception.Message, "CAREL Modbus", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Ignored before the window loads; otherwise the write panel's visibility follows the
    /// checkbox.
    /// </summary>
    private void CarelWriteEnable_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        CarelWritePanel.Visibility = CarelWriteEnableBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void CarelWrite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (CarelProfileBox.SelectedItem is not CarelModbusProfile profile)
                throw new InvalidOperationException("Select a CAREL configuration.");
            var carelType = ((ComboBoxItem)CarelTypeBox.SelectedItem).Content!.ToString()!;
            if (!int.TryParse(CarelWriteIndexBox.Text, out var index)) throw new FormatException("Enter a valid CAREL point index.");
            // ushort parsing limits the value to 0–65535; for Digital points 0 is shown as OFF and
            // any other value as ON.
            if (!ushort.TryParse(CarelWriteValueBox.Text, out var value)) throw new FormatException("Write value must be 0–65535.");
            var map = CarelModbusMap.Resolve(profile, carelType, index);
            var point = CarelModbusMap.Label(carelType, index);
            var displayed = carelType == "Digital" ? value == 0 ? "OFF" : "ON" : value.ToString();
            var confirmation = MessageBox.Show(
                $"Write {displayed} to CAREL point {point}?\n\nProfile: {profile.Name}\nMapped Modbus type: {map.Type}\nMapped frame address: {map.Address}\nUnit ID: {ModbusUnitBox.Text}\n\nThis may immediately change equipment operation. The point will be read back after writing.",
                "Confirm CAREL Modbus write",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);
            // Nothing is written and no trial lease is requested unless the user clicks OK.
            if (confirmation != MessageBoxResult.OK) return;

            var options = GetModbusOptions() with { DataType = map.Type, StartAddress = map.Address, Count = 1 };
            await ReleaseBacnetSerialIfNeeded(options);
            ModbusStatus.Text = $"Writing {point} and reading it back…";
            // No wroteToController delegate is passed, so a successful write completes the trial
            // lease, and a thrown write or verification releases it.
            await ExecuteTrialLimitedAsync(TrialPointWrite, async () =>
            {
                var result = (await ModbusReader.WriteAndVerifyAsync(options, map.Address, value)) with
                {
                    CarelPoint = point,
                    CarelType = carelType
                };
                // Grid and status update inside the operation, so they change only after
                // WriteAndVerifyAsync returns.
                ModbusGrid.ItemsSource = new[] { result };
                ModbusStatus.Text = $"✓ CAREL point {point} verified at Modbus address {map.Address}: {result.Decimal} ({result.Hex}).";
            });
        }
        catch (Exception exception)
        {
            ErrorReporter.Capture(exception, "CAREL Modbus write");
            ModbusStatus.Text = "CAREL point write failed or could not be verified.";
            MessageBox.Show(exception.Message, "CAREL Modbus write", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
