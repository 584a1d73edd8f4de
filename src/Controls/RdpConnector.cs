namespace TavoliAsztalPro.Controls;

/// <summary>
/// Kapcsolat-konfiguráló helper statikus osztály — a configure-logika
/// egy helyen van, hogy ne legyen ismétlés.
/// </summary>
public static class RdpConnector
{
    private const int TS_PERF_DISABLE_WALLPAPER = 0x00000001;
    private const int TS_PERF_DISABLE_FULLWINDOWDRAG = 0x00000002;
    private const int TS_PERF_DISABLE_MENUANIMATIONS = 0x00000004;
    private const int TS_PERF_DISABLE_THEMING = 0x00000008;
    private const int TS_PERF_ENABLE_FONT_SMOOTHING = 0x00000080;
    private const int TS_PERF_ENABLE_DESKTOP_COMPOSITION = 0x00000100;

    /// <summary>
    /// Konfigurálja az RDP control-t a profil alapján. Az ActiveX
    /// settings-szerű property-kat kell beállítani kapcsolódás előtt.
    ///
    /// Debuggable bool-ok: SmartSizing, EnableCredSspSupport, GrabFocusOnConnect.
    /// COM-specifikus enum-ok (AuthenticationLevel, AudioRedirectionMode) int-ként.
    /// </summary>
    public static void Configure(RdpClientHost host, Models.ConnectionProfile profile)
    {
        // Configure needs the ActiveX control already attached, because every property below is
        // set on host.Client.
        if (!host.IsAttached)
            throw new InvalidOperationException(
                "Az RDP control nincs még inicializálva.");

        // Late binding through dynamic means a member the installed client lacks fails only at
        // runtime, which is why most optional settings below sit in their own try/catch.
        dynamic c = host.Client;

        // === ALAP
        c.Server = profile.Server;
        // The default port 3389 and any non-positive port leave RDPPort untouched, so the client
        // keeps its own default.
        if (profile.Port > 0 && profile.Port != 3389)
        {
            try { c.AdvancedSettings.RDPPort = profile.Port; } catch { /* legacy */ }
        }

        // With Domain "CORP" and Username "alice" this yields "CORP\alice"; an empty or null
        // domain passes the bare username through.
        string fullUser = string.IsNullOrEmpty(profile.Domain)
            ? profile.Username
            : $"{profile.Domain}\\{profile.Username}";
        c.UserName = fullUser;

        string plainPassword = Services.CredentialService.Decrypt(profile.EncryptedPassword);
        Services.DiagLog.Write("connector",
            $"Configure server={profile.Server}:{profile.Port} user='{fullUser}' pwdLen={plainPassword.Length} desktop={profile.DesktopWidth}x{profile.DesktopHeight}@{profile.ColorDepth}");
        // An empty password skips both the credential store and ClearTextPassword, so the client
        // can prompt for it itself.
        if (!string.IsNullOrEmpty(plainPassword))
        {
            // credman store kapcsolati start
            try { var stored = Services.WindowsCredentialService.StoreRdpCredential(profile.Server, profile.Port, fullUser, plainPassword); Services.DiagLog.Write("connector", "CredManager Store → " + (stored ? "OK" : "FAIL")); }
            catch (Exception ex) { Services.DiagLog.Write("connector", "CredManager EXCEPTION: " + ex.Message); }
            // ClearTextPassword a connect-előtt
            try { c.AdvancedSettings.ClearTextPassword = plainPassword; }
            catch { /* fallback driver bypass */ }
        }

        // === DESKTOP
        c.DesktopWidth = profile.DesktopWidth;
        c.DesktopHeight = profile.DesktopHeight;
        c.ColorDepth = profile.ColorDepth;

        // === PERFORMANCE flags (advanced settings 4 / 5)
        int perf = 0;
        // The flags are single bits OR-ed together; wallpaper plus theming off gives 0x1 | 0x8 =
        // 0x9, and all options false leaves 0.
        if (profile.DisableWallpaper) perf |= TS_PERF_DISABLE_WALLPAPER;
        if (profile.DisableFullWindowDrag) perf |= TS_PERF_DISABLE_FULLWINDOWDRAG;
        if (profile.DisableMenuAnimations) perf |= TS_PERF_DISABLE_MENUANIMATIONS;
        if (profile.DisableThemes) perf |= TS_PERF_DISABLE_THEMING;
        if (profile.EnableFontSmoothing) perf |= TS_PERF_ENABLE_FONT_SMOOTHING;
        if (profile.EnableDesktopComposition) perf |= TS_PERF_ENABLE_DESKTOP_COMPOSITION;

        // The newer settings interface is tried first, and AdvancedSettings4 only when that
        // throws, so a client exposing either one still gets the flags.
        try { c.AdvancedSettings5.PerformanceFlags = perf; }
        catch
        {
            try { c.AdvancedSettings4.PerformanceFlags = perf; } catch { /* legacy */ }
        }

        // === AUDIO
        try
        {
            // The profile's bool is mapped to the COM enum's int values, 0 when audio redirection
            // is on and 2 when it is off.
            c.SecuredSettings2.AudioRedirectionMode = profile.AudioRedirect ? 0 : 2;
        }
        catch { /* nem minden kliens támogatja */ }

        // === LOCAL RESOURCES (async-csatornák)
        try { c.AdvancedSettings5.RedirectClipboard = profile.ClipboardRedirect; } catch { }
        try { c.AdvancedSettings5.RedirectDrives = profile.DriveRedirect; } catch { }
        try { c.AdvancedSettings5.RedirectPrinters = profile.PrinterRedirect; } catch { }
        try { c.AdvancedSettings5.RedirectSmartCards = profile.SmartCardRedirect; } catch { }

        // === RESIZE / sizing
        try { c.AdvancedSettings5.SmartSizing = true; } catch { }

        // === SECURITY
        try { c.AdvancedSettings7.EnableCredSspSupport = true; } catch { 
            try { c.AdvancedSettings5.EnableCredSspSupport = true; } catch { }
        }
        try { c.AdvancedSettings5.AuthenticationLevel = 2; }  // 2 = figyelmeztetés, ha a szerver hitelesítése sikertelen
        catch { }

        // === FOCUS
        try { c.AdvancedSettings5.GrabFocusOnConnect = false; }  // ablak nem veszi el a fókuszt
        catch { }

        Services.DiagLog.Write("connector", "Configure DONE");
    }

    /// <summary>
    /// Konfigurálja, utána meghívja a kapcsolódást. Az Connect() metódus
    /// AZONNAL visszatér — a sikeresség/sikertelenség ezután az
    /// OnConnected / OnDisconnected events-en jön.
    /// </summary>
    public static void Connect(RdpClientHost host, Models.ConnectionProfile profile)
    {
        // Diag log a teljes profil-idő konfigurációjáról (password mezők kimaradnak)
        Configure(host, profile);
        try
        {
            Services.DiagLog.Write("connector", $"Connect() → invoking COM Connect on {profile.Server}:{profile.Port}");
            // The COM call returns at once; the connection outcome arrives later through the
            // OnConnected and OnDisconnected events.
            host.Client.Connect();
            Services.DiagLog.Write("connector", "Connect() COM call returned (async — events follow)");
        }
        catch (Exception ex)
        {
            Services.DiagLog.Write("connector", $"Connect() THROW: {ex.GetType().Name}: {ex.Message}");
            // The original exception is kept as the inner exception, so the COM error stays
            // available to callers.
            throw new InvalidOperationException(
                $"Nem sikerült csatlakozni a {profile.Server} szerverhez: {ex.Message}",
                ex);
        }
    }

    public static void Disconnect(RdpClientHost host)
    {
        // Calling Disconnect on a host that was never attached does nothing.
        if (!host.IsAttached) return;
        try
        {
            // A connection state of 0 skips the COM Disconnect call, and any COM failure here is
            // swallowed.
            if (host.SafeConnectionState != 0)
                host.Client.Disconnect();
        }
        catch { /* COM best-effort */ }
    }
}
