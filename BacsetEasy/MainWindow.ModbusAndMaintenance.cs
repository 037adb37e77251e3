/*
 * Backs the window's Modbus, maintenance, profile and BACnet discovery actions, all through the
 * shared `connection` field, the loaded `rows` and `currentCsvPath`. Each Modbus action builds its
 * settings with GetModbusOptions and then calls ReleaseBacnetSerialIfNeeded before touching the
 * port. That release can swap `connection` for a disconnected placeholder, so BACnet actions stop
 * working until Discover_Click builds a new connection through CreateConnection. Maintenance
 * actions run card work inside RunAsync, which supplies the cancellation token. Card writes also
 * run inside ExecuteTrialLimitedAsync.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Net;
using Microsoft.Win32;
using System.Text.Json;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;

namespace BacsetEasy;

public partial class MainWindow
{
    /// <summary>
    /// Scans a range of Unit IDs and lists the ones that reply. Validation failures are thrown as
    /// FormatException so the same catch block reports them as any other discovery error.
    /// </summary>
    private async void ModbusDiscover_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var options = GetModbusOptions();
            // byte.TryParse already rejects anything above 255, so the extra checks narrow the
            // range to 1–247. For example, From "0" fails the first < 1 test, To "250" parses but
            // fails last > 247, and From 10 with To 5 fails first > last.
            if (!byte.TryParse(ModbusScanStartBox.Text, out var first) || first < 1 ||
                !byte.TryParse(ModbusScanEndBox.Text, out var last) || last > 247 || first > last)
                throw new FormatException("Discovery range must be 1–247, and From cannot be greater than To.");
            // Released before the scan so an RTU scan can open the COM port that an MS/TP session
            // would otherwise hold.
            await ReleaseBacnetSerialIfNeeded(options);

            ModbusDiscoverButton.IsEnabled = false;
            // Clearing the list clears its selection; ModbusDiscovered_Changed ignores the
            // resulting null item because of its type check.
            ModbusDiscoveredBox.ItemsSource = null;
            // The Progress instance is created on the UI thread, so each report is posted back
            // there and can update the status text directly.
            var progress = new Progress<(int scanned, int total)>(p =>
                ModbusStatus.Text = $"Scanning Unit IDs… {p.scanned}/{p.total}");
            var devices = await ModbusReader.DiscoverAsync(options, first, last, progress);
            ModbusDiscoveredBox.ItemsSource = devices;
            // Selecting the first unit raises ModbusDiscovered_Changed, which copies its Unit ID
            // into the unit box and may start an index scan.
            if (devices.Count > 0) ModbusDiscoveredBox.SelectedIndex = 0;
            ModbusStatus.Text = devices.Count == 0
                ? "No Unit IDs replied. Check wiring, serial format/TCP host, scan address, and register type."
                : $"✓ Found {devices.Count} Modbus unit(s). Select one, then read values.";
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "Modbus discovery");
            ModbusStatus.Text = "Discovery failed.";
            MessageBox.Show(ex.Message, "Modbus discovery", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs even after a validation error, so the button is never left disabled.
            ModbusDiscoverButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Copies the chosen unit into ModbusUnitBox first, so GetModbusOptions in the following scan
    /// reads the new unit rather than the old one.
    /// </summary>
    private async void ModbusDiscovered_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ModbusDiscoveredBox.SelectedItem is not ModbusDevice device) return;
        ModbusUnitBox.Text = device.UnitId.ToString();
        // Mode index 1 scans at once on selection; other modes only report the selection and wait
        // for a manual read.
        if (ModbusModeBox.SelectedIndex == 1) await ScanModbusIndexesAsync();
        else ModbusStatus.Text = $"✓ Selected Unit {device.UnitId}. Choose the CAREL configuration and point range, then click Read CAREL points.";
    }

    private async void ModbusIndexScan_Click(object sender, RoutedEventArgs e) => await ScanModbusIndexesAsync();

    /// <summary>
    /// Shared by the scan button and by unit selection. It reads the address range from the index
    /// boxes, not from the start/count boxes that GetModbusOptions validates.
    /// </summary>
    private async Task ScanModbusIndexesAsync()
    {
        try
        {
            var options = GetModbusOptions();
            // ushort.TryParse limits both ends to 0–65535; a reversed range such as 100–50 is
            // rejected rather than swapped.
            if (!ushort.TryParse(ModbusIndexStartBox.Text, out var first) ||
                !ushort.TryParse(ModbusIndexEndBox.Text, out var last) || first > last)
                throw new FormatException("Index address range must be 0–65535, and From cannot exceed To.");
            await ReleaseBacnetSerialIfNeeded(options);

            ModbusIndexScanButton.IsEnabled = false;
            ModbusStatus.Text = $"Scanning readable {options.DataType.ToLowerInvariant()} {first}–{last} on Unit {options.UnitId}…";
            var values = await ModbusReader.ScanAddressesAsync(options, first, last);
            // Replaces whatever the grid showed before, including an earlier write result.
            ModbusGrid.ItemsSource = values;
            ModbusStatus.Text = values.Count == 0
                ? $"No readable {options.DataType.ToLowerInvariant()} found in addresses {first}–{last}. Try another data type or range."
                : $"✓ Found and displayed {values.Count} readable {options.DataType.ToLowerInvariant()} on Unit {options.UnitId}.";
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "Modbus index scan");
            ModbusStatus.Text = "Index scan failed.";
            MessageBox.Show(ex.Message, "Modbus index scan", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ModbusIndexScanButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns before the window has loaded, when the check box can change state while the write
    /// controls may not yet be set up.
    /// </summary>
    private void ModbusWriteEnable_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        var enabled = ModbusWriteEnableBox.IsChecked == true;
        ModbusWritePanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        ModbusWriteAddressBox.IsEnabled = enabled;
        ModbusWriteValueBox.IsEnabled = enabled;
        ModbusWriteButton.IsEnabled = enabled;
    }

    /// <summary>
    /// Accepts only writable table types, then asks for confirmation, releases the serial port, and
    /// finally writes and reads the value back. No write is sent until every check passes.
    /// </summary>
    private async void ModbusWrite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var options = GetModbusOptions();
            // The DataType string comes from the data-type combo box text, so these literals must
            // match its item content exactly.
            if (options.DataType is not ("Holding Registers" or "Coils"))
                throw new InvalidOperationException("Only Holding Registers and Coils can be written. Input Registers and Discrete Inputs are read-only.");
            if (!ushort.TryParse(ModbusWriteAddressBox.Text, out var address))
                throw new FormatException("Write address must be 0–65535.");
            if (!ushort.TryParse(ModbusWriteValueBox.Text, out var value))
                throw new FormatException("Write value must be 0–65535.");
            // Only used in the prompt. For coils, 0 shows "OFF" and any other value, such as 5,
            // shows "ON", but the raw number is still what is passed to WriteAndVerifyAsync.
            var typedValue = options.DataType == "Coils" ? (value == 0 ? "OFF" : "ON") : value.ToString();
            var confirm = MessageBox.Show(
                $"Write {typedValue} to {options.DataType} address {address}, unit {options.UnitId}?\n\nThis may immediately change equipment operation. The value will be read back after writing.",
                "Confirm Modbus override", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            // Cancelling returns before ReleaseBacnetSerialIfNeeded, so an MS/TP session stays
            // open when nothing is written.
            if (confirm != MessageBoxResult.OK) return;
            await ReleaseBacnetSerialIfNeeded(options);
            ModbusStatus.Text = "Writing and reading back…";
            // The write and its status update sit inside the trial-limited call, so they run only
            // if that wrapper runs the delegate.
            await ExecuteTrialLimitedAsync(TrialPointWrite, async () =>
            {
                var verified = await ModbusReader.WriteAndVerifyAsync(options, address, value);
                // Shows just the read-back record, replacing any scan results.
                ModbusGrid.ItemsSource = new[] { verified };
                ModbusStatus.Text = $"✓ Override verified at address {address}: {verified.Decimal} ({verified.Hex}).";
            });
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "Modbus override");
            ModbusStatus.Text = "Write failed or could not be verified.";
            MessageBox.Show(ex.Message, "Modbus override", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Validates the shared Modbus boxes and builds one options record. TCP gets an empty COM name,
    /// zero baud, no parity and one stop bit. RTU gets an empty host and port 0.
    /// </summary>
    private ModbusReadOptions GetModbusOptions()
    {
        var tcp = ModbusTransportBox.SelectedIndex == 1;
        // Unit IDs 1–247 are the addressable range for Modbus slaves. Values such as 0 or 248 are
        // rejected here.
        if (!byte.TryParse(ModbusUnitBox.Text, out var unit) || unit is < 1 or > 247) throw new FormatException("Modbus Unit ID must be 1–247.");
        if (!ushort.TryParse(ModbusStartBox.Text, out var start)) throw new FormatException("Start address must be 0–65535.");
        // Caps every read at 125 items, the Modbus limit for a single register read, and applies
        // that cap to every data type.
        if (!ushort.TryParse(ModbusCountBox.Text, out var count) || count is < 1 or > 125) throw new FormatException("Count must be 1–125.");
        // Takes the selected item's text, for example "Holding Registers", as the DataType that
        // the write and scan code compare and display.
        var dataType = ((ComboBoxItem)ModbusDataTypeBox.SelectedItem).Content.ToString()!;
        if (tcp)
        {
            if (!IsValidHostOrIp(ModbusHostBox.Text))
                throw new FormatException("Enter a valid Modbus TCP IP address or DNS host name without http:// or a port suffix.");
            if (!int.TryParse(ModbusPortBox.Text, out var port) || port is < 1 or > 65535)
                throw new FormatException("TCP port must be 1–65535.");
            // Host text is trimmed here to match the trimmed text that IsValidHostOrIp checked.
            return new ModbusReadOptions(true, ModbusHostBox.Text.Trim(), port, "", 0, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One, unit, dataType, start, count);
        }
        if (ModbusComBox.SelectedItem is null) throw new FormatException("Select a Modbus RTU COM port.");
        // Baud, parity and stop bits are read from the combo box item text; parity text such as
        // "Even" must match a Parity enum name for Enum.Parse to succeed.
        var baud = int.Parse(((ComboBoxItem)ModbusBaudBox.SelectedItem).Content.ToString()!);
        var parity = Enum.Parse<System.IO.Ports.Parity>(((ComboBoxItem)ModbusParityBox.SelectedItem).Content.ToString()!);
        // Only the exact text "2" selects two stop bits; anything else falls back to one.
        var stop = ((ComboBoxItem)ModbusStopBitsBox.SelectedItem).Content.ToString() == "2" ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One;
        return new ModbusReadOptions(false, "", 0, ModbusComBox.SelectedItem.ToString()!, baud, parity, stop, unit, dataType, start, count);
    }

    /// <summary>An IPv4/IPv6 address or a DNS host name, with no scheme, path or port suffix.</summary>
    private static bool IsValidHostOrIp(string text) =>
        Uri.CheckHostName(text.Trim()) is UriHostNameType.IPv4 or UriHostNameType.IPv6 or UriHostNameType.Dns;

    /// <summary>BACnet MS/TP needs exclusive USB/RS-485 ownership. Modbus RTU needs that same serial
    /// port. Release the BACnet session on the UI/dispatcher thread before opening SerialPort.</summary>
    private async Task ReleaseBacnetSerialIfNeeded(ModbusReadOptions options)
    {
        // TCP never touches the serial port, and a disconnected or BACnet/IP session holds none, so
        // they skip the release. Afterwards the field holds a placeholder connection and BACnet
        // must be rediscovered before card commands work again.
        if (options.Tcp || !connection.IsConnected || (connection as BacnetCardConnection)?.ActiveMstpBaudRate is null) return;
        // The old session is disposed before it is replaced, so its COM port handle is closed
        // before Modbus opens the port.
        await connection.DisposeAsync();
        connection = new DisconnectedCardConnection();
        // Turns off the card-only controls, since the placeholder connection cannot serve them.
        SetConnectedControls(false);
        DeviceDetails.Text = "Disconnected for Modbus RTU";
        FooterStatus.Text = "BACnet released the COM port for Modbus RTU. Use Find cards to reconnect later.";
    }

    /// <summary>
    /// Reads the card's settings over the current connection and shows them in the details and
    /// maintenance status.
    /// </summary>
    private async void ReadCardSettings_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Reading card settings…", async token =>
        {
            var settings = await connection.ReadSettingsAsync(token);
            // With no card selected in the list, a DeviceInfo is built from the settings just
            // read, using the station address as its address.
            var device = selectedDevice ?? new DeviceInfo
            {
                DeviceInstance = settings.DeviceInstance,
                Address = settings.StationAddress.ToString(),
                Name = $"CAREL device {settings.DeviceInstance}"
            };
            // Pushes the read values into the settings fields before the details text is rebuilt
            // from the same device and settings.
            SyncConnectedSettings(device, settings);
            DeviceDetails.Text = FormatDeviceDetails("Connected and settings read", device, settings);
            MaintenanceStatus.Text = $"✓ Device {settings.DeviceInstance}, station {settings.StationAddress}, {settings.BaudRate} baud, maps A:{settings.MaxAnalogVariables} I:{settings.MaxIntegerVariables} D:{settings.MaxDigitalVariables}";
        });
    }

    private async void HealthTest_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Testing BACnet health…", async token =>
        {
            // The health result's Summary is shown in both the maintenance area and the footer.
            var health = await connection.TestHealthAsync(token);
            MaintenanceStatus.Text = health.Summary;
            FooterStatus.Text = health.Summary;
        });
    }

    /// <summary>
    /// Writes one CSV line per loaded row after a header. Type and instance are written as they
    /// are, while names and result go through CsvCell.
    /// </summary>
    private void ExportReport_Click(object sender, RoutedEventArgs e)
    {
        if (rows.Count == 0)
        {
            MessageBox.Show("Load and review an index CSV first.", "No results", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new SaveFileDialog
        {
            FileName = $"bacset-verification-{DateTime.Now:yyyyMMdd-HHmm}.csv",
            Filter = "CSV report (*.csv)|*.csv"
        };
        if (dialog.ShowDialog() != true) return;
        // The header order must stay in step with the field order in the line template below.
        var lines = new List<string> { "Object_Type,Object_Instance,Current_Name,Expected_Name,Result" };
        lines.AddRange(rows.Select(x => $"{x.ObjectType},{x.ObjectInstance},{CsvCell(x.CurrentName)},{CsvCell(x.ObjectName)},{CsvCell(x.Result)}"));
        File.WriteAllLines(dialog.FileName, lines);
        MaintenanceStatus.Text = "✓ Report saved: " + dialog.FileName;
    }

    /// <summary>
    /// Loads a backup CSV into `rows`, records its path, updates the inferred variable counts, and
    /// then starts the easy programming flow.
    /// </summary>
    private async void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "BACset backup CSV (*.csv)|*.csv" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The list is emptied before reading, so a file that fails to read can leave `rows`
            // empty or partly filled while the old path stays in currentCsvPath.
            rows.Clear();
            foreach (var row in CsvIndexFile.Read(dialog.FileName)) rows.Add(row);
            currentCsvPath = dialog.FileName;
            ApplyInferredVariableCounts();
            EasyProgramStatus.Text = "Backup loaded: " + Path.GetFileName(dialog.FileName);
            // Yielding on the dispatcher lets the grid and status text show the loaded backup
            // before programming begins.
            await Task.Yield();
            // Calls the easy-program handler directly, as if its button had been pressed, with
            // `sender` passed through.
            EasyProgram_Click(sender, new RoutedEventArgs());
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Restore backup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Renames every loaded row to its DefaultName. It then backs up the card and uploads the new
    /// names, after the user types RESET.
    /// </summary>
    private async void ResetNames_Click(object sender, RoutedEventArgs e)
    {
        if (!connection.IsConnected || rows.Count == 0)
        {
            MessageBox.Show("Connect to a card and load the index CSV that defines the objects to reset.", "Reset names", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var phrase = Microsoft.VisualBasic.Interaction.InputBox(
            "This resets every loaded index to a predictable CAREL-style name after making a backup.\n\nType RESET to continue.",
            "Confirm index-name reset");
        // The match is exact and case-sensitive; cancelling the InputBox returns an empty string,
        // which also stops here.
        if (phrase != "RESET") return;
        foreach (var row in rows)
        {
            row.Selected = true;
            // Sets both the property bag used for upload and the bound ObjectName, and marks every
            // row as selected so the upload covers all of them.
            row.Properties["Object_Name"] = row.ObjectName = DefaultName(row);
        }
        // The backup goes beside the loaded CSV, or into Documents when no CSV path is known.
        var folder = currentCsvPath == null ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : Path.GetDirectoryName(currentCsvPath)!;
        // The timestamp includes seconds, so two resets in the same minute write separate backup
        // files.
        var backup = Path.Combine(folder, $"before-name-reset-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        var progress = new Progress<(int Done, int Total, string Message)>(p => MaintenanceStatus.Text = $"Resetting {p.Done}/{p.Total}: {p.Message}");
        await RunAsync("Backing up and resetting names…", async token =>
        {
            await ExecuteTrialLimitedAsync(TrialCardProgram, async () =>
            {
                // The backup must finish before the upload starts; if it throws, the upload never
                // begins.
                await connection.BackupAsync(rows, backup, progress, token);
                await connection.UploadAsync(rows, progress, token);
                MaintenanceStatus.Text = "✓ Names reset and verified. Backup: " + backup;
                // The grid is refreshed explicitly after the upload so it shows the changed names.
                IndexGrid.Items.Refresh();
            });
        });
    }

    /// <summary>
    /// Saves the transport choice, addresses, COM port, discovery baud and validated card settings
    /// as a JSON profile.
    /// </summary>
    private void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        if (!TrySettings(out var settings, out var error)) { MessageBox.Show(error, "Profile", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        var dialog = new SaveFileDialog { FileName = "carel-card-profile.json", Filter = "FieldLink profile (*.json)|*.json" };
        if (dialog.ShowDialog() != true) return;
        var baud = int.Parse(((ComboBoxItem)DiscoveryBaudBox.SelectedItem).Content.ToString()!);
        // If the text does not parse, localMac stays 0 and is saved as 0.
        short.TryParse(LocalMacBox.Text, out var localMac);
        // The transport is stored as the combo box index in string form, which LoadProfile turns
        // back into an int.
        ProfileFile.Save(dialog.FileName, new SetupProfile(TransportBox.SelectedIndex.ToString(), LocalIpBox.Text, ComPortBox.SelectedItem?.ToString() ?? "", baud, localMac, RouterIpBox.Text, settings));
        MaintenanceStatus.Text = "✓ Profile saved: " + dialog.FileName;
    }

    private void LoadProfile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "FieldLink profile (*.json)|*.json" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var profile = ProfileFile.Load(dialog.FileName);
            // int.Parse throws on a malformed ConnectionType, and the catch below reports it.
            TransportBox.SelectedIndex = int.Parse(profile.ConnectionType);
            LocalIpBox.Text = profile.LocalIp;
            RouterIpBox.Text = profile.RouterIp;
            LocalMacBox.Text = profile.LocalMac.ToString();
            SelectByContent(DiscoveryBaudBox, profile.DiscoveryBaud.ToString());
            // The stored COM port is selected only if that port is currently listed; otherwise the
            // current selection stays.
            if (ComPortBox.Items.Contains(profile.ComPort)) ComPortBox.SelectedItem = profile.ComPort;
            var s = profile.Settings;
            // Instance and station are written to both the advanced and the easy-setup boxes so
            // the two views agree.
            DeviceInstanceBox.Text = EasyInstanceBox.Text = s.DeviceInstance.ToString();
            StationBox.Text = EasyStationBox.Text = s.StationAddress.ToString();
            MaxMasterBox.Text = s.MaxMaster.ToString();
            MaxFramesBox.Text = s.MaxInfoFrames.ToString();
            MaxAnalogBox.Text = s.MaxAnalogVariables.ToString();
            MaxIntegerBox.Text = s.MaxIntegerVariables.ToString();
            MaxDigitalBox.Text = s.MaxDigitalVariables.ToString();
            SelectByContent(BaudBox, s.BaudRate.ToString());
            SelectByContent(EasyBaudBox, s.BaudRate.ToString());
            MaintenanceStatus.Text = "✓ Profile loaded: " + dialog.FileName;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Load profile", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Order matters: binary-value and notification-class match first whatever their instance. Then
    /// any instance of 1001 or more takes the "I" form. Examples: binary-value 7 gives D007,
    /// notification-class 3 gives NC03, analog-value 1005 gives I005, and analog-value 12 gives
    /// A012.
    /// </summary>
    private static string DefaultName(IndexRow row) => row.ObjectType switch
    {
        "binary-value" => $"D{row.ObjectInstance:000}",
        "notification-class" => $"NC{row.ObjectInstance:00}",
        _ when row.ObjectInstance >= 1001 => $"I{row.ObjectInstance - 1000:000}",
        "multi-state-value" => $"I{row.ObjectInstance - 1000:000}",
        _ => $"A{row.ObjectInstance:000}"
    };

    /// <summary>
    /// Quotes a cell only when it holds a comma, quote or line break, and doubles any quotes
    /// inside. For example, `Fan, main` becomes `"Fan, main"` and `5" pipe` becomes `"5"" pipe"`.
    /// </summary>
    private static string CsvCell(string value) => value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Selects the first item whose text matches; with no match the current selection is left
    /// unchanged.
    /// </summary>
    private static void SelectByContent(ComboBox box, string value) { foreach (ComboBoxItem item in box.Items) if (item.Content.ToString() == value) { box.SelectedItem = item; return; } }

    /// <summary>
    /// For MS/TP (transport 1) it shows station and baud, taking each from the settings if given.
    /// Otherwise the station is parsed from the device address and the baud is the active
    /// connection's rate, and "Not read" is shown when neither is known. Other transports show the
    /// network address.
    /// </summary>
    private string FormatDeviceDetails(string status, DeviceInfo device, CardSettings? settings = null)
    {
        if (TransportBox.SelectedIndex == 1)
        {
            var stationAddress = settings?.StationAddress ?? ParseMstpStationAddress(device.Address);
            var baudRate = settings?.BaudRate ?? (connection as BacnetCardConnection)?.ActiveMstpBaudRate;
            var stationText = stationAddress?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "Not read";
            // The N0 format with the invariant culture shows 38400 as "38,400".
            var baudText = baudRate?.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) ?? "Not read";
            return $"Connection status: {status}\nCard MS/TP station address: {stationText}\nCard baud rate: {baudText}\nBACnet Device Instance: {device.DeviceInstance}";
        }
        return $"Connection status: {status}\nBACnet network address: {device.Address}\nBACnet Device Instance: {device.DeviceInstance}";
    }

    /// <summary>
    /// Takes the trailing run of digits in the address as the MS/TP station. "2:15" gives 15, while
    /// "200" (above 127), "300" (not a byte) and "abc" (no digits) all give null.
    /// </summary>
    internal static byte? ParseMstpStationAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return null;
        var match = System.Text.RegularExpressions.Regex.Match(address, @"(\d+)\s*$");
        return match.Success && byte.TryParse(match.Groups[1].Value,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var station) && station <= 127 ? station : null;
    }

    /// <summary>
    /// Builds or reuses a BACnet connection for the chosen transport, runs discovery, and fills the
    /// device list.
    /// </summary>
    private async void Discover_Click(object sender, RoutedEventArgs e)
    {
        // Ignores the click while a discovery is already running, since the button is disabled for
        // that time.
        if (!DiscoverButton.IsEnabled) return;
        // Redetect USB COM ports the moment the technician starts discovery. Selecting the MS/TP
        // transport should never be required merely to refresh this list.
        if (TransportBox.SelectedIndex == 1) RefreshComPorts(ComPortBox, manual: false);
        DiscoverButton.IsEnabled = false;
        DeviceList.ItemsSource = null;
        DeviceDetails.Text = "Connection status: Searching…";
        try
        {
            await RunAsync(TransportBox.SelectedIndex == 1
                ? "Starting COM port and listening for the first card reply…"
                : "Looking for cards…", async token =>
            {
                SetConnectedControls(false);
                // Built first so its options can be compared with those of the current session.
                var requestedConnection = CreateConnection(discoveryAttempts: 3, replyWindowMilliseconds: 7000);
                // Keep the existing MS/TP serial session for this same search. Recreating it on
                // every click leaves a short-lived write handle that can abort the next read.
                if (connection is BacnetCardConnection existingMstp &&
                    requestedConnection is BacnetCardConnection requestedMstp &&
                    existingMstp.HasSameOptions(requestedMstp))
                {
                    // The existing session is kept and only the new duplicate is disposed, so the
                    // open serial handle stays as it is.
                    await requestedMstp.DisposeAsync();
                }
                else
                {
                    // Otherwise the old session is disposed before the new one takes its place in
                    // `connection`.
                    await connection.DisposeAsync();
                    connection = requestedConnection;
                }
                var devices = await connection.DiscoverAsync(token);
                DeviceList.ItemsSource = devices;
                if (devices.Count == 0)
                {
                    DeviceDetails.Text = "Connection status: No card replied";
                    FooterStatus.Text = "No cards replied during the extended search. Check baud, computer address, wiring, and card power.";
                }
                else if (devices.Count == 1)
                {
                    FooterStatus.Text = "Found one card. Connecting automatically…";
                    // With exactly one reply the card is selected automatically; with several, the
                    // choice is left to the user.
                    DeviceList.SelectedItem = devices[0];
                }
                else FooterStatus.Text = $"Found {devices.Count} cards. Select the card you want to use.";
            });
        }
        finally
        {
            // Runs even when RunAsync fails, so discovery can be retried.
            DiscoverButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Maps the transport index to a connection. Index 0 is BACnet/IP, 2 is BACnet/IP through a
    /// router, 1 is MS/TP on a COM port, and 3 or more is Modbus, which is refused. Only the MS/TP
    /// branch uses the attempt and reply-window parameters; the IP branches pass 3 and 7000
    /// directly.
    /// </summary>
    private ICardConnection CreateConnection(int discoveryAttempts = 3, int replyWindowMilliseconds = 7000)
    {
        if (TransportBox.SelectedIndex >= 3)
            throw new InvalidOperationException("Modbus mode does not use BACnet card discovery.");
        if (TransportBox.SelectedIndex == 0)
        {
            // BacnetIpUdpProtocolTransport expects a dotted IP address, not a Windows network-interface
            // name. Let the library choose the adapter when the field is blank; otherwise fail
            // clearly instead of silently discarding an invalid interface value.
            if (!string.IsNullOrWhiteSpace(LocalIpBox.Text) &&
                !IPAddress.TryParse(LocalIpBox.Text.Trim(), out _))
                throw new InvalidOperationException("Local network IP must be a valid IPv4 or IPv6 address, or left blank for automatic selection.");
            // A blank local IP is passed as an empty string.
            return new BacnetCardConnection(new BacnetConnectionOptions("IP", LocalIpBox.Text.Trim(), "", 0, 1, "", 3, 7000));
        }
        if (TransportBox.SelectedIndex == 2)
        {
            if (!IPAddress.TryParse(RouterIpBox.Text.Trim(), out _))
                throw new InvalidOperationException("Enter a valid BACnet/IP router IPv4 or IPv6 address.");
            return new BacnetCardConnection(new BacnetConnectionOptions("IP", LocalIpBox.Text, "", 0, 1, RouterIpBox.Text, 3, 7000));
        }
        if (ComPortBox.SelectedItem is null) throw new InvalidOperationException("Select a COM port. Connect the USB-to-RS485 adapter and restart the app if none are listed.");
        // The computer's own MS/TP address is limited here to 0–127, the master address range.
        if (!short.TryParse(LocalMacBox.Text, out var localMac) || localMac is < 0 or > 127) throw new InvalidOperationException("This computer's MS/TP address must be 0–127 and different from the card address.");
        var baud = int.Parse(((ComboBoxItem)DiscoveryBaudBox.SelectedItem).Content.ToString()!);
        return new BacnetCardConnection(new BacnetConnectionOptions("MSTP", "", ComPortBox.SelectedItem.ToString()!, baud, localMac, "", discoveryAttempts, replyWindowMilliseconds));
    }
}
