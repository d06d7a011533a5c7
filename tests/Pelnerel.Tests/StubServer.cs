/*
 * Starts PelnerelServer.exe under mono on a free loopback port and queues each line of its
 * standard output. The constructor waits for the listening line before setting PELNEREL_BASE_URL,
 * so no test reaches the server before it accepts connections. NextVerificationAddress then takes
 * lines in arrival order, dropping any without the expected prefix, once per device sign-in.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Pelnerel.Tests
{
    /// <summary>
    /// Runs stubs/PelnerelServer on a free loopback port (latest version 1.0.10, device codes live
    /// 3 s) and points PELNEREL_BASE_URL at it.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        public const string LatestVersion = "1.0.10";
        public readonly string BaseUrl;
        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public StubServer()
        {
            TestEnv.Init();
            // Port 0 makes the OS pick a free port. The listener is stopped at once so the server
            // process can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelnerelServer.exe");
            // The arguments are the port, the latest version, the download address and the
            // device-code lifetime. The exe path is quoted so a folder with spaces stays one
            // argument.
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " " + LatestVersion + " " + BaseUrl + "/download 3")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Null data marks the end of the output stream, so it is not queued.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            NextLine("listening ");
            Environment.SetEnvironmentVariable("PELNEREL_BASE_URL", BaseUrl);
        }

        /// <summary>The verification address that the stand-in printed for the next device code.</summary>
        public string NextVerificationAddress()
        {
            string line = NextLine("device code for ");
            // The address is everything after the first " open "; the 6 skips the length of that
            // marker.
            return line.Substring(line.IndexOf(" open ", StringComparison.Ordinal) + 6);
        }

        private string NextLine(string prefix)
        {
            string line;
            // Each take waits up to 20 seconds, and lines with another prefix are discarded. If no
            // matching line arrives, TimeoutException fails the fixture or the test.
            while (_lines.TryTake(out line, TimeSpan.FromSeconds(20)))
                if (line.StartsWith(prefix, StringComparison.Ordinal)) return line;
            throw new TimeoutException("the server stand-in printed no line starting with " + prefix);
        }

        public void Dispose()
        {
            // Kill can throw once the process has already exited; that is ignored so Dispose still
            // releases the process handle.
            try { _process.Kill(); } catch { }
            _process.Dispose();
        }
    }
}
