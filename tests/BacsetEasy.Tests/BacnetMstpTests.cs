using System.IO.BACnet;
using CarelBacnetCard;

namespace BacsetEasy.Tests;

/// <summary>The MS/TP transport (transport 1) through BacnetCardConnection, over a socat pseudo-terminal pair that
/// stands for the RS-485 line: the computer's node on one end, the card stand-in's master node on the other.</summary>
public sealed class BacnetMstpTests
{
    [Fact]
    public Task Finds_connects_to_and_reads_the_settings_of_the_card_on_the_line() => SerialLine.RunAsync(async (pc, cardPort) =>
    {
        using var card = new CarelCard(SerialTransport.Mstp(cardPort, 38400, 5, 127, 1), 77005, 5, 38400, "1234", 4, 3, 2);
        card.Start();
        await using var connection = new BacnetCardConnection(new BacnetConnectionOptions("MSTP", "", pc, 38400, 4));

        var device = Assert.Single(await connection.DiscoverAsync(CancellationToken.None));
        await connection.ConnectAsync(device, CancellationToken.None);
        var settings = await connection.ReadSettingsAsync(CancellationToken.None);

        Assert.Equal((77005u, "5", "CAREL detected"), (device.DeviceInstance, device.Address, device.Status));
        Assert.Equal(new CardSettings(77005, 5, 127, 1, 38400, 4, 3, 2), settings);
    });

    [Fact]
    public Task A_warm_restart_after_an_address_change_moves_the_card_to_its_new_station_and_baud() => SerialLine.RunAsync(async (pc, cardPort) =>
    {
        using var card = new CarelCard(SerialTransport.Mstp(cardPort, 38400, 1, 127, 1), 77003, 1, 38400, "1234");
        card.Start();
        var changed = new CardSettings(77010, 5, 127, 1, 19200, 10, 10, 10);
        await using (var connection = new BacnetCardConnection(new BacnetConnectionOptions("MSTP", "", pc, 38400, 4)))
        {
            await connection.ConnectAsync(Assert.Single(await connection.DiscoverAsync(CancellationToken.None)), CancellationToken.None);
            Assert.Equal(new RestartAttempt(true, null!), await connection.ApplySettingsAndRestartAsync(changed, "1234", CancellationToken.None));
        }
        await using var reconnected = new BacnetCardConnection(new BacnetConnectionOptions("MSTP", "", pc, 19200, 4));

        var device = Assert.Single(await reconnected.DiscoverAsync(CancellationToken.None));
        await reconnected.ConnectAsync(device, CancellationToken.None);

        Assert.Equal((77010u, "5"), (device.DeviceInstance, device.Address));
        Assert.Equal(changed, await reconnected.ReadSettingsAsync(CancellationToken.None));
    });

    /// <summary>A pseudo-terminal passes bytes whatever rate either end is set to, so it cannot garble a card that
    /// runs at another rate the way an RS-485 line does. What the computer gets from such a card is what it gets
    /// here, where no card is on the line: no frame it can decode, so no reply to its Who-Is.</summary>
    [Fact]
    public Task Discovery_at_a_rate_where_nothing_answers_finds_nothing() => SerialLine.RunAsync(async (pc, _) =>
    {
        await using var connection = new BacnetCardConnection(
            new BacnetConnectionOptions("MSTP", "", pc, 19200, 4, DiscoveryAttempts: 1, ReplyWindowMilliseconds: 1000));

        Assert.Empty(await connection.DiscoverAsync(CancellationToken.None));
    });
}
