/*
 * Checks that RdpEventSink passes disconnect and logon error codes on to its events and writes
 * each callback to a log. With OwnerTileIndex set, the lines go to the owning tile's own file;
 * without it, they go to the program log. The tests also pin the text the code explainers give for
 * known and unknown codes.
 */
using TavoliAsztalPro.Controls;
using Xunit;

namespace TavoliAsztalPro.Tests;

public class RdpEventSinkTests
{
    [Fact]
    public void OwnedSink_LogsToItsTile_AndHandsTheCodesOn()
    {
        // Index 2 makes the lines go to tile-03.log.
        var sink = new RdpEventSink { OwnerTileIndex = 2 };
        int disconnected = 0, logonError = 0;
        sink.Disconnected += code => disconnected = code;
        sink.LogonError += code => logonError = code;

        sink.OnDisconnected(264);
        sink.OnLogonError(-4);

        Assert.Equal(264, disconnected);
        Assert.Equal(-4, logonError);
        var log = ServicesTests.LogText("tile-03.log");
        Assert.Contains("OnDisconnected discReason=264 (unable to connect to server (port/firewall))", log);
        Assert.Contains("OnLogonError code=-4 (Bad password)", log);
    }

    [Fact]
    public void SinkWithoutOwner_LogsToTheProgramLog()
    {
        // A fresh Guid keeps lines left in app.log by earlier tests from matching.
        var user = Guid.NewGuid().ToString();
        new RdpEventSink().OnUserNameAcquired(user);
        Assert.Contains($"[sink] OnUserNameAcquired user='{user}'", ServicesTests.LogText("app.log"));
    }

    [Fact]
    public void Explainers_NameKnownCodes_AndShowUnknownOnes()
    {
        Assert.Equal("DNS lookup failed", DisconnectReasonCodes.Explain(260));
        Assert.Equal("reason 9999", DisconnectReasonCodes.Explain(9999));
        Assert.Equal("No credentials provided", LogonErrorCodes.Explain(-3));
        Assert.Equal("Logon error code 7", LogonErrorCodes.Explain(7));
    }
}
