using System.Diagnostics;

namespace Brimerel.Xcalibur.Service.Utilities
{
    public static class ProcessUtilities
    {
        /// <summary>
        /// Kills the process and every process it started. Throws when no such process runs.
        /// </summary>
        public static void KillProcessAndChildren(int processId)
        {
            using (var process = Process.GetProcessById(processId))
            {
                process.Kill(true);
            }
        }
    }
}
