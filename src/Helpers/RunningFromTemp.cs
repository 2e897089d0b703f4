using System;
using System.IO;

namespace ZenleNix.Helpers
{
    /// <summary>
    /// Runs the installer from a copy under the temp folder, so that it can remove the folder it was
    /// started from; later runs remove the copies left there.
    /// </summary>
    static class RunningFromTemp
    {
        private static string CopiesFolder => Path.Combine(Path.GetTempPath(), "ZenleNix-copies");

        public static string CopyToTempAndGetPath()
        {
            var installerPath = typeof(RunningFromTemp).Assembly.Location;
            var folder = Path.Combine(CopiesFolder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var copyPath = Path.Combine(folder, Path.GetFileName(installerPath));
            File.Copy(installerPath, copyPath);
            return copyPath;
        }

        public static void StartCleanup()
        {
            if (!Directory.Exists(CopiesFolder))
            {
                return;
            }
            var runningFolder = Path.GetFullPath(Path.GetDirectoryName(typeof(RunningFromTemp).Assembly.Location));
            foreach (var folder in Directory.EnumerateDirectories(CopiesFolder))
            {
                if (string.Equals(Path.GetFullPath(folder), runningFolder, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    Directory.Delete(folder, true);
                }
                catch (Exception e)
                {
                    // A copy that is still running stays until a later run.
                    Program.HandleNonCriticalError(e);
                }
            }
        }
    }
}
