/*
 * Builds paths to named folders under a per-user data folder in the profile's AppData/LocalLow
 * tree, and ends the processes tied to a room. Every folder getter goes through GetFolderPath,
 * which joins the name to the data folder and creates the folder only when asked; the quickstart
 * and server-log getters never create theirs. Killing walks all running processes, reads each
 * command line from /proc when that file exists and from WMI otherwise, and kills every process
 * whose line contains the room id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using log4net;

namespace SphinxLib
{
    /// <summary>
    /// The game's folders under its data folder, and the game processes of a room.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// The logger is named after the declaring type, found through reflection on the running
        /// method.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const string QuickstartSavefileExtension = ".quickstart";

        /// <summary>
        /// Recomputed on every read from the current user's profile folder, so nothing is cached
        /// between calls.
        /// </summary>
        private static string DataFolderPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "AppData", "LocalLow", "Valdemex", "Sphinx");

        public static string GetQuickstartFolderPath()
        {
            return GetFolderPath("Quickstarts", false);
        }

        public static string GetLogsFolderPath(bool create)
        {
            return GetFolderPath("Logs", create);
        }

        public static string GetServerLogsFolderPath()
        {
            return GetFolderPath("ServerLogs", false);
        }

        public static string GetCrashesFolderPath(bool create)
        {
            return GetFolderPath("Crashes", create);
        }

        private static string GetFolderPath(string name, bool create)
        {
            string path = Path.Combine(DataFolderPath, name);
            if (create)
            {
                // CreateDirectory also creates missing parent folders and does nothing when the
                // folder already exists, so repeated calls with create set are harmless.
                Directory.CreateDirectory(path);
            }

            return path;
        }

        /// <summary>
        /// Kills every running process whose command line holds the room id.
        /// </summary>
        public static void KillSphinxProcessByRoomId(string roomId)
        {
            // An empty room id names no room: it is part of every command line.
            if (string.IsNullOrEmpty(roomId))
                return;
            foreach (Process process in Process.GetProcesses())
            {
                // Any failure for one process is logged at debug level and skipped, so one
                // unreadable or already-exited process never stops the loop over the rest.
                try
                {
                    if (GetCommandLine(process.Id).Contains(roomId))
                    {
                        Log.Info($"Killing process {process.Id} of room {roomId}");
                        process.Kill();
                    }
                }
                catch (Exception e)
                {
                    Log.Debug($"Couldn't check process {process.Id}", e);
                }
            }
        }

        private static string GetCommandLine(int processId)
        {
            // Linux (Mono) shows each command line in /proc; Windows through WMI.
            string procFile = "/proc/" + processId + "/cmdline";
            // The /proc file separates arguments with NUL characters, so replacing them gives one
            // searchable line: "game\0-room\0abc\0" becomes "game -room abc ".
            return File.Exists(procFile)
                ? File.ReadAllText(procFile).Replace('\0', ' ')
                : GetCommandLineFromWmi(processId);
        }

        private static string GetCommandLineFromWmi(int processId)
        {
            // The query selects at most the one process with this id.
            using (var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + processId))
            {
                foreach (ManagementBaseObject process in searcher.Get())
                {
                    // Returns on the first result; a null CommandLine value becomes an empty
                    // string, which contains no non-empty room id.
                    return process["CommandLine"]?.ToString() ?? "";
                }
            }

            // Reached when no process matched, for example because it exited between listing and
            // querying.
            return "";
        }
    }
}
