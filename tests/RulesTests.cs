/*
 * Unit tests for three helpers that need no bus: reading PIDs from lsof output, picking a free
 * port from a range, and turning a user name into one path segment.
 */
using System.Net;
using System.Net.Sockets;
using VELLAREN.Core.Utils;
using VELLAREN.GTK.Service.Utils;

namespace VELLAREN.GTK.Service.Tests;

public class RulesTests
{
    [Fact]
    public void ExtractPidsFromLsofOutputReadsEveryLineEndingAndSkipsTheRest()
    {
        // The input mixes \r\n, bare \r and \n endings, an empty line, a non-number and a repeated
        // 12; only 12, 34 and 56 remain, once each.
        var pids = PortUtils.ExtractPidsFromLsofOutput("12\r\n34\r56\n\nnot a pid\n12\n");
        Assert.Equal(new HashSet<int> { 12, 34, 56 }, pids);
    }

    [Fact]
    public void GetAvailablePortPassesOverAHeldPortAndThrowsWhenAllAreHeld()
    {
        // Port 0 lets the system choose a free port, which this listener then holds, so the
        // range's first port is known to be taken.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var heldPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.Equal(heldPort + 1, PortUtils.GetAvailablePort(heldPort, heldPort + 1));
            Assert.Throws<NoAvailablePortException>(() => PortUtils.GetAvailablePort(heldPort, heldPort));
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void SanitizeForPathKeepsOneSegmentThatIsNeverDotOrDotDot()
    {
        Assert.Equal("nobody", UsernameValidator.SanitizeForPath("nobody"));
        // Slashes are dropped first, leaving "....etcpass_w-d.x", and trimming the leading dots
        // gives "etcpass_w-d.x".
        Assert.Equal("etcpass_w-d.x", UsernameValidator.SanitizeForPath("../../etc/pass_w-d.x"));
        Assert.Throws<ArgumentException>(() => UsernameValidator.SanitizeForPath(".."));
    }
}
