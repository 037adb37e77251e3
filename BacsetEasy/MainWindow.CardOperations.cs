using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace BacsetEasy
{
    public partial class MainWindow : Window
    {
        private sealed record LastModeState(
            int ConnectionType,
            int ModbusMode,
            short? LocalMac = null,
            string? ComPort = null,
            int? DiscoveryBaud = null);

        /// <summary>
        /// Gathers the read-back mismatches that Verify adds; an empty list means every compared
        /// setting matched. Create it with new(), since default leaves the list null.
        /// </summary>
        private struct Verification()
        {
            public readonly List<string> mismatches = [];
        }

        private async Task SafeChangeAddressAsync(System.Threading.CancellationToken token, bool restartForIdentityChange = false, CardSettings? settings = null, IReadOnlyList<string>? identityChanges = null)
        {
            bool verified = false;
            // The trial is charged only when the last delegate returns true, so a restart whose
            // reconnect is not yet verified does not use up an address-change run.
            await ExecuteTrialLimitedAsync(TrialAddressChange, async () =>
            {
                if (restartForIdentityChange)
                {
                    SettingsStatus.Text = "Change accepted; requesting restart and waiting for verified reconnect…";
                    var attempt = await connection.ApplySettingsAndRestartAsync(settings!, CarelFactoryRestartPassword, token);
                    // When the restart is not acknowledged or the reconnect is postponed, the method
                    // returns before verified is set and the settings are left written but unconfirmed.
                    if (!ShowCardChangeReconnect(settings!, identityChanges, attempt))
                    {
                        FooterStatus.Text = "Settings were written but are not yet verified. Reconnect is pending.";
                        return;
                    }
                    await ReconnectAndVerifyAsync(settings!, token, true);
                }
                else
                {
                    await connection.ApplySettingsAsync(settings!, token);
                    SettingsStatus.Text = "Settings acknowledged — reconnecting…";
                    await ReconnectAndVerifyAsync(settings!, token, false);
                }
                // This is reached only after the new address, station and baud were confirmed by
                // reconnecting.
                verified = true;
                SettingsStatus.Text = "✓ Reconnected and verified";
                FooterStatus.Text = $"Card verified at Device Instance {settings.DeviceInstance}, station {settings.StationAddress}, {settings.BaudRate} baud.";
            }, () => verified);
        }

        private async void EasyProgram_Click(object sender, RoutedEventArgs e)
        {
            // Only selected rows with a non-blank name are counted. This count is the denominator in
            // the final "verified x/y" status.
            var named = rows.Count(x => x.Selected && !string.IsNullOrWhiteSpace(x.ObjectName));
            if (named == 0)
            {
                MessageBox.Show("There are no named indexes to program. Open an index CSV or restore a backup first.", LicenseConfiguration.ProductName);
                return;
            }
            var overwriteNote = ChangedOnlyBox.IsChecked == true
                ? "Only changed selected indexes will be written."
                : "Selected indexes will be written even when they already contain the same value.";
            if (MessageBox.Show($"Program {named} indexes using Easy Program?{Environment.NewLine}{Environment.NewLine}{overwriteNote}{Environment.NewLine}A restorable backup will be saved before any writes.", LicenseConfiguration.ProductName, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            var progress = new Progress<(int Done,int Total,string Message)>(p => { UploadProgress.Value=p.Done; UploadStatus.Text=$"{p.Done}/{p.Total}  {p.Message}"; EasyProgramStatus.Text=$"Working: {p.Done}/{p.Total} {p.Message}"; IndexGrid.Items.Refresh(); });
            var backup = CardBackupPath("EASY_PROGRAM");
            var wroteAny = false;
            // The trial is charged only if at least one row with a value was left selected for
            // writing. An upload where every index already matched costs nothing.
            await RunAsync("Easy Program: reviewing, backing up and writing…", token => ExecuteTrialLimitedAsync(TrialCardProgram, async () =>
            {
                await connection.ReviewNamesAsync(rows, progress, token);
                // The backup is written after the name review and before any upload, so an upload
                // failure still leaves a restorable file.
                await connection.BackupAsync(rows, backup, progress, token);
                var originalSelection = rows.ToDictionary(x=>x,x=>x.Selected);
                // Rows that already match are deselected only for this upload. The finally block
                // restores the user's original selection even if UploadAsync throws.
                try {
                    if (ChangedOnlyBox.IsChecked == true) foreach(var x in rows.Where(x=>x.Selected && x.Result=="Already matches")) x.Selected=false;
                    wroteAny = rows.Any(x => x.Selected && x.Properties.Values.Any(value => !string.IsNullOrWhiteSpace(value)));
                    await connection.UploadAsync(rows, progress, token);
                } finally { foreach(var pair in originalSelection) pair.Key.Selected=pair.Value; }
                IndexGrid.Items.Refresh();
                // Rows that were skipped as already matching count as verified alongside rows that
                // were written and read back.
                var verified=rows.Count(x=>x.Result=="Verified" || x.Result=="Already matches");
                EasyProgramStatus.Text=$"✓ Verified {verified}/{named} indexes. Backup: {Path.GetFileName(backup)}";
                FooterStatus.Text=$"Programming complete — {verified} indexes verified or already matched. Backup saved beside the CSV.";
            }, () => wroteAny));
        }

        /// <summary>
        /// Quick Program skips Easy Program's full property review: it writes only the selected rows
        /// whose name differs from the name last read from the card (a row never read counts as
        /// changed). Those rows are backed up first and read back as they are written; the user's
        /// selection is restored afterwards.
        /// </summary>
        private async void QuickProgram_Click(object sender, RoutedEventArgs e)
        {
            var changed = rows.Where(x => x.Selected && !string.IsNullOrWhiteSpace(x.ObjectName) && x.CurrentName != x.ObjectName).ToList();
            if (changed.Count == 0)
            {
                MessageBox.Show(rows.Count == 0 ? "Open a CSV file first." : "Every selected index already has its name on the card.", LicenseConfiguration.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!ConfirmLiveWrite($"Quick program {changed.Count} index(es) whose name differs from the card?\n\nA backup of these indexes is saved first, and every write is read back.")) return;
            var backup = CardBackupPath("QUICK_PROGRAM");
            var progress = new Progress<(int Done, int Total, string Message)>(p => { EasyProgramStatus.Text = $"Working: {p.Done}/{p.Total} {p.Message}"; IndexGrid.Items.Refresh(); });
            await RunAsync("Quick Program: backing up and writing changed names…", token => ExecuteTrialLimitedAsync(TrialCardProgram, async () =>
            {
                var originalSelection = rows.ToDictionary(x => x, x => x.Selected);
                try
                {
                    foreach (var row in rows) row.Selected = changed.Contains(row);
                    await connection.BackupAsync(rows, backup, progress, token);
                    await connection.UploadAsync(rows, progress, token);
                }
                finally { foreach (var pair in originalSelection) pair.Key.Selected = pair.Value; }
                IndexGrid.Items.Refresh();
                EasyProgramStatus.Text = $"✓ Verified {changed.Count(x => x.Result == "Verified")}/{changed.Count} changed indexes. Backup: {Path.GetFileName(backup)}";
                FooterStatus.Text = "Quick Program complete — changed indexes written and read back.";
            }));
        }

        /// <summary>
        /// The backup goes beside the loaded CSV, or into Documents when the rows came from the card.
        /// </summary>
        private string CardBackupPath(string purpose) =>
            Path.ChangeExtension(currentCsvPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "card"), null)
            + $"_CARD_BACKUP_BEFORE_{purpose}_{DateTime.Now:yyyyMMdd_HHmmss}.csv";

        /// <summary>
        /// Changes the card's Device Instance, station address and baud rate from step 3. The other
        /// settings are read from the card first and written back unchanged. The trial is charged
        /// only once the card has reconnected with the new address and its settings read back.
        /// </summary>
        private async void EasyAddress_Click(object sender, RoutedEventArgs e)
        {
            if (!TryNumber(EasyInstanceBox, out var instance, out var error) || !TryNumber(EasyStationBox, out var station, out error))
            {
                MessageBox.Show(error, "Check address", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var baud = int.Parse(((ComboBoxItem)EasyBaudBox.SelectedItem).Content.ToString()!, CultureInfo.InvariantCulture);
            await RunAsync("Reading the card before the address change…", async token =>
            {
                var settings = await connection.ReadSettingsAsync(token) with { DeviceInstance = (uint)instance, StationAddress = (byte)station, BaudRate = baud };
                if (await connection.DeviceInstanceExistsAsync(settings.DeviceInstance, token))
                    throw new InvalidOperationException($"Device Instance {settings.DeviceInstance} is already used by another device on this network.");
                var identityChanges = DescribeIdentityChanges(settings);
                var conflictNote = AutoResolveLocalAddressConflict(settings) is { } note ? "\n\n" + note : "";
                if (!ConfirmLiveWrite($"Change the card to Device Instance {instance}, station {station}, {baud:N0} baud?\n\nCommunication is interrupted until FieldLink has reconnected and read the settings back." + conflictNote)) return;
                var verified = false;
                await ExecuteTrialLimitedAsync(TrialAddressChange,
                    async () => verified = await ApplyCardAddressChangeAsync(settings, identityChanges, TransportBox.SelectedIndex == 1 && identityChanges.Count > 0, token),
                    () => verified);
            });
        }

        /// <summary>
        /// Loaded rows are read back in place (name and description); with none loaded, the card's
        /// mapped indexes become the list.
        /// </summary>
        private async void EasyReadIndexes_Click(object sender, RoutedEventArgs e)
        {
            // The flag keeps a second click from starting another read while the first is still on
            // the bus.
            if (indexReadBusy) return;
            indexReadBusy = true;
            var progress = new Progress<(int Done, int Total, string Message)>(p =>
            {
                EasyAddressStatus.Text = $"Reading indexes {p.Done}/{p.Total}: {p.Message}";
                IndexGrid.Items.Refresh();
            });
            try
            {
                await RunAsync("Reading indexes…", async token =>
                {
                    if (rows.Count > 0) await connection.ReadIndexMetadataAsync(rows, progress, token);
                    else foreach (var row in await connection.ReadIndexesAsync(progress, token)) rows.Add(row);
                    IndexGrid.Items.Refresh();
                    EasyAddressStatus.Text = $"✓ Indexes read: {rows.Count(x => x.Result == "Read")} complete, {rows.Count(x => x.Result == "Partial read")} partial.";
                });
            }
            finally
            {
                indexReadBusy = false;
            }
        }

        /// <summary>
        /// Runs one card operation with its status in the footer, a wait cursor and the tabs and
        /// connection panel locked. Nested runs (discovery selecting its only card starts the
        /// connect) share that state, which is released when the outermost run ends. Closing the
        /// window cancels the token. A failure is captured and shown unless it was handled as a lost
        /// connection, so callers need no error handling of their own.
        /// </summary>
        private async Task RunAsync(string status, Func<System.Threading.CancellationToken, Task> operation)
        {
            using var cancellation = new System.Threading.CancellationTokenSource();
            CancelEventHandler cancelOnClose = (_, _) => cancellation.Cancel();
            Closing += cancelOnClose;
            if (runningOperations++ == 0)
            {
                MainTabs.IsEnabled = ConnectionPanel.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
            }
            FooterStatus.Text = status;
            try
            {
                await operation(cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                FooterStatus.Text = "Cancelled.";
            }
            catch (Exception exception)
            {
                ErrorReporter.Capture(exception, status);
                FooterStatus.Text = "Failed: " + exception.Message;
                if (!await HandlePossibleConnectionLossAsync(exception))
                    MessageBox.Show(exception.Message, LicenseConfiguration.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Closing -= cancelOnClose;
                if (--runningOperations == 0)
                {
                    MainTabs.IsEnabled = true;
                    ConnectionPanel.IsEnabled = licenseAllowsOperations;
                    Mouse.OverrideCursor = null;
                }
            }
        }

        private int runningOperations;

        /// <summary>
        /// Enables the commands that need a connected card. Disconnecting also stops live refresh,
        /// whose next tick could only fail.
        /// </summary>
        private void SetConnectedControls(bool connected)
        {
            EasyProgramButton.IsEnabled = QuickProgramButton.IsEnabled = EasyAddressButton.IsEnabled = EasyReadButton.IsEnabled = connected;
            ApplySettingsButton.IsEnabled = BacnetReadAllButton.IsEnabled = connected;
            if (!connected) StopBacnetLiveRefresh();
        }

        /// <summary>
        /// Fills Card settings and the Easy address boxes from the connected card. Without a settings
        /// read, only what the live connection proves is filled in: the Device Instance that answered
        /// and, on MS/TP, the station it answered from and the baud rate of the session.
        /// </summary>
        private void SyncConnectedSettings(DeviceInfo device, CardSettings? settings)
        {
            DeviceInstanceBox.Text = EasyInstanceBox.Text = (settings?.DeviceInstance ?? device.DeviceInstance).ToString(CultureInfo.InvariantCulture);
            if ((settings?.StationAddress ?? (TransportBox.SelectedIndex == 1 ? ParseMstpStationAddress(device.Address) : null)) is { } station)
                StationBox.Text = EasyStationBox.Text = station.ToString(CultureInfo.InvariantCulture);
            if ((settings?.BaudRate ?? (connection as BacnetCardConnection)?.ActiveMstpBaudRate) is { } baud)
            {
                SelectByContent(BaudBox, baud.ToString(CultureInfo.InvariantCulture));
                SelectByContent(EasyBaudBox, baud.ToString(CultureInfo.InvariantCulture));
            }
            if (settings is null) return;
            MaxMasterBox.Text = settings.MaxMaster.ToString(CultureInfo.InvariantCulture);
            MaxFramesBox.Text = settings.MaxInfoFrames.ToString(CultureInfo.InvariantCulture);
            MaxAnalogBox.Text = settings.MaxAnalogVariables.ToString(CultureInfo.InvariantCulture);
            MaxIntegerBox.Text = settings.MaxIntegerVariables.ToString(CultureInfo.InvariantCulture);
            MaxDigitalBox.Text = settings.MaxDigitalVariables.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns true when the failure meant the card was lost: a transport error (anywhere in the
        /// exception chain) after which the card no longer answers a settings read. The connection is
        /// then released and the user told once to find the card again. A card that still answers
        /// leaves the failure to the caller. The flag keeps overlapping failures (a poll tick and a
        /// click) from handling one loss twice.
        /// </summary>
        private async Task<bool> HandlePossibleConnectionLossAsync(Exception exception)
        {
            var transportFailure = false;
            for (var current = exception; current is not null; current = current.InnerException)
                transportFailure |= current is IOException or TimeoutException or System.Net.Sockets.SocketException or UnauthorizedAccessException;
            if (!transportFailure || handlingConnectionLoss || !connection.IsConnected) return false;
            handlingConnectionLoss = true;
            try
            {
                try
                {
                    await connection.ReadSettingsAsync(System.Threading.CancellationToken.None);
                    return false;
                }
                catch
                {
                    // No answer to the probe either: the card is gone.
                }
                await connection.DisposeAsync();
                connection = new DisconnectedCardConnection();
                SetConnectedControls(false);
                DeviceDetails.Text = "Connection status: Lost";
                EasyConnectStatus.Text = "⚠ Connection lost — use Find cards to reconnect";
                FooterStatus.Text = "Connection to the card was lost. Check the adapter, wiring and card power, then use Find cards.";
                MessageBox.Show(exception.Message + "\n\nThe card no longer answers. Check the adapter, wiring and card power, then use Find cards to reconnect.",
                    "Connection lost", MessageBoxButton.OK, MessageBoxImage.Warning);
                return true;
            }
            finally
            {
                handlingConnectionLoss = false;
            }
        }

        /// <summary>
        /// After a settings write: finds the card again where the new settings put it (on MS/TP at its
        /// new baud rate, with this computer's possibly moved address), reconnects and reads the
        /// settings back. Throws when the card does not answer or any value read back differs, so no
        /// caller reports success without a verified read-back. After a restart the search runs longer
        /// while the card boots.
        /// </summary>
        private async Task ReconnectAndVerifyAsync(CardSettings settings, System.Threading.CancellationToken token, bool afterRestart)
        {
            var mstp = TransportBox.SelectedIndex == 1;
            if (mstp) SelectByContent(DiscoveryBaudBox, settings.BaudRate.ToString(CultureInfo.InvariantCulture));
            // As in discovery, an MS/TP session with unchanged options is kept rather than reopened.
            var requested = CreateConnection();
            if (connection is BacnetCardConnection existing && requested is BacnetCardConnection same && existing.HasSameOptions(same))
                await requested.DisposeAsync();
            else
            {
                await connection.DisposeAsync();
                connection = requested;
            }
            IReadOnlyList<DeviceInfo> devices = [];
            DeviceInfo? device = null;
            for (var round = 0; device is null && round < (afterRestart ? 4 : 2); round++)
            {
                devices = await connection.DiscoverAsync(token);
                device = devices.FirstOrDefault(d => d.DeviceInstance == settings.DeviceInstance);
            }
            if (device is null)
                throw new IOException($"Device {settings.DeviceInstance} did not answer after the change. Check the baud rate and address, then use Find cards.");
            await connection.ConnectAsync(device, token);
            selectedDevice = device;
            var read = await connection.ReadSettingsAsync(token);
            var result = new Verification();
            Verify("Device Instance", settings.DeviceInstance, read.DeviceInstance, ref result);
            Verify("Station address", settings.StationAddress, read.StationAddress, ref result);
            // On MS/TP the card must also answer from its new station address, not only report it.
            if (mstp) Verify("Answering station", (int)settings.StationAddress, ParseMstpStationAddress(device.Address) ?? -1, ref result);
            Verify("Baud", settings.BaudRate, read.BaudRate, ref result);
            Verify("Max Master", settings.MaxMaster, read.MaxMaster, ref result);
            Verify("Max Info Frames", settings.MaxInfoFrames, read.MaxInfoFrames, ref result);
            Verify("Analog variables", settings.MaxAnalogVariables, read.MaxAnalogVariables, ref result);
            Verify("Integer variables", settings.MaxIntegerVariables, read.MaxIntegerVariables, ref result);
            Verify("Digital variables", settings.MaxDigitalVariables, read.MaxDigitalVariables, ref result);
            if (result.mismatches.Count > 0)
                throw new InvalidOperationException("The card reconnected, but its settings do not match what was written:\n" + string.Join("\n", result.mismatches));
            SyncConnectedSettings(device, read);
            // The list shows the card as found again; selecting it must not start another connect.
            ignoreDeviceSelection = true;
            try
            {
                DeviceList.ItemsSource = devices;
                DeviceList.SelectedItem = device;
            }
            finally
            {
                ignoreDeviceSelection = false;
            }
            DeviceDetails.Text = FormatDeviceDetails("Reconnected and settings verified", device, read);
            SetConnectedControls(true);
        }

        /// <summary>
        /// Tells the technician how the restart went. Returns true when the card acknowledged it and
        /// the technician, once the card has restarted, chooses to reconnect now; false leaves the
        /// settings written but unverified.
        /// </summary>
        private static bool ShowCardChangeReconnect(CardSettings settings, IReadOnlyList<string>? changes, RestartAttempt attempt)
        {
            var changed = changes is { Count: > 0 } ? "\n\n" + string.Join("\n", changes) : "";
            if (!attempt.Accepted)
            {
                MessageBox.Show($"The settings were written, but the card did not restart: {attempt.Error}{changed}\n\nPower-cycle the card, then use Find cards to reconnect as Device {settings.DeviceInstance}.",
                    "Restart not confirmed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return MessageBox.Show($"The card accepted the change and is restarting.{changed}\n\nWhen it has restarted, choose OK to reconnect and verify Device {settings.DeviceInstance}, station {settings.StationAddress}, {settings.BaudRate:N0} baud. Cancel to reconnect later with Find cards.",
                "Reconnect to the card", MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK;
        }

        /// <summary>
        /// Registers the range of every numeric box; the CAREL index boxes start at the largest profile
        /// limit until UpdateCarelNumericLimits narrows them to the selected profile and type. Only digits can be typed; each edit marks an
        /// out-of-range box and shows the first Card settings problem above Apply.
        /// </summary>
        private void ConfigureNumericFields()
        {
            (TextBox Box, ulong Minimum, ulong Maximum, string Label)[] fields =
            [
                (DeviceInstanceBox, 0, 4194302, "Device Instance"), (EasyInstanceBox, 0, 4194302, "Device Instance"),
                (StationBox, 0, 127, "Station address"), (EasyStationBox, 0, 127, "Station address"),
                (LocalMacBox, 0, 127, "This computer's MS/TP address"), (MaxMasterBox, 1, 127, "Max Master"),
                (MaxFramesBox, 1, 255, "Max Info Frames"), (MaxAnalogBox, 0, 207, "Analog variables"),
                (MaxIntegerBox, 0, 207, "Integer variables"), (MaxDigitalBox, 0, 207, "Digital variables"),
                (BacnetObjectInstanceBox, 0, 4194303, "Object instance"), (BacnetRangeFromBox, 0, 4194303, "Range From"),
                (BacnetRangeToBox, 0, 4194303, "Range To"), (ModbusUnitBox, 1, 247, "Unit ID"),
                (ModbusPortBox, 1, 65535, "TCP port"), (ModbusStartBox, 0, 65535, "Start address"),
                (ModbusCountBox, 1, 125, "Count"), (ModbusWriteAddressBox, 0, 65535, "Write address"),
                (ModbusWriteValueBox, 0, 65535, "Write value"), (ModbusScanStartBox, 1, 247, "Discovery From"),
                (ModbusScanEndBox, 1, 247, "Discovery To"), (ModbusIndexStartBox, 0, 65535, "Index address From"),
                (ModbusIndexEndBox, 0, 65535, "Index address To"), (CarelIndexStartBox, 1, 5000, "CAREL start index"),
                (CarelIndexCountBox, 1, 125, "CAREL count"), (CarelWriteIndexBox, 1, 5000, "CAREL index"),
                (CarelWriteValueBox, 0, 65535, "CAREL write value")
            ];
            foreach (var (box, minimum, maximum, label) in fields)
            {
                numericFieldRules[box] = new NumericFieldRule(minimum, maximum, label);
                box.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
                box.TextChanged += (_, _) =>
                {
                    MarkField(box, TryNumber(box, out _, out var error) ? null : error);
                    SettingsValidationStatus.Text = TrySettings(out _, out var settingsError) ? "" : "⚠ " + settingsError;
                };
            }
        }

        /// <summary>
        /// Parses a numeric box against its registered rule; the error names the field and its range.
        /// </summary>
        private bool TryNumber(TextBox box, out ulong value, out string error)
        {
            var rule = numericFieldRules[box];
            error = "";
            if (ulong.TryParse(box.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= rule.Minimum && value <= rule.Maximum)
                return true;
            error = $"{rule.Label} must be {rule.Minimum:N0}–{rule.Maximum:N0}.";
            return false;
        }

        /// <summary>
        /// A red border and the problem as tooltip mark an invalid field; null clears both.
        /// </summary>
        private static void MarkField(Control field, string? error)
        {
            if (error is null) field.ClearValue(Control.BorderBrushProperty);
            else field.BorderBrush = Brushes.Firebrick;
            field.ToolTip = error;
        }

        /// <summary>
        /// Activate is offered only for a valid e-mail and key, so its state follows every edit. The
        /// address boxes are marked while their text could not be used.
        /// </summary>
        private void ConfigureTextFieldValidation()
        {
            LicenseEmailBox.TextChanged += (_, _) => SetLicenseBusy(licenseBusy);
            LicenseKeyBox.PasswordChanged += (_, _) => SetLicenseBusy(licenseBusy);
            LocalIpBox.TextChanged += (_, _) => MarkField(LocalIpBox, string.IsNullOrWhiteSpace(LocalIpBox.Text) || System.Net.IPAddress.TryParse(LocalIpBox.Text.Trim(), out _) ? null : "Enter an IPv4 or IPv6 address, or leave blank for automatic selection.");
            RouterIpBox.TextChanged += (_, _) => MarkField(RouterIpBox, System.Net.IPAddress.TryParse(RouterIpBox.Text.Trim(), out _) ? null : "Enter the router's IPv4 or IPv6 address.");
            ModbusHostBox.TextChanged += (_, _) => MarkField(ModbusHostBox, IsValidHostOrIp(ModbusHostBox.Text) ? null : "Enter an IP address or DNS host name without http:// or a port.");
        }

        private static bool IsValidEmail(string text) =>
            System.Net.Mail.MailAddress.TryCreate(text.Trim(), out var address) && address.Address == text.Trim();

        /// <summary>
        /// AF followed by six dash-separated groups of four letters or digits, in either case.
        /// </summary>
        private static bool IsValidLicenseKey(string text) =>
            System.Text.RegularExpressions.Regex.IsMatch(text.Trim(), "^AF(-[A-Z0-9]{4}){6}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Tables fill their width when there is room for every column, and size columns to their
        /// content with a horizontal scroll bar when the window is narrow.
        /// </summary>
        private void ResponsiveGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is DataGrid grid && e.WidthChanged)
                grid.ColumnWidth = e.NewSize.Width >= grid.Columns.Count * 110 ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto;
        }
    }
}
