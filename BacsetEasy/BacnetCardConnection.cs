/*
 * Manages one BACnet client over UDP/IP or an MS/TP serial line and uses it to discover devices,
 * connect to one of them, and read, write and verify its properties. DiscoverAsync must run first:
 * it creates or reuses the client, collects I-Am replies into the device table, and clears the
 * connection and the point caches. ConnectAsync then picks a discovered address and device
 * instance, and every later operation goes through EnsureConnected and the shared client, address
 * and instance fields. Upload, backup, review and index reads walk IndexRow lists in order,
 * reporting progress per row. Point scans cache object lists and names between calls until the
 * next discovery.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.BACnet;

namespace BacsetEasy
{
    public sealed class BacnetCardConnection : ICardConnection, IAsyncDisposable
    {
        /// <summary>
        /// Compared with the == operator of the options type in HasSameOptions, and read again each
        /// time a client is created.
        /// </summary>
        private readonly BacnetConnectionOptions options;
        /// <summary>
        /// Created lazily by the first DiscoverAsync and reused by later discoveries until
        /// DisposeClientAsync sets it back to null.
        /// </summary>
        private BacnetClient? client;
        /// <summary>
        /// Null means not connected: DiscoverAsync and DisposeClientAsync clear it, ConnectAsync
        /// sets it, and EnsureConnected checks it.
        /// </summary>
        private BacnetAddress? connectedAddress;
        /// <summary>
        /// The device instance that device-object reads and writes target. ApplySettingsCore moves
        /// it to the new instance once the Object_Identifier write has been acknowledged.
        /// </summary>
        private uint connectedInstance;
        /// <summary>
        /// Filled by OnIam and keyed by device instance, so a device that answers twice is stored
        /// once with its first address. The concurrent type lets the event handler add entries
        /// while the discovery loop reads the table.
        /// </summary>
        private readonly ConcurrentDictionary<uint, (BacnetAddress Address, DeviceInfo Info)> devices = new();
        /// <summary>
        /// Set only while DiscoverAsync runs, so I-Am replies outside a discovery do not try to
        /// complete a stale task.
        /// </summary>
        private TaskCompletionSource<bool>? firstDiscoveryReply;

        public BacnetCardConnection(BacnetConnectionOptions options) => this.options = options;

        public bool IsConnected => connectedAddress != null;

        /// <summary>
        /// Null for IP and for any transport other than "MSTP", in any letter case.
        /// </summary>
        internal int? ActiveMstpBaudRate =>
            options.Transport.Equals("MSTP", StringComparison.OrdinalIgnoreCase) ? options.BaudRate : null;

        public bool HasSameOptions(BacnetCardConnection other) => options == other.options;

        public async Task<IReadOnlyList<DeviceInfo>> DiscoverAsync(CancellationToken token)
        {
            // The transport is built only once. Later discoveries reuse the open client and just
            // clear the state below.
            bool createClient = client is null;
            devices.Clear();
            // Object and name caches belong to the previously connected device, so they are
            // dropped before the device list is rebuilt.
            cachedObjectIds = null;
            cachedObjectNames.Clear();
            connectedAddress = null;
            // RunContinuationsAsynchronously keeps the awaiting discovery loop from running inline
            // inside OnIam when TrySetResult completes the task.
            firstDiscoveryReply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Compared case-sensitively, so only exactly "IP" selects UDP and every other value
            // builds a serial MS/TP transport.
            bool isIp = options.Transport == "IP";
            if (createClient)
            {
                // UDP port 47808 is the standard BACnet/IP port. A blank LocalIp is passed as
                // null, and a non-blank one is trimmed.
                IBacnetTransport transport = isIp
                    ? new BacnetIpUdpProtocolTransport(
                        47808,
                        false, false, 1472,
                        string.IsNullOrWhiteSpace(options.LocalIp) ? null : options.LocalIp.Trim(),
                        BacnetMaxAdpu.MAX_APDU1476)
                    : SerialTransport.Mstp(options.ComPort.Trim(), options.BaudRate, (byte)options.LocalMac, 127, 10);
                // The two numbers are handed to BacnetClient as its timeout and retry settings.
                // OnIam is attached before Start so early replies are not missed.
                client = new BacnetClient(transport, 1000, 3);
                client.OnIam += OnIam;
                client.Start();
                // After a new serial client starts, discovery waits 3.5 s before the first Who-Is.
                // Cancellation ends this wait with an exception.
                if (!isIp)
                    await Task.Delay(3500, token);
            }
            BacnetClient discoveryClient = client ?? throw new IOException("BACnet transport did not start.");
            // A DiscoveryAttempts value of zero or less still gives one attempt.
            int attempts = Math.Max(1, options.DiscoveryAttempts);
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                // With a router address, a Who-Is is sent to that host. Otherwise the Who-Is is
                // broadcast on the local transport.
                if (!string.IsNullOrWhiteSpace(options.RouterIp))
                    discoveryClient.RemoteWhoIs(options.RouterIp.Trim());
                else
                    discoveryClient.WhoIs();
                Task<bool> reply = firstDiscoveryReply.Task;
                // The reply window is fixed at 1800 ms for IP. For MS/TP it is
                // ReplyWindowMilliseconds with a floor of 1000, so 500 becomes 1000 and 2500 stays
                // 2500.
                Task timeout = Task.Delay(isIp ? 1800 : Math.Max(1000, options.ReplyWindowMilliseconds), token);
                // WhenAny returns on the first I-Am or when the window ends. A cancelled delay
                // also finishes WhenAny, and the next line turns that into an exception.
                await Task.WhenAny(reply, timeout);
                token.ThrowIfCancellationRequested();
                // Stops retrying as soon as any device has answered. Devices that answer later are
                // still collected by the pause below.
                if (reply.IsCompletedSuccessfully || !devices.IsEmpty)
                    break;
            }
            // Once one reply has arrived, discovery waits another 700 ms so slower devices can add
            // their I-Am entries before the list is taken.
            if (!devices.IsEmpty)
                await Task.Delay(700, token);
            firstDiscoveryReply = null;
            // The result is a snapshot sorted by device instance. The addresses stay in the
            // devices table for ConnectAsync.
            return devices.Values.Select(static x => x.Info).OrderBy(static x => x.DeviceInstance).ToList();
        }

        /// <summary>
        /// Handles each I-Am. Vendor ID 77 gets its own name prefix and status text, and every
        /// other vendor is shown by its number.
        /// </summary>
        private void OnIam(BacnetClient sender, BacnetAddress adr, uint deviceId, uint maxApdu, BacnetSegmentations segmentation, ushort vendorId)
        {
            // TryAdd keeps the first reply per device instance, so repeated I-Am broadcasts from
            // the same device do not replace its address.
            devices.TryAdd(deviceId, (adr, new DeviceInfo
            {
                Name = $"{(vendorId == 77 ? "CAREL device" : "BACnet device")} {deviceId}",
                Address = adr.ToString(),
                DeviceInstance = deviceId,
                Status = vendorId == 77 ? "CAREL detected" : $"Vendor ID {vendorId}"
            }));
            // The null-conditional call means I-Am replies outside an active discovery only update
            // the table.
            firstDiscoveryReply?.TrySetResult(true);
        }

        /// <summary>
        /// Sends nothing on the network. It only selects an address from the latest discovery, so a
        /// device missing from that result must be discovered again first.
        /// </summary>
        public Task ConnectAsync(DeviceInfo device, CancellationToken token)
        {
            if (client is null || !devices.TryGetValue(device.DeviceInstance, out var found))
                throw new InvalidOperationException("The card is no longer available. Find cards again.");
            connectedAddress = found.Address;
            connectedInstance = device.DeviceInstance;
            return Task.CompletedTask;
        }

        public Task ApplySettingsAsync(CardSettings settings, CancellationToken token) =>
            Task.Run(() =>
            {
                ApplySettingsCore(settings, token);
            }, token);

        /// <summary>
        /// Settings errors are thrown, but restart errors are returned inside RestartAttempt. The
        /// caller can therefore tell settings that were applied but not followed by a restart from
        /// settings that failed.
        /// </summary>
        public Task<RestartAttempt> ApplySettingsAndRestartAsync(CardSettings settings, string password, CancellationToken token) =>
            Task.Run(() =>
            {
                ApplySettingsCore(settings, token);
                token.ThrowIfCancellationRequested();
                try
                {
                    // Reached only after ApplySettingsCore passed EnsureConnected, so client and
                    // address are set. A null password is sent as an empty string.
                    bool acknowledged = client!.ReinitializeRequest(connectedAddress!,
                        BacnetReinitializedStates.BACNET_REINIT_WARMSTART, password ?? string.Empty);
                    return acknowledged
                        ? new RestartAttempt(true, null)
                        : new RestartAttempt(false, "The CAREL card did not acknowledge the BACnet warm-restart request.");
                }
                catch (Exception exception)
                {
                    return new RestartAttempt(false, exception.Message);
                }
            }, token);

        /// <summary>
        /// The write order matters. Instance-independent device properties go to the current device
        /// object first. The Object_Identifier change, if any, comes next, and the baud rate
        /// (property 1002) is written last to whichever device object is active.
        /// </summary>
        private void ApplySettingsCore(CardSettings settings, CancellationToken token)
        {
            EnsureConnected();
            token.ThrowIfCancellationRequested();
            var deviceObject = new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, connectedInstance);
            // Each Write throws IOException on the first unacknowledged property, so later
            // properties are never written after a failure.
            Write(deviceObject, BacnetPropertyIds.PROP_MAX_MASTER, new BacnetValue((uint)settings.MaxMaster), "Max Master");
            Write(deviceObject, BacnetPropertyIds.PROP_MAX_INFO_FRAMES, new BacnetValue((uint)settings.MaxInfoFrames), "Max Info Frames");
            // Properties 1001, 1009, 1010 and 1011 are proprietary IDs. The labels passed here are
            // what appear in the error text.
            Write(deviceObject, (BacnetPropertyIds)1001, new BacnetValue((uint)settings.StationAddress), "MS/TP station address");
            Write(deviceObject, (BacnetPropertyIds)1009, new BacnetValue((uint)settings.MaxAnalogVariables), "mapped analog variables");
            Write(deviceObject, (BacnetPropertyIds)1010, new BacnetValue((uint)settings.MaxIntegerVariables), "mapped integer variables");
            Write(deviceObject, (BacnetPropertyIds)1011, new BacnetValue((uint)settings.MaxDigitalVariables), "mapped digital variables");
            var activeDeviceObject = deviceObject;
            // The instance is renumbered only when the requested instance differs from the
            // connected one.
            if (settings.DeviceInstance != connectedInstance)
            {
                var newDeviceObject = new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, settings.DeviceInstance);
                Write(deviceObject, BacnetPropertyIds.PROP_OBJECT_IDENTIFIER, new BacnetValue(newDeviceObject), "Device Instance");
                // Updated right after the identifier write succeeds, so later calls address the
                // renumbered device object even if the baud-rate write below fails.
                connectedInstance = settings.DeviceInstance;
                activeDeviceObject = newDeviceObject;
            }
            // True exactly when the instance was just changed. The new device object may not exist
            // yet on the card, so the write goes through the retry helper.
            if (activeDeviceObject.instance != deviceObject.instance)
            {
                RetryDeviceObjectTransition(() =>
                    Write(activeDeviceObject, (BacnetPropertyIds)1002, new BacnetValue((uint)settings.BaudRate), "MS/TP baud rate"),
                    token);
            }
            else
            {
                Write(activeDeviceObject, (BacnetPropertyIds)1002, new BacnetValue((uint)settings.BaudRate), "MS/TP baud rate");
            }
        }

        /// <summary>
        /// Runs write until it succeeds, retrying only on errors that IsDeviceObjectTransitionError
        /// recognises. With the defaults there are 8 attempts and a 1000 ms wait before attempts 2
        /// to 8, so up to 7 s of waiting, which matches the time in the final message.
        /// </summary>
        internal static void RetryDeviceObjectTransition(Action write, CancellationToken token,
            int maxAttempts = 8, int delayMilliseconds = 1000)
        {
            if (maxAttempts < 1) throw new ArgumentOutOfRangeException(nameof(maxAttempts));
            if (delayMilliseconds < 0) throw new ArgumentOutOfRangeException(nameof(delayMilliseconds));
            Exception? last = null;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                token.ThrowIfCancellationRequested();
                // WaitOne returns true only when the token is cancelled during the wait, and the
                // next line then throws. A timeout returns false and the attempt goes ahead.
                if (attempt > 1 && delayMilliseconds > 0 && token.WaitHandle.WaitOne(delayMilliseconds))
                    token.ThrowIfCancellationRequested();
                try
                {
                    // Any other exception from write is not caught by the filter and leaves at
                    // once, without further attempts.
                    write();
                    return;
                }
                catch (Exception exception) when (IsDeviceObjectTransitionError(exception))
                {
                    last = exception;
                }
            }
            // Thrown after every attempt failed with a transition error. The last such error is
            // kept as the inner exception.
            throw new IOException(
                "The Device Instance changed, but the CAREL card did not make the new Device Object ready for the remaining settings within 7 seconds. Reconnect using the new Device Instance and retry once.",
                last);
        }

        /// <summary>
        /// Walks the exception and its InnerException chain. It matches when one message contains
        /// both the object error class and the unknown-object code text, in any letter case.
        /// </summary>
        internal static bool IsDeviceObjectTransitionError(Exception exception)
        {
            for (Exception? current = exception; current is not null; current = current.InnerException)
            {
                string message = current.Message;
                if (message.Contains("ERROR_CLASS_OBJECT", StringComparison.OrdinalIgnoreCase)
                    && message.Contains("UNKNOWN_OBJECT", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike ApplySettingsAndRestartAsync, a warm restart without acknowledgement is thrown
        /// here as an IOException.
        /// </summary>
        public Task RestartDeviceAsync(string password, CancellationToken token) =>
            Task.Run(() =>
            {
                EnsureConnected();
                if (!client!.ReinitializeRequest(connectedAddress!, BacnetReinitializedStates.BACNET_REINIT_WARMSTART,
                    password ?? string.Empty))
                    throw new IOException("The CAREL card rejected or did not acknowledge the BACnet warm-restart request. Check the Device Object restart password or power-cycle the card.");
            }, token);

        /// <summary>
        /// Changes the caller's rows. Selected rows with a blank name are deselected and marked
        /// skipped, and each uploaded row gets its result and current name and description.
        /// </summary>
        public Task UploadAsync(IEnumerable<IndexRow> source,
            IProgress<(int Done, int Total, string Message)> progress, CancellationToken token) =>
            Task.Run(() =>
            {
                EnsureConnected();
                foreach (var blank in source.Where(x => x.Selected && string.IsNullOrWhiteSpace(x.ObjectName)))
                {
                    blank.Selected = false;
                    blank.Result = "Skipped blank";
                }
                var rows = source.Where(x => x.Selected && !string.IsNullOrWhiteSpace(x.ObjectName)).ToList();
                // The counts are worked out from the whole source sequence, not only the rows kept
                // above, and are written to properties 1009 to 1011 before any point is written.
                var counts = CsvIndexFile.InferVariableCounts(source, false);
                var deviceObject = new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, connectedInstance);
                Write(deviceObject, (BacnetPropertyIds)1009, new BacnetValue((uint)counts.Analog), "auto-calculated mapped analog variables");
                Write(deviceObject, (BacnetPropertyIds)1010, new BacnetValue((uint)counts.Integer), "auto-calculated mapped integer variables");
                Write(deviceObject, (BacnetPropertyIds)1011, new BacnetValue((uint)counts.Digital), "auto-calculated mapped digital variables");
                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    token.ThrowIfCancellationRequested();
                    var row = rows[rowIndex];
                    try
                    {
                        var objectId = new BacnetObjectId(ParseObjectType(row.ObjectType), row.ObjectInstance);
                        // Each property is written and then read back at once, so one mismatch
                        // stops the row before its next property is written.
                        foreach (var pair in row.Properties)
                        {
                            var property = ParseProperty(pair.Key);
                            Write(objectId, property, ConvertValue(pair.Key, pair.Value, row.ObjectType), $"{row.ObjectType}:{row.ObjectInstance} {pair.Key}");
                            Verify(objectId, property, pair.Value, row.ObjectType, $"{row.ObjectType}:{row.ObjectInstance} {pair.Key}");
                        }
                        // Reached only when every property of the row was written and verified,
                        // which makes the current name and description equal to the imported ones.
                        row.Result = "Verified";
                        row.CurrentName = row.ObjectName;
                        row.CurrentDescription = row.Description;
                        row.ReviewDetails = $"Verified {row.Properties.Count} propert{(row.Properties.Count == 1 ? "y" : "ies")}";
                    }
                    catch (Exception exception)
                    {
                        // The first failing row is marked Failed and the whole upload stops. Later
                        // rows keep their previous results, and their progress is never reported.
                        row.Result = "Failed";
                        throw new InvalidOperationException($"Upload stopped at {row.ObjectType}:{row.ObjectInstance} ({row.ObjectName}). {exception.Message}", exception);
                    }
                    progress.Report((rowIndex + 1, rows.Count, row.ObjectName));
                }
            }, token);

        /// <summary>
        /// Works on copies of the selected, named rows, so the caller's rows stay as they are. Only
        /// the CSV at path gets the values read from the card.
        /// </summary>
        public Task BackupAsync(IEnumerable<IndexRow> source, string path,
            IProgress<(int Done, int Total, string Message)> progress, CancellationToken token) =>
            Task.Run(() =>
            {
                EnsureConnected();
                var rows = source.Where(x => x.Selected && !string.IsNullOrWhiteSpace(x.ObjectName))
                    .Select(x => new IndexRow
                    {
                        ObjectType = x.ObjectType, ObjectInstance = x.ObjectInstance,
                        ObjectName = x.ObjectName, Units = x.Units,
                        Properties = new Dictionary<string, string>(x.Properties, StringComparer.OrdinalIgnoreCase)
                    }).ToList();
                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    token.ThrowIfCancellationRequested();
                    var row = rows[rowIndex];
                    var objectId = new BacnetObjectId(ParseObjectType(row.ObjectType), row.ObjectInstance);
                    // ToList takes a snapshot of the keys, because the loop replaces dictionary
                    // values while it iterates.
                    foreach (var property in row.Properties.Keys.ToList())
                    {
                        // A failed or empty read leaves the imported value in the backup without
                        // any note.
                        if (client!.ReadPropertyRequest(connectedAddress!, objectId, ParseProperty(property), out var values) && values.Count > 0)
                            row.Properties[property] = FormatValue(values);
                    }
                    // The name and units shown in the backup come from the values just read when
                    // those properties were in the row. Otherwise they stay as imported.
                    row.ObjectName = row.Properties.GetValueOrDefault("Object_Name", row.ObjectName);
                    row.Units = row.Properties.GetValueOrDefault("Units", row.Units);
                    progress.Report((rowIndex + 1, rows.Count, row.ObjectName));
                }
                CsvIndexFile.Write(path, rows);
            }, token);

        /// <summary>
        /// Compares each selected row's imported properties with the card without writing anything,
        /// and records the outcome on the row.
        /// </summary>
        public Task ReviewNamesAsync(IEnumerable<IndexRow> source,
            IProgress<(int Done, int Total, string Message)> progress, CancellationToken token) =>
            Task.Run(() =>
            {
                EnsureConnected();
                foreach (var blank in source.Where(x => x.Selected && string.IsNullOrWhiteSpace(x.ObjectName)))
                {
                    blank.Selected = false;
                    blank.Result = "Skipped blank";
                }
                var rows = source.Where(x => x.Selected && !string.IsNullOrWhiteSpace(x.ObjectName)).ToList();
                int consecutiveCompleteFailures = 0;
                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    token.ThrowIfCancellationRequested();
                    var row = rows[rowIndex];
                    var objectId = new BacnetObjectId(ParseObjectType(row.ObjectType), row.ObjectInstance);
                    // Placeholders are set up front. "Read failed" stays only when the property
                    // was in the row but its read did not succeed.
                    row.CurrentName = row.Properties.ContainsKey("Object_Name") ? "Read failed" : "Not in CSV";
                    row.CurrentDescription = row.Properties.ContainsKey("Description") ? "Read failed" : "Not in CSV";
                    var changes = new List<string>();
                    var failures = new List<string>();
                    foreach (var imported in row.Properties)
                    {
                        var propertyId = ParseProperty(imported.Key);
                        if (!client!.ReadPropertyRequest(connectedAddress!, objectId, propertyId, out var observed) || observed.Count == 0)
                        {
                            failures.Add(imported.Key);
                            continue;
                        }
                        string displayed = FormatValue(observed);
                        if (imported.Key.Equals("Object_Name", StringComparison.OrdinalIgnoreCase))
                            row.CurrentName = displayed;
                        if (imported.Key.Equals("Description", StringComparison.OrdinalIgnoreCase))
                            row.CurrentDescription = displayed;
                        // A property that was read but does not match is listed as a pending
                        // change.
                        if (!ValuesMatch(imported.Key, imported.Value, observed, row.ObjectType))
                            changes.Add(imported.Key);
                    }
                    // Read failures take precedence, so a row with both failures and mismatches is
                    // reported as Unavailable.
                    if (failures.Count > 0)
                    {
                        row.Result = "Unavailable";
                        row.ReviewDetails = "Could not read: " + string.Join(", ", failures);
                    }
                    else if (changes.Count == 0)
                    {
                        row.Result = "Already matches";
                        row.ReviewDetails = $"All {row.Properties.Count} imported properties match";
                    }
                    else
                    {
                        row.Result = "Change pending";
                        row.ReviewDetails = "Will change: " + string.Join(", ", changes);
                    }
                    // Counts rows in a row where every imported property failed. A row with no
                    // properties, or with any successful read, resets the count to zero.
                    consecutiveCompleteFailures = row.Properties.Count > 0 && failures.Count == row.Properties.Count
                        ? consecutiveCompleteFailures + 1 : 0;
                    // From the third fully failed row in a row, the device object is checked after
                    // each further fully failed row, because the counter is not reset. If that
                    // check gets no reply, the whole review ends with an IOException.
                    if (consecutiveCompleteFailures >= 3)
                        VerifyDeviceStillResponding();
                    progress.Report((rowIndex + 1, rows.Count, row.ObjectName));
                    // A 60 ms pause between rows, skipped after the last. WaitOne returns true
                    // only on cancellation.
                    if (rowIndex + 1 < rows.Count && token.WaitHandle.WaitOne(60))
                        token.ThrowIfCancellationRequested();
                }
            }, token);

        /// <summary>
        /// Reads only the name and description of each selected, named row. Blank rows are left as
        /// they are, unlike in upload and review.
        /// </summary>
        public Task ReadIndexMetadataAsync(IEnumerable<IndexRow> source,
            IProgress<(int Done, int Total, string Message)> progress, CancellationToken token) =>
            Task.Run(async () =>
            {
                EnsureConnected();
                var rows = source.Where(x => x.Selected && !string.IsNullOrWhiteSpace(x.ObjectName)).ToList();
                int consecutiveFailures = 0;
                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    token.ThrowIfCancellationRequested();
                    var row = rows[rowIndex];
                    var objectId = new BacnetObjectId(ParseObjectType(row.ObjectType), row.ObjectInstance);
                    var failures = new List<string>();
                    row.CurrentName = ReadMetadataProperty(objectId, BacnetPropertyIds.PROP_OBJECT_NAME, "Object_Name", failures);
                    row.CurrentDescription = ReadMetadataProperty(objectId, BacnetPropertyIds.PROP_DESCRIPTION, "Description", failures);
                    row.Result = failures.Count == 0 ? "Read" : "Partial read";
                    row.ReviewDetails = failures.Count == 0
                        ? "Name and description read from card"
                        : "Could not read: " + string.Join(", ", failures);
                    // Both reads failing is what counts as a fully failed row here, and three in a
                    // row trigger the device check.
                    consecutiveFailures = failures.Count == 2 ? consecutiveFailures + 1 : 0;
                    if (consecutiveFailures >= 3)
                        VerifyDeviceStillResponding();
                    progress.Report((rowIndex + 1, rows.Count, row.ObjectName));
                    if (rowIndex + 1 < rows.Count)
                        await Task.Delay(90, token);
                }
            }, token);

        /// <summary>
        /// Builds index rows from the card alone, without a CSV. The three mapped-variable counts
        /// decide which objects are read.
        /// </summary>
        public Task<IReadOnlyList<IndexRow>> ReadIndexesAsync(
            IProgress<(int Done, int Total, string Message)> progress,
            CancellationToken token) =>
            Task.Run<IReadOnlyList<IndexRow>>(() =>
            {
                EnsureConnected();
                var device = new BacnetObjectId(
                    BacnetObjectTypes.OBJECT_DEVICE, connectedInstance);
                // The three counts are read as unsigned values and cast to ushort. Any failed read
                // throws before a single point is read.
                ushort analog = (ushort)ReadUInt(
                    device,
                    (BacnetPropertyIds)1009);
                ushort integer = (ushort)ReadUInt(
                    device,
                    (BacnetPropertyIds)1010);
                ushort digital = (ushort)ReadUInt(
                    device,
                    (BacnetPropertyIds)1011);
                var targets =
                    new List<(
                        string ObjectType,
                        uint Instance,
                        string[] Properties)>();
                // Analog variables are analog-value 1 to analog. For example, counts of 2, 1 and 3
                // give AV1, AV2, AV1001, BV1, BV2 and BV3, six targets in all.
                for (uint index = 1;
                    index <= analog;
                    index++)
                {
                    targets.Add(
                        ("analog-value",
                            index,
                            new[] { "Object_Name", "Description" }));
                }
                // Integer variables are also analog-value objects, offset by 1000 so they start at
                // instance 1001.
                for (uint index = 1;
                    index <= integer;
                    index++)
                {
                    targets.Add(
                        ("analog-value",
                            index + 1000u,
                            new[] { "Object_Name", "Description" }));
                }
                for (uint index = 1;
                    index <= digital;
                    index++)
                {
                    targets.Add(
                        ("binary-value",
                            index,
                            new[] { "Object_Name", "Description" }));
                }
                var rows = new List<IndexRow>(
                    targets.Count);
                int completelyUnreadable = 0;
                for (int targetIndex = 0;
                    targetIndex < targets.Count;
                    targetIndex++)
                {
                    token.ThrowIfCancellationRequested();
                    var target = targets[targetIndex];
                    var id = new BacnetObjectId(
                        ParseObjectType(target.ObjectType),
                        target.Instance);
                    var properties =
                        new Dictionary<string, string>(
                            StringComparer.OrdinalIgnoreCase);
                    var failures = new List<string>();
                    // Exceptions from a read are caught and counted as failures, so one unreadable
                    // point cannot end the scan.
                    foreach (var requested in target.Properties)
                    {
                        try
                        {
                            if (client!.ReadPropertyRequest(
                                    connectedAddress!,
                                    id,
                                    ParseProperty(requested),
                                    out var values)
                                && values.Count > 0)
                            {
                                properties[requested] = FormatValue(values);
                            }
                            else
                            {
                                failures.Add(requested);
                            }
                        }
                        catch
                        {
                            failures.Add(requested);
                        }
                    }
                    // A name that could not be read becomes an empty ObjectName. Such a row would
                    // be skipped later by the upload and review filters.
                    string name = properties.GetValueOrDefault(
                        "Object_Name",
                        "");
                    string description = properties.GetValueOrDefault(
                        "Description",
                        "");
                    var row = new IndexRow
                    {
                        ObjectType = target.ObjectType,
                        ObjectInstance = target.Instance,
                        ObjectName = name,
                        CurrentName = name,
                        CurrentDescription = description,
                        Properties = properties,
                        Result = failures.Count == 0
                            ? "Read"
                            : "Partial read",
                        ReviewDetails = failures.Count == 0
                            ? "Read from card"
                            : "Could not read: "
                                + string.Join(", ",
                                    failures)
                    };
                    rows.Add(row);
                    // A few unnamed custom points are normal. Check the device only
                    // when several consecutive points could not be read at all.
                    completelyUnreadable =
                        failures.Count ==
                        target.Properties.Length
                        ? completelyUnreadable + 1
                        : 0;
                    if (completelyUnreadable >= 3)
                        VerifyDeviceStillResponding();
                    // Points without a readable name are reported as type:instance, for example
                    // "binary-value:3".
                    progress.Report((
                        targetIndex + 1,
                        targets.Count,
                        string.IsNullOrWhiteSpace(name)
                            ? $"{target.ObjectType}:{target.Instance}"
                            : name));
                    // A 90 ms pause between targets, skipped after the last. WaitOne returns true
                    // only on cancellation.
                    if (targetIndex + 1 < targets.Count &&
                        token.WaitHandle.WaitOne(90))
                    {
                        token.ThrowIfCancellationRequested();
                    }
                }
                return rows;
            }, token);

        /// <summary>
        /// Returns the formatted value. On no reply, an empty reply or an exception, it adds label
        /// to failures and returns "Not available".
        /// </summary>
        private string ReadMetadataProperty(
            BacnetObjectId objectId,
            BacnetPropertyIds property,
            string label,
            List<string> failures)
        {
            try
            {
                if (client!.ReadPropertyRequest(
                        connectedAddress!,
                        objectId,
                        property,
                        out var values)
                    && values.Count > 0)
                    return FormatValue(values);
            }
            catch
            {
            }
            failures.Add(label);
            return "Not available";
        }

        /// <summary>
        /// Reads the device object's name as a liveness check. A read that fails or comes back
        /// empty is turned into an IOException that ends the calling scan.
        /// </summary>
        private void VerifyDeviceStillResponding()
        {
            var device = new BacnetObjectId(
                BacnetObjectTypes.OBJECT_DEVICE, connectedInstance);
            if (!client!.ReadPropertyRequest(
                    connectedAddress!,
                    device,
                    BacnetPropertyIds.PROP_OBJECT_NAME,
                    out var values)
                || values.Count == 0)
            {
                throw new IOException(
                    "Communication with the CAREL card was lost. The adapter may have been unplugged or the card may be restarting.");
            }
        }

        /// <summary>
        /// The instance is taken from connectedInstance, not read from the card. Every other field
        /// is read one at a time, and the first failure throws.
        /// </summary>
        public Task<CardSettings> ReadSettingsAsync(CancellationToken token) =>
            Task.Run(() =>
            {
                EnsureConnected();
                var device = new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, connectedInstance);
                return new CardSettings(connectedInstance,
                    (byte)ReadUInt(device, (BacnetPropertyIds)1001),
                    (byte)ReadUInt(device, BacnetPropertyIds.PROP_MAX_MASTER),
                    (byte)ReadUInt(device, BacnetPropertyIds.PROP_MAX_INFO_FRAMES),
                    (int)ReadUInt(device, (BacnetPropertyIds)1002),
                    (ushort)ReadUInt(device, (BacnetPropertyIds)1009),
                    (ushort)ReadUInt(device, (BacnetPropertyIds)1010),
                    (ushort)ReadUInt(device, (BacnetPropertyIds)1011));
            }, token);

        /// <summary>
        /// Only consults the latest discovery result and sends nothing. The connected instance
        /// always reports false, so keeping the current instance never counts as a clash.
        /// </summary>
        public Task<bool> DeviceInstanceExistsAsync(uint instance, CancellationToken token) =>
            Task.FromResult(instance != connectedInstance && devices.ContainsKey(instance));

        /// <summary>
        /// Times five reads of the device object name. Only reads that succeeded are timed and
        /// averaged.
        /// </summary>
        public Task<ConnectionHealth> TestHealthAsync(CancellationToken token) =>
            Task.Run(() =>
            {
                EnsureConnected();
                var device = new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, connectedInstance);
                var samples = new List<double>();
                for (int index = 0; index < 5; index++)
                {
                    token.ThrowIfCancellationRequested();
                    var stopwatch = Stopwatch.StartNew();
                    if (client!.ReadPropertyRequest(connectedAddress!, device,
                        BacnetPropertyIds.PROP_OBJECT_NAME, out var values) && values.Count > 0)
                    {
                        stopwatch.Stop();
                        samples.Add(stopwatch.Elapsed.TotalMilliseconds);
                    }
                }
                if (samples.Count == 0)
                    throw new IOException("Communication health test received no replies from the connected card.");
                double average = samples.Average();
                // For example, 4 replies averaging 42.6 ms give "Intermittent: 4/5 replies,
                // average 43 ms". 5 replies are Healthy, 3 or 4 are Intermittent, and 1 or 2 are
                // Poor. No reply at all throws above.
                string grade = samples.Count == 5 ? "Healthy" : samples.Count >= 3 ? "Intermittent" : "Poor";
                return new ConnectionHealth(samples.Count, 5, average, $"{grade}: {samples.Count}/5 replies, average {average:0} ms");
            }, token);

        /// <summary>
        /// Accepts any object type known to the library, not only the four that ParseObjectType
        /// allows for CSV rows.
        /// </summary>
        public Task<string> ReadPropertyAsync(string objectType, uint objectInstance, string property, CancellationToken token) =>
            Task.Run(() =>
            {
                EnsureConnected();
                var id = new BacnetObjectId(ParseAnyObjectType(objectType), objectInstance);
                var propertyId = ParseProperty(property);
                if (!client!.ReadPropertyRequest(connectedAddress!, id, propertyId, out var values) || values.Count == 0)
                    throw new IOException($"No reply reading {objectType}:{objectInstance} {property}.");
                return FormatValue(values);
            }, token);

        public Task<string> WritePropertyAsync(string objectType, uint objectInstance, string property, string valueType, string value, CancellationToken token) =>
            Task.Run(() =>
            {
                EnsureConnected();
                var id = new BacnetObjectId(ParseAnyObjectType(objectType), objectInstance);
                var propertyId = ParseProperty(property);
                // Parse errors such as FormatException or OverflowException from the chosen type
                // leave before anything is written.
                BacnetValue bacnetValue = valueType.Trim().ToLowerInvariant() switch
                {
                    "text" => new BacnetValue(value),
                    "unsigned" => new BacnetValue(uint.Parse(value, CultureInfo.InvariantCulture)),
                    "signed" => new BacnetValue(int.Parse(value, CultureInfo.InvariantCulture)),
                    "real" => new BacnetValue(float.Parse(value, CultureInfo.InvariantCulture)),
                    "enumerated" => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, uint.Parse(value, CultureInfo.InvariantCulture)),
                    "boolean" => new BacnetValue(bool.Parse(value)),
                    _ => throw new FormatException("Choose Text, Unsigned, Signed, Real, Enumerated, or Boolean.")
                };
                Write(id, propertyId, bacnetValue, $"{objectType}:{objectInstance} {property}");
                // The value read back is returned as it is and not compared with the value
                // written.
                if (!client!.ReadPropertyRequest(connectedAddress!, id, propertyId, out var values) || values.Count == 0)
                    throw new IOException("The write was acknowledged, but read-back verification failed.");
                return FormatValue(values);
            }, token);

        /// <summary>
        /// The device's object list, read once by DiscoverPointsAsync and cleared by DiscoverAsync.
        /// </summary>
        private List<BacnetObjectId>? cachedObjectIds;

        /// <summary>
        /// Object names keyed by numeric type and instance, for example "2:5". An empty string or
        /// "Name unavailable" is cached as well, and both count as no reply on later scans.
        /// </summary>
        private readonly Dictionary<string, string> cachedObjectNames =
            new(StringComparer.Ordinal);

        public Task<IReadOnlyList<BacnetPointValue>> DiscoverPointsAsync(
            IProgress<BacnetPointProgress>? progress,
            CancellationToken token) =>
            Task.Run<IReadOnlyList<BacnetPointValue>>(() =>
            {
                EnsureConnected();
                var device = new BacnetObjectId(
                    BacnetObjectTypes.OBJECT_DEVICE,
                    connectedInstance);
                int count;
                var values = new List<BacnetPointValue>();
                // The first scan after a discovery walks the object list entry by entry. Later
                // scans reuse the cached IDs and read only names from the cache and fresh present
                // values.
                if (cachedObjectIds == null)
                {
                    count = ReadObjectListCount(device);
                    var ids = new List<BacnetObjectId>(count);
                    // BACnet array entries are numbered from 1. Entries that cannot be read are
                    // skipped, so progress can jump, for example from 3 to 5.
                    for (int index = 1; index <= count; index++)
                    {
                        token.ThrowIfCancellationRequested();
                        var id = ReadObjectListEntry(
                            device,
                            (uint)index);
                        if (id.HasValue)
                        {
                            ids.Add(id.Value);
                            // Every listed object is kept whether or not it answered, unlike in
                            // ReadPointRangeAsync.
                            var row = ReadPointValue(id.Value, out _);
                            values.Add(row);
                            progress?.Report(new BacnetPointProgress(row, index, count));
                        }
                    }
                    // The cache is stored only after the full walk. Cancellation partway through
                    // leaves it null, so the next scan starts over.
                    cachedObjectIds = ids;
                }
                else
                {
                    var ids = cachedObjectIds;
                    for (int index = 0; index < ids.Count; index++)
                    {
                        var id = ids[index];
                        token.ThrowIfCancellationRequested();
                        var value = ReadPointValue(id, out _);
                        values.Add(value);
                        progress?.Report(new BacnetPointProgress(value, index + 1, ids.Count));
                    }
                }
                return values;
            }, token);

        public Task<IReadOnlyList<BacnetPointValue>> ReadPointRangeAsync(
            string objectType,
            uint firstInstance,
            uint lastInstance,
            IProgress<BacnetPointProgress>? progress,
            CancellationToken token) =>
            Task.Run<IReadOnlyList<BacnetPointValue>>(() =>
            {
                EnsureConnected();
                if (firstInstance > lastInstance)
                    throw new ArgumentOutOfRangeException(nameof(firstInstance),
                        "Range From cannot exceed To.");
                // Widened to ulong so that a range such as 0 to uint.MaxValue counts as 4294967296
                // instead of wrapping to 0. 0 to 1999 (2000 instances) passes, and 0 to 2000 is
                // rejected.
                if ((ulong)lastInstance - firstInstance + 1 > 2000)
                    throw new ArgumentOutOfRangeException(nameof(lastInstance),
                        "A BACnet range is limited to 2,000 instances at a time.");
                var type = ParseAnyObjectType(objectType);
                int total = checked((int)(lastInstance - firstInstance + 1));
                var values = new List<BacnetPointValue>();
                for (int index = 0; index < total; index++)
                {
                    token.ThrowIfCancellationRequested();
                    var id = new BacnetObjectId(type, firstInstance + (uint)index);
                    var value = ReadPointValue(id, out bool responded);
                    // Only objects that gave a name or a present value are returned. Progress
                    // still advances for every instance, with a null value for silent ones.
                    if (responded)
                        values.Add(value);
                    progress?.Report(new BacnetPointProgress(responded ? value : null, index + 1, total));
                }
                return values;
            }, token);

        /// <summary>
        /// Reading BACnet array index 0 returns the array length, here the number of object list
        /// entries. More than 10000 is refused before that many requests are sent.
        /// </summary>
        private int ReadObjectListCount(BacnetObjectId device)
        {
            if (!client!.ReadPropertyRequest(
                    connectedAddress!,
                    device,
                    BacnetPropertyIds.PROP_OBJECT_LIST,
                    out var values,
                    arrayIndex: 0)
                || values.Count == 0)
                throw new IOException(
                    "The device did not return its BACnet Object List count.");
            uint count = Convert.ToUInt32(
                values[0].Value,
                CultureInfo.InvariantCulture);
            if (count > 10000)
                throw new IOException(
                    $"The device reported an unreasonable Object List size ({count:N0}).");
            return (int)count;
        }

        private BacnetObjectId? ReadObjectListEntry(
            BacnetObjectId device,
            uint index)
        {
            if (!client!.ReadPropertyRequest(
                    connectedAddress!,
                    device,
                    BacnetPropertyIds.PROP_OBJECT_LIST,
                    out var values,
                    arrayIndex: index)
                || values.Count == 0)
                return null;
            // Returns the first object identifier in the reply, or null when the reply holds none.
            return values
                .Select(value => value.Value)
                .OfType<BacnetObjectId>()
                .Cast<BacnetObjectId?>()
                .FirstOrDefault();
        }

        /// <summary>
        /// responded becomes true once any read gives data. On a first visit that means a name or a
        /// present value. On later visits, a usable cached name alone is enough.
        /// </summary>
        private BacnetPointValue ReadPointValue(BacnetObjectId objectId, out bool responded)
        {
            responded = false;
            string key = $"{(int)objectId.type}:{objectId.instance}";
            if (!cachedObjectNames.TryGetValue(key, out var name))
            {
                // A read that fails or comes back empty leaves the name empty, and an exception
                // caches "Name unavailable". Either way the name is not asked for again until the
                // next discovery.
                name = "";
                try
                {
                    if (client!.ReadPropertyRequest(
                            connectedAddress!,
                            objectId,
                            BacnetPropertyIds.PROP_OBJECT_NAME,
                            out var nameValues) && nameValues.Count > 0)
                    {
                        name = FormatValue(nameValues);
                        responded = true;
                    }
                }
                catch
                {
                    name = "Name unavailable";
                }
                cachedObjectNames[key] = name;
            }
            // A name left blank or unavailable by the first read is no reply on later scans.
            else if (name.Length > 0 && name != "Name unavailable")
            {
                responded = true;
            }
            // For the device object, the name itself is shown as the value. For every other
            // object, the present value is read.
            string property = objectId.type ==
                BacnetObjectTypes.OBJECT_DEVICE
                ? "object-name"
                : "present-value";
            string value = name;
            if (objectId.type !=
                BacnetObjectTypes.OBJECT_DEVICE)
            {
                try
                {
                    if (client!.ReadPropertyRequest(
                            connectedAddress!,
                            objectId,
                            BacnetPropertyIds
                                .PROP_PRESENT_VALUE,
                            out var values)
                        && values.Count > 0)
                    {
                        value = FormatValue(values);
                        responded = true;
                    }
                    else
                    {
                        value = "Not readable";
                    }
                }
                catch
                {
                    value = "Not readable";
                }
            }
            // The enum name is turned into the hyphenated lower-case form, for example
            // OBJECT_ANALOG_VALUE becomes "analog-value".
            return new BacnetPointValue
            {
                ObjectType = objectId.type
                    .ToString()
                    .Replace("OBJECT_", "")
                    .Replace('_', '-')
                    .ToLowerInvariant(),
                Instance = objectId.instance,
                Name = name,
                Value = value,
                Property = property
            };
        }

        /// <summary>
        /// Writes a single value with the client's default priority. A write without
        /// acknowledgement becomes an IOException naming label.
        /// </summary>
        private void Write(BacnetObjectId objectId, BacnetPropertyIds property, BacnetValue value, string label)
        {
            if (!client!.WritePropertyRequest(connectedAddress!, objectId, property, new[] { value }))
                throw new IOException("The card rejected or did not acknowledge " + label + ".");
        }

        private void Verify(BacnetObjectId objectId, BacnetPropertyIds property, string expected, string objectType, string label)
        {
            if (!client!.ReadPropertyRequest(connectedAddress!, objectId, property, out var values) || values.Count == 0)
                throw new IOException(label + " was written but could not be read back for verification.");
            // The property enum name is turned back into a name for ValuesMatch, for example
            // PROP_PRESENT_VALUE becomes PRESENT_VALUE. A proprietary ID such as 1001 has no enum
            // name, so its ToString gives "1001" and it falls through to the unsigned comparison.
            if (!ValuesMatch(property.ToString().Replace("PROP_", "", StringComparison.OrdinalIgnoreCase), expected, values, objectType))
                throw new IOException($"{label} read-back mismatch (expected '{expected}', received '{FormatValue(values)}').");
        }

        /// <summary>
        /// Checks are made in order: text properties by exact ordinal text, units by number, listed
        /// real properties within a tolerance, then any expected unsigned number, and finally plain
        /// text.
        /// </summary>
        private static bool ValuesMatch(string property, string expected, IList<BacnetValue> values, string objectType)
        {
            if (values.Count == 0)
                return false;
            string normalized = property.Trim().Replace('-', '_').Replace(' ', '_').ToLowerInvariant();
            string actual = FormatValue(values);
            if (normalized is "object_name" or "description" or "inactive_text" or "active_text" or "state_text")
                return actual.Equals(expected, StringComparison.Ordinal);
            if (normalized == "units")
            {
                // Names such as "degrees-celsius" go through UnitNumber first. An unknown unit
                // name or a value that cannot be converted counts as a mismatch.
                try { return Convert.ToUInt32(values[0].Value, CultureInfo.InvariantCulture) == UnitNumber(expected); }
                catch { return false; }
            }
            if (normalized is "present_value" or "relinquish_default" or "high_limit" or "low_limit" or "deadband"
                && double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out double requestedNumber)
                && double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out double actualNumber))
                return Math.Abs(requestedNumber - actualNumber) <= Math.Max(0.0001, Math.Abs(requestedNumber) * 0.00001);
            // An unsigned expected value is compared with the first returned value as a number, so
            // "1" matches an enumerated 1.
            if (uint.TryParse(expected, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint requested))
            {
                try { return Convert.ToUInt32(values[0].Value, CultureInfo.InvariantCulture) == requested; }
                catch { return false; }
            }
            return actual.Equals(expected, StringComparison.Ordinal);
        }

        /// <summary>
        /// "#1001" becomes the raw ID 1001. Names are upper-cased with hyphens and spaces turned
        /// into underscores, so "present-value", "Present Value" and "PROP_present_value" all give
        /// PROP_PRESENT_VALUE.
        /// </summary>
        private static BacnetPropertyIds ParseProperty(string name)
        {
            string value = name.Trim();
            if (value.StartsWith('#')
                && uint.TryParse(value[1..], out uint numeric))
                return (BacnetPropertyIds)numeric;
            string normalized = value.Replace('-', '_').Replace(' ', '_').ToUpperInvariant();
            if (normalized.StartsWith("PROP_", StringComparison.Ordinal))
                normalized = normalized[5..];
            if (!Enum.TryParse<BacnetPropertyIds>("PROP_" + normalized, out var property))
                throw new FormatException("Unsupported BACnet property '" + name + "'. Use a name such as present-value or a proprietary property such as #1001.");
            return property;
        }

        /// <summary>
        /// Chooses the BACnet value type from the property name and, for present-value and
        /// relinquish-default, from the object type. Properties it does not list throw
        /// FormatException.
        /// </summary>
        private static BacnetValue ConvertValue(string property, string value, string objectType)
        {
            // Hyphens and spaces become underscores, as in ParseProperty, so "present-value"
            // matches the underscore forms below.
            string normalized = property.Trim().Replace('-', '_').Replace(' ', '_').ToLowerInvariant();
            if (normalized is "object_name" or "description" or "inactive_text" or "active_text" or "state_text")
                return new BacnetValue(value);
            if (normalized == "units")
                return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, UnitNumber(value));
            // Analog values take a real. Every other object type writes these two properties as an
            // enumerated unsigned value.
            if (normalized is "present_value" or "relinquish_default")
            {
                if (objectType.Equals("analog-value", StringComparison.OrdinalIgnoreCase))
                    return new BacnetValue(float.Parse(value, CultureInfo.InvariantCulture));
                return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED,
                    uint.Parse(value, CultureInfo.InvariantCulture));
            }
            // Proprietary properties written as "#n" keep the '#' through normalisation and are
            // always written as unsigned values.
            if (normalized.StartsWith('#') || normalized is "number_of_states" or "notification_class"
                or "time_delay" or "alarm_value" or "notify_type")
                return new BacnetValue(uint.Parse(value, CultureInfo.InvariantCulture));
            if (normalized is "high_limit" or "low_limit" or "deadband")
                return new BacnetValue(float.Parse(value, CultureInfo.InvariantCulture));
            throw new FormatException("No value converter is available for '" + property + "'.");
        }

        /// <summary>
        /// A plain number is used directly as the unit ID. Only the names below are mapped, and any
        /// other name throws.
        /// </summary>
        private static uint UnitNumber(string value)
        {
            if (uint.TryParse(value, out uint numeric))
                return numeric;
            return value.Trim().ToLowerInvariant() switch
            {
                "no-units" => 95,
                "degrees-celsius" => 62,
                "degrees-fahrenheit" => 64,
                "percent" => 98,
                "percent-relative-humidity" => 29,
                "pascals" => 53,
                "kilopascals" => 54,
                "pounds-force-per-square-inch" => 56,
                "volts" => 5,
                "amperes" => 3,
                "watts" => 47,
                "days" => 70,
                "hours" => 71,
                "minutes" => 72,
                "seconds" => 73,
                _ => throw new FormatException("Unknown engineering unit '" + value + "'. Use its BACnet numeric unit ID.")
            };
        }

        /// <summary>
        /// One value is shown by itself, with null shown as empty. Several values are joined with
        /// commas, for example "1,0,1".
        /// </summary>
        private static string FormatValue(IList<BacnetValue> values)
            => values.Count == 1 ? values[0].Value?.ToString() ?? ""
                : string.Join(',', values.Select(x => x.Value?.ToString()));

        /// <summary>
        /// Returns the first value as uint. A missing reply throws with the numeric property ID in
        /// the message.
        /// </summary>
        private uint ReadUInt(BacnetObjectId objectId, BacnetPropertyIds property)
        {
            if (!client!.ReadPropertyRequest(connectedAddress!, objectId, property, out var values) || values.Count == 0)
                throw new IOException($"Could not read property {(uint)property}.");
            return Convert.ToUInt32(values[0].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Used for CSV and index rows. Only these four object types are accepted, written with
        /// hyphens or underscores in any letter case.
        /// </summary>
        private static BacnetObjectTypes ParseObjectType(string value) => value.Trim().Replace('_', '-').ToLowerInvariant() switch
        {
            "analog-value" => BacnetObjectTypes.OBJECT_ANALOG_VALUE,
            "binary-value" => BacnetObjectTypes.OBJECT_BINARY_VALUE,
            "multi-state-value" => BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE,
            "notification-class" => BacnetObjectTypes.OBJECT_NOTIFICATION_CLASS,
            _ => throw new FormatException("Unsupported object type '" + value + "'.")
        };

        /// <summary>
        /// Maps "analog-input" or "Analog Input" to OBJECT_ANALOG_INPUT, so any object type the
        /// library defines can be used by name.
        /// </summary>
        private static BacnetObjectTypes ParseAnyObjectType(string value)
        {
            if (!Enum.TryParse<BacnetObjectTypes>(
                    "OBJECT_" + value.Trim()
                        .Replace('-', '_')
                        .Replace(' ', '_')
                        .ToUpperInvariant(), out var type))
                throw new FormatException("Unsupported BACnet object type '" + value + "'.");
            return type;
        }

        /// <summary>
        /// Checked at the start of every device operation. client and connectedAddress are then
        /// used with the null-forgiving operator.
        /// </summary>
        private void EnsureConnected()
        {
            if (client is null || connectedAddress is null)
                throw new InvalidOperationException("Connect to a card first.");
        }

        private async Task DisposeClientAsync()
        {
            // After closing a serial transport, wait briefly so the COM port is
            // released before a new transport opens it.
            bool hadClient = client is not null;
            client?.Dispose();
            client = null;
            connectedAddress = null;
            // The devices table and the caches are left as they are. The next DiscoverAsync clears
            // them.
            firstDiscoveryReply = null;
            if (hadClient && options.Transport != "IP")
                await Task.Delay(400);
        }

        public async ValueTask DisposeAsync() => await DisposeClientAsync();
    }
}
