/*
 * Runs the service as a separate dotnet process and checks two shutdown paths: SIGTERM must end
 * both the service and the dbus-daemon serving its address, and a start with the bus config moved
 * away must exit nonzero.
 */
using System.Diagnostics;

namespace VELLAREN.GTK.Service.Tests;

[Collection("Bus")]
public class SigtermTests
{
    [Fact]
    public async Task SigtermStopsTheServiceAndItsDbusDaemon()
    {
        using var service = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "VELLAREN.GTK.Service.dll")]);
        try
        {
            (await Bus.ConnectWhenNameOwnedAsync()).Dispose();
            // Single fails unless exactly one daemon serves the address, so the PID checked later
            // is unambiguous.
            var daemonPid = Bus.DaemonPids().Single();

            Process.Start("kill", ["-TERM", service.Id.ToString()]).WaitForExit();
            await service.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            // The daemon may outlive the service briefly, so this polls up to 50 times at 100 ms,
            // about 5 s.
            for (var tries = 0; tries < 50 && Bus.DaemonPids().Contains(daemonPid); tries++)
            {
                await Task.Delay(100);
            }

            Assert.DoesNotContain(daemonPid, Bus.DaemonPids());
        }
        finally
        {
            // A daemon left behind would hold the address for the tests after this one.
            foreach (var pid in Bus.DaemonPids())
            {
                Process.GetProcessById(pid).Kill();
            }
        }
    }

    [Fact]
    public async Task AStartWithoutTheBusConfigExitsWithAFailureCode()
    {
        const string configPath = "/opt/awsvpnclient/awsvpnclient-dbus.conf";
        // The finally block moves the config back whatever happens, so later tests still find it.
        File.Move(configPath, configPath + ".moved");
        try
        {
            using var service = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "VELLAREN.GTK.Service.dll")]);
            await service.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));
            Assert.NotEqual(0, service.ExitCode);
        }
        finally
        {
            File.Move(configPath + ".moved", configPath);
        }
    }
}
