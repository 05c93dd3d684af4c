/*
 * Checks the quickstart and tracking readers against files placed in the data folder by
 * DataFolder.Fill. Their events are collected in concurrent queues and awaited with
 * Loopback.WaitFor, which polls until the expected entry shows up or throws after its timeout.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using SphinxLib;
using SphinxLib.FileReader;
using Xunit;
using static Tests.Loopback;

namespace Tests.SphinxLib
{
    public class FileReaderTests
    {
        [Fact]
        public void QuickstartsAreListedWatchedAndDeleted()
        {
            // Only files with the quickstart extension are listed, by name without extension;
            // notes.txt is never listed and survives the deletion.
            DataFolder.Fill(("Quickstarts/stage2" + Helper.QuickstartSavefileExtension, 0), ("Quickstarts/notes.txt", 0));
            using var reader = new QuickstartReader();
            var updates = new ConcurrentQueue<string>();
            // Names are sorted ordinally and joined, so each update compares as one string; an
            // empty list becomes "".
            reader.OnUpdate += names => updates.Enqueue(string.Join(",", names.OrderBy(name => name, StringComparer.Ordinal)));
            Assert.Equal(new[] { "stage2" }, reader.GetQuickStarts());

            File.WriteAllText(DataFolder.Path("Quickstarts", "stage3" + Helper.QuickstartSavefileExtension), "");
            WaitFor(() => updates.Contains("stage2,stage3"), "the created quickstart");
            reader.DeleteQuickstartInformation();
            WaitFor(() => updates.Contains(""), "the deleted quickstarts");
            Assert.Empty(reader.GetQuickStarts());
            Assert.True(File.Exists(DataFolder.Path("Quickstarts", "notes.txt")));
        }

        [Fact]
        public void TracksAreReportedAndDeletedOnceConfirmed()
        {
            // The two .swp files differ only in the number passed to Fill: the reader must delete
            // old.txt.swp when constructed and keep new.txt.swp.
            DataFolder.Fill(("Tracks/old.txt.swp", 3), ("Tracks/new.txt.swp", 1), ("Tracks/waiting.txt", 0));
            using var reader = new TrackingReader("client1");
            Assert.False(File.Exists(DataFolder.Path("Tracks", "old.txt.swp")));
            Assert.True(File.Exists(DataFolder.Path("Tracks", "new.txt.swp")));
            var got = new ConcurrentQueue<TrackingReader.TrackingData>();
            reader.OnUpdated += got.Enqueue;

            var room = DataFolder.Path("Tracks", "room1.txt");
            File.WriteAllText(room, "track a");
            WaitFor(() => got.Any(data => data.Tracks == "track a"), "the new tracks");
            File.AppendAllText(room, ", track b");
            WaitFor(() => got.Any(data => data.Tracks == "track a, track b"), "the grown tracks");
            // The latest room1 update carries the client name given to the constructor and the
            // ticks of the file's last write time.
            var last = got.Last(data => data.RoomName == "room1");
            Assert.Equal("client1", last.ClientName);
            Assert.Equal(new FileInfo(room).LastWriteTime.Ticks, last.FileInfoLastWriteTime);

            // Empties the queue so only the reports from SendAllTracksAvailable are counted next.
            while (got.TryDequeue(out _))
            {
            }

            reader.SendAllTracksAvailable();
            // Checked without waiting, so the reports arrive during the call; only the .txt files
            // are reported, by name without extension.
            Assert.Equal(new[] { "room1", "waiting" }, got.Select(data => data.RoomName).OrderBy(name => name, StringComparer.Ordinal));

            // The file is deleted only when both the client name and the exact ticks match;
            // another client, or one tick earlier, leaves it in place.
            reader.TrackingProcessingConfirmed("room1", last.FileInfoLastWriteTime, "client2");
            reader.TrackingProcessingConfirmed("room1", last.FileInfoLastWriteTime - 1, "client1");
            Assert.True(File.Exists(room));
            reader.TrackingProcessingConfirmed("room1", last.FileInfoLastWriteTime, "client1");
            Assert.False(File.Exists(room));
        }
    }
}
