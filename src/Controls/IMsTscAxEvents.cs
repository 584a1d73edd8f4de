/*
 * Declares, for COM interop, the dispatch-only event interface of the Remote Desktop ActiveX
 * client, so that a managed class can receive its notifications. Because the interface is
 * IDispatch-only, each call reaches its method through the member's DispId, not through its
 * position. Arguments arrive as plain integers, strings and handles. The out parameters carry the
 * handler's answer back to the control.
 */
using System;
using System.Runtime.InteropServices;

namespace TavoliAsztalPro.Controls;

/// <summary>
/// A Remote Desktop ActiveX esemény-dispinterfésze (MSTSCLIB IMsTscAxEvents). Az RdpEventSink
/// valósítja meg, az RdpClientHost ezzel az IID-vel köti a kliens connection pointjára.
/// </summary>
[ComImport]
[Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IMsTscAxEvents
{
    /// <summary>
    /// Calls come through IDispatch::Invoke by DispId, so member order does not affect dispatch.
    /// Changing an id would send that event to a different method.
    /// </summary>
    [DispId(1)] void OnConnecting();
    [DispId(2)] void OnConnected();
    [DispId(3)] void OnLoginComplete();
    [DispId(4)] void OnDisconnected(int discReason);
    [DispId(5)] void OnEnterFullScreenMode();
    [DispId(6)] void OnLeaveFullScreenMode();
    [DispId(7)] void OnChannelReceivedData(string chanName, string data);
    [DispId(8)] void OnRequestGoFullScreen();
    [DispId(9)] void OnRequestLeaveFullScreen();
    [DispId(10)] void OnFatalError(int errorCode);
    [DispId(11)] void OnWarning(int warningCode);
    [DispId(12)] void OnRemoteDesktopSizeChange(int width, int height);
    [DispId(13)] void OnIdleTimeoutNotification();
    [DispId(14)] void OnRequestContainerMinimize();
    /// <summary>
    /// Out parameters are the handler's reply: whatever it writes to allowClose, allow or
    /// continueReconnect is returned to the control.
    /// </summary>
    [DispId(15)] void OnConfirmClose(out bool allowClose);
    [DispId(16)] void OnReceivedTSPublicKey(string publicKey, out bool allow);
    [DispId(17)] void OnAutoReconnecting(int discReason, int attemptCount, out int continueReconnect);
    [DispId(18)] void OnAuthenticationWarningDisplayed();
    [DispId(19)] void OnAuthenticationWarningDismissed();
    [DispId(20)] void OnRemoteProgramResult(string remoteProgram, int result, int isExecutable);
    [DispId(21)] void OnRemoteProgramDisplayed(bool displayed, uint displayInformation);
    [DispId(22)] void OnLogonError(int lError);
    [DispId(23)] void OnFocusReleased(int iDirection);
    [DispId(24)] void OnUserNameAcquired(string bstrUserName);
    [DispId(26)] void OnMouseInputModeChanged(bool fMouseModeRelative);
    [DispId(28)] void OnServiceMessageReceived(string serviceMessage);
    [DispId(29)] void OnRemoteWindowDisplayed(bool displayed, IntPtr windowHandle, uint windowAttribute);
    [DispId(30)] void OnConnectionBarPullDown();
    [DispId(32)] void OnNetworkStatusChanged(uint qualityLevel, int bandwidth, int roundTripTime);
    [DispId(33)] void OnAutoReconnected();
    [DispId(34)] void OnAutoReconnecting2(int discReason, bool networkAvailable, int attemptCount, int maxAttemptCount);
    [DispId(35)] void OnDevicesButtonPressed();
}
