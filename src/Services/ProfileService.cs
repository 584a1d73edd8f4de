using System.IO;
using Newtonsoft.Json;
using TavoliAsztalPro.Models;

namespace TavoliAsztalPro.Services;

/// <summary>A beállítások (profilok) mentése és betöltése: %APPDATA%\TavoliAsztalPro\settings.json.</summary>
public static class ProfileService
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TavoliAsztalPro", "settings.json");

    /// <summary>A mentett beállítások, vagy üres beállítások, ha még nincs fájl.</summary>
    public static AppSettings Load()
    {
        if (!File.Exists(SettingsPath)) return new AppSettings();
        return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
    }

    /// <summary>Hiba esetén kivételt dob; a szerkesztő ezt „Mentés sikertelen” üzenetként mutatja.</summary>
    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
    }
}
