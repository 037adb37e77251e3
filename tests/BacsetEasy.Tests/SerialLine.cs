using System.Diagnostics;

namespace BacsetEasy.Tests;

/// <summary>A socat pseudo-terminal pair that stands for the serial line (RS-485 or RTU) between the computer and
/// the device stand-in.</summary>
internal static class SerialLine
{
    /// <summary>Runs the test with the two device paths of a fresh pair, within a minute.</summary>
    public static async Task RunAsync(Func<string, string, Task> test)
    {
        string link = Path.Combine(Path.GetTempPath(), $"line-test-{Environment.ProcessId}-{Guid.NewGuid():N}");
        using var socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={link}-a pty,raw,echo=0,link={link}-b"))!;
        try
        {
            for (var wait = 0; !(File.Exists(link + "-a") && File.Exists(link + "-b")); wait++)
            {
                Assert.True(wait < 50, "socat did not create the pseudo-terminal pair.");
                await Task.Delay(100);
            }
            await test(link + "-a", link + "-b").WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            socat.Kill();
            socat.WaitForExit();
            File.Delete(link + "-a");
            File.Delete(link + "-b");
        }
    }
}
