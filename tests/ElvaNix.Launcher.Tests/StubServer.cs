/*
 * Starts the Python test server as a child process on a free loopback port and exposes its base
 * URL and the folder of game files. The constructor finds the stubs folder by walking up from the
 * test binaries, launches the script, then waits until the port accepts a connection. Dispose
 * kills the process when the test class finishes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ElvaNix.Launcher.Tests
{
    /// <summary>Starts stubs/server.py on a free port on 127.0.0.1 for the tests of one class.</summary>
    public sealed class StubServer : IDisposable
    {
        public readonly string Url;
        public readonly string Game;
        private readonly Process process;

        public StubServer()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            Game = Path.Combine(root, "stubs", "game");
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "server.py") + "\" --port " + port) { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart (about ten seconds). A SocketException means the
            // server is not listening yet.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port; stopping the listener releases it for
            // the caller.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            process.Kill();
        }
    }
}
