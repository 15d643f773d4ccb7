using System.Diagnostics;

namespace VELLAREN.Core.Utils;

public static class LogFileUtil
{
    /// <summary>
    /// Gives path, and everything under it, to user; returns chown's exit code.
    /// </summary>
    public static int ChangeFileOwnership(string path, string user)
    {
        return Run("/bin/chown", "-R", user, path);
    }

    /// <summary>
    /// Mode is chmod's octal digits as written in decimal, so 700 means rwx------; returns
    /// chmod's exit code.
    /// </summary>
    public static int ChangeFilePermissions(string path, int mode)
    {
        return Run("/bin/chmod", mode.ToString(), path);
    }

    private static int Run(string fileName, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = new Process { StartInfo = startInfo };
        ProcessUtils.StartAndReadProcessOutput(process);
        return process.ExitCode;
    }
}
