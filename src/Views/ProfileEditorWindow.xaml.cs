/*
 * Lets the user edit the shared AppSettings.Profiles collection in place, through a list on one
 * side and a form on the other. Selecting a profile loads its fields into the form, decrypting the
 * password with CredentialService. Switching away, adding, duplicating and saving first write the
 * form back into the previously selected profile, re-encrypting the password. Save persists the
 * whole settings object through ProfileService and closes with DialogResult true. Cancel closes
 * with false, but profile objects already written back stay changed in the caller's settings.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TavoliAsztalPro.Models;
using TavoliAsztalPro.Services;

namespace TavoliAsztalPro.Views;

/// <summary>
/// Kapcsolati profilok kezelése: lista, szerkesztő űrlap, hozzáadás/törlés/mentés.
/// </summary>
public partial class ProfileEditorWindow : Window
{
    /// <summary>
    /// The caller's instance; every add, delete and write-back changes its Profiles collection
    /// directly.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// The profile whose data the form currently shows; null when nothing is selected or right
    /// after a delete, so no form data is written into it.
    /// </summary>
    private ConnectionProfile? _current;
    /// <summary>
    /// True only while LoadFromProfile fills the controls; SelectionChanged skips the write-back
    /// while it is set.
    /// </summary>
    private bool _suppressEvents;

    public ProfileEditorWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        ProfilesList.ItemsSource = _settings.Profiles;
        // Selecting index 0 raises SelectionChanged with _current still null, so the first profile
        // is loaded without any write-back.
        if (_settings.Profiles.Count > 0) ProfilesList.SelectedIndex = 0;
    }

    private void ProfilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Az előzőleg kijelölt profil űrlapjának visszaírása.
        if (_current != null && !_suppressEvents)
            ApplyToProfile(_current);

        // The cast yields null when the selection is cleared, for example while RefreshList
        // rebinds; LoadFromProfile then resets and disables the form.
        _current = ProfilesList.SelectedItem as ConnectionProfile;
        LoadFromProfile(_current);
    }

    /// <summary>Profil adatainak betöltése a szerkesztő űrlapba.</summary>
    private void LoadFromProfile(ConnectionProfile? profile)
    {
        _suppressEvents = true;
        try
        {
            // With no profile the panel is disabled and filled with defaults; index 4 maps to
            // 32-bit colour in ApplyToProfile.
            EditorPanel.IsEnabled = profile != null;
            if (profile == null)
            {
                NameBox.Text = "";
                ServerBox.Text = "";
                PortBox.Text = "3389";
                UsernameBox.Text = "";
                DomainBox.Text = "";
                PasswordBox.Password = "";
                AutoConnectCheck.IsChecked = false;
                WidthBox.Text = "1920";
                HeightBox.Text = "1080";
                ColorDepthCombo.SelectedIndex = 4;
                ClipboardCheck.IsChecked = true;
                AudioCheck.IsChecked = false;
                DriveCheck.IsChecked = false;
                PrinterCheck.IsChecked = false;
                SmartCardCheck.IsChecked = false;
                DisableWallpaperCheck.IsChecked = true;
                DisableThemesCheck.IsChecked = true;
                DisableAnimationsCheck.IsChecked = true;
                DisableFullDragCheck.IsChecked = true;
                FontSmoothingCheck.IsChecked = true;
                DesktopCompositionCheck.IsChecked = false;
                return;
            }

            NameBox.Text = profile.Name;
            ServerBox.Text = profile.Server;
            PortBox.Text = profile.Port.ToString();
            UsernameBox.Text = profile.Username;
            DomainBox.Text = profile.Domain;
            // The stored ciphertext is decrypted for display; ApplyToProfile encrypts it again.
            PasswordBox.Password = CredentialService.Decrypt(profile.EncryptedPassword);
            AutoConnectCheck.IsChecked = profile.AutoConnect;
            WidthBox.Text = profile.DesktopWidth.ToString();
            HeightBox.Text = profile.DesktopHeight.ToString();
            // Maps bits per pixel to the combo index; an unlisted depth such as 12 shows as index
            // 2 (16-bit) and is saved back as 16.
            ColorDepthCombo.SelectedIndex = profile.ColorDepth switch
            {
                8 => 0, 15 => 1, 16 => 2, 24 => 3, 32 => 4, _ => 2
            };
            ClipboardCheck.IsChecked = profile.ClipboardRedirect;
            AudioCheck.IsChecked = profile.AudioRedirect;
            DriveCheck.IsChecked = profile.DriveRedirect;
            PrinterCheck.IsChecked = profile.PrinterRedirect;
            SmartCardCheck.IsChecked = profile.SmartCardRedirect;
            DisableWallpaperCheck.IsChecked = profile.DisableWallpaper;
            DisableThemesCheck.IsChecked = profile.DisableThemes;
            DisableAnimationsCheck.IsChecked = profile.DisableMenuAnimations;
            DisableFullDragCheck.IsChecked = profile.DisableFullWindowDrag;
            FontSmoothingCheck.IsChecked = profile.EnableFontSmoothing;
            DesktopCompositionCheck.IsChecked = profile.EnableDesktopComposition;
        }
        finally
        {
            // The finally block clears the flag even if Decrypt or a control assignment throws.
            _suppressEvents = false;
        }
    }

    /// <summary>Űrlap tartalmának visszaírása profilba (mentés előtt / váltáskor).</summary>
    private void ApplyToProfile(ConnectionProfile profile)
    {
        profile.Name = NameBox.Text.Trim();
        profile.Server = ServerBox.Text.Trim();
        // Invalid or non-positive input falls back to the default, so "abc", "0" or "-5" all store
        // 3389.
        profile.Port = int.TryParse(PortBox.Text, out int port) && port > 0 ? port : 3389;
        profile.Username = UsernameBox.Text.Trim();
        profile.Domain = DomainBox.Text.Trim();
        // Re-encrypted on every write-back, even when the password was not touched.
        profile.EncryptedPassword = CredentialService.Encrypt(PasswordBox.Password);
        profile.AutoConnect = AutoConnectCheck.IsChecked == true;
        // Same fallback as the port: 1920 and 1080 replace unparsable or non-positive sizes.
        profile.DesktopWidth = int.TryParse(WidthBox.Text, out int w) && w > 0 ? w : 1920;
        profile.DesktopHeight = int.TryParse(HeightBox.Text, out int h) && h > 0 ? h : 1080;
        // Inverse of the load mapping; an unselected combo (-1) stores 16.
        profile.ColorDepth = ColorDepthCombo.SelectedIndex switch
        {
            0 => 8, 1 => 15, 2 => 16, 3 => 24, 4 => 32, _ => 16
        };
        profile.ClipboardRedirect = ClipboardCheck.IsChecked == true;
        profile.AudioRedirect = AudioCheck.IsChecked == true;
        profile.DriveRedirect = DriveCheck.IsChecked == true;
        profile.PrinterRedirect = PrinterCheck.IsChecked == true;
        profile.SmartCardRedirect = SmartCardCheck.IsChecked == true;
        profile.DisableWallpaper = DisableWallpaperCheck.IsChecked == true;
        profile.DisableThemes = DisableThemesCheck.IsChecked == true;
        profile.DisableMenuAnimations = DisableAnimationsCheck.IsChecked == true;
        profile.DisableFullWindowDrag = DisableFullDragCheck.IsChecked == true;
        profile.EnableFontSmoothing = FontSmoothingCheck.IsChecked == true;
        profile.EnableDesktopComposition = DesktopCompositionCheck.IsChecked == true;
    }

    private void NewProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // The form is flushed first so unsaved edits to the current profile survive the selection
        // change below.
        if (_current != null) ApplyToProfile(_current);
        // The suffix is the count plus one: with 3 profiles the new one is named "Új profil 4".
        var p = new ConnectionProfile { Name = $"Új profil {_settings.Profiles.Count + 1}", Server = "192.168.1.100" };
        _settings.Profiles.Add(p);
        RefreshList();
        // This selection raises SelectionChanged, which writes the form back to the old profile
        // and loads the new one.
        ProfilesList.SelectedItem = p;
    }

    private void DuplicateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // The form is flushed so the copy includes edits not yet written back.
        ApplyToProfile(_current);
        var copy = new ConnectionProfile
        {
            Id = System.Guid.NewGuid(),
            Name = _current.Name + " (másolat)",
            Server = _current.Server,
            Port = _current.Port,
            Username = _current.Username,
            Domain = _current.Domain,
            EncryptedPassword = _current.EncryptedPassword,
            DesktopWidth = _current.DesktopWidth,
            DesktopHeight = _current.DesktopHeight,
            ColorDepth = _current.ColorDepth,
            AudioRedirect = _current.AudioRedirect,
            ClipboardRedirect = _current.ClipboardRedirect,
            DriveRedirect = _current.DriveRedirect,
            PrinterRedirect = _current.PrinterRedirect,
            SmartCardRedirect = _current.SmartCardRedirect,
            DisableWallpaper = _current.DisableWallpaper,
            DisableThemes = _current.DisableThemes,
            DisableMenuAnimations = _current.DisableMenuAnimations,
            DisableFullWindowDrag = _current.DisableFullWindowDrag,
            EnableFontSmoothing = _current.EnableFontSmoothing,
            EnableDesktopComposition = _current.EnableDesktopComposition,
            AutoConnect = _current.AutoConnect
        };
        _settings.Profiles.Add(copy);
        RefreshList();
        ProfilesList.SelectedItem = copy;
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        var res = MessageBox.Show(this, $"Biztosan törli a(z) „{_current.Display}” profilt?",
            "Megerősítés", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (res != MessageBoxResult.Yes) return;

        _settings.Profiles.Remove(_current);
        // _current is cleared before rebinding, so the SelectionChanged raised by RefreshList
        // cannot write the form into the removed profile.
        _current = null;
        RefreshList();
        // If the list is now empty, the form is reset and disabled explicitly.
        if (_settings.Profiles.Count > 0) ProfilesList.SelectedIndex = 0;
        else LoadFromProfile(null);
    }

    /// <summary>Lista frissítése a Profiles gyűjtemény alapján.</summary>
    private void RefreshList()
    {
        // Resetting ItemsSource makes the ListBox read the collection and item texts again. The
        // cleared and restored selection passes through SelectionChanged, so the form is written
        // back and reloaded.
        var sel = ProfilesList.SelectedItem;
        ProfilesList.ItemsSource = null;
        ProfilesList.ItemsSource = _settings.Profiles;
        // A removed item is no longer in the source, so restoring it leaves nothing selected.
        ProfilesList.SelectedItem = sel;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The form is flushed so the last edits are included in the save.
        if (_current != null) ApplyToProfile(_current);
        try
        {
            ProfileService.Save(_settings);
            DialogResult = true;
            Close();
        }
        catch (System.Exception ex)
        {
            // On failure the window stays open, and the in-memory edits are kept for another
            // attempt.
            MessageBox.Show(this, "Mentés sikertelen: " + ex.Message, "Hiba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the save is skipped; edits already applied to profile objects remain in _settings.
        DialogResult = false;
        Close();
    }
}
