/*
 * Event handlers for the BACnet and card-programming tabs of the main window: finding an MS/TP
 * baud rate, connecting to a chosen device, reading and writing single properties, listing and
 * live-refreshing points, applying card addressing, and loading, uploading, reviewing and backing
 * up CSV index rows. Nearly every action goes through the shared `connection` field, which the
 * baud test replaces and which most handlers require to be connected. Device discovery fills
 * DeviceList, and selecting a device there connects it and records `selectedDevice`, which Apply
 * later compares against. The `bacnetPoints` collection is merged by each point refresh and shared
 * with the pop-out table window. The `rows` collection from the last accepted CSV feeds upload,
 * review, backup and the inferred map lengths.
 */
using System.Globalization;
using System.Net.Sockets;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using System.Windows.Automation;
using System.Threading.Tasks;

namespace BacsetEasy;

public partial class MainWindow
{
    /// <summary>
    /// Tries each rate in the fixed order below and stops at the first one where discovery gets any
    /// reply. A rate that yields a device becomes the live connection; otherwise the window is left
    /// with a disconnected placeholder.
    /// </summary>
    private async void BaudTest_Click(object sender, RoutedEventArgs e)
    {
        RefreshComPorts(ComPortBox, false);
        if (ComPortBox.SelectedItem is null)
        {
            MessageBox.Show("Connect the USB-to-RS485 adapter and select its COM port first.", "No COM port",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Accepts only whole numbers 0–127 inclusive: "127" passes, while "128", "-1" and
        // non-numeric text are rejected before anything is disconnected.
        if (!short.TryParse(LocalMacBox.Text, out var localMac) || localMac is < 0 or > 127)
        {
            MessageBox.Show("This computer's MS/TP address must be 0–127.", "Check local address",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // SelectedItem was checked for null just above, so the null-forgiving operator only
        // silences the compiler.
        var port = ComPortBox.SelectedItem.ToString()!;
        // Order matters because the loop ends at the first rate with any reply. If no device
        // answers, all five rates are tried, each followed by a 1.5 second pause.
        var rates = new[] { 38400, 76800, 115200, 19200, 9600 };
        BaudTestButton.IsEnabled = false;
        SetConnectedControls(false);
        DeviceList.ItemsSource = null;
        // The current session is disposed and replaced with a disconnected placeholder before
        // testing. If every rate fails or the test throws, the window therefore keeps no live
        // connection rather than the old one.
        await connection.DisposeAsync();
        connection = new DisconnectedCardConnection();

        try
        {
            foreach (var rate in rates)
            {
                BaudTestStatus.Text = $"Testing {rate:N0} baud — listening for up to 25 seconds…";
                FooterStatus.Text = $"Read-only MS/TP test at {rate:N0} baud: three discovery attempts…";
                // Each candidate gets three discovery attempts with a 7,000 ms reply window, on
                // the selected port at the rate under test.
                var candidate = new BacnetCardConnection(new BacnetConnectionOptions(
                    "MSTP", "", port, rate, localMac, "", DiscoveryAttempts: 3, ReplyWindowMilliseconds: 7000));
                IReadOnlyList<DeviceInfo> found;
                // A discovery failure disposes the candidate and then rethrows, so the outer catch
                // reports it while `connection` is still the placeholder.
                try { found = await candidate.DiscoverAsync(CancellationToken.None); }
                catch { await candidate.DisposeAsync(); throw; }
                // An empty result is not an error: the candidate is disposed and the loop waits
                // 1.5 s before moving to the next rate.
                if (found.Count == 0)
                {
                    await candidate.DisposeAsync();
                    BaudTestStatus.Text = $"No reply at {rate:N0} baud — allowing the adapter to settle…";
                    await Task.Delay(1500);
                    continue;
                }

                // Discovery was successful, so this candidate is now safe to use.
                foreach (ComboBoxItem item in DiscoveryBaudBox.Items)
                    if (item.Content.ToString() == rate.ToString()) { DiscoveryBaudBox.SelectedItem = item; break; }
                // Ownership of the candidate passes to `connection` here, so it is deliberately
                // not disposed on this path.
                connection = candidate;
                DeviceList.ItemsSource = found;
                BaudTestStatus.Text = $"✓ Found {found.Count} device(s) at {rate:N0} baud";
                // One card, one obvious action: select it automatically.
                FooterStatus.Text = found.Count == 1
                    ? $"Found one card at {rate:N0} baud. Connecting automatically…"
                    : $"Found {found.Count} cards at {rate:N0} baud. Select the card to connect.";
                // Setting SelectedItem in code raises SelectionChanged, so a single found card is
                // connected through DeviceList_SelectionChanged without a click.
                if (found.Count == 1) DeviceList.SelectedItem = found[0];
                // Returning skips the remaining rates; the finally block still re-enables the test
                // button.
                return;
            }
            // Reached only after every rate in the list returned no devices.
            BaudTestStatus.Text = "No device replied at any rate";
            FooterStatus.Text = "Baud test found no devices. Check wiring, polarity, power, COM port, and local address.";
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "BACnet baud-rate test");
            BaudTestStatus.Text = "Test failed";
            FooterStatus.Text = "Baud test failed.";
            MessageBox.Show(ex.Message, "Baud test", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every path, including success and failure, so the test can be repeated.
            // Connected controls stay off until a device connection succeeds.
            BaudTestButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Connects to the selected device, then tries to read its settings. A failed settings read
    /// does not undo the connection: the panel is synchronized with null settings and the status
    /// warns that only the live address is known.
    /// </summary>
    private async void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While this flag is set, selection changes made in code do not start a connection.
        if (ignoreDeviceSelection) return;
        // Also covers a cleared selection, for example after ItemsSource is set to null during the
        // baud test.
        if (DeviceList.SelectedItem is not DeviceInfo device) return;

        await RunAsync("Connecting…", async token =>
        {
            await connection.ConnectAsync(device, token);
            // Recorded only after ConnectAsync succeeds. DescribeIdentityChanges relies on this to
            // know what the card currently answers as.
            selectedDevice = device;
            CardSettings? actualSettings = null;
            Exception? settingsReadError = null;
            // Cancellation is excluded by the filter so it still aborts the connect step. Any
            // other read error is kept for the footer message and reported, while the connection
            // stays open.
            try { actualSettings = await connection.ReadSettingsAsync(token); }
            catch (Exception readEx) when (readEx is not OperationCanceledException)
            {
                settingsReadError = readEx;
                ErrorReporter.Capture(readEx, $"Initial settings read for Device {device.DeviceInstance}");
            }
            // Receives null when the read failed, so the panel can fall back to what the live
            // connection itself knows.
            SyncConnectedSettings(device, actualSettings);
            // Show the selected card's live settings right away instead of
            // waiting until a later "Apply" click updates the panel.
            DeviceDetails.Text = FormatDeviceDetails(actualSettings is null ? "Connected; settings unavailable" : "Connected and settings read", device, actualSettings);
            EasyConnectStatus.Text = actualSettings is null
                ? $"⚠ Connected to {device.Name} — live address synchronized; card settings were not read"
                : $"✓ Connected to {device.Name} — address and baud synchronized";
            SetConnectedControls(true);
            FooterStatus.Text = actualSettings is null
                ? $"Connected to {device.Name}. Station and baud use the live connection; CAREL settings read failed: {settingsReadError?.Message}"
                : $"Connected to {device.Name}. Step 3 now shows this card's verified station address and baud rate.";
        });
    }

    private void BacnetWriteEnable_Changed(object sender, RoutedEventArgs e)
    {
        // The IsLoaded guard keeps the handler from touching the panel while the window is still
        // being built, when this event can fire before the panel exists.
        if (IsLoaded) BacnetWritePanel.Visibility = BacnetWriteEnableBox.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// 4,194,303 is 2^22 − 1, the largest instance a BACnet object identifier's 22-bit instance
    /// field can hold. "4194304" or negative text fails the parse or range check. The object type
    /// text is only checked for being non-blank.
    /// </summary>
    private (string ObjectType, uint Instance) GetBacnetObject()
    {
        var type = BacnetObjectTypeBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(type)) throw new FormatException("Enter a BACnet object type.");
        if (!uint.TryParse(BacnetObjectInstanceBox.Text, out var instance) || instance > 4194303)
            throw new FormatException("Object instance must be 0–4,194,303.");
        return (type, instance);
    }

    private (string ObjectType, uint Instance, string Property) GetBacnetPoint()
    {
        var (type, instance) = GetBacnetObject();
        // The property name is trimmed but otherwise passed through as typed.
        var property = BacnetWritePropertyBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(property)) throw new FormatException("Enter a BACnet property name.");
        return (type, instance, property);
    }

    /// <summary>
    /// Reads four fixed properties of one object in sequence. A failure on one property marks only
    /// that field and does not stop the others.
    /// </summary>
    private async void BacnetRead_Click(object sender, RoutedEventArgs e)
    {
        // The async void handler can be clicked again while it awaits, so this flag turns a second
        // click into a message instead of a parallel read.
        if (manualObjectReadBusy)
        {
            BacnetReadResult.Text = "A read is already running — please wait.";
            return;
        }
        manualObjectReadBusy = true;
        BacnetReadAllButton.IsEnabled = false;
        try
        {
            if (!connection.IsConnected) throw new InvalidOperationException("Connect to a BACnet card first.");
            var point = GetBacnetObject();
            BacnetReadResult.Text = $"Reading four properties from {point.ObjectType}:{point.Instance}…";
            // Chained assignment: both result fields show "Reading…" until their own request
            // finishes.
            BacnetPresentValueResult.Text = BacnetObjectNameResult.Text = "Reading…";
            BacnetDescriptionResult.Text = BacnetUnitsResult.Text = "Reading…";
            // Each tuple pairs a BACnet property name with the text field that shows its value.
            var requests = new[]
            {
                ("present-value", BacnetPresentValueResult),
                ("object-name", BacnetObjectNameResult),
                ("description", BacnetDescriptionResult),
                ("units", BacnetUnitsResult)
            };
            var read = 0;
            var errors = new List<string>();
            for (var i = 0; i < requests.Length; i++)
            {
                var request = requests[i];
                // `read` counts only successful replies and is used below to tell a full, partial
                // or empty result apart.
                try { request.Item2.Text = await connection.ReadPropertyAsync(point.ObjectType, point.Instance, request.Item1, CancellationToken.None); read++; }
                catch (Exception propertyEx) { request.Item2.Text = "Not available"; errors.Add(request.Item1 + ": " + propertyEx.Message); }
                // A 75 ms pause separates requests but is not added after the last one: four
                // requests give three pauses.
                if (i + 1 < requests.Length) await Task.Delay(75);
            }
            // For example, two successes out of four give "analog-value:3 — 2 of 4 values
            // available".
            BacnetReadResult.Text = read == requests.Length ? $"✓ {point.ObjectType}:{point.Instance} — all values read" : $"{point.ObjectType}:{point.Instance} — {read} of {requests.Length} values available";
            // Only a total failure is treated as a possible lost connection. The collected
            // per-property errors are shown only if the loss handler does not take over; a partial
            // read shows no dialog.
            if (read == 0 && !await HandlePossibleConnectionLossAsync(new IOException("No BACnet properties replied.")))
                MessageBox.Show(string.Join("\n", errors), "BACnet object read", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            BacnetReadResult.Text = "Read failed.";
            if (!await HandlePossibleConnectionLossAsync(ex))
                MessageBox.Show(ex.Message, "BACnet read", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            manualObjectReadBusy = false;
            // Re-enabled only if the connection survived, so a detected loss leaves the button
            // disabled.
            BacnetReadAllButton.IsEnabled = connection.IsConnected;
        }
    }

    /// <summary>
    /// Checks run in this order: write enabled, connected, point fields, value type. Validation
    /// comes before the confirmation dialog, so the user is never asked to confirm a value that
    /// would be refused anyway.
    /// </summary>
    private async void BacnetWrite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (BacnetWriteEnableBox.IsChecked != true) throw new InvalidOperationException("Enable BACnet write first.");
            if (!connection.IsConnected) throw new InvalidOperationException("Connect to a BACnet card first.");
            var point = GetBacnetPoint();
            var type = ((ComboBoxItem)BacnetValueTypeBox.SelectedItem).Content.ToString()!;
            var value = BacnetWriteValueBox.Text;
            if (!TryValidateBacnetWriteValue(type, value, out var validationMessage))
                throw new FormatException(validationMessage);

            var confirmation = MessageBox.Show(
                $"Write this BACnet property?\n\nObject: {point.ObjectType}:{point.Instance}\nProperty: {point.Property}\nType: {type}\nValue: {value}\n\nThis may immediately affect equipment.",
                "Confirm BACnet write", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Answering No or closing the dialog cancels with nothing written.
            if (confirmation != MessageBoxResult.Yes) return;

            // The write is wrapped in ExecuteTrialLimitedAsync under the TrialPointWrite key. The
            // success text is set only inside that callback, after WritePropertyAsync returns a
            // read-back value.
            await ExecuteTrialLimitedAsync(TrialPointWrite, async () =>
            {
                // Verification means the card accepted and read back the value;
                // failures throw and are reported as an error, never as success.
                var readBack = await connection.WritePropertyAsync(point.ObjectType, point.Instance, point.Property, type, value, CancellationToken.None);
                BacnetReadResult.Text = $"✓ Write verified: {point.ObjectType}:{point.Instance}  {point.Property} = {readBack}";
            });
        }
        catch (Exception ex)
        {
            // Every failure, including validation and a declined precondition, first goes to the
            // connection-loss handler. The message box appears only when that handler returns
            // false.
            if (!await HandlePossibleConnectionLossAsync(ex))
                MessageBox.Show(ex.Message, "BACnet write", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Parses the value as the connection will before writing (invariant culture), so a value it
    /// would refuse is caught before the confirmation.
    /// </summary>
    private static bool TryValidateBacnetWriteValue(string type, string value, out string message)
    {
        // An empty message means the value is valid. For example, "-1" or "4294967296" fail for
        // Unsigned, "true" and "False" both pass for Boolean, and any text, even empty, passes for
        // Text. An unknown type name always fails.
        var invariant = CultureInfo.InvariantCulture;
        message = type switch
        {
            "Text" => "",
            "Unsigned" or "Enumerated" => uint.TryParse(value, NumberStyles.Integer, invariant, out _) ? "" : $"{type} values must be whole numbers 0–4,294,967,295.",
            "Signed" => int.TryParse(value, NumberStyles.Integer, invariant, out _) ? "" : "Signed values must be whole numbers from -2,147,483,648 to 2,147,483,647.",
            "Real" => float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, invariant, out _) ? "" : "Real values must be numbers with a dot as decimal separator, for example 21.5.",
            "Boolean" => bool.TryParse(value, out _) ? "" : "Boolean values must be true or false.",
            _ => "Choose Text, Unsigned, Signed, Real, Enumerated, or Boolean."
        };
        return message.Length == 0;
    }

    /// <summary>
    /// Switches back to Object List mode and clears the table, so the refresh starts from the
    /// card's own list rather than merging into range results.
    /// </summary>
    private async void BacnetDiscoverPoints_Click(object sender, RoutedEventArgs e)
    {
        StopBacnetLiveRefresh();
        bacnetRangeMode = false;
        bacnetPoints.Clear();
        await RefreshBacnetPointsAsync(showErrors: true);
    }

    private async void BacnetReadRange_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selected = (ComboBoxItem)BacnetRangeTypeBox.SelectedItem;
            // Prefers the item's Tag as the protocol type name and falls back to the displayed
            // text when no Tag is set.
            var internalType = selected.Tag?.ToString() ?? selected.Content.ToString()!;
            if (!uint.TryParse(BacnetRangeFromBox.Text, out var first) || !uint.TryParse(BacnetRangeToBox.Text, out var last) ||
                first > 4194303 || last > 4194303 || first > last)
                throw new FormatException("Range From and To must be 0–4,194,303, and From cannot exceed To.");
            // The count is inclusive and computed in 64 bits: 0–1999 is 2,000 instances and
            // passes, while 0–2000 is 2,001 and is rejected.
            if ((ulong)last - first + 1 > 2000)
                throw new FormatException("Limit each range to 2,000 object instances.");
            // Range state is changed only after validation passes, so a rejected range leaves the
            // previous mode and points untouched.
            StopBacnetLiveRefresh();
            bacnetRangeMode = true;
            bacnetRangeType = internalType;
            bacnetRangeFirst = first;
            bacnetRangeLast = last;
            bacnetPoints.Clear();
            await RefreshBacnetPointsAsync(showErrors: true);
        }
        catch (Exception ex)
        {
            // RefreshBacnetPointsAsync handles its own failures, so this mainly reports input
            // problems such as an invalid range.
            MessageBox.Show(ex.Message, "BACnet range", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Shared by point discovery, range reads and live refresh. It reads in the current mode,
    /// merges results into `bacnetPoints` as they arrive, and then drops points that the finished
    /// read did not return.
    /// </summary>
    private async Task RefreshBacnetPointsAsync(bool showErrors)
    {
        // A call made while another refresh is running returns at once and does nothing, so a slow
        // read is never overlapped.
        if (bacnetPollBusy) return;
        bacnetPollBusy = true;
        try
        {
            if (!connection.IsConnected) throw new InvalidOperationException("Connect to a BACnet card first.");
            BacnetDiscoveryStatus.Text = bacnetRangeMode
                ? $"Reading existing {bacnetRangeType} objects {bacnetRangeFirst:N0}–{bacnetRangeLast:N0}…"
                : "Reading Object List and current values…";
            // Progress<T> created here posts its callbacks to the UI thread. Points are matched by
            // type and instance and updated in place, so existing table rows keep their identity;
            // unmatched points are appended.
            var progress = new Progress<BacnetPointProgress>(p =>
            {
                if (p.Point is not null)
                {
                    var existing = bacnetPoints.FirstOrDefault(x => x.ObjectType == p.Point.ObjectType && x.Instance == p.Point.Instance);
                    if (existing is null) bacnetPoints.Add(p.Point);
                    else { existing.Name = p.Point.Name; existing.Property = p.Point.Property; existing.Value = p.Point.Value; }
                }
                BacnetDiscoveryStatus.Text = bacnetRangeMode
                    ? $"Checking {p.Done:N0} of {p.Total:N0}; found {bacnetPoints.Count:N0} existing point(s)…"
                    : $"Reading object {p.Done:N0} of {p.Total:N0}…";
            });
            // Range mode probes each instance in the stored range; otherwise the card's Object
            // List is read.
            var points = bacnetRangeMode
                ? await connection.ReadPointRangeAsync(bacnetRangeType, bacnetRangeFirst, bacnetRangeLast, progress, CancellationToken.None)
                : await connection.DiscoverPointsAsync(progress, CancellationToken.None);
            // A completed range/list read is authoritative. Remove objects that no
            // longer exist so Previous/Next and live refresh reflect the card.
            var currentKeys = points.Select(x => $"{x.ObjectType}:{x.Instance}").ToHashSet(StringComparer.Ordinal);
            // Keys look like "analog-value:3". ToList snapshots the stale points first, because
            // removing from the collection while enumerating it would throw.
            foreach (var old in bacnetPoints.Where(x => !currentKeys.Contains($"{x.ObjectType}:{x.Instance}")).ToList())
                bacnetPoints.Remove(old);
            // "Not readable" marks a point whose value could not be read, so it is excluded from
            // the values-read count.
            var valuesRead = points.Count(x => x.Value != "Not readable");
            BacnetDiscoveryStatus.Text = bacnetRangeMode
                ? $"✓ Found {points.Count:N0} existing {bacnetRangeType} point(s) in {bacnetRangeFirst:N0}–{bacnetRangeLast:N0}; {valuesRead:N0} value(s) read at {DateTime.Now:T}"
                : $"✓ {valuesRead:N0} value(s) read from {points.Count:N0} BACnet object(s) at {DateTime.Now:T}";
        }
        catch (Exception ex)
        {
            BacnetDiscoveryStatus.Text = "Live refresh stopped: " + ex.Message;
            // Any failure stops live refresh, both the timer and the toggle button. It needs a new
            // Start after the cause is cleared.
            bacnetPollTimer.Stop(); BacnetPollButton.IsChecked = false; BacnetPollButton.Content = "Start";
            // Errors are shown only for user-started refreshes, and only when the connection-loss
            // handler does not take over.
            if (!await HandlePossibleConnectionLossAsync(ex) && showErrors)
                MessageBox.Show(ex.Message, "BACnet object discovery", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { bacnetPollBusy = false; }
    }

    private async void BacnetPoll_Click(object sender, RoutedEventArgs e)
    {
        if (BacnetPollButton.IsChecked == true)
        {
            // Transport index 1, which the other methods here treat as MS/TP, needs at least 5
            // seconds between refreshes; other transports need 1. Text such as "0.5" or "4000"
            // unchecks the button and starts nothing.
            var minimumSeconds = TransportBox.SelectedIndex == 1 ? 5 : 1;
            if (!double.TryParse(BacnetPollSecondsBox.Text, out var seconds) || seconds < minimumSeconds || seconds > 3600)
            {
                BacnetPollButton.IsChecked = false;
                MessageBox.Show($"Refresh interval must be {minimumSeconds}–3,600 seconds for this connection.",
                    "Check refresh interval", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            bacnetPollTimer.Interval = TimeSpan.FromSeconds(seconds);
            BacnetPollButton.Content = "Stop";
            // The first refresh runs immediately instead of waiting one full interval.
            await RefreshBacnetPointsAsync(showErrors: true);
            // The timer starts only after the first refresh, and only if the connection survived
            // it and live refresh was not stopped meanwhile, by the button or by a failure.
            if (connection.IsConnected && BacnetPollButton.IsChecked == true) bacnetPollTimer.Start();
        }
        else
        {
            StopBacnetLiveRefresh();
            BacnetDiscoveryStatus.Text = "Live refresh stopped.";
        }
    }

    /// <summary>
    /// Setting IsChecked in code does not raise Click, so stopping from here does not re-enter
    /// BacnetPoll_Click.
    /// </summary>
    private void StopBacnetLiveRefresh()
    {
        bacnetPollTimer.Stop();
        BacnetPollButton.IsChecked = false;
        BacnetPollButton.Content = "Start";
    }

    private void BacnetExpand_Click(object sender, RoutedEventArgs e)
    {
        // Each click toggles between the normal layout and an expanded table that hides the
        // header, manual panel and expert panel.
        bacnetTableExpanded = !bacnetTableExpanded;
        var hiddenOnBacnetPage = bacnetTableExpanded ? Visibility.Collapsed : Visibility.Visible;
        BacnetPageHeader.Visibility = hiddenOnBacnetPage;
        BacnetManualPanel.Visibility = hiddenOnBacnetPage;
        BacnetExpertPanel.Visibility = hiddenOnBacnetPage;
        BacnetTopGap.Height = bacnetTableExpanded ? new GridLength(0) : new GridLength(8);
        BacnetBottomGap.Height = bacnetTableExpanded ? new GridLength(0) : new GridLength(8);
        // Expanding uses almost all of the page.
        BacnetExplorerGrid.Margin = bacnetTableExpanded ? new Thickness(8) : new Thickness(24, 14, 24, 14);
        BacnetExpandButton.Content = bacnetTableExpanded ? "Restore layout" : "Expand table";
    }

    private void BacnetPopout_Click(object sender, RoutedEventArgs e)
    {
        // Only one pop-out window exists at a time: a visible one is brought forward instead of
        // creating another.
        if (bacnetTableWindow?.IsVisible == true) { bacnetTableWindow.Activate(); return; }
        // The window receives the same `bacnetPoints` collection that refreshes fill.
        bacnetTableWindow = new BacnetTableWindow(bacnetPoints) { Owner = this };
        // Clearing the field when the window closes lets the next click create a new window.
        bacnetTableWindow.Closed += (_, _) => bacnetTableWindow = null;
        bacnetTableWindow.Show();
    }

    /// <summary>
    /// Order matters: validate the input, list the identity changes, resolve a local address clash,
    /// confirm with the user, check that the Device Instance is free on the network, and only then
    /// write.
    /// </summary>
    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (!TrySettings(out var settings, out var error))
        {
            MessageBox.Show(error, "Check settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var identityChanges = DescribeIdentityChanges(settings);
        string? addressConflictMessage;
        try
        {
            // Resolve the conflict (if any) BEFORE presenting Apply Settings, so the
            // confirmation dialog can describe the real resulting BACnet path.
            addressConflictMessage = AutoResolveLocalAddressConflict(settings);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, "MS/TP address conflict", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A restart is requested only on MS/TP and only when something the card answers as
        // changes. For example, Device Instance 1001 → 1002 gives one change and sets the flag.
        var restartForIdentityChange = TransportBox.SelectedIndex == 1 && identityChanges.Count > 0;
        var conflictNote = addressConflictMessage is null ? "" : "\n\n" + addressConflictMessage;
        if (!ConfirmLiveWrite("Apply card addressing?\n\nChanging the station address, baud rate, or Device Instance can immediately interrupt communication. Make sure you have a backup and maintenance authorization." + conflictNote)) return;
        // SafeChangeAddressAsync writes the settings (restarting the card for an identity change),
        // then finds the card again, reconnects and reads the settings back before it reports success.
        await RunAsync("Applying settings…", async token =>
        {
            // This network check runs inside RunAsync after the confirmation, and it aborts before
            // any setting is written.
            if (await connection.DeviceInstanceExistsAsync(settings.DeviceInstance, token))
                throw new InvalidOperationException($"Device Instance {settings.DeviceInstance} is already used by another device on this network.");
            await SafeChangeAddressAsync(token, restartForIdentityChange, settings, identityChanges);
        });
    }

    /// <summary>
    /// Reads Card settings, each numeric box against its registered range; error names the first
    /// field that does not fit.
    /// </summary>
    private bool TrySettings(out CardSettings settings, out string error)
    {
        // Out parameters must be assigned before the early returns, so `settings` starts as null
        // and is replaced only on success.
        settings = null!;
        var values = new ulong[7];
        // The box order matches the CardSettings constructor: Device Instance, station, Max
        // Master, Max Frames, then the analog, integer and digital map lengths.
        TextBox[] boxes = [DeviceInstanceBox, StationBox, MaxMasterBox, MaxFramesBox, MaxAnalogBox, MaxIntegerBox, MaxDigitalBox];
        for (var i = 0; i < boxes.Length; i++)
            if (!TryNumber(boxes[i], out values[i], out error)) return false;
        // Requires a selected ComboBoxItem whose Content is a string. No selection, or non-string
        // content, is reported as a missing baud rate.
        if (BaudBox.SelectedItem is not ComboBoxItem { Content: string baudText })
        {
            error = "Choose the card's baud rate.";
            return false;
        }
        // The narrowing casts are unchecked and rely on the ranges TryNumber enforces. The baud
        // text is parsed with the invariant culture, so "38400" becomes 38400.
        settings = new CardSettings((uint)values[0], (byte)values[1], (byte)values[2], (byte)values[3],
            int.Parse(baudText, CultureInfo.InvariantCulture), (ushort)values[4], (ushort)values[5], (ushort)values[6]);
        error = "";
        return true;
    }

    /// <summary>
    /// Lists what the settings change in where the connected card answers: its Device Instance and,
    /// on MS/TP, the station it answered from and the session's baud rate, which the card takes up
    /// when it restarts.
    /// </summary>
    private IReadOnlyList<string> DescribeIdentityChanges(CardSettings settings)
    {
        // With no device selected there is nothing to compare against, so the list is empty and no
        // restart is requested.
        if (selectedDevice is not { } device) return [];
        List<string> changes = [];
        if (device.DeviceInstance != settings.DeviceInstance) changes.Add($"Device Instance {device.DeviceInstance} → {settings.DeviceInstance}");
        // On any transport other than index 1, only a Device Instance change is listed.
        if (TransportBox.SelectedIndex != 1) return changes;
        // If the device address does not parse as an MS/TP station, no station change is listed.
        if (ParseMstpStationAddress(device.Address) is { } station && station != settings.StationAddress) changes.Add($"Station address {station} → {settings.StationAddress}");
        // Only a BacnetCardConnection reports a live MS/TP baud rate; the disconnected placeholder
        // yields nothing. A change from 38400 to 19200 reads "Baud rate 38,400 → 19,200" with the
        // current culture's grouping.
        if ((connection as BacnetCardConnection)?.ActiveMstpBaudRate is { } baud && baud != settings.BaudRate) changes.Add($"Baud rate {baud:N0} → {settings.BaudRate:N0}");
        return changes;
    }

    /// <summary>
    /// On MS/TP this computer joins the card's token ring, so its address must differ from the
    /// card's new station address. A clash moves this computer to the highest free address up to the
    /// card's Max Master and returns a note saying so; null means nothing changed. Throws
    /// InvalidOperationException when this computer's address is invalid or no address is free.
    /// </summary>
    private string? AutoResolveLocalAddressConflict(CardSettings settings)
    {
        if (TransportBox.SelectedIndex != 1) return null;
        if (!TryNumber(LocalMacBox, out var localMac, out var error)) throw new InvalidOperationException(error);
        if (localMac != settings.StationAddress) return null;
        // Counts down from Max Master to 0 and takes the first address other than the card's.
        // Station 127 with Max Master 127 gives 126, and station 5 gives 127. Station 0 with Max
        // Master 0 leaves only 0, so the default −1 is returned.
        var free = Enumerable.Range(0, settings.MaxMaster + 1).Reverse().FirstOrDefault(address => address != settings.StationAddress, -1);
        if (free < 0)
            throw new InvalidOperationException($"Station {settings.StationAddress} with Max Master {settings.MaxMaster} leaves this computer no free MS/TP address. Raise Max Master or choose another station address.");
        // The new address is written straight into the box, which the confirmation note and later
        // connections read.
        LocalMacBox.Text = free.ToString(CultureInfo.InvariantCulture);
        return $"This computer's MS/TP address changes from {localMac} to {free}, because the card will use station {settings.StationAddress}.";
    }

    /// <summary>
    /// Only OK confirms; Cancel or closing the dialog returns false.
    /// </summary>
    private static bool ConfirmLiveWrite(string message) =>
        MessageBox.Show(message, "Confirm card write", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;

    /// <summary>
    /// Works out the map lengths the rows need as the upload writes them (every named row) and puts
    /// them into Card settings.
    /// </summary>
    private VariableCounts ApplyInferredVariableCounts()
    {
        // The counts are written into the three map-length boxes, which TrySettings reads when
        // card settings are applied.
        var counts = CsvIndexFile.InferVariableCounts(rows, false);
        MaxAnalogBox.Text = counts.Analog.ToString(CultureInfo.InvariantCulture);
        MaxIntegerBox.Text = counts.Integer.ToString(CultureInfo.InvariantCulture);
        MaxDigitalBox.Text = counts.Digital.ToString(CultureInfo.InvariantCulture);
        return counts;
    }

    private void OpenCsv_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "CSV index files (*.csv)|*.csv|All files (*.*)|*.*" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var report = CsvIndexFile.ReadWithReport(dialog.FileName);
            // The review window opens only for a full export or when the reader reported warnings
            // or corrections. A plain file is applied without review.
            if (report.IsFullBacsetExport || report.Warnings.Count > 0 || report.Corrections.Count > 0)
            {
                var review = new CsvImportReviewWindow(report) { Owner = this };
                if (review.ShowDialog() != true)
                {
                    FooterStatus.Text = "CSV import cancelled — the previously loaded list was kept.";
                    return;
                }
            }
            // Apply only after the review. Cancelling leaves the existing index in place.
            rows.Clear();
            // The existing collection is refilled in place rather than replaced, so bindings to
            // `rows` keep working.
            foreach (var row in report.Rows) rows.Add(row);
            currentCsvPath = dialog.FileName;
            var counts = ApplyInferredVariableCounts();
            UploadStatus.Text = $"✓ {rows.Count} rows — map A:{counts.Analog} I:{counts.Integer} D:{counts.Digital}";
            // Only corrections the user approved in the review are counted.
            var corrections = report.Corrections.Count(x => x.Apply);
            // The index count skips rows with a blank object name, so it can be lower than the row
            // count shown in UploadStatus.
            EasyProgramStatus.Text = $"✓ {Path.GetFileName(dialog.FileName)} — {rows.Count(x => !string.IsNullOrWhiteSpace(x.ObjectName))} indexes, map A:{counts.Analog} I:{counts.Integer} D:{counts.Digital}{(corrections > 0 ? $", {corrections} approved text fix(es)" : "")}";
            // The program and read actions need both loaded rows and a live connection, so they
            // stay disabled when nothing is connected.
            EasyProgramButton.IsEnabled = connection.IsConnected;
            QuickProgramButton.IsEnabled = connection.IsConnected;
            EasyReadButton.IsEnabled = connection.IsConnected;
            FooterStatus.Text = $"CSV reviewed. {rows.Count} objects loaded; safe display properties only. The original CSV was not changed.";
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "Open CSV");
            MessageBox.Show(ex.Message, "Could not open CSV", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Template_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = "carel-index-template.csv",
            Filter = "CSV file (*.csv)|*.csv"
        };
        if (dialog.ShowDialog() == true)
        {
            // Any exception from writing the template is not caught here.
            CsvIndexFile.WriteTemplate(dialog.FileName);
            FooterStatus.Text = $"Template saved: {dialog.FileName}";
        }
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        if (rows.Count == 0)
        {
            MessageBox.Show("Open a CSV file first.", "No index names", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Only selected rows are considered; selected rows with blank names are counted here so
        // the confirmation can say they will be skipped.
        var missingNames = rows.Count(x => x.Selected && string.IsNullOrWhiteSpace(x.ObjectName));
        // The counts are worked out again here because rows may have been edited since the CSV
        // was loaded.
        var counts = ApplyInferredVariableCounts();
        // "Not reviewed" marks selected rows that ReviewNamesAsync has not yet compared with the
        // card, so the dialog can warn about them.
        var unreviewed = rows.Count(x => x.Selected && x.ReviewDetails == "Not reviewed");
        if (!ConfirmLiveWrite($"Upload {rows.Count(x => x.Selected && !string.IsNullOrWhiteSpace(x.ObjectName))} object rows?\n\nMapped lengths will be set automatically first:\nAnalog: {counts.Analog}\nInteger: {counts.Integer}\nDigital: {counts.Digital}{(missingNames > 0 ? $"\n\n{missingNames} blank index name(s) will be skipped automatically." : "")}{(unreviewed > 0 ? $"\n\nWarning: {unreviewed} rows have not been reviewed against the card." : "\n\nAll imported properties have been compared with the card.")}")) return;
        // The maximum is at least 1, so the bar still has a valid range when no row is selected.
        UploadProgress.Maximum = Math.Max(1, rows.Count(x => x.Selected));
        UploadProgress.Value = 0;
        var progress = new Progress<(int Done, int Total, string Message)>(p =>
        {
            UploadProgress.Value = p.Done;
            UploadStatus.Text = $"{p.Done}/{p.Total}  {p.Message}";
            // Refreshing the grid on each report shows the per-row results the upload sets as it
            // goes.
            IndexGrid.Items.Refresh();
        });

        await RunAsync("Uploading and verifying properties…", async token =>
        {
            // The upload runs under the TrialCardProgram limit, and the success texts are set only
            // after UploadAsync returns.
            await ExecuteTrialLimitedAsync(TrialCardProgram, async () =>
            {
                await connection.UploadAsync(rows, progress, token);
                // The verified count is the last Done value reported through progress, as held by
                // the progress bar.
                UploadStatus.Text = $"✓ Verified {UploadProgress.Value:0} rows";
                FooterStatus.Text = "Property upload and read-back verification complete.";
            });
        });
    }

    private async void ReviewNames_Click(object sender, RoutedEventArgs e)
    {
        if (rows.Count == 0)
        {
            MessageBox.Show("Open a CSV file first.", "No index names", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        UploadProgress.Maximum = Math.Max(1, rows.Count(x => x.Selected));
        UploadProgress.Value = 0;
        var progress = new Progress<(int Done, int Total, string Message)>(p =>
        {
            UploadProgress.Value = p.Done;
            UploadStatus.Text = $"Reviewing {p.Done}/{p.Total}  {p.Message}";
            IndexGrid.Items.Refresh();
        });
        await RunAsync("Reviewing imported properties against the card…", async token =>
        {
            await connection.ReviewNamesAsync(rows, progress, token);
            IndexGrid.Items.Refresh();
            // Only the three known result texts are tallied, so rows with any other result appear
            // in none of the counts.
            UploadStatus.Text = $"✓ Reviewed: {rows.Count(x => x.Result == "Already matches")} already match, {rows.Count(x => x.Result == "Change pending")} to change, {rows.Count(x => x.Result == "Unavailable")} unreadable";
        });
    }

    /// <summary>
    /// Saves the card's current values of the loaded indexes' properties, in a CSV that Restore
    /// backup can program back.
    /// </summary>
    private async void Backup_Click(object sender, RoutedEventArgs e)
    {
        if (rows.Count == 0)
        {
            MessageBox.Show("Open a CSV file first; the backup reads the card's values for the loaded indexes.", "No index names", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The default file name carries a timestamp to the second, so repeated backups do not
        // suggest the same name.
        var dialog = new SaveFileDialog { FileName = $"card-backup-{DateTime.Now:yyyyMMdd-HHmmss}.csv", Filter = "BACset backup CSV (*.csv)|*.csv" };
        if (dialog.ShowDialog() != true) return;
        // Backup progress updates only the status text, not the progress bar.
        var progress = new Progress<(int Done, int Total, string Message)>(p => UploadStatus.Text = $"Backing up {p.Done}/{p.Total}  {p.Message}");
        await RunAsync("Backing up the card's values…", async token =>
        {
            await connection.BackupAsync(rows, dialog.FileName, progress, token);
            UploadStatus.Text = "✓ Backup saved: " + dialog.FileName;
        });
    }
}
