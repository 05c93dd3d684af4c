/*
 * Tests that log collection zips only the expected files, that cleaning deletes the expected old
 * logs and archives, and that error logging reaches log4net. The collect and clean tests first lay
 * out a data folder from the Files table. They then run the code under test and compare the
 * resulting file names, sorted ordinally, with a fixed list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using log4net.Appender;
using log4net.Config;
using SphinxLib;
using SphinxLib.Logging;
using Xunit;

namespace Tests.SphinxLib
{
    public class LogTests
    {
        /// <summary>
        /// Each path comes with a number that is passed to DataFolder.Fill; the expected lists
        /// below depend on these numbers, so changing one changes which files the collect and clean
        /// tests expect.
        /// </summary>
        private static readonly (string, int)[] Files =
        {
            ("Logs/new.log", 0), ("Logs/old.log", 10), ("Logs/new.zip", 0), ("Logs/old.zip", 10), ("Logs/old.txt", 10),
            ("Logs/screenshot-1.jpg", 0), ("Logs/screenshot-0.jpg", 10), ("ServerLogs/server.log", 1),
            ("Crashes/crash.log", 0), ("Crashes/dump/crash.dmp", 0), ("Crashes/old.dmp", 10), ("Crashes/notes.txt", 0),
            ("Special/save.dat", 10), ("Special/other.txt", 0),
        };

        public static string[] Entries(byte[] aZip)
        {
            using var archive = new ZipArchive(new MemoryStream(aZip));
            // Every archive must hold a generated Logs/dxdiag.txt that mentions Linux, even though
            // that file is not in Files.
            Assert.Contains("System: Linux", new StreamReader(archive.GetEntry("Logs/dxdiag.txt").Open()).ReadToEnd());
            // Ordinal order puts upper-case names first, so "dump/crash.dmp" sorts after
            // "Logs/..." and "ServerLogs/...".
            return archive.Entries.Select(entry => entry.FullName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void CollectZipsTheRecentLogs()
        {
            DataFolder.Fill(Files);
            // Crashes/dump/crash.dmp is expected at the archive root as "dump/crash.dmp"; the
            // zips, the screenshots, Crashes/notes.txt and the paths tagged 10 under Logs and
            // Crashes are left out.
            Assert.Equal(new[] { "Crashes/crash.log", "Logs/dxdiag.txt", "Logs/new.log", "ServerLogs/server.log", "dump/crash.dmp" },
                Entries(LogCollector.Collect()));
            // Passing the Special folder adds its save.dat but not other.txt, and also brings in
            // Logs/screenshot-1.jpg.
            Assert.Equal(new[] { "Crashes/crash.log", "Logs/dxdiag.txt", "Logs/new.log", "Logs/screenshot-1.jpg", "ServerLogs/server.log", "Special/save.dat", "dump/crash.dmp" },
                Entries(LogCollector.Collect(DataFolder.Path("Special"))));
        }

        [Fact]
        public void CleanDeletesOldLogsAndArchives()
        {
            DataFolder.Fill(Files);
            LogCleaner.Clean();
            var left = Directory.GetFiles(Helper.GetLogsFolderPath(false)).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal);
            // Only old.log and old.zip are expected to be removed; old.txt and the screenshot
            // tagged 10 stay.
            Assert.Equal(new[] { "new.log", "new.zip", "old.txt", "screenshot-0.jpg", "screenshot-1.jpg" }, left);
        }

        [Fact]
        public void ErrorsGoToLog4net()
        {
            var memory = new MemoryAppender();
            BasicConfigurator.Configure(memory);
            try
            {
                ErrorLogging.LogError("app", new InvalidOperationException("boom"));
                var logged = memory.GetEvents().Single();
                Assert.Equal("Crash occured: boom", logged.RenderedMessage);
                Assert.Equal("boom", logged.ExceptionObject.Message);
            }
            finally
            {
                // Resetting in finally removes the memory appender even when an assert fails, so
                // later tests do not log into it.
                log4net.LogManager.ResetConfiguration();
            }
        }
    }
}
