/*
 * Starts the built server as a child process whose MYO_DEVICE variable names a fresh temporary
 * file, and lets a test append lines to that file, type into its stdin, connect TCP clients and
 * read bytes back. Standard output is collected on a background thread into a shared buffer that
 * every wait polls. Waits fail an assertion after ten seconds and show all output so far. The
 * constructor returns only once the server waits for clients, and Dispose closes the clients,
 * kills the process tree and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyoServer.Tests
{
    // the built MyoServer, started as a process whose stand-in armband reads a temporary file (MYO_DEVICE)
    sealed class MyoServerRun : IDisposable
    {
        /// <summary>
        /// the test output path with its project name replaced, giving the directory MyoServer.dll
        /// is started from and Logs is read from
        /// </summary>
        public static readonly string Dir = AppContext.BaseDirectory.Replace("MyoServer.Tests", "MyoServer");

        private static readonly string Logs = Path.Combine(Dir, "Logs");

        private static readonly string[] Channels = { "EMG", "Accelerometer", "Gyroscope", "Orientation", "Event" };

        /// <summary>
        /// a new GUID per run, so no run reads another run's device file
        /// </summary>
        public readonly string Device = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");

        private readonly Process _process;

        private readonly StringBuilder _output = new StringBuilder();

        private readonly List<TcpClient> _clients = new List<TcpClient>();

        // starts MyoServer with Myo Connect not running (no file yet) and no logs of earlier runs;
        // inTerminal runs it in a pseudo-terminal
        public MyoServerRun(bool inTerminal = false)
        {
            // cleared so that Log's Single() finds only this run's files
            if (Directory.Exists(Logs))
            {
                Directory.Delete(Logs, true);
            }
            string dll = Path.Combine(Dir, "MyoServer.dll");
            // script -qfec runs the command quietly in a pseudo-terminal, flushing output and
            // returning its exit code, with the typescript sent to /dev/null
            var start = inTerminal ? new ProcessStartInfo("script", new[] { "-qfec", "dotnet " + dll, "/dev/null" })
                                   : new ProcessStartInfo("dotnet", new[] { dll });
            start.RedirectStandardInput = start.RedirectStandardOutput = true;
            start.Environment["MYO_DEVICE"] = Device;
            _process = Process.Start(start);
            // the handler runs on another thread, hence the lock shared with Output
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            try
            {
                WaitFor("Waiting for clients to connect...");
            }
            catch
            {
                // using never disposes an object whose constructor threw, so the process is killed
                // here
                Dispose();
                throw;
            }
        }

        public bool HasExited(int milliseconds) => _process.WaitForExit(milliseconds);

        public void Type(string keys)
        {
            _process.StandardInput.Write(keys);
            _process.StandardInput.Flush();
        }

        public void Feed(params string[] lines) => File.AppendAllLines(Device, lines);

        // feeds the line every period until the console shows text
        public void FeedUntil(string line, string text, int period = 100)
        {
            Until(() => { Feed(line); Thread.Sleep(period); return Output.Contains(text); }, text);
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public void WaitFor(string text) => Until(() => Output.Contains(text), text);

        // connects a client to the port and waits for MyoServer to report it
        public NetworkStream Connect(int port, int connection = 1)
        {
            var client = new TcpClient("127.0.0.1", port);
            _clients.Add(client);
            // port 30100 maps to EMG and 30104 to Event; ports outside that range throw
            string text = Channels[port - 30100] + " data source connected.";
            // text that appears n times splits into n+1 parts, so connection = 2 waits for the
            // second report
            Until(() => Output.Split(text).Length > connection, text);
            var stream = client.GetStream();
            stream.ReadTimeout = 10000;
            return stream;
        }

        public static byte[] Read(NetworkStream stream, int count)
        {
            var data = new byte[count];
            stream.ReadExactly(data);
            return data;
        }

        // this run's log of that name in Logs/ beside MyoServer.dll
        public static string Log(string name) => File.ReadAllText(Directory.GetFiles(Logs, "*" + name + ".csv").Single());

        /// <summary>
        /// polls every 20 ms for up to 10 seconds
        /// </summary>
        private void Until(Func<bool> done, string what)
        {
            var end = DateTime.Now.AddSeconds(10);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for: " + what + "\n" + Output);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            _clients.ForEach(c => c.Dispose());
            // Kill(true) ends the whole process tree, which includes dotnet when it runs under
            // script
            _process.Kill(true);
            _process.WaitForExit();
            File.Delete(Device);
        }
    }
}
