/*
 * Hosts the Remote Desktop ActiveX control in a Windows Forms control, choosing at construction
 * the first candidate class ID that can actually be created. When the base AxHost attaches the
 * control, the object is captured and the Events sink is subscribed through the COM connection
 * point. DetachSink undoes that subscription before the base cleanup runs. Callers reach the
 * control through the dynamic Client property, which throws until attachment, or use IsAttached
 * and SafeConnectionState to check it without exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using TavoliAsztalPro.Services;

namespace TavoliAsztalPro.Controls
{
    /// <summary>
    /// AxHost wrapper for MSTSCLIB.RDPClient.
    /// A jelölt CLSID-k közül az első regisztrált, példányosítható osztályt használja.
    /// </summary>
    public sealed class RdpClientHost : AxHost
    {
        /// <summary>
        /// Interface ID that is looked up as a connection point so the control's events reach the
        /// sink.
        /// </summary>
        private static readonly Guid IID_IMsTscAxEvents =
            new Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6");

        /// <summary>
        /// Candidates are tried in array order, so earlier entries win whenever several are
        /// registered.
        /// </summary>
        private static readonly string[] ClsidCandidates = new[]
        {
            "{d2ea46a7-c2bf-426b-af24-e19c44456399}",
            "{54ce37e0-9834-41ae-9896-4dab69dc022b}",
            "{7584c670-2274-4efb-b00b-d6aaba6d3850}",
            "{a9d7038d-b5ed-472e-9c47-94bea90a5910}",
            "{4eb89ff4-7f78-4a0f-8b8d-2bf02e94e4b2}",
        };

        private object? _ocx;
        private RdpEventSink? _eventSink;
        /// <summary>
        /// Zero means no active subscription; DetachSink relies on this to skip Unadvise.
        /// </summary>
        private int _adviseCookie;
        private IConnectionPoint? _connectionPoint;

        public string UsedClsid { get; }

        public RdpClientHost() : this(SelectAvailableClsid()) { }

        /// <summary>Event fogadó sink.</summary>
        public RdpEventSink Events { get; } = new RdpEventSink();

        private RdpClientHost(string clsid) : base(clsid)
        {
            UsedClsid = clsid;
        }

        private static string SelectAvailableClsid()
        {
            foreach (var g in ClsidCandidates)
            {
                try
                {
                    var type = Type.GetTypeFromCLSID(new Guid(g), false);
                    if (type == null) continue;
                    // A successful creation proves the class is both registered and instantiable;
                    // a type alone is not enough.
                    var obj = Activator.CreateInstance(type);
                    if (obj != null)
                    {
                        // The probe instance is released at once because only the ID is kept; the
                        // base host creates its own instance.
                        if (Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj);
                        return g;
                    }
                }
                catch { /* not registered */ }
            }
            // If no candidate could be created, the first is passed to the base anyway, leaving
            // the failure to the base control's own creation.
            return ClsidCandidates[0];
        }

        protected override void AttachInterfaces()
        {
            try
            {
                _ocx = GetOcx();
                DiagLog.Write("host", $"AttachInterfaces: OCX OK ({_ocx?.GetType().FullName}) clsid={UsedClsid}");
            }
            catch (Exception ex)
            {
                // A failed GetOcx leaves the host unattached, so Client throws and
                // SafeConnectionState returns 0.
                _ocx = null;
                DiagLog.Write("host", $"AttachInterfaces FAIL: {ex.Message}");
            }
            // Runs even after a failure; AdviseEvents returns early when _ocx is null.
            AdviseEvents();
        }

        private void AdviseEvents()
        {
            if (_ocx == null)
            {
                DiagLog.Write("host", "AdviseEvents skip: _ocx == null");
                return;
            }
            try
            {
                var cpc = _ocx as IConnectionPointContainer;
                if (cpc != null)
                {
                    var iid = IID_IMsTscAxEvents;
                    cpc.FindConnectionPoint(ref iid, out var cp);
                    if (cp != null)
                    {
                        // The public Events instance itself is subscribed, so handlers attached to
                        // Events before or after attaching receive callbacks.
                        _eventSink = Events;
                        cp.Advise(_eventSink, out _adviseCookie);
                        _connectionPoint = cp;
                        DiagLog.Write("host", $"AdviseEvents OK cookie={_adviseCookie}");
                    }
                    else
                    {
                        DiagLog.Write("host", "AdviseEvents FAIL: FindConnectionPoint returned null");
                    }
                }
                else
                {
                    DiagLog.Write("host", $"AdviseEvents FAIL: _ocx is NOT IConnectionPointContainer (type={_ocx?.GetType().FullName})");
                }
            }
            catch (Exception ex)
            {
                // The cookie is not cleared here, but DetachSink checks for a null connection
                // point first.
                _connectionPoint = null;
                DiagLog.Write("host", $"AdviseEvents EXCEPTION: {ex.GetType().Name}: {ex.Message}");
            }
        }

        protected override void DetachSink()
        {
            try
            {
                if (_connectionPoint != null && _adviseCookie != 0)
                    _connectionPoint.Unadvise(_adviseCookie);
            }
            catch { }
            _connectionPoint = null;
            _adviseCookie = 0;
            // Unsubscribing comes first so the sink is detached before the base releases the
            // control.
            base.DetachSink();
        }

        public dynamic Client
        {
            get => _ocx
                ?? throw new InvalidOperationException(
                    "Az RDP ActiveX vezérlő nincs csatolva. A vezérlőt először adja hozzá egy parent Form-hoz/Panel-hez, mielőtt elérné a Client tulajdonságot.");
        }

        public bool IsAttached => _ocx != null;

        public int SafeConnectionState
        {
            get
            {
                if (_ocx == null) return 0;
                // Connected is read late-bound; any error, including a missing member, gives 0,
                // the same as the unattached result.
                try { return (int)Client.Connected; }
                catch { return 0; }
            }
        }
    }
}
