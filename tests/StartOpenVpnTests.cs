/*
 * Drives the service end to end over its bus. It runs the service's entry point in this process,
 * fills the bundle folder and records each file's digest, then calls StartOpenVpn and talks to the
 * management port it returns. It then changes one bundled file and expects the next call to fail.
 * Finally it kills the bus daemon and waits up to 10 s for Main to return.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using Tmds.DBus.Protocol;
using VELLAREN.GTK.Service.DBus;

namespace VELLAREN.GTK.Service.Tests;

[Collection("Bus")]
public class StartOpenVpnTests
{
    private const string ObjectPath = "/com/amazon/awsvpnclient/AwsVpnClientService";

    /// <summary>
    /// Runs Program's Main in this process; Debian's openvpn stands in for the bundled build and
    /// small placeholders for its other files, whose digests the test sets.
    /// </summary>
    [Fact]
    public async Task StartOpenVpnStartsOpenVpnAndRefusesAChangedBundledFile()
    {
        // The entry point blocks until Main returns.
        var main = Task.Run(() => typeof(Program).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]));
        using var client = await Bus.ConnectWhenNameOwnedAsync();

        var bundleFolder = Path.Combine(AppContext.BaseDirectory, "openvpn");
        Directory.CreateDirectory(bundleFolder);
        // The keys are copied first, so the loop never enumerates the dictionary it writes to.
        foreach (var fileName in Checksums.Resources.Keys.ToList())
        {
            var filePath = Path.Combine(bundleFolder, fileName);
            if (fileName == "vellaren-openvpn")
            {
                File.Copy("/usr/sbin/openvpn", filePath, true);
            }
            else
            {
                File.WriteAllText(filePath, $"placeholder {fileName}");
            }

            // Each digest is recomputed from the file just written, so the service's check passes
            // on the first call.
            Checksums.Resources[fileName] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(filePath)));
        }

        var configPath = Path.Combine(Path.GetTempPath(), "start-openvpn-test.ovpn");
        // A minimal config: the call only returns once OpenVPN is listening on its management
        // port.
        File.WriteAllText(configPath, "dev null\nremote 127.0.0.1 1\nnobind\n");

        var port = await StartOpenVpnAsync(client, "nobody", configPath);
        Assert.InRange(port, OvpnGtkService.ManagementPortMin, OvpnGtkService.ManagementPortMax);
        using (var management = new TcpClient("127.0.0.1", port))
        using (var reader = new StreamReader(management.GetStream()))
        using (var writer = new StreamWriter(management.GetStream()) { AutoFlush = true })
        {
            Assert.StartsWith(">INFO:OpenVPN Management Interface", await reader.ReadLineAsync());
            // Asking OpenVPN to stop through the management interface keeps it from outliving the
            // test; it answers with a SUCCESS line.
            await writer.WriteLineAsync("signal SIGTERM");
            Assert.StartsWith("SUCCESS", await reader.ReadLineAsync());
        }

        // The call also prepared the user's log directory, which must belong to nobody with mode
        // 700.
        var stat = Process.Start(new ProcessStartInfo("stat", ["-c", "%U %a", "/var/log/aws-vpn-client/nobody"])
        {
            RedirectStandardOutput = true,
        })!;
        Assert.Equal("nobody 700", (await stat.StandardOutput.ReadToEndAsync()).Trim());

        // Overwriting openssl.cnf after its digest was recorded makes the bundle check throw
        // before OpenVPN starts. The service then replies Failed, with the file name in the
        // message.
        File.WriteAllText(Path.Combine(bundleFolder, "openssl.cnf"), "changed");
        var error = await Assert.ThrowsAsync<DBusException>(() => StartOpenVpnAsync(client, "nobody", configPath));
        Assert.Equal("org.freedesktop.DBus.Error.Failed", error.ErrorName);
        Assert.Contains("openssl.cnf", error.ErrorMessage);

        Process.GetProcessById(Bus.DaemonPids().Single()).Kill();
        await main.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Builds the StartOpenVpn call by hand with signature ss and reads the int32 port from the
    /// reply; an error reply surfaces as DBusException, which the second call expects.
    /// </summary>
    private static Task<int> StartOpenVpnAsync(Connection client, string user, string configPath)
    {
        using var writer = client.GetMessageWriter();
        writer.WriteMethodCallHeader(Program.DBusServiceName, ObjectPath, Program.DBusServiceName,
            "StartOpenVpn", "ss", MessageFlags.None);
        writer.WriteString(user);
        writer.WriteString(configPath);
        return client.CallMethodAsync(writer.CreateMessage(), (message, _) => message.GetBodyReader().ReadInt32());
    }
}
