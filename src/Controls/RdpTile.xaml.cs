/*
 * Hosts one remote-desktop session inside a WPF tile. The user picks a profile from the selector,
 * and Connect lazily builds a WindowsFormsHost with a WinForms panel and an RdpClientHost, then
 * defers the client's connect call until the dispatcher is idle. A 300 ms dispatcher timer polls
 * the client's connection state (0 disconnected, 1 connected, 2 connecting) and drives the
 * buttons, colours and status line. A fall back to 0 during an attempt counts as a failure: the
 * tile shows the cached disconnect and logon codes and tears the host down to the splash overlay.
 * In manual layout mode the header drags the tile on its parent Canvas and a thumb resizes it,
 * with events telling the owner when a move or resize ends.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WinFormsDockStyle = System.Windows.Forms.DockStyle;
using WinFormsPanel = System.Windows.Forms.Panel;
using TavoliAsztalPro.Models;
using TavoliAsztalPro.Services;

namespace TavoliAsztalPro.Controls
{
    public partial class RdpTile : UserControl
    {
        /// <summary>
        /// Null until EnsureRdpControl succeeds and again after DisposeRdp, which is why every
        /// public action and the poll tick check it first.
        /// </summary>
        private RdpClientHost? _rdp;
        /// <summary>
        /// Set when the deferred connect call throws; the next Connect disposes and recreates the
        /// control before trying again, then clears the flag.
        /// </summary>
        private bool _rdpIsCorrupt;
        private WinFormsPanel? _hostPanel;
        private WindowsFormsHost? _hostContainer;
        /// <summary>
        /// Started in OnLoaded and stopped in OnUnloaded, so polling only runs while the tile is
        /// loaded.
        /// </summary>
        private readonly DispatcherTimer _stateTimer;
        /// <summary>
        /// True once an attempt is under way, set just before the client's Connect call or when
        /// polling sees state 2; state 0 while it is true is read as a failed attempt.
        /// </summary>
        private bool _wasConnecting;
        /// <summary>
        /// Time of the latest Connect request; cleared when the attempt ends in state 0 or 1, which
        /// disarms the timeout watchdog.
        /// </summary>
        private DateTime? _connectStartedUtc;
        /// <summary>
        /// Makes the timeout status appear once per attempt instead of on every tick after 30
        /// seconds.
        /// </summary>
        private bool _timeoutReported;
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

        // Manual canvas layout state
        private bool _isManualLayout;
        private bool _isDragging;
        private Point _dragStartMouse;
        private double _dragStartLeft;
        private double _dragStartTop;
        /// <summary>
        /// Lower bounds used only by the resize thumb; dragging clamps just the top-left corner to
        /// zero.
        /// </summary>
        private const double MinTileWidth = 200;
        private const double MinTileHeight = 150;

        public ConnectionProfile? CurrentProfile { get; private set; }

        private int _tileIndex;
        /// <summary>
        /// Codes from the client's Disconnected and LogonError events, with zero meaning none was
        /// seen; Connect and ShowDisconnectReason reset both.
        /// </summary>
        private int _lastEventDisconnectReason;
        private int _lastEventLogonError;

        public int TileIndex
        {
            get => _tileIndex;
            set
            {
                _tileIndex = value;
                // Shown one-based with two digits, e.g. index 0 shows 01 and index 11 shows 12.
                // The value is also handed to the client's events, but only when the control is
                // created.
                TileLabel.Text = (value + 1).ToString("D2");
            }
        }

        /// <summary>
        /// Enables/disables manual drag+resize layout mode. In layout mode, the header
        /// becomes draggable and a resize thumb appears in the bottom-right corner.
        /// </summary>
        public bool IsManualLayout
        {
            get => _isManualLayout;
            set
            {
                _isManualLayout = value;
                ResizeThumb.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                DragHint.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                HeaderBorder.Cursor = value ? Cursors.SizeAll : Cursors.Arrow;
            }
        }

        public event EventHandler? FullscreenRequested;
        public event EventHandler<ConnectionProfile?>? ProfileChanged;
        public event EventHandler? PositionChangedByUser;
        public event EventHandler? SizeChangedByUser;
        public event EventHandler? Activated;  // raised when the header is clicked or the tile is resized

        public RdpTile()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            // With a 300 ms interval, state changes and the 30-second timeout reach the UI within
            // about a third of a second.
            _stateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _stateTimer.Tick += StateTimer_Tick;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _stateTimer.Start();
        }

        // ── Lazy Connect flow ─────────────────────────────────────────────────
        // The WinForms host and the ActiveX are only created on the first Connect()
        // and torn down again after a failed connection.

        private void EnsureHostAndRdp()
        {
            // The host is created only once. The WindowsFormsHost is what marks the host as
            // existing, so DestroyHostAndRdp must clear it for the next Connect to rebuild the
            // host. An existing host may have lost its control (OnUnloaded disposes it), so the
            // control is recreated in it.
            if (_hostContainer != null) { EnsureRdpControl(); return; }

            // The container goes into RdpArea first and gets the docked panel as its child;
            // EnsureRdpControl then places the client inside that panel.
            _hostContainer = new WindowsFormsHost { Background = Brushes.Black };
            RdpArea.Children.Add(_hostContainer);

            _hostPanel = new WinFormsPanel
            {
                Dock = WinFormsDockStyle.Fill,
                BackColor = System.Drawing.Color.Black
            };
            _hostContainer.Child = _hostPanel;

            EnsureRdpControl();
        }

        /// <summary>
        /// Tears down in reverse order of creation: client out of the panel and disposed, then the
        /// panel, then the container out of RdpArea. Each step swallows its own exception so the
        /// rest still run. Unlike DisposeRdp it does not ask the client to disconnect first.
        /// </summary>
        private void DestroyHostAndRdp()
        {
            if (_rdp != null)
            {
                try { _hostPanel?.Controls.Remove(_rdp); } catch { }
                try { _rdp.Dispose(); } catch { }
                _rdp = null;
            }
            try { _hostPanel?.Dispose(); } catch { }
            _hostPanel = null;

            if (_hostContainer != null)
            {
                try { RdpArea.Children.Remove(_hostContainer); } catch { }
                try { _hostContainer.Dispose(); } catch { }
                _hostContainer = null;
            }
        }

        /// <summary>
        /// Used after a failed attempt; the next Connect builds a fresh host, and the splash
        /// overlay covers the emptied area.
        /// </summary>
        private void RestoreVoidScene()
        {
            DestroyHostAndRdp();
            VoidOverlay.Visibility = Visibility.Visible;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Only the client is disposed here; container and panel stay, which is why
            // EnsureHostAndRdp just recreates the control when a container exists.
            _stateTimer.Stop();
            DisposeRdp();
        }

        private void EnsureRdpControl()
        {
            // Does nothing when a control already exists or no panel is there to hold it, so
            // repeated calls are harmless.
            if (_rdp != null || _hostPanel == null) return;

            try
            {
                _rdp = new RdpClientHost { Dock = System.Windows.Forms.DockStyle.Fill };
                _rdp.Events.OwnerTileIndex = TileIndex;
                _hostPanel.Controls.Add(_rdp);
                // Reading Handle forces the window handle to be created now, and CreateControl
                // completes creation, so the diagnostics line below reports the created control's
                // state and size.
                _ = _rdp.Handle;
                _rdp.CreateControl();
                DiagLog.Tile(TileIndex, $"EnsureRdpControl OK clsid={_rdp.UsedClsid} attached={_rdp.IsAttached} size={_rdp.Width}x{_rdp.Height} visible={_rdp.Visible} created={_rdp.Created}");
                // Cache the reason codes in fields so they are still available when the
                // state poll reports the failure later.
                _rdp.Events.Disconnected += reason =>
                {
                    _lastEventDisconnectReason = reason;
                    DiagLog.Tile(TileIndex, $"Disconnected handler reason={reason}");
                };
                _rdp.Events.LogonError += err =>
                {
                    _lastEventLogonError = err;
                    DiagLog.Tile(TileIndex, $"LogonError handler err={err}");
                };
            }
            catch (Exception ex)
            {
                // On failure the half-created control is taken out of the panel and disposed, and
                // _rdp is null, so Connect aborts and the poll timer does nothing for this tile.
                DisposeRdp();
                DiagLog.Tile(TileIndex, "EnsureRdpControl FAIL: " + ex.Message);
                SetStatus("// FATAL: " + ex.Message, RedBrush());
            }
        }

        /// <summary>
        /// Each step ignores its failure, so whenever a client exists the field ends up null.
        /// </summary>
        private void DisposeRdp()
        {
            if (_rdp != null)
            {
                try { RdpConnector.Disconnect(_rdp); } catch { }
                try { _hostPanel?.Controls.Remove(_rdp); } catch { }
                try { _rdp.Dispose(); } catch { }
                _rdp = null;
            }
        }

        // ---- API ----

        public void SetProfiles(IEnumerable<ConnectionProfile> profiles, ConnectionProfile? selected)
        {
            // The leading null entry lets the user choose no profile; index 0 selects it when the
            // requested profile is null or not in the list.
            var list = new List<ConnectionProfile?> { null };
            list.AddRange(profiles);
            ProfileSelector.ItemsSource = list;
            ProfileSelector.DisplayMemberPath = nameof(ConnectionProfile.Display);
            if (selected != null && list.Contains(selected))
                ProfileSelector.SelectedItem = selected;
            else
                ProfileSelector.SelectedIndex = 0;
        }

        private void ProfileSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = ProfileSelector.SelectedItem as ConnectionProfile;
            // Reselecting the same profile does nothing, so SetProfiles with the current selection
            // raises no ProfileChanged.
            if (selected == CurrentProfile) return;

            // A running or pending session is dropped on profile change; if it was still
            // connecting, the poll then sees state 0 and reports a failure.
            if (_rdp != null && _rdp.SafeConnectionState != 0)
            {
                try { RdpConnector.Disconnect(_rdp); } catch { }
            }

            CurrentProfile = selected;
            UpdateButtonStates();
            UpdateStatusText();

            ProfileChanged?.Invoke(this, selected);
        }

        public void Connect()
        {
            // Per-attempt bookkeeping is reset first so codes and timeout state from an earlier
            // attempt cannot leak into this one.
            if (CurrentProfile == null) return;
            _lastEventDisconnectReason = 0;
            _lastEventLogonError = 0;
            _wasConnecting = false;
            _timeoutReported = false;
            _connectStartedUtc = DateTime.UtcNow;
            DiagLog.Tile(TileIndex, $"=== Connect() request profile='{CurrentProfile.Display}' server={CurrentProfile.Server}:{CurrentProfile.Port} ===");

            EnsureHostAndRdp();

            // Hide the splash before any ActiveX activity so the user never sees
            // splash + RDP frame stacked.
            VoidOverlay.Visibility = Visibility.Collapsed;

            // A control flagged by a previous deferred throw is replaced before use.
            if (_rdp != null && _rdpIsCorrupt)
            {
                DiagLog.Tile(TileIndex, "Recovering corrupt ActiveX state — disposing + recreating RdpClientHost");
                DisposeRdp();
                _rdpIsCorrupt = false;
                EnsureRdpControl();
            }

            if (_rdp == null)
            {
                DiagLog.Tile(TileIndex, "Connect ABORT: _rdp == null");
                return;
            }
            // Only state 0 may start a connection; a connected or connecting client is left alone.
            if (_rdp.SafeConnectionState != 0)
            {
                DiagLog.Tile(TileIndex, $"Connect ABORT: SafeConnectionState={_rdp.SafeConnectionState} (already busy)");
                return;
            }

            DiagLog.Tile(TileIndex, $"Pre-connect snapshot: _rdp size={_rdp.Width}x{_rdp.Height} visible={_rdp.Visible} created={_rdp.Created} hostPanel={_hostPanel?.Width}x{_hostPanel?.Height} container={_hostContainer?.ActualWidth}x{_hostContainer?.ActualHeight}");
            SetStatus("// CONNECTING → " + CurrentProfile.Server, AmberBrush());

            // Defer .Connect() until the dispatcher is idle.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                // ContextIdle runs after pending layout and render work has been processed by the
                // dispatcher.
                try
                {
                    // _rdp is checked again because the tile may have been unloaded or the control
                    // disposed between scheduling and running.
                    if (_rdp == null) { DiagLog.Tile(TileIndex, "Deferred connect ABORT: _rdp == null"); return; }
                    DiagLog.Tile(TileIndex, $"Deferred connect: _rdp size={_rdp.Width}x{_rdp.Height} visible={_rdp.Visible}");
                    // The flag is set here, right before the client's Connect, and not in Connect():
                    // a poll tick that runs before this deferred call must not take state 0 for a
                    // failure. A quick fall back to state 0 after the call is still seen as a
                    // failure even if polling never saw state 2.
                    _wasConnecting = true;
                    // CurrentProfile is read when this runs, so a profile change in between is
                    // what gets connected.
                    RdpConnector.Connect(_rdp, CurrentProfile);
                }
                catch (Exception ex)
                {
                    DiagLog.Tile(TileIndex, "Deferred Connect THROW: " + ex.Message + " → marking ActiveX corrupt for next retry");
                    // The control is kept but flagged so the next Connect rebuilds it; clearing
                    // _wasConnecting keeps the poll from also reporting a state-0 failure.
                    _rdpIsCorrupt = true;
                    _wasConnecting = false;
                    SetStatus("// ERR: " + ex.Message, RedBrush());
                }
            }), DispatcherPriority.ContextIdle);
        }

        public void Disconnect()
        {
            // Only asks the client to disconnect; the poll tick picks up the resulting state
            // change and redraws.
            if (_rdp == null) return;
            try { RdpConnector.Disconnect(_rdp); }
            catch { }
        }

        // ---- Click handlers ----

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
            => Connect();

        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
            => Disconnect();

        private void FullscreenButton_Click(object sender, RoutedEventArgs e)
            => FullscreenRequested?.Invoke(this, EventArgs.Empty);

        // ---- State polling ----

        private int _lastState = -1;

        /// <summary>
        /// Each tick reads the state once and derives three outcomes: a just-failed attempt, a
        /// timeout, or a plain state change. Ticks with none of these return before touching the
        /// UI.
        /// </summary>
        private void StateTimer_Tick(object? sender, EventArgs e)
        {
            if (_rdp == null) return;
            int state = _rdp.SafeConnectionState;
            if (state == 2) _wasConnecting = true;

            bool justFailed = false;
            // Example: after Connect sets the flag, ticks read 2, 2, 0; the tick reading 0 sets
            // justFailed and clears the flag, so the failure is reported once.
            if (state == 0 && _wasConnecting)
            {
                justFailed = true;
                _wasConnecting = false;
                _connectStartedUtc = null;
                _timeoutReported = false;
                DiagLog.Tile(TileIndex, "State transition: 2 → 0 detected by polling (justFailed)");
            }
            else if (state == 1)
            {
                // A successful connect ends the attempt, so a later drop to 0 is not treated as a
                // failed connect.
                _wasConnecting = false;
                _connectStartedUtc = null;
                _timeoutReported = false;
            }

            if (state != _lastState)
            {
                string label = state switch { 0 => "DISCONNECTED", 1 => "CONNECTED", 2 => "CONNECTING", _ => $"UNKNOWN({state})" };
                DiagLog.Tile(TileIndex, $"poll: state {_lastState} → {state} ({label})");
            }

            // ── Connect-timeout watchdog ──
            // We surface a "timeout" status once 30s elapsed, but do NOT auto-disconnect:
            // some legitimate WAN paths take longer on a cold start. User decides.
            bool timedOut = false;
            // Example: Connect at t=0 and a tick at t=30.3 s still reading 2 gives 30.3 s > 30 s,
            // so timedOut is set and _timeoutReported blocks repeats.
            if (!_timeoutReported
                && _connectStartedUtc.HasValue
                && DateTime.UtcNow - _connectStartedUtc.Value > ConnectTimeout
                && (state == 2 /* CONNECTING */ ||
                    (state == 0 && _wasConnecting)))
            {
                timedOut = true;
                _timeoutReported = true;
            }

            // _lastState is updated only past this check, so an unchanged state without failure or
            // timeout redraws nothing.
            if (state == _lastState && !justFailed && !timedOut) return;
            _lastState = state;
            UpdateButtonStates();

            if (justFailed)
            {
                ShowDisconnectReason();
                // ShowDisconnectReason runs before the teardown because it reads properties from
                // the still-existing client.
                RestoreVoidScene();
            }
            else if (timedOut)
            {
                SetStatus($"// TIMEOUT (>{ConnectTimeout.TotalSeconds:0}s) — még próbálkozik, ellenőrizd cred/firewall", AmberBrush());
            }
            else
            {
                UpdateStatusText();
            }
        }

        /// <summary>
        /// Builds the failure status from the codes cached by the event handlers, falling back to
        /// the client's extended reason. Each client read is wrapped, so a throwing read leaves 0
        /// or an empty string.
        /// </summary>
        private void ShowDisconnectReason()
        {
            int evDisc = _lastEventDisconnectReason;
            int evLog = _lastEventLogonError;
            int extReason = 0;
            string extText = "", discText = "";
            try { extReason = (int)_rdp!.Client.ExtendedDisconnectReason; } catch { }
            try { _ = (int)_rdp!.Client.Disconnected; } catch { }
            try { extText = _rdp!.Client.ExtendedDisconnectReasonText ?? ""; } catch { }
            try { discText = _rdp!.Client.DisconnectedText ?? ""; } catch { }
            DiagLog.Tile(TileIndex, $"ShowDisconnectReason eventDisc={evDisc} eventLogon={evLog} extReason={extReason} extText='{extText}' discText='{discText}'");

            // Prefer the event-handler-cached reason codes over the Client.* properties.
            var parts = new List<string>();
            // Example: evDisc=0 and extReason=7 yields an ext=7 part with its explanation; a
            // nonzero evDisc would take precedence over extReason.
            if (evDisc != 0)            parts.Add($"disc={evDisc} ({DisconnectReasonCodes.Explain(evDisc)})");
            else if (extReason != 0)    parts.Add($"ext={extReason} ({DisconnectReasonCodes.Explain(extReason)})");
            else                        parts.Add("disc=0 (ismeretlen — l. log)");

            if (evLog != 0)             parts.Add($"logon={evLog} ({LogonErrorCodes.Explain(evLog)})");

            if (!string.IsNullOrEmpty(extText))   parts.Add("\"" + extText + "\"");

            // Cleared after use so a later failure without events does not repeat stale codes.
            _lastEventDisconnectReason = 0;
            _lastEventLogonError = 0;
            SetStatus("// FAILED → " + string.Join(" | ", parts), RedBrush());
        }

        // ---- UI updates ----

        private void UpdateButtonStates()
        {
            bool hasProfile = CurrentProfile != null;
            // A missing client counts as state 0, so Connect stays enabled whenever a profile is
            // chosen and no client exists yet.
            int state = _rdp?.SafeConnectionState ?? 0;
            bool connected = state == 1;
            bool connecting = state == 2;

            ConnectButton.IsEnabled = hasProfile && state == 0;
            DisconnectButton.IsEnabled = hasProfile && _rdp != null && (connected || connecting);
            FullscreenButton.IsEnabled = connected;

            // The state picks the accent: green when connected, amber when connecting, otherwise
            // cyan with a profile or grey without one.
            switch (state)
            {
                case 1: // CONNECTED
                    StatusDot.Fill = GreenBrush();
                    // TryFindResource gives null when the glow key is missing, leaving no effect,
                    // while FindResource for the brushes throws on a missing key.
                    StatusDot.Effect = (Effect?)TryFindResource("GreenGlow");
                    StatusRing.Stroke = GreenBrush();
                    OuterGlow.Opacity = 1;
                    OuterGlow.BorderBrush = GreenBrush();
                    MainFrame.BorderBrush = GreenBrush();
                    HeaderUnderline.Background = GreenBrush();
                    break;
                case 2: // CONNECTING
                    StatusDot.Fill = AmberBrush();
                    StatusDot.Effect = (Effect?)TryFindResource("AmberGlow");
                    StatusRing.Stroke = AmberBrush();
                    OuterGlow.Opacity = 0.6;
                    OuterGlow.BorderBrush = AmberBrush();
                    MainFrame.BorderBrush = AmberBrush();
                    HeaderUnderline.Background = AmberBrush();
                    break;
                default:
                    if (CurrentProfile == null)
                    {
                        StatusDot.Fill = (System.Windows.Media.Brush)FindResource("TextDisabledBrush");
                        StatusDot.Effect = null;
                        StatusRing.Stroke = (System.Windows.Media.Brush)FindResource("BorderDefaultBrush");
                    }
                    else
                    {
                        StatusDot.Fill = (System.Windows.Media.Brush)FindResource("NeonCyanDimBrush");
                        StatusDot.Effect = (Effect?)TryFindResource("CyanGlowSoft");
                        StatusRing.Stroke = (System.Windows.Media.Brush)FindResource("NeonCyanBrush");
                    }
                    OuterGlow.Opacity = 0;
                    MainFrame.BorderBrush = (System.Windows.Media.Brush)FindResource("BorderDefaultBrush");
                    HeaderUnderline.Background = (System.Windows.Media.Brush)FindResource("BorderDefaultBrush");
                    break;
            }
        }

        private void UpdateStatusText()
        {
            // Failure and timeout texts are set elsewhere and stay until a later state change
            // calls this again.
            if (CurrentProfile == null)
            {
                SetStatus("// NO PROFILE", (System.Windows.Media.Brush)FindResource("TextMutedBrush"));
                return;
            }
            int state = _rdp?.SafeConnectionState ?? 0;
            switch (state)
            {
                case 1:
                    SetStatus($"// LINKED → {CurrentProfile.Server}:{CurrentProfile.Port}", GreenBrush());
                    break;
                case 2:
                    SetStatus("// CONNECTING → " + CurrentProfile.Server, AmberBrush());
                    break;
                default:
                    SetStatus("// READY → " + CurrentProfile.Display, (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"));
                    break;
            }
        }

        private void SetStatus(string text, System.Windows.Media.Brush fg)
        {
            StatusText.Text = text;
            StatusText.Foreground = fg;
        }

        private System.Windows.Media.Brush GreenBrush() => (System.Windows.Media.Brush)FindResource("NeonGreenBrush");
        private System.Windows.Media.Brush AmberBrush() => (System.Windows.Media.Brush)FindResource("NeonAmberBrush");
        private System.Windows.Media.Brush RedBrush()   => (System.Windows.Media.Brush)FindResource("NeonRedBrush");

        /// <summary>
        /// False when there is no client.
        /// </summary>
        public bool IsConnected => _rdp?.SafeConnectionState == 1;

        // ── Manual layout drag/resize ─────────────────────────────────────────

        private void HeaderBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Raised on every header click before the layout-mode check, so the owner hears of
            // clicks even when dragging is off.
            Activated?.Invoke(this, EventArgs.Empty);

            if (!_isManualLayout) return;

            // Don't treat clicks on buttons/combobox as drag starts.
            var src = e.OriginalSource as FrameworkElement;
            // Clicks whose source sits in a button template or inside the profile selector are
            // left to those controls.
            if (src != null && src.TemplatedParent is ButtonBase) return;
            if (IsDescendantOf(e.OriginalSource as DependencyObject, ProfileSelector)) return;

            var canvas = FindParentCanvas();
            if (canvas == null) return;

            _isDragging = true;
            _dragStartMouse = e.GetPosition(canvas);
            _dragStartLeft = Canvas.GetLeft(this);
            _dragStartTop = Canvas.GetTop(this);
            // Canvas.GetLeft and GetTop return NaN when no position was set; 0 keeps the drag
            // arithmetic finite.
            if (double.IsNaN(_dragStartLeft)) _dragStartLeft = 0;
            if (double.IsNaN(_dragStartTop)) _dragStartTop = 0;

            // Capture keeps MouseMove and MouseLeftButtonUp arriving at the header when the
            // pointer leaves it; it is released on button up.
            HeaderBorder.CaptureMouse();
            e.Handled = true;
        }

        private void HeaderBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;
            var canvas = FindParentCanvas();
            if (canvas == null) return;

            var now = e.GetPosition(canvas);
            // Offsets are measured from the drag start. Example: start left 100 and mouse moving
            // from x=50 to x=20 gives 70; moving to x=-80 gives -30, clamped to 0.
            double newLeft = _dragStartLeft + (now.X - _dragStartMouse.X);
            double newTop = _dragStartTop + (now.Y - _dragStartMouse.Y);

            // Clamp to canvas bounds.
            if (newLeft < 0) newLeft = 0;
            if (newTop < 0) newTop = 0;

            Canvas.SetLeft(this, newLeft);
            Canvas.SetTop(this, newTop);
        }

        private void HeaderBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;
            _isDragging = false;
            HeaderBorder.ReleaseMouseCapture();
            // The owner is told once per drag, on release, not on every move.
            PositionChangedByUser?.Invoke(this, EventArgs.Empty);
        }

        private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            Activated?.Invoke(this, EventArgs.Empty);

            // Example: actual width 180 plus a change of -40 gives 140, raised to the 200 minimum;
            // setting Width and Height fixes the tile size from then on.
            double newWidth = ActualWidth + e.HorizontalChange;
            double newHeight = ActualHeight + e.VerticalChange;

            if (newWidth < MinTileWidth) newWidth = MinTileWidth;
            if (newHeight < MinTileHeight) newHeight = MinTileHeight;

            Width = newWidth;
            Height = newHeight;
        }

        private void ResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Fired once after the thumb drag ends, so size changes are reported like position
            // changes.
            SizeChangedByUser?.Invoke(this, EventArgs.Empty);
        }

        private Canvas? FindParentCanvas()
        {
            // Starts at this tile and returns the nearest Canvas ancestor, or null when there is
            // none, in which case dragging never starts.
            DependencyObject? parent = this;
            while (parent != null)
            {
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                if (parent is Canvas c) return c;
            }
            return null;
        }

        private static bool IsDescendantOf(DependencyObject? element, DependencyObject ancestor)
        {
            // True when element is the ancestor itself or anywhere below it in the visual tree; a
            // null element gives false.
            while (element != null)
            {
                if (element == ancestor) return true;
                element = System.Windows.Media.VisualTreeHelper.GetParent(element);
            }
            return false;
        }
    }
}
