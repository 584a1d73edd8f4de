/*
 * Exercises three services against real files in the user profile: ProfileService's settings.json,
 * CredentialService's DPAPI round trip, and DiagLog's program and tile logs. Tests read the files
 * back from the same folders the services compute. Because of this, a settings.json left over from
 * another run makes the first test fail with a message.
 */
using System.IO;
using TavoliAsztalPro.Models;
using TavoliAsztalPro.Services;
using Xunit;

// The tests share the settings file and the log files of one temporary profile folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TavoliAsztalPro.Tests;

public class ServicesTests
{
    /// <summary>
    /// Builds the same logs path as DiagLog, so a read here sees what DiagLog appended.
    /// </summary>
    internal static string LogText(string fileName) => File.ReadAllText(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TavoliAsztalPro", "logs", fileName));

    [Fact]
    public void ProfileService_LoadsEmptySettingsWithoutFile_AndWhatWasSaved()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TavoliAsztalPro", "settings.json");
        // The README's test command gives every run a new, empty profile folder.
        Assert.False(File.Exists(file), "settings.json exists: run the tests with the README's command");
        Assert.Empty(ProfileService.Load().Profiles);

        var saved = new ConnectionProfile
        {
            Name = "Iroda", Server = "srv.example", Port = 3390, Username = "alice", Domain = "CORP",
            EncryptedPassword = CredentialService.Encrypt("titok"), AutoConnect = true,
            DesktopWidth = 1280, DesktopHeight = 720, ColorDepth = 16,
            AudioRedirect = true, ClipboardRedirect = false, DriveRedirect = true, PrinterRedirect = true,
            SmartCardRedirect = true, DisableWallpaper = false, DisableThemes = false,
            DisableMenuAnimations = false, DisableFullWindowDrag = false, EnableFontSmoothing = false,
            EnableDesktopComposition = true,
        };
        // Two profiles are saved to check that the list order survives the JSON round trip.
        ProfileService.Save(new AppSettings { Profiles = { saved, new ConnectionProfile { Name = "Másik" } } });

        var loaded = ProfileService.Load().Profiles;
        Assert.Equal(new[] { "Iroda", "Másik" }, loaded.Select(p => p.Name));
        // Every public property is compared, so any property that does not survive serialization
        // fails here. EncryptedPassword is compared as ciphertext.
        foreach (var property in typeof(ConnectionProfile).GetProperties())
            Assert.Equal(property.GetValue(saved), property.GetValue(loaded[0]));
    }

    [Fact]
    public void CredentialService_HidesThePassword_AndKeepsEmptyEmpty()
    {
        var encrypted = CredentialService.Encrypt("Jelszó123!");
        Assert.DoesNotContain("Jelszó123!", encrypted);
        // Decoding the Base64 shows that the DPAPI bytes themselves do not hold the password as
        // UTF-8.
        Assert.DoesNotContain("Jelszó123!", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encrypted)));
        Assert.Equal("Jelszó123!", CredentialService.Decrypt(encrypted));
        Assert.Equal("", CredentialService.Encrypt(""));
        Assert.Equal("", CredentialService.Decrypt(""));
    }

    [Fact]
    public void DiagLog_WritesTheProgramLog_AndEachTilesOwnLog()
    {
        var mark = Guid.NewGuid().ToString();
        DiagLog.Write("teszt", mark);
        // Index 0 is written to tile-01.log.
        DiagLog.Tile(0, mark);
        Assert.Contains($"[teszt] {mark}", LogText("app.log"));
        Assert.Contains(mark, LogText("tile-01.log"));
    }
}
