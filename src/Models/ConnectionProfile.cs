/*
 * Holds one remote desktop connection's settings as a mutable set of properties with preset
 * defaults. ProfileService writes and reads these profiles with Newtonsoft.Json as the Profiles
 * list of AppSettings, and the password is kept only in encrypted form.
 */
namespace TavoliAsztalPro.Models;

/// <summary>
/// Egy távoli asztali kapcsolat beállításai. Az alapértékek az üres szerkesztő űrlapéi
/// (ProfileEditorWindow.LoadFromProfile(null)).
/// </summary>
public class ConnectionProfile
{
    /// <summary>
    /// A new Guid is drawn on every construction, and Newtonsoft then overwrites it with the stored
    /// value, so a saved profile with no Id gets a different one on each load.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Server { get; set; } = "";
    /// <summary>
    /// 3389 is the standard RDP port.
    /// </summary>
    public int Port { get; set; } = 3389;
    public string Username { get; set; } = "";
    public string Domain { get; set; } = "";
    /// <summary>CredentialService.Encrypt kimenete; "" ha nincs jelszó.</summary>
    public string EncryptedPassword { get; set; } = "";
    public bool AutoConnect { get; set; }

    public int DesktopWidth { get; set; } = 1920;
    public int DesktopHeight { get; set; } = 1080;
    public int ColorDepth { get; set; } = 32;

    public bool AudioRedirect { get; set; }
    public bool ClipboardRedirect { get; set; } = true;
    public bool DriveRedirect { get; set; }
    public bool PrinterRedirect { get; set; }
    public bool SmartCardRedirect { get; set; }

    public bool DisableWallpaper { get; set; } = true;
    public bool DisableThemes { get; set; } = true;
    public bool DisableMenuAnimations { get; set; } = true;
    public bool DisableFullWindowDrag { get; set; } = true;
    public bool EnableFontSmoothing { get; set; } = true;
    public bool EnableDesktopComposition { get; set; }

    /// <summary>A listákban, a tile választójában és állapotsorában megjelenő név.</summary>
    public string Display => $"{Name} ({Server})";
}
