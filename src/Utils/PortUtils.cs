/*
 * Finds which processes listen on a port by running lsof with terse output and parsing one PID per
 * line into a set. IsPidListeningOnPort polls that lookup, with sleeps between attempts, until any
 * listener appears, then checks for the given PID. GetAvailablePort scans a range and returns the
 * first port where lsof reports no process.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.GTK.Service.Utils
{
    public class PortUtils
    {
        private const int OvpnStartCheckMaxRetries = 5;
        /// <summary>
        /// -t makes lsof print PIDs only, one per line. The result is an empty set when nothing is
        /// found or when nothing in the output parses.
        /// </summary>
        public static HashSet<int> GetPidsListeningOnPort(int port)
        {
            Log.Debug($"Getting all PIDs listening on port: {port}");

            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "/usr/bin/lsof",
                    Arguments = $"-t -i:{port}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                }
            };

            using (process)
            {
                // Only stdout (Item1) is parsed; stderr is ignored.
                var lsofOutput = ProcessUtils.StartAndReadProcessOutput(process).Item1;
                return ExtractPidsFromLsofOutput(lsofOutput);
            }
        }

        public static bool IsPidListeningOnPort(int pid, int port)
        {
            Log.Debug($"Checking if PID: {pid} is listening on port: {port}");
            // At most 5 lookups one second apart, so the calling thread can block for about 5
            // seconds.
            var retriesLeft = OvpnStartCheckMaxRetries;
            var pidsListeningOnPort = new HashSet<int>();
            while (retriesLeft > 0)
            {
                pidsListeningOnPort = GetPidsListeningOnPort(port);
                // Stops as soon as any process listens, so if a different PID holds the port the
                // result is false without further retries.
                if (pidsListeningOnPort.Any())
                {
                    break;
                }

                retriesLeft--;
                // Also sleeps after the last failed attempt before returning.
                Thread.Sleep(1000);
            }

            return pidsListeningOnPort.Contains(pid);
        }
        
        public static int GetAvailablePort(int portMin, int portMax)
        {
            // The range is inclusive: 1194 to 1196 checks three ports. A port counts as free only
            // because lsof shows no listener; nothing reserves it.
            for (var port = portMin; port <= portMax; port++)
            {
                var pidsListening = GetPidsListeningOnPort(port);
                if (pidsListening.Count == 0)
                {
                    // No process is listening on the port
                    return port;
                }
            }

            // No available port found
            throw new NoAvailablePortException($"All ports are occupied from {portMin} to {portMax}");
        }

        internal static HashSet<int> ExtractPidsFromLsofOutput(string lsofOutput)
        {
            Log.Debug("Extracting PIDs from lsof output");
            var pidsSet = new HashSet<int>();
            // Splits on any line ending; blank or non-numeric lines fail TryParse and are skipped.
            var pidsList = Regex.Split(lsofOutput, "\r\n|\r|\n");
            foreach (var pidAsStr in pidsList)
            {
                if (int.TryParse(pidAsStr, out int pidInt))
                {
                    Log.Debug($"Extracted PID: {pidInt}");
                    // Using a set collapses duplicate PIDs, such as one process listed for both
                    // IPv4 and IPv6.
                    pidsSet.Add(pidInt);
                }
            }
            return pidsSet;
        }
    }

    /// <summary>
    /// Thrown by GetAvailablePort when every port in the range has a listener.
    /// </summary>
    public class NoAvailablePortException(string message) : Exception(message)
    {
    }
}
