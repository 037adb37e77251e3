using System.IO.BACnet;
using System.Text;
using CarelBacnetCard;

namespace BacsetEasy.Tests;

/// <summary>
/// xUnit gives every class in this collection the same BacnetCardFixture and runs the collection's
/// tests one at a time, so two tests never share the card at once.
/// </summary>
[CollectionDefinition("BACnet/IP")]
public sealed class BacnetIpCollection : ICollectionFixture<BacnetCardFixture>
{
}

/// <summary>One card stand-in on 127.0.0.2 (mapped counts 2 analog, 1 integer, 2 digital), found once by a local
/// broadcast Who-Is from 127.0.0.1 and connected.</summary>
public sealed class BacnetCardFixture : IAsyncLifetime
{
    /// <summary>
    /// Assertions expect this instance back from discovery, ReadSettingsAsync and the device entry
    /// of the object list.
    /// </summary>
    public const uint Instance = 77001;

    /// <summary>
    /// The initializer runs when the fixture is constructed, before InitializeAsync, so the card is
    /// already listening when the Who-Is goes out.
    /// </summary>
    public CarelCard Card { get; } = StartCard("127.0.0.2", Instance);

    /// <summary>
    /// No RouterIp is given, so discovery here depends on the local broadcast the summary describes
    /// and not on a directed Who-Is.
    /// </summary>
    public BacnetCardConnection Connection { get; } = new(new BacnetConnectionOptions("IP", "127.0.0.1", "", 38400, 0));

    public IReadOnlyList<DeviceInfo> Found { get; private set; } = [];

    /// <summary>
    /// The last three card arguments are the mapped counts, and ReadSettingsAsync expects them back
    /// as the last three CardSettings values; a zero instanceChangeDelay means a new Device
    /// Instance applies at once.
    /// </summary>
    public static CarelCard StartCard(string ip, uint instance, TimeSpan instanceChangeDelay = default)
    {
        // The card binds UDP 47808 on ip, which is why discovered addresses read as "ip:47808".
        var card = new CarelCard(new BacnetIpUdpProtocolTransport(47808, true, false, 1472, ip, BacnetMaxAdpu.MAX_APDU1476),
            instance, 1, 38400, "1234", 2, 1, 2) { InstanceChangeDelay = instanceChangeDelay };
        card.Start();
        return card;
    }

    public async Task InitializeAsync()
    {
        Found = await Connection.DiscoverAsync(CancellationToken.None);
        // Single throws unless exactly one device answered, so no card, or a second card still
        // answering on the broadcast, fails the whole collection.
        await Connection.ConnectAsync(Found.Single(), CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        // The connection is closed before its card is stopped.
        await Connection.DisposeAsync();
        Card.Dispose();
    }
}

[Collection("BACnet/IP")]
public sealed class BacnetCardConnectionTests(BacnetCardFixture fixture)
{
    /// <summary>
    /// Writes made through this connection stay on the shared card and are visible to later tests.
    /// </summary>
    private readonly BacnetCardConnection card = fixture.Connection;
    /// <summary>
    /// No handler is attached, so progress reports are dropped.
    /// </summary>
    private static readonly Progress<(int Done, int Total, string Message)> Progress = new();

    /// <summary>A second card on cardIp, found by a Who-Is sent to it as the router address and connected.</summary>
    private static async Task<(CarelCard Card, BacnetCardConnection Connection, IReadOnlyList<DeviceInfo> Found)> ConnectByRouterAsync(
        string cardIp, string localIp, uint instance, TimeSpan instanceChangeDelay = default)
    {
        var standIn = BacnetCardFixture.StartCard(cardIp, instance, instanceChangeDelay);
        // DiscoveryAttempts 1 limits the Who-Is to one try, so a card that does not answer yields
        // an empty list quickly.
        var connection = new BacnetCardConnection(new BacnetConnectionOptions("IP", localIp, "", 38400, 0, RouterIp: cardIp, DiscoveryAttempts: 1));
        var found = await connection.DiscoverAsync(CancellationToken.None);
        // A result that is not exactly one device is returned unconnected, so the caller can
        // assert on the list itself.
        if (found.Count == 1)
            await connection.ConnectAsync(found[0], CancellationToken.None);
        return (standIn, connection, found);
    }

    /// <summary>
    /// CsvIndexFile.Read takes a path, so the text goes through a temporary file that is deleted
    /// even when parsing throws.
    /// </summary>
    private static List<IndexRow> ReadCsv(string text)
    {
        string path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, text, Encoding.UTF8);
            return CsvIndexFile.Read(path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void DiscoverAsync_FindsTheCardByLocalBroadcast()
    {
        var found = Assert.Single(fixture.Found);
        Assert.Equal((BacnetCardFixture.Instance, "127.0.0.2:47808", "CAREL detected"), (found.DeviceInstance, found.Address, found.Status));
    }

    [Fact]
    public async Task DiscoverAsync_FindsTheCardThroughTheRouterIp()
    {
        // The card is on .3 and the connection on .4, so only the directed Who-Is to the router
        // address can find it.
        var (standIn, connection, found) = await ConnectByRouterAsync("127.0.0.3", "127.0.0.4", 77003);
        using (standIn)
        await using (connection)
            Assert.Equal([(77003u, "127.0.0.3:47808")], found.Select(x => (x.DeviceInstance, x.Address)));
    }

    [Fact]
    public async Task ConnectAsync_RefusesACardNotFoundByTheLastDiscovery()
    {
        // Instance 99 was not in the fixture's discovery result.
        await Assert.ThrowsAsync<InvalidOperationException>(() => card.ConnectAsync(new DeviceInfo { DeviceInstance = 99 }, CancellationToken.None));
    }

    [Fact]
    public async Task ReadSettingsAsync_ReadsTheDeviceObject()
    {
        // Expected values: instance 77001, station 1, max master 127, max info frames 1, baud
        // 38400, then the 2, 1, 2 counts set in StartCard.
        Assert.Equal(new CardSettings(BacnetCardFixture.Instance, 1, 127, 1, 38400, 2, 1, 2), await card.ReadSettingsAsync(CancellationToken.None));
    }

    [Fact]
    public async Task ApplySettingsAndRestartAsync_WritesEverySettingThroughTheInstanceChangeAndRestarts()
    {
        // The card answers to its new Device Instance only 1.5 s after the write, so the baud write is retried.
        var (standIn, connection, _) = await ConnectByRouterAsync("127.0.0.5", "127.0.0.6", 77005, TimeSpan.FromMilliseconds(1500));
        using (standIn)
        await using (connection)
        {
            // Every field differs from the card's start values, so the read-back proves each write
            // landed.
            var settings = new CardSettings(77006, 7, 64, 3, 76800, 3, 2, 4);
            var restart = await connection.ApplySettingsAndRestartAsync(settings, "1234", CancellationToken.None);
            Assert.True(restart.Accepted, restart.Error);
            Assert.Equal(settings, await connection.ReadSettingsAsync(CancellationToken.None));
            // The restart above succeeded with "1234"; the same call with "0000" must be refused
            // by the card.
            var refused = await Assert.ThrowsAsync<IOException>(() => connection.RestartDeviceAsync("0000", CancellationToken.None));
            Assert.Contains("PASSWORD_FAILURE", refused.Message);
        }
    }

    [Fact]
    public async Task UploadAsync_WritesAndVerifiesEveryRow()
    {
        // The second header line switches the columns for the binary-value rows that follow, and
        // binary-value 2's Active_Text "Reset" is read back below.
        var rows = ReadCsv("""
            Object_Type,Object_Instance,Object_Name,Description,Units
            analog-value,1,SupplyTemp,Supply air temperature,degrees-celsius
            analog-value,2,ReturnTemp,Return air temperature,degrees-celsius
            analog-value,1001,FanStep,Fan speed step,no-units
            Object_Type,Object_Instance,Object_Name,Description,Inactive_Text,Active_Text
            binary-value,1,UnitEnable,Unit enable command,Off,On
            binary-value,2,AlarmReset,Alarm reset,Idle,Reset
            """);
        // A property named in the hyphenated form that ParseProperty accepts converts like its underscore form.
        rows.Add(new IndexRow { ObjectInstance = 2, ObjectName = "ReturnTemp", Properties = { ["present-value"] = "19.5" } });
        await card.UploadAsync(rows, Progress, CancellationToken.None);
        // Six rows in all: five from the CSV plus the one added above.
        Assert.All(rows, row => Assert.Equal("Verified", row.Result));
        Assert.Equal("SupplyTemp", await card.ReadPropertyAsync("analog-value", 1, "object-name", CancellationToken.None));
        Assert.Equal("Reset", await card.ReadPropertyAsync("binary-value", 2, "active-text", CancellationToken.None));
    }

    [Fact]
    public async Task UploadAsync_StopsAtAReadBackMismatchAndMarksTheRowFailed()
    {
        // The card keeps names in ASCII, so the accented name reads back changed.
        var rows = ReadCsv("""
            Object_Type,Object_Instance,Object_Name,Description
            analog-value,1001,FanStep,Fan speed step
            analog-value,2,Température,Return air temperature
            binary-value,2,AlarmReset,Alarm reset
            """);
        // The accented name fails verification on the second row, so the third row is never
        // written.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => card.UploadAsync(rows, Progress, CancellationToken.None));
        Assert.Contains("read-back mismatch", error.Message);
        Assert.Equal(["Verified", "Failed", "Pending"], rows.Select(x => x.Result));
    }

    [Fact]
    public async Task BackupAsync_SavesTheCardsValues()
    {
        // The card's description and the row's imported text differ, so the assertions show which
        // source each side came from.
        await card.WritePropertyAsync("analog-value", 2, "description", "Text", "Return air (card)", CancellationToken.None);
        var rows = new List<IndexRow> { new() { ObjectInstance = 2, ObjectName = "Imported", Properties = { ["Description"] = "Imported text" } } };
        string path = Path.GetTempFileName();
        try
        {
            await card.BackupAsync(rows, path, Progress, CancellationToken.None);
            // The saved file takes the card's text, although the row names no object type.
            Assert.Equal("Return air (card)", Assert.Single(CsvIndexFile.Read(path)).Description);
            // The row in memory keeps its imported text; only the file gets the card's value.
            Assert.Equal("Imported text", rows[0].Description);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task ReviewNamesAsync_MarksMatchingAndChangedRows()
    {
        // This write sets the card's name to match the first row whatever earlier tests wrote; the
        // second row's name "Renamed" is never written.
        await card.WritePropertyAsync("binary-value", 1, "object-name", "Text", "UnitEnable", CancellationToken.None);
        var rows = new List<IndexRow>
        {
            new() { ObjectType = "binary-value", ObjectInstance = 1, ObjectName = "UnitEnable", Properties = { ["Object_Name"] = "UnitEnable" } },
            new() { ObjectType = "binary-value", ObjectInstance = 2, ObjectName = "Renamed", Properties = { ["Object_Name"] = "Renamed" } }
        };
        await card.ReviewNamesAsync(rows, Progress, CancellationToken.None);
        Assert.Equal(["Already matches", "Change pending"], rows.Select(x => x.Result));
    }

    [Fact]
    public async Task ReadIndexesAsync_ReadsEveryMappedPoint()
    {
        // This write fixes the name checked at rows[2] whatever earlier tests left.
        await card.WritePropertyAsync("analog-value", 1001, "object-name", "Text", "FanStep", CancellationToken.None);
        var rows = await card.ReadIndexesAsync(Progress, CancellationToken.None);
        // The expected order is the two analog points, then integer 1 at analog-value 1001, then
        // the two digital points.
        Assert.Equal(["analog-value:1", "analog-value:2", "analog-value:1001", "binary-value:1", "binary-value:2"],
            rows.Select(x => $"{x.ObjectType}:{x.ObjectInstance}"));
        Assert.All(rows, row => Assert.Equal("Read", row.Result));
        Assert.Equal("FanStep", rows[2].ObjectName);
    }

    [Fact]
    public async Task ReadIndexMetadataAsync_ReadsNameAndDescription()
    {
        await card.WritePropertyAsync("analog-value", 1, "description", "Text", "Supply air (card)", CancellationToken.None);
        var rows = new List<IndexRow> { new() { ObjectInstance = 1, ObjectName = "Imported" } };
        await card.ReadIndexMetadataAsync(rows, Progress, CancellationToken.None);
        Assert.Equal(("Read", "Supply air (card)"), (rows[0].Result, rows[0].CurrentDescription));
    }

    [Fact]
    public async Task DiscoverPointsAsync_ReadsEveryObjectInTheObjectList()
    {
        var points = await card.DiscoverPointsAsync(null, CancellationToken.None);
        // The object list holds the device and the five mapped points, plus a multi-state-value
        // 1001 that ReadIndexesAsync does not return.
        Assert.Equal(["device:77001", "analog-value:1", "analog-value:2", "analog-value:1001", "binary-value:1", "binary-value:2", "multi-state-value:1001"],
            points.Select(x => $"{x.ObjectType}:{x.Instance}"));
    }

    [Fact]
    public async Task ReadPointRangeAsync_ReturnsOnlyObjectsThatExist()
    {
        await card.WritePropertyAsync("binary-value", 2, "present-value", "Enumerated", "1", CancellationToken.None);
        // The range asks for four instances, but the card maps only two digital points, so 3 and 4
        // are left out.
        var points = await card.ReadPointRangeAsync("binary-value", 1, 4, null, CancellationToken.None);
        Assert.Equal([(1u, "0"), (2u, "1")], points.Select(x => (x.Instance, x.Value)));
    }

    [Fact]
    public async Task ReadPointRangeAsync_LeavesOutAnObjectWhoseNameWentUnansweredInAnEarlierScan()
    {
        var (standIn, connection, _) = await ConnectByRouterAsync("127.0.0.9", "127.0.0.10", 77009);
        await using (connection)
        {
            // The card stops before the first scan, so that scan of binary-value 3 gets no reply
            // at all.
            standIn.Dispose();
            Assert.Empty(await connection.ReadPointRangeAsync("binary-value", 3, 3, null, CancellationToken.None));
            using var restarted = BacnetCardFixture.StartCard("127.0.0.9", 77009);
            // With a card answering again at the same address and instance, the second scan of the
            // same object still comes back empty.
            Assert.Empty(await connection.ReadPointRangeAsync("binary-value", 3, 3, null, CancellationToken.None));
        }
    }

    [Fact]
    public async Task WriteAndReadPropertyAsync_ReachAnyPropertyAndReportTheCardsError()
    {
        // The returned string is the value as the card reports it after the write.
        Assert.Equal("21.5", await card.WritePropertyAsync("analog-value", 1, "present-value", "Real", "21.5", CancellationToken.None));
        Assert.Equal("77", await card.ReadPropertyAsync("device", BacnetCardFixture.Instance, "vendor-identifier", CancellationToken.None));
        // A text value written to a Real present-value is refused, and the card's BACnet error
        // code shows up in the exception message.
        var error = await Assert.ThrowsAsync<IOException>(() => card.WritePropertyAsync("analog-value", 1, "present-value", "Text", "warm", CancellationToken.None));
        Assert.Contains("ERROR_CODE_INVALID_DATA_TYPE", error.Message);
    }

    [Fact]
    public async Task TestHealthAsync_CountsFiveReplies()
    {
        var health = await card.TestHealthAsync(CancellationToken.None);
        // Five reads must all get a reply for a summary that begins with "Healthy".
        Assert.Equal(5, health.SuccessfulReads);
        Assert.StartsWith("Healthy", health.Summary);
    }

    [Fact]
    public async Task TestHealthAsync_ThrowsWhenTheCardStopsAnswering()
    {
        var (standIn, connection, _) = await ConnectByRouterAsync("127.0.0.7", "127.0.0.8", 77007);
        await using (connection)
        {
            // With the card stopped, health reads get no reply, and TestHealthAsync must throw
            // instead of returning a poor summary.
            standIn.Dispose();
            await Assert.ThrowsAsync<IOException>(() => connection.TestHealthAsync(CancellationToken.None));
        }
    }
}
