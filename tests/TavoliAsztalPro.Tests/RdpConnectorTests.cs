/*
 * Checks how RdpConnector configures, connects and disconnects the Remote Desktop client held by
 * an RdpClientHost, without creating the real control. Each test builds a host without its
 * constructor and puts a recording ExpandoObject into its private _ocx field. It then calls the
 * connector and reads back which members were set and to what values. The client's methods are set
 * on the object as delegates that count their calls.
 */
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using TavoliAsztalPro.Controls;
using TavoliAsztalPro.Models;
using TavoliAsztalPro.Services;
using Xunit;

namespace TavoliAsztalPro.Tests;

/// <summary>
/// The Remote Desktop ActiveX cannot be created here: the host gets a recording ExpandoObject as its
/// OCX. It keeps what is set on it, and reading a member it lacks throws, as a missing COM member does.
/// </summary>
public class RdpConnectorTests
{
    /// <summary>
    /// Mono answers every CLSID with a COM type whose activation needs ole32, and the failed
    /// activation aborts the process: the host is made without its constructor, unattached.
    /// </summary>
    private static RdpClientHost Unattached()
    {
        // GetUninitializedObject runs neither the constructor nor the field initializers, so every
        // field starts at its default, _ocx included.
        var host = (RdpClientHost)FormatterServices.GetUninitializedObject(typeof(RdpClientHost));
        // Without this call, the finalizer would later run on an object that no constructor set
        // up.
        GC.SuppressFinalize(host);
        return host;
    }

    private static RdpClientHost HostWith(dynamic ocx)
    {
        var host = Unattached();
        // The field is looked up by name, so renaming _ocx in RdpClientHost makes GetField return
        // null and the test fail.
        typeof(RdpClientHost).GetField("_ocx", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(host, (object)ocx);
        return host;
    }

    private static dynamic Client(bool withSettings5 = true)
    {
        dynamic ocx = new ExpandoObject();
        ocx.AdvancedSettings = new ExpandoObject();
        ocx.AdvancedSettings4 = new ExpandoObject();
        if (withSettings5) ocx.AdvancedSettings5 = new ExpandoObject();
        return ocx;
    }

    /// <summary>
    /// ExpandoObject implements IDictionary&lt;string, object?&gt;, so a key exists only if the
    /// member was set.
    /// </summary>
    private static bool Has(dynamic settings, string name) => ((IDictionary<string, object?>)settings).ContainsKey(name);

    [Fact]
    public void Configure_JoinsDomainAndUser_AndSetsOnlyANonDefaultPort()
    {
        var withDomain = Client();
        RdpConnector.Configure(HostWith(withDomain), new ConnectionProfile { Server = "srv", Port = 3390, Domain = "CORP", Username = "alice" });
        Assert.Equal("srv", (string)withDomain.Server);
        Assert.Equal(@"CORP\alice", (string)withDomain.UserName);
        Assert.Equal(3390, (int)withDomain.AdvancedSettings.RDPPort);

        var bare = Client();
        RdpConnector.Configure(HostWith(bare), new ConnectionProfile { Server = "srv", Username = "alice" });
        Assert.Equal("alice", (string)bare.UserName);
        // A profile with Port left unset must not create RDPPort, and a user name without a domain
        // is passed on unchanged.
        Assert.False(Has(bare.AdvancedSettings, "RDPPort"));
    }

    [Fact]
    public void Configure_OrsThePerformanceFlags_IntoSettings5OrElseSettings4()
    {
        var profile = new ConnectionProfile
        {
            DisableWallpaper = true, DisableThemes = true, DisableMenuAnimations = false,
            DisableFullWindowDrag = false, EnableFontSmoothing = false, EnableDesktopComposition = false,
        };
        var ocx = Client();
        RdpConnector.Configure(HostWith(ocx), profile);
        // Only wallpaper and themes are disabled here, and the flags must land in
        // AdvancedSettings5 as 0x9.
        Assert.Equal(0x9, (int)ocx.AdvancedSettings5.PerformanceFlags);

        var legacy = Client(withSettings5: false);
        RdpConnector.Configure(HostWith(legacy), new ConnectionProfile());
        // With no AdvancedSettings5, the default profile's flags go to AdvancedSettings4 and must
        // equal 0x8F.
        Assert.Equal(0x8F, (int)legacy.AdvancedSettings4.PerformanceFlags);
    }

    [Fact]
    public void Configure_HandsThePasswordOn_OnlyWhenThereIsOne()
    {
        var ocx = Client();
        RdpConnector.Configure(HostWith(ocx), new ConnectionProfile { Server = "srv", EncryptedPassword = CredentialService.Encrypt("titok") });
        // The stored ciphertext must be decrypted before it reaches ClearTextPassword.
        Assert.Equal("titok", (string)ocx.AdvancedSettings.ClearTextPassword);

        var empty = Client();
        RdpConnector.Configure(HostWith(empty), new ConnectionProfile { Server = "srv" });
        Assert.False(Has(empty.AdvancedSettings, "ClearTextPassword"));
    }

    [Fact]
    public void Configure_RefusesAnUnattachedHost()
    {
        // A host whose _ocx was never set must be refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => RdpConnector.Configure(Unattached(), new ConnectionProfile()));
    }

    [Fact]
    public void Connect_CallsTheClient_AndWrapsItsFailure()
    {
        var ocx = Client();
        int calls = 0;
        ocx.Connect = new Action(() => calls++);
        RdpConnector.Connect(HostWith(ocx), new ConnectionProfile { Server = "srv" });
        Assert.Equal(1, calls);

        var failing = Client();
        var comError = new COMException("E_FAIL");
        failing.Connect = new Action(() => throw comError);
        RdpClientHost host = HostWith(failing);
        var ex = Assert.Throws<InvalidOperationException>(() => RdpConnector.Connect(host, new ConnectionProfile { Server = "srv" }));
        // The original COMException is kept as InnerException, and the message names the server.
        Assert.Same(comError, ex.InnerException);
        Assert.Contains("srv", ex.Message);
    }

    [Fact]
    public void Disconnect_CallsTheClient_OnlyWhenItIsNotDisconnected()
    {
        // Connected 0 must lead to no Disconnect call, and 1 to exactly one.
        foreach (var (state, expected) in new[] { (0, 0), (1, 1) })
        {
            var ocx = Client();
            int calls = 0;
            ocx.Connected = state;
            ocx.Disconnect = new Action(() => calls++);
            RdpConnector.Disconnect(HostWith(ocx));
            Assert.Equal(expected, calls);
        }
    }
}
