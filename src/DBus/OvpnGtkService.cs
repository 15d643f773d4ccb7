using System.Diagnostics;
using System.Security.Cryptography;
using VELLAREN.Core.Logging;
using VELLAREN.GTK.Service.Utils;
using Tmds.DBus.Protocol;

namespace VELLAREN.GTK.Service.DBus;

/// <summary>
/// Serves StartOpenVpn(user, config path) on the service's bus: checks the bundled OpenVPN files,
/// starts OpenVPN with its management interface on a free local port and replies that port.
/// </summary>
internal class OvpnGtkService : IMethodHandler
{
    private const string InterfaceName = Program.DBusServiceName;
    private const string StartOpenVpnMember = "StartOpenVpn";
    private const string StartOpenVpnSignature = "ss";
    private const string FailedErrorName = "org.freedesktop.DBus.Error.Failed";
    private const string BundleFolderName = "openvpn";
    private const string OpenVpnFileName = "vellaren-openvpn";
    private const string ManagementHost = "127.0.0.1";
    internal const int ManagementPortMin = 7505;
    internal const int ManagementPortMax = 7514;

    /// <summary>
    /// The bus name with its dots made slashes.
    /// </summary>
    public string Path { get; } = "/" + Program.DBusServiceName.Replace('.', '/');

    /// <summary>
    /// False: a call waits seconds on lsof retries, which must not hold up the connection.
    /// </summary>
    public bool RunMethodHandlerSynchronously(Message message) => false;

    public async ValueTask HandleMethodAsync(MethodContext context)
    {
        var request = context.Request;
        if (request.InterfaceAsString != InterfaceName || request.MemberAsString != StartOpenVpnMember ||
            request.SignatureAsString != StartOpenVpnSignature)
        {
            // Left unanswered, so the library replies UnknownMethod.
            return;
        }

        // The request is read before the first await.
        var sender = request.SenderAsString!;
        var reader = request.GetBodyReader();
        var user = reader.ReadString();
        var configPath = reader.ReadString();
        try
        {
            var port = await StartOpenVpnAsync(sender, user, configPath);
            using var writer = context.CreateReplyWriter("i");
            writer.WriteInt32(port);
            context.Reply(writer.CreateMessage());
        }
        catch (Exception e)
        {
            Log.Error($"StartOpenVpn failed for user {user}", e);
            context.ReplyError(FailedErrorName, e.Message);
        }
    }

    private static async Task<int> StartOpenVpnAsync(string sender, string user, string configPath)
    {
        var callerPid = await DBusUtils.GetCallerPidAsync(sender, Program.DBusAddress);
        Log.Information($"StartOpenVpn from PID {callerPid} for user {user} with config {configPath}");
        Logging.Logger.InitLogger(user);

        var bundleFolder = System.IO.Path.Combine(AppContext.BaseDirectory, BundleFolderName);
        VerifyBundledFiles(bundleFolder);

        var port = PortUtils.GetAvailablePort(ManagementPortMin, ManagementPortMax);
        var startInfo = new ProcessStartInfo(System.IO.Path.Combine(bundleFolder, OpenVpnFileName),
            ["--config", configPath, "--management", ManagementHost, port.ToString()])
        {
            WorkingDirectory = bundleFolder,
            UseShellExecute = false,
        };
        using var openVpnProcess = Process.Start(startInfo)!;
        Log.Information($"Started OpenVPN with PID {openVpnProcess.Id} and management port {port}");

        if (!PortUtils.IsPidListeningOnPort(openVpnProcess.Id, port))
        {
            openVpnProcess.Kill();
            throw new InvalidOperationException($"OpenVPN (PID {openVpnProcess.Id}) is not listening on management port {port}");
        }

        return port;
    }

    /// <summary>
    /// Each file named in Checksums.Resources must be in the bundle folder with that SHA-256.
    /// </summary>
    private static void VerifyBundledFiles(string bundleFolder)
    {
        foreach (var (fileName, digest) in Checksums.Resources)
        {
            var filePath = System.IO.Path.Combine(bundleFolder, fileName);
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"Bundled file {fileName} is missing", filePath);
            }

            using var stream = File.OpenRead(filePath);
            if (Convert.ToHexStringLower(SHA256.HashData(stream)) != digest)
            {
                throw new InvalidDataException($"Bundled file {fileName} does not match its checksum");
            }
        }
    }
}
