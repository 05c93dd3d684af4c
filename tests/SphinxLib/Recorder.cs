/*
 * Recorder is a NetworkCommuncation that connects on construction and turns each incoming message
 * hook into one text line in Got. Tests call WaitFor with the exact line they expect, so the
 * format of every Note call is part of what the tests compare. The constructor hands Shutdown to
 * the Loopback's AtEnd. It returns only once the client is in a room, so sends made right after
 * construction have a peer to reach.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SphinxLib.Network;

namespace Tests.SphinxLib
{
    /// <summary>
    /// An operator or launcher whose hooks note what arrives, one line each.
    /// </summary>
    public class Recorder : NetworkCommuncation
    {
        /// <summary>
        /// WaitFor enumerates this queue while Note may still be adding to it, which
        /// ConcurrentQueue permits.
        /// </summary>
        public readonly ConcurrentQueue<string> Got = new ConcurrentQueue<string>();
        /// <summary>
        /// Holds the last message passed to DoStartGame, for the field-by-field comparison in the
        /// tests.
        /// </summary>
        public StartGameMessage StartGame;

        public Recorder(Loopback aNet, string aName) : base(aNet.Address, aName)
        {
            // Tracking confirmations arrive as an event rather than a Do hook; the line lists
            // room, time and client in that order.
            TrackingConfirmedCommand += (room, time, client) => Note($"confirmed {room} {time} {client}");
            Connect();
            aNet.AtEnd(Shutdown);
            // Blocks the constructor until the client has joined a room, so a test can send as
            // soon as both recorders exist.
            Loopback.WaitFor(() => NetworkClient.CurrentRoom != null, aName + " joining the operator room");
        }

        public ulong ID => NetworkClient.ID;

        private void Note(string aLine) => Got.Enqueue(aLine);

        public void WaitFor(string aLine) =>
            Loopback.WaitFor(() => Got.Contains(aLine), aLine + ", having " + string.Join(" / ", Got));

        protected override void DoStartGame(StartGameMessage startGameMessage)
        {
            StartGame = startGameMessage;
            Note("start");
        }

        protected override void DoUpdateClientStatus(ClientStatusCode aClientStatus) => Note($"status {aClientStatus}");
        protected override void DoDownloadClient(ulong operatorId, List<string> list) => Note($"client {operatorId} {string.Join(",", list)}");
        protected override void DoDownloadLoader(string version, List<string> downloadUrls) => Note($"loader {version} {string.Join(",", downloadUrls)}");

        protected override void DoProcessClientUpdateProgress(ulong playerId, ClientUpdateProgress p) =>
            Note($"progress {playerId} {p.Stage} {p.Progress} {p.Total} {p.TotalProgress}");

        /// <summary>
        /// Sorting here makes the noted line independent of the order in which the builds were
        /// sent.
        /// </summary>
        protected override void DoRequestClientBuildStatus(List<string> expectedBuilds) => Note("builds? " + string.Join(",", expectedBuilds.OrderBy(b => b)));
        /// <summary>
        /// This overload of DoUpdateClientStatus, unlike the one taking only a status code, carries
        /// a player's build report.
        /// </summary>
        protected override void DoUpdateClientStatus(ulong playerId, string loaderVersion, List<string> builds) => Note($"builds {playerId} {loaderVersion} {string.Join(",", builds)}");
        protected override void DoProcessTracking(string roomId, string clientName, long trackWriteTime, string tracks) => Note($"tracks {roomId} {clientName} {trackWriteTime} {tracks}");
        protected override void DoCleanCacheAndRestart() => Note("clean");
        protected override void DoRequestImage(ulong clientId, string filename, string experience) => Note($"image? {clientId} {filename} {experience}");
        protected override void DoSendImage(string filename, string url, string experience) => Note($"image {filename} {url} {experience}");
        protected override void DoImageDeclined(string filename, string experience) => Note($"declined {filename} {experience}");
        protected override void DoStopGameDelegate(ulong roomId) => Note($"stop {roomId}");
        protected override void DoRestartGameDelegate(ulong roomId, string quickstart) => Note($"restart {roomId} {quickstart}");
        protected override void DoSpectateGameDelegate(ulong roomId, ulong playerId) => Note($"spectate {roomId} {playerId}");
    }
}
