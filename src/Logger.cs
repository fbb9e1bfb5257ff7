/*
 * Appends timestamped step messages to one log file under a single lock, so concurrent callers
 * never interleave entries. Before each write, legacy logs are cleared once per process and an
 * oversized log is rotated to a ".1" backup. Every file error is swallowed, so logging never
 * throws.
 */
using System;
using System.IO;

namespace IxvoLin
{
    public static class Logger
    {
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes; reaching it triggers rotation before the next append.
        /// </summary>
        private const long MaxBytes = 2 * 1024 * 1024;
        private static readonly object WriteLock = new();
        private static bool _legacyLogHandled;

        public static void Log(string step, string message)
        {
            try
            {
                string entry = $"[{DateTime.Now:HH:mm:ss.fff}] {step}: {message}";
                lock (WriteLock)
                {
                    RemoveLegacyLogs();
                    RotateIfNeeded();
                    File.AppendAllText(AppPaths.LogFilePath, entry + Environment.NewLine);
                }
            }
            catch { }
        }

        private static void RemoveLegacyLogs()
        {
            if (_legacyLogHandled) return;
            // Set before deleting, so failed deletions are never retried.
            _legacyLogHandled = true;

            foreach (string path in AppPaths.LegacyLogPaths)
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                }
                catch { }
            }

            try
            {
                string dir = AppPaths.LegacyLogDirectory;
                if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                {
                    Directory.Delete(dir);
                }
            }
            catch { }
        }

        private static void RotateIfNeeded()
        {
            try
            {
                string path = AppPaths.LogFilePath;
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length < MaxBytes) return;

                string backup = path + ".1";
                // File.Move fails if the target exists, so the older backup is dropped first.
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(path, backup);
            }
            catch { }
        }
    }
}
