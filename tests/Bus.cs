using Tmds.DBus.Protocol;
using VELLAREN.GTK.Service;

namespace VELLAREN.GTK.Service.Tests;

/// <summary>
/// Tests in this collection use the service's bus address, so they run one at a time.
/// </summary>
[CollectionDefinition("Bus")]
public class BusCollection
{
}

internal static class Bus
{
    /// <summary>
    /// Connects to the service's bus once the service owns its name, trying for up to 20 s.
    /// </summary>
    public static async Task<Connection> ConnectWhenNameOwnedAsync()
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var connection = new Connection(Program.DBusAddress);
            try
            {
                await connection.ConnectAsync();
                if ((await connection.ListServicesAsync()).Contains(Program.DBusServiceName))
                {
                    return connection;
                }
            }
            catch (Exception) when (DateTime.UtcNow < deadline)
            {
            }

            connection.Dispose();
            Assert.True(DateTime.UtcNow < deadline, "The service did not own its bus name in time");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// PIDs of the live dbus-daemons serving the service's address; a zombie has no command line.
    /// </summary>
    public static List<int> DaemonPids()
    {
        return Directory.GetDirectories("/proc")
            .Select(Path.GetFileName)
            .Where(name => int.TryParse(name, out _))
            .Where(name =>
            {
                try
                {
                    var commandLine = File.ReadAllText($"/proc/{name}/cmdline");
                    return commandLine.StartsWith("/usr/bin/dbus-daemon") && commandLine.Contains(Program.DBusAddress);
                }
                catch (IOException)
                {
                    return false;
                }
            })
            .Select(name => int.Parse(name!))
            .ToList();
    }
}
