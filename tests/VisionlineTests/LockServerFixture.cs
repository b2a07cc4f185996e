using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IR.Integration.Util;
using IR.Integriti.Integration.Interface;
using VisionlineCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VisionlineTests
{
    /// <summary>
    /// Starts the lock server stand-in on a free local port with a fresh copy of its data, and keeps what it prints.
    /// </summary>
    public class LockServerFixture : IDisposable
    {
        private readonly Process process;
        private readonly List<string> output = new List<string>();

        public LockServerFixture() : this(0)
        {
        }

        /// <summary>Starts the lock server on the given port, or on a free one for 0.</summary>
        internal LockServerFixture(int port)
        {
            // Port 0 lets the system pick a free port, which is read back and released so the
            // server can bind it. A nonzero port, as used to restart a server in place, is taken
            // as given.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var testDir = Path.GetDirectoryName(new Uri(typeof(LockServerFixture).Assembly.CodeBase).LocalPath);
            // The test binaries sit in bin/<configuration>/<framework>, so the parent folder's
            // name is the configuration. From .../bin/Debug/<framework> this gives Debug, and the
            // server is then looked up in stubs/LockServer/bin/Debug/net10.0.
            var configuration = new DirectoryInfo(testDir).Parent.Name;
            var root = testDir;
            while (!File.Exists(Path.Combine(root, "VisionlinePlugin.sln"))) root = Path.GetDirectoryName(root);
            var server = Path.Combine(root, "stubs", "LockServer", "bin", configuration, "net10.0", "LockServer.dll");

            // No data path is passed, so the server reads lockserver.json from its own output
            // folder; standard input is redirected so Type can write to it.
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" {Port}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // e.Data is null once the stream closes, and WaitFor skips such entries.
            process.OutputDataReceived += (s, e) => { lock (output) output.Add(e.Data); };
            process.BeginOutputReadLine();
            WaitFor("listening", 30);
        }

        public int Port { get; }

        public HostInterface Host { get; } = new HostInterface(19);

        public VisionlineWebService Connect(string password = "secret")
        {
            return new VisionlineWebService("127.0.0.1", Port, "admin", password, new LoggingOracle("Visionline", Host, LoggingOracle.LogLevel.Debug));
        }

        /// <summary>Types a line on the lock server's console.</summary>
        public void Type(string line)
        {
            process.StandardInput.WriteLine(line);
        }

        /// <summary>Waits for a printed line holding the text, and returns it.</summary>
        public string WaitFor(string text, int seconds = 10)
        {
            // Polls ten times a second, so the default of 10 seconds is 100 tries. Every line
            // printed since start is searched, so a line printed earlier, even during another
            // test, satisfies a later wait for the same text.
            for (var wait = 0; wait < seconds * 10; wait++)
            {
                lock (output)
                {
                    var line = output.FirstOrDefault(l => l != null && l.Contains(text));
                    if (line != null) return line;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("The lock server did not print: " + text);
        }

        public void Dispose()
        {
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
                // Already stopped.
            }
        }
    }
}
