namespace TavoliAsztalPro.Models;

/// <summary>A settings.json tartalma (ProfileService).</summary>
public class AppSettings
{
    public List<ConnectionProfile> Profiles { get; set; } = new();
}
