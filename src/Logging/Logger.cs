/*
 * Configures the global Serilog logger, either to a per-user rolling log file or to the console,
 * with both using one output template and Debug as the minimum level. InitLogger builds a per-user
 * folder from the sanitized username and points a file sink at it that rolls daily and on size. It
 * then gives that folder to the user and tightens permissions on the folder and on every .log file
 * under it. Any failure there is logged rather than thrown. InitLoggerStdOut is the console
 * alternative, and whichever call runs last owns Log.Logger.
 */
using VELLAREN.Core.Utils;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace VELLAREN.GTK.Service.Logging;

public static class Logger
{
    private const string GtkServiceLogsFolder = "/var/log/aws-vpn-client";
    private const string LogFilePrefix = "gtk_service_aws_client_vpn_connect_";
    /// <summary>
    /// The template expects ThreadId and ProfileName properties on each event in addition to the
    /// built-in timestamp, level and message.
    /// </summary>
    private static readonly string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}][TI={ThreadId}][{ProfileName}] {Message:lj}{NewLine}{Exception}";
    private const string ThreadIdKey = "ThreadId";
    private const string ProfileNameKey = "ProfileName";
    private const int RetainedFileCountLimit = 31;
    /// <summary>
    /// 1048576 bytes is 1 MiB, so each file rolls over after 1 MiB, and at most 31 files
    /// (RetainedFileCountLimit) are kept.
    /// </summary>
    private const int FileSizeLimitBytes = 1048576;
    
    
    public static void InitLogger(string username)
    {
        // The sanitized name is used both as a path segment under the logs folder and as the owner
        // passed to the ownership change below.
        var sanitizedUsername = UsernameValidator.SanitizeForPath(username);
        var userLogsFolder = Path.Combine(GtkServiceLogsFolder, sanitizedUsername);
        var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Debug);
        // With daily rolling, Serilog inserts the date, plus a counter after a size roll, just
        // before the extension, which is why the name ends in the prefix's underscore.
        var logFilePath = Path.Combine(userLogsFolder, $"{LogFilePrefix}.log");
        
        // From here on every Log call in the process goes to this file and no longer to the
        // console.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(levelSwitch)
            .WriteTo.File(logFilePath,
                outputTemplate: OutputTemplate,
                fileSizeLimitBytes: FileSizeLimitBytes,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: RetainedFileCountLimit)
            .CreateLogger();
        Log.Logger.Information("Logger initialized");
        
        try
        {
            int ownershipExitCode = LogFileUtil.ChangeFileOwnership(userLogsFolder, sanitizedUsername);
            // The mode is passed as the digits of a chmod mode, so 700 means owner-only access to
            // the folder.
            int folderPermissionsExitCode = LogFileUtil.ChangeFilePermissions(userLogsFolder, 700);
            // Non-zero exit codes are only logged, so logger setup still completes when ownership
            // or permission changes fail.
            if (ownershipExitCode != 0)
            {
                Log.Logger.Error($"File ownership change exit code: {ownershipExitCode}");
            }

            if (folderPermissionsExitCode != 0)
            {
                Log.Logger.Error($"File permission change exit code: {folderPermissionsExitCode}");
            }

            // Searching all subdirectories also catches rolled files, and each one is set to 600,
            // which is owner read/write only.
            string[] logFiles = Directory.GetFiles(userLogsFolder, "*.log", SearchOption.AllDirectories);
            foreach (string file in logFiles)
            {
                int filePermissionsExitCode = LogFileUtil.ChangeFilePermissions(file, 600);
                if (filePermissionsExitCode != 0)
                {
                    Log.Logger.Error($"Failed to change permissions on file {file}");
                }
            }
        }
        catch (Exception e)
        {
            // Exceptions from the helper calls or the directory scan end up here and are
            // swallowed, so InitLogger does not throw once the file logger is set.
            Log.Logger.Error($"Error changing perms on log files {e}");
        }
        
    }

    /// <summary>
    /// Console variant with no per-user folder, file rolling or permission steps.
    /// </summary>
    public static void InitLoggerStdOut()
    {
        var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Debug);
        var loggerConfig = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(levelSwitch)
            .WriteTo.Console(outputTemplate: OutputTemplate);
        Log.Logger = loggerConfig.CreateLogger();
        Log.Logger.Information("Logger initialized to write to stdout");
    }
}
