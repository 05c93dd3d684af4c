/*
 * Tests the messages an operator and a launcher exchange through the network layer, each over a
 * fresh Loopback with two Recorder clients. One recorder sends with a Send method, and the test
 * waits until the other recorder's hooks have noted the expected line. The text of each line
 * therefore ties the sent arguments to what arrived. Other tests cover the start-game hashtable,
 * killing a room's process, uploading requested logs, sending without a connection and server
 * discovery.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SphinxLib.FileReader;
using SphinxLib.Network;
using Xunit;
using ZalriTra.Server;
using static SphinxLib.Network.NetworkCommuncation;
using static Tests.Loopback;

namespace Tests.SphinxLib
{
    public class MessagingTests
    {
        /// <summary>
        /// Every property of StartGameMessage gets a non-default value, so a field dropped anywhere
        /// in transit shows up as a mismatch in the reflection loop below.
        /// </summary>
        private static StartGameMessage FullMessage() => new StartGameMessage
        {
            MapName = "map", RoomName = "room", BuildNumber = "42", ExperienceGuid = "guid", StartTime = "noon",
            Language = "de", IsSubtitles = true, VisualName = "visual", IsEagleVision = true, IsStickMovement = true,
            PlayTime = 60, Difficulty = 2, IsSpectator = true, SpectatorLanguage = "fr", RemoteServerEndpoint = "127.0.0.1",
            RemoteServerPort = 5000, Quickstart = "qs", TeamName = "team", EnforceSteamVR = true, ExeFilename = "game.exe",
        };

        [Fact]
        public void StartGameCarriesEveryField()
        {
            using var net = new Loopback();
            var launcher = new Recorder(net, "launcher");
            var op = new Recorder(net, "operator");
            Assert.True(op.SendStartGame(launcher.ID, FullMessage()));
            launcher.WaitFor("start");
            foreach (var property in typeof(StartGameMessage).GetProperties())
            {
                // A fresh FullMessage is built for each comparison; the values are strings,
                // numbers and bools, so Assert.Equal compares them by value.
                Assert.Equal(property.GetValue(FullMessage()), property.GetValue(launcher.StartGame));
            }
        }

        [Fact]
        public void StartGameMessageRoundTripsAndDefaultsMissingKeys()
        {
            var table = FullMessage().BuildHashtable();
            // Twenty entries, one for each property set in FullMessage.
            Assert.Equal(20, table.Count);
            Assert.Equal(5000, StartGameMessage.Create(table).RemoteServerPort);
            // A table holding only an unrelated int key makes Create fall back to defaults: null
            // strings, false flags and zero numbers.
            var empty = StartGameMessage.Create(new Hashtable { [2] = "an int key" });
            Assert.Null(empty.MapName);
            Assert.False(empty.IsSubtitles);
            Assert.Equal(0, empty.PlayTime);
        }

        [Fact]
        public void StopGameKillsTheRoomsProcess()
        {
            using var net = new Loopback();
            var launcher = new Recorder(net, "launcher");
            var op = new Recorder(net, "operator");
            var roomId = Guid.NewGuid().ToString();
            // sh receives the room id as an extra argument, so the id shows in the process's
            // command line; the trailing ":" keeps sh running around sleep rather than replacing
            // itself with it.
            using var game = Process.Start(new ProcessStartInfo("sh", $"-c \"sleep 60; :\" {roomId}") { UseShellExecute = false });
            using var bystander = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 60; :\" other") { UseShellExecute = false });
            Assert.True(op.SendStopGame(roomId));
            Assert.True(game.WaitForExit(30000));
            // The process started with another argument must survive, which shows that the stop
            // picks processes by room id; it is killed here by hand.
            Assert.False(bystander.HasExited);
            bystander.Kill();
        }

        [Fact]
        public void OperatorAndLauncherExchangeTheirMessages()
        {
            using var net = new Loopback();
            var launcher = new Recorder(net, "launcher");
            var op = new Recorder(net, "operator");

            launcher.SendClientStatus(ClientStatusCode.GameRunning);
            op.WaitFor("status GameRunning");

            op.SendClientUpdate(new List<string> { "u0", "u1", "u2" }, new List<ulong> { launcher.ID });
            launcher.WaitFor($"client {op.ID} u0,u1,u2");
            op.SendLoaderUpdate("1.2", new List<string> { "l0", "l1" });
            launcher.WaitFor("loader 1.2 l0,l1");

            launcher.SendClientProgress(ClientUpdateProgress.UpdateStage.Download, 5, 100, 50);
            op.WaitFor($"progress {launcher.ID} Download 5 100 50");

            op.SendRequestClientBuildStatus(new List<string> { "b2", "b1" });
            // Recorder sorts the expected builds, so the list sent as b2, b1 is noted as "b1,b2".
            launcher.WaitFor("builds? b1,b2");
            launcher.SendClientBuildStatus("1.0.0.7", new List<string> { "b1", "b2" });
            op.WaitFor($"builds {launcher.ID} 1.0.0.7 b1,b2");

            launcher.SendProcessTracking(new TrackingReader.TrackingData { RoomName = "r1", ClientName = "c1", FileInfoLastWriteTime = 99, Tracks = "t" });
            op.WaitFor("tracks r1 c1 99 t");
            op.SendConfirmProcessTracking("r1", "c1", 99);
            // The confirmation is noted on both sides, since each Recorder subscribes to
            // TrackingConfirmedCommand.
            launcher.WaitFor("confirmed r1 99 c1");
            op.WaitFor("confirmed r1 99 c1");

            op.SendCleanCacheAndRestart(launcher.ID);
            launcher.WaitFor("clean");

            launcher.SendAdvertiseImage("shot.jpg", "exp");
            op.WaitFor($"image? {launcher.ID} shot.jpg exp");
            op.SendConfirmRequestImage(launcher.ID, "shot.jpg", "http://upload", "exp");
            launcher.WaitFor("image shot.jpg http://upload exp");
            op.SendDeclineImage(launcher.ID, "shot.jpg", "exp");
            launcher.WaitFor("declined shot.jpg exp");

            op.SendStopGameDelegate(launcher.ID, 7);
            launcher.WaitFor("stop 7");
            op.SendRestartGameDelegate(launcher.ID, 7, "qs");
            launcher.WaitFor("restart 7 qs");
            op.SendSpectateGameDelegate(launcher.ID, 7);
            launcher.WaitFor($"spectate 7 {op.ID}");

            Assert.True(launcher.SetPlayerProps(new Hashtable { ["seat"] = 3 }));
            // The property set by the launcher must appear on the launcher's player in the
            // operator's copy of the room.
            WaitFor(() => op.NetworkClient.CurrentRoom.Players[launcher.ID].CustomProperties["seat"] is 3, "the properties");

            float ping = -1;
            op.OnPingUpdated = value => ping = value;
            // The longer 15000 ms wait leaves time for a ping update to arrive without any
            // request.
            WaitFor(() => ping >= 0, "a ping", 15000);
        }

        [Fact]
        public void RequestedLogsAreUploaded()
        {
            DataFolder.Fill(("Logs/today.log", 0));
            var uploads = new ConcurrentQueue<(string, byte[])>();
            using var web = new WebServer(context =>
            {
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                // The uploaded zip body is stored with its "name" header, which is expected to
                // hold the launcher's name followed by its user id in parentheses.
                uploads.Enqueue((context.Request.Headers["name"], body.ToArray()));
            });
            using var net = new Loopback();
            var launcher = new Recorder(net, "launcher");
            var op = new Recorder(net, "operator");
            Assert.True(op.SendRequestLogs(new List<ulong> { launcher.ID }, web.Url + "logs"));
            WaitFor(() => uploads.Count == 1, "the upload");
            uploads.TryDequeue(out var upload);
            Assert.Equal($"launcher ({launcher.NetworkClient.UserId})", upload.Item1);
            // Entries also checks the generated dxdiag.txt; only today.log from the data folder is
            // expected beside it.
            Assert.Equal(new[] { "Logs/dxdiag.txt", "Logs/today.log" }, LogTests.Entries(upload.Item2));
        }

        [Fact]
        public void SendingWhileDisconnectedFails()
        {
            // Connect is never called, so each send below must return false.
            var alone = new NetworkCommuncation("127.0.0.1:1", "alone");
            Assert.False(alone.SendStartGame(1, FullMessage()));
            Assert.False(alone.SendLoaderUpdate("1", new List<string>()));
            Assert.False(alone.SendIngameStartGame(1, 1));
        }

        [Fact]
        public void DiscoverServerTellsWhetherAServerAnswers()
        {
            using var net = new Loopback();
            var op = new Recorder(net, "operator");
            var otherPort = FreePort();
            // A second server on another port, so discovery is checked against more than the
            // Loopback's own server.
            net.StartServer(new NetworkServer(otherPort));
            // Run as a host's UI thread would: its awaits resume on the host's context.
            Assert.True(op.DiscoverServer("127.0.0.1", net.Port).Result);
            Assert.True(op.DiscoverServer("127.0.0.1", otherPort).Result);
            // Nothing listens on a freshly chosen free port, so with 1000 as the last argument the
            // task completes with false.
            Assert.False(op.DiscoverServer("127.0.0.1", FreePort(), 1000).Result);
        }
    }
}
