/*
 * Receives the remote desktop ActiveX control's event callbacks. It writes the notable ones to a
 * diagnostic log and forwards the connect, login, disconnect, fatal-error and logon-error
 * callbacks to optional delegates that the owner assigns. Each log line goes to the per-tile or
 * the global log depending on OwnerTileIndex, so the index should be set before the control starts
 * raising events. Two static tables turn numeric disconnect and logon codes into readable text for
 * those log lines. Requests from the control get fixed answers: close is refused and the server
 * public key is accepted.
 */
using System;
using System.Runtime.InteropServices;
using TavoliAsztalPro.Services;

namespace TavoliAsztalPro.Controls;

/// <summary>
/// Event sink: a MsTscAx dispinterface-en keresztül küldi vissza az
/// eseményeket (OnConnecting, OnConnected, OnDisconnected, OnLogonError,
/// OnFatalError stb.).
///
/// Az interfész minden metódusát megvalósítja, a fontosabb callback-eket naplózza.
/// Ha OwnerTileIndex >= 0, a napló a tile saját naplójába megy, egyébként
/// a globális naplóba.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
[ComDefaultInterface(typeof(IMsTscAxEvents))]
public class RdpEventSink : IMsTscAxEvents
{
    /// <summary>
    /// A tile sorszáma. Ha >= 0, a per-tile log fájlba kerül.
    /// </summary>
    public int OwnerTileIndex { get; set; } = -1;

    /// <summary>
    /// Routes a message by OwnerTileIndex. With index 2, "OnConnecting" goes to DiagLog.Tile(2,
    /// "sink: OnConnecting"). With the default -1, it goes to DiagLog.Write under the "sink"
    /// category.
    /// </summary>
    private void Log(string message)
    {
        if (OwnerTileIndex >= 0)
            DiagLog.Tile(OwnerTileIndex, $"sink: {message}");
        else
            DiagLog.Write("sink", message);
    }

    /// <summary>
    /// These are public delegate fields, not events, and any of them may be left null. Each is
    /// invoked with a null-conditional call after its log line, so the log entry is written before
    /// any handler runs.
    /// </summary>
    public Action<int>? Disconnected;
    public Action? Connected;
    public Action? LoginCompleted;
    public Action<int>? FatalError;
    public Action<int>? LogonError;

    public void OnConnecting()
    {
        Log("OnConnecting");
    }

    public void OnConnected()
    {
        Log("OnConnected (transport up)");
        Connected?.Invoke();
    }

    public void OnLoginComplete()
    {
        Log("OnLoginComplete (auth OK)");
        LoginCompleted?.Invoke();
    }

    public void OnDisconnected(int discReason)
    {
        // The reason is explained only for the log line; the raw code is passed unchanged to
        // Disconnected. For example, 264 logs "unable to connect to server (port/firewall)".
        Log($"OnDisconnected discReason={discReason} ({DisconnectReasonCodes.Explain(discReason)})");
        Disconnected?.Invoke(discReason);
    }

    /// <summary>
    /// The interface requires every member, so this and the other empty handlers ignore their
    /// notifications without logging anything.
    /// </summary>
    public void OnEnterFullScreenMode()
    {
    }

    public void OnLeaveFullScreenMode()
    {
    }

    public void OnChannelReceivedData(string chanName, string data)
    {
    }

    public void OnRequestGoFullScreen()
    {
    }

    public void OnRequestLeaveFullScreen()
    {
    }

    public void OnFatalError(int errorCode)
    {
        Log($"OnFatalError code={errorCode}");
        FatalError?.Invoke(errorCode);
    }

    public void OnWarning(int warningCode)
    {
        Log($"OnWarning code={warningCode}");
    }

    public void OnRemoteDesktopSizeChange(int width, int height)
    {
    }

    public void OnIdleTimeoutNotification()
    {
    }

    public void OnRequestContainerMinimize()
    {
    }

    public void OnConfirmClose(out bool allowClose)
    {
        Log("OnConfirmClose → false");
        // Returns false for every close request, whatever the connection state.
        allowClose = false;
    }

    public void OnReceivedTSPublicKey(string publicKey, out bool allow)
    {
        Log("OnReceivedTSPublicKey → allow=true");
        // Every server public key is accepted without inspecting it, and the key itself is not
        // logged.
        allow = true;
    }

    public void OnAutoReconnecting(int discReason, int attemptCount, out int continueReconnect)
    {
        Log($"OnAutoReconnecting disc={discReason} attempt={attemptCount}");
        // Sets 0 for every attempt, regardless of the reason or the attempt count.
        continueReconnect = 0;
    }

    public void OnAuthenticationWarningDisplayed()
    {
        Log("OnAuthenticationWarningDisplayed");
    }

    public void OnAuthenticationWarningDismissed()
    {
        Log("OnAuthenticationWarningDismissed");
    }

    public void OnRemoteProgramResult(string remoteProgram, int result, int isExecutable)
    {
    }

    public void OnRemoteProgramDisplayed(bool displayed, uint displayInformation)
    {
    }

    public void OnRemoteWindowDisplayed(bool displayed, IntPtr windowHandle, uint windowAttribute)
    {
    }

    public void OnLogonError(int lError)
    {
        // The explained text is logged and the raw code is forwarded. For example, -4 logs "Bad
        // password", while 5 falls back to "Logon error code 5".
        Log($"OnLogonError code={lError} ({LogonErrorCodes.Explain(lError)})");
        LogonError?.Invoke(lError);
    }

    public void OnFocusReleased(int iDirection)
    {
    }

    public void OnUserNameAcquired(string bstrUserName)
    {
        Log($"OnUserNameAcquired user='{bstrUserName}'");
    }

    public void OnMouseInputModeChanged(bool fMouseModeRelative)
    {
    }

    public void OnServiceMessageReceived(string serviceMessage)
    {
        Log($"OnServiceMessageReceived msg='{serviceMessage}'");
    }

    public void OnConnectionBarPullDown()
    {
    }

    public void OnNetworkStatusChanged(uint qualityLevel, int bandwidth, int roundTripTime)
    {
    }

    public void OnDevicesButtonPressed()
    {
    }

    public void OnAutoReconnected()
    {
        Log("OnAutoReconnected");
    }

    public void OnAutoReconnecting2(int discReason, bool networkAvailable, int attemptCount, int maxAttemptCount)
    {
        // Logs the attempt as a fraction of the maximum, for example "attempt=2/20". The
        // networkAvailable flag is not recorded.
        Log($"OnAutoReconnecting2 disc={discReason} attempt={attemptCount}/{maxAttemptCount}");
    }
}

public static class LogonErrorCodes
{
    /// <summary>
    /// Only the negative codes -2 through -6 have their own text. Every other value, including 0
    /// and -1, gets the generic message containing the number.
    /// </summary>
    public static string Explain(int code) => code switch
    {
        -2 => "Disconnect by server",
        -3 => "No credentials provided",
        -4 => "Bad password",
        -5 => "Smart card error",
        -6 => "Logon denied",
        _ => $"Logon error code {code}",
    };
}

/// <summary>
/// A Remote Desktop vezérlő által visszaadott disconnect reason kódok magyarázata.
/// </summary>
public static class DisconnectReasonCodes
{
    /// <summary>
    /// Codes outside the table fall back to "reason {code}", so 999 yields "reason 999". Some known
    /// codes, such as 260 and 1288, map to similar DNS-lookup texts but remain separate entries.
    /// </summary>
    public static string Explain(int code) => code switch
    {
        0   => "ismeretlen / sikeres",
        1   => "lokális megszakítás",
        2   => "remote user disconnected",
        3   => "remote server disconnect (server shutdown)",
        260 => "DNS lookup failed",
        262 => "out of memory",
        264 => "unable to connect to server (port/firewall)",
        516 => "Winsock — nem sikerült socket-et nyitni",
        518 => "out of memory (CredSSP)",
        519 => "SSL handshake failed (tanúsítvány)",
        520 => "Hiányzik a NLA hitelesítéshez kell credential",
        776 => "invalid IP address",
        1288 => "DNS lookup failed (extended)",
        1540 => "Resolve hostname failed",
        2056 => "License - certificate hiba",
        2308 => "idle timeout",
        2825 => "CredSSP not supported on server",
        3079 => "User account restriction",
        4360 => "User cancelled connection",
        _   => $"reason {code}",
    };
}
