using System.Diagnostics;

namespace VELLAREN.Core.Utils;

public static class ProcessUtils
{
    /// <summary>
    /// Starts the process, whose start info must redirect standard output and error, and waits
    /// for it to exit; Item1 is what it wrote to standard output and Item2 to standard error.
    /// </summary>
    public static (string, string) StartAndReadProcessOutput(Process process)
    {
        process.Start();
        // Error is read in the background so that neither pipe can fill and block the process.
        var errorTask = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        var error = errorTask.GetAwaiter().GetResult();
        process.WaitForExit();
        return (output, error);
    }
}
