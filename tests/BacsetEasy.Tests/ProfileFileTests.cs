/*
 * Checks that ProfileFile.Save then Load gives back an equal SetupProfile, nested CardSettings
 * included. Also checks that Load rejects a file holding only null.
 */
namespace BacsetEasy.Tests;

public sealed class ProfileFileTests
{
    [Fact]
    public void SaveAndLoad_RoundTripsTheSetup_AndRejectsAnEmptyFile()
    {
        var path = Path.GetTempFileName();
        try
        {
            var profile = new SetupProfile("1", "192.168.0.5", "COM4", 38400, 100, "",
                new CardSettings(77001, 5, 127, 1, 38400, 207, 150, 60));
            ProfileFile.Save(path, profile);
            Assert.Equal(profile, ProfileFile.Load(path));

            // A file holding only null parses but yields no profile, and Load must throw
            // FormatException rather than return null.
            File.WriteAllText(path, "null");
            Assert.Throws<FormatException>(() => ProfileFile.Load(path));
        }
        finally
        {
            // The temporary file is removed even when an assertion fails.
            File.Delete(path);
        }
    }
}
