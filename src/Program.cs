/*
 * Hosts a D-Bus service on a private bus. It starts its own dbus-daemon child on an abstract Unix
 * address, polls until a connection succeeds, adds the OvpnGtkService method handler to a
 * connection, claims the well-known name, and then waits. A static process field and a
 * TaskCompletionSource link the shutdown paths. The daemon's Exited handler completes the source,
 * which lets RunServerAsync finish. Process exit and SIGTERM both lead to StopDBusDaemon, which
 * kills and disposes the child and clears the field, so a repeated stop does nothing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using VELLAREN.Core.Logging;
using Tmds.DBus.Protocol;

namespace VELLAREN.GTK.Service;

internal class Program
{
    private const string DBusConfigFilePath = "/opt/awsvpnclient/awsvpnclient-dbus.conf";
    /// <summary>
    /// An abstract-namespace socket has no file on disk; it exists only while the daemon holds it.
    /// </summary>
    internal const string DBusAddress = "unix:abstract=awsvpnclient";
    internal const string DBusServiceName = "com.amazon.awsvpnclient.AwsVpnClientService";
    /// <summary>
    /// Shared by startup, the Exited handler and StopDBusDaemon; null means there is no daemon to
    /// stop.
    /// </summary>
    private static Process? _dbusDaemonProcess;

    private static async Task Main(string[] args)
    {
        try
        {
            Logging.Logger.InitLoggerStdOut();
            // Logging stays on stdout here, because the per-user file logger is never set up on
            // this path.
            await RunServerAsync();
        }
        catch (Exception e)
        {
            // Any startup failure, including the readiness timeout, ends up here, so Main returns
            // normally and the process exits with a failure code.
            Log.Error("Error occurred when starting OpenVPN GTK service", e);
            Environment.ExitCode = 1;
        }
    }

    private static async Task RunServerAsync()
    {
        // Completed only by the daemon's Exited handler; the result value is never read.
        var shutdownSource = new TaskCompletionSource<object?>();

        // Makes sure the child daemon is killed when the service process exits, so it does not
        // outlive the service.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            StopDBusDaemon();
        };
        // Since .NET 10, SIGTERM no longer raises ProcessExit; exiting here does.
        using var sigtermRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => Environment.Exit(0));

        // Returns as soon as the process has started, without waiting for the bus to accept
        // connections, which is why the readiness poll follows.
        await StartDBusDaemonAsync(shutdownSource);
        await WaitForDBusDaemonAsync(DBusAddress);

        // A separate connection from the readiness probe; it serves incoming calls for as long as
        // this method is running.
        using var connection = new Connection(DBusAddress);
        await connection.ConnectAsync();

        connection.AddMethodHandler(new DBus.OvpnGtkService());

        // The RequestName reply code is not checked, so startup continues even if the name was not
        // granted.
        await Utils.DBusUtils.RequestDBusServiceNameAsync(DBusServiceName, connection);
        Log.Debug($"OpenVPN GTK service server started successfully and listening with DBus name {connection.UniqueName}");

        // Wait for shutdown
        await shutdownSource.Task;
        // Reached only after the daemon has exited; its Exited handler has already nulled the
        // field, so this stop usually returns immediately.
        Log.Debug("Shutting down OpenVPN GTK service...");
        StopDBusDaemon();
    }

    /// <summary>
    /// Marked async but contains no await, so it runs synchronously.
    /// </summary>
    private static async Task StartDBusDaemonAsync(TaskCompletionSource<object?> shutdownSource)
    {
        // --nofork keeps the daemon as the direct child, so Kill and Exited track it;
        // --print-address makes it write its address to stdout, which ends up in the debug log.
        var psi = new ProcessStartInfo
        {
            FileName = "/usr/bin/dbus-daemon",
            Arguments = $"--config-file {DBusConfigFilePath} --address={DBusAddress} --nofork --nopidfile --print-address",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        _dbusDaemonProcess = new Process { StartInfo = psi };
        // The handlers are attached after Start, but no lines are lost because asynchronous
        // reading only begins at BeginOutputReadLine.
        _dbusDaemonProcess.Start();

        _dbusDaemonProcess.OutputDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data)) Log.Debug($"[dbus-daemon stdout] {e.Data}");
        };

        _dbusDaemonProcess.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data)) Log.Error($"[dbus-daemon stderr] {e.Data}");
        };

        _dbusDaemonProcess.BeginOutputReadLine();
        _dbusDaemonProcess.BeginErrorReadLine();

        _dbusDaemonProcess.EnableRaisingEvents = true;
        _dbusDaemonProcess.Exited += (_, _) =>
        {
            Log.Debug("dbus-daemon exited. Shutting down service");
            // Clearing the field makes any later StopDBusDaemon call a no-op.
            _dbusDaemonProcess = null;
            // TrySetResult does not throw if the source is already complete.
            shutdownSource.TrySetResult(null);
        };
    }

    /// <summary>
    /// Tries a real connection every 100 ms until 5000 ms have elapsed, which is at most about 50
    /// attempts, and each attempt's own duration also counts. The TimeoutException propagates to
    /// Main.
    /// </summary>
    private static async Task WaitForDBusDaemonAsync(string address, int timeoutMs = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                // Try actual D-Bus connection
                using var connection = new Connection(address);
                await connection.ConnectAsync();
                Log.Debug("D-Bus daemon is ready.");
                // The probe connection is disposed on return; only its success matters.
                return;
            }
            catch (Exception)
            {
                Log.Verbose("Waiting for dbus-daemon to be ready...");
                await Task.Delay(100);
            }
        }
        throw new TimeoutException("Timeout waiting for D-Bus daemon to be ready.");
    }

    private static void StopDBusDaemon()
    {
        // Null if the daemon never started, was already stopped, or exited on its own.
        if (_dbusDaemonProcess == null) return;

        try
        {
            if (!_dbusDaemonProcess.HasExited)
            {
                Log.Debug("Stopping D-Bus daemon...");
                // Passing true kills the daemon's whole process tree, not only the daemon itself.
                _dbusDaemonProcess.Kill(true);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Failed to stop D-Bus daemon", ex);
        }
        finally
        {
            try
            {
                // The null-conditional call guards against the Exited handler clearing the field
                // at the same moment.
                _dbusDaemonProcess?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warning($"Failed to dispose dbus-daemon process:\n{ex}");
            }

            // Cleared even if Kill or Dispose failed, so later calls return early.
            _dbusDaemonProcess = null;
        }
    }
}
