/*
 * Runs a master server and two NetworkCommuncation peers in one process to show a StartGame
 * message travelling from the operator to the launcher. The server's Dispatcher is called in a
 * loop on its own background thread, OneThreadContext.Install runs before the peers are created,
 * and the launcher's ManualResetEvent lets the main thread block until its DoStartGame hook has
 * fired.
 */
using System;
using System.Threading;
using SphinxLib.Network;
using ZalriTra.Server;

namespace Examples
{
    /// <summary>
    /// A launcher whose hooks print what arrives: that part is the application's.
    /// </summary>
    public class Launcher : NetworkCommuncation
    {
        public readonly ManualResetEvent Started = new ManualResetEvent(false);

        public Launcher(string aMasterServerAddress) : base(aMasterServerAddress, "launcher")
        {
        }

        protected override void DoStartGame(StartGameMessage startGameMessage)
        {
            Console.WriteLine($"launcher: start map {startGameMessage.MapName} in room {startGameMessage.RoomName}");
            Started.Set();
        }
    }

    /// <summary>
    /// Starts a master server on loopback, lets an operator and a launcher meet in the operator room
    /// and sends StartGame from the operator to the launcher.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The port comes from the first argument, defaulting to 14243.
            var port = args.Length > 0 ? int.Parse(args[0]) : 14243;
            var server = new NetworkServer(port, "master");
            server.StartServer();
            var running = true;
            // Background thread, so it never keeps the process alive; it stops once running is set
            // to false.
            new Thread(() => { while (running) server.Dispatcher(); }) { IsBackground = true }.Start();

            OneThreadContext.Install();
            var address = "127.0.0.1:" + port;
            var launcher = new Launcher(address);
            var op = new NetworkCommuncation(address, "operator");
            op.OnStateChangeAction = (status, reason) => Console.WriteLine($"operator: {status}");
            launcher.Connect();
            op.Connect();

            // Polls at most 100 times with 100 ms pauses, about 10 seconds, and carries on without
            // error if the room never reaches two players; the wait at StartGame then times out
            // instead.
            for (var i = 0; i < 100 && op.NetworkClient.CurrentRoom?.PlayerCount != 2; i++)
            {
                Thread.Sleep(100);
            }

            Console.WriteLine($"both are in {op.NetworkClient.CurrentRoom?.Name}");
            // Addressed by the launcher's client id, with a fresh Guid as room name on each run.
            op.SendStartGame(launcher.NetworkClient.ID, new StartGameMessage { MapName = "Hills", RoomName = Guid.NewGuid().ToString() });
            if (!launcher.Started.WaitOne(10000))
            {
                throw new TimeoutException("The launcher got no StartGame");
            }

            // Both peers shut down before the dispatcher loop is stopped and the server shut down.
            op.Shutdown();
            launcher.Shutdown();
            running = false;
            server.Shutdown();
            Console.WriteLine("done");
        }
    }
}
