using System.Diagnostics;
using System.IO.BACnet;
using CarelBacnetCard;

namespace BacsetEasy.Tests;

/// <summary>The MS/TP transport (transport 1) through BacnetCardConnection, over a socat pseudo-terminal pair that
/// stands for the RS-485 line: the computer's node on one end, the card stand-in's master node on the other.</summary>
public sealed class BacnetMstpTests
{
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(60);

    /// <summary>Runs the test with the two serial device paths of a fresh pseudo-terminal pair.</summary>
    private static async Task OnLineAsync(Func<string, string, Task> test)
    {
        string link = $"/tmp/mstp-test-{Environment.ProcessId}-{Guid.NewGuid():N}";
        using var socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={link}-a pty,raw,echo=0,link={link}-b"))!;
        try
        {
            for (var wait = 0; !(File.Exists(link + "-a") && File.Exists(link + "-b")); wait++)
            {
                Assert.True(wait < 50, "socat did not create the pseudo-terminal pair.");
                await Task.Delay(100);
            }
            await test(link + "-a", link + "-b").WaitAsync(Bound);
        }
        finally
        {
            socat.Kill();
            socat.WaitForExit();
            File.Delete(link + "-a");
            File.Delete(link + "-b");
        }
    }

    [Fact]
    public Task Finds_connects_to_and_reads_the_settings_of_the_card_on_the_line() => OnLineAsync(async (pc, cardPort) =>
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

    /// <summary>A pseudo-terminal passes bytes whatever rate either end is set to, so it cannot garble a card that
    /// runs at another rate the way an RS-485 line does. What the computer gets from such a card is what it gets
    /// here, where no card is on the line: no frame it can decode, so no reply to its Who-Is.</summary>
    [Fact]
    public Task Discovery_at_a_rate_where_nothing_answers_finds_nothing() => OnLineAsync(async (pc, _) =>
    {
        await using var connection = new BacnetCardConnection(
            new BacnetConnectionOptions("MSTP", "", pc, 19200, 4, DiscoveryAttempts: 1, ReplyWindowMilliseconds: 1000));

        Assert.Empty(await connection.DiscoverAsync(CancellationToken.None));
    });
}
