using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LimiarLauncher;
using UpdateServer;

namespace LimiarTests
{
    // Each test gets its own folder, removed when the test ends.
    public abstract class Workspace : IDisposable
    {
        protected readonly string Work = Path.Combine(Path.GetTempPath(), "limiar-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly List<string> Status = new List<string>();

        protected string Folder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Work, name)).FullName;
        }

        protected static byte[] Random(int size, int seed)
        {
            var data = new byte[size];
            new Random(seed).NextBytes(data);
            return data;
        }

        // A game folder as the stand-in server publishes it, with content of its own.
        protected string Game(int pckSize)
        {
            string game = Folder("game");
            // A fresh seed on each call gives each game folder new content, so a changed release
            // never matches an earlier one by chance.
            int seed = Guid.NewGuid().GetHashCode();
            File.WriteAllBytes(Path.Combine(game, "Limiar.exe"), Random(4096, seed));
            File.WriteAllBytes(Path.Combine(game, "Limiar.pck"), Random(pckSize, seed + 1));
            return game;
        }

        // Serves the game folder as one release and runs the launcher's update against it.
        protected async Task<Installed> Update(string root, string game, int build, int schema,
            string serverUrl = "ws://127.0.0.1:8081")
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped so the
            // server can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (var server = new Server(port, game, Server.Publish(game, build, schema, serverUrl)))
            {
                // A background thread, so Run cannot keep the process alive; disposing the server
                // closes the listener, which ends Run.
                new Thread(server.Run) { IsBackground = true }.Start();
                return await UpdateEngine.Update(root, "http://127.0.0.1:" + port + "/manifest.json",
                    Status.Add, CancellationToken.None);
            }
        }

        public void Dispose()
        {
            // Deletes recursively, removing everything the test created under Work.
            Directory.Delete(Work, true);
        }
    }
}
