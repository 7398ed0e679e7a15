using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Example;
using Xunit;

namespace Tests;

/// <summary>Two example processes, a host and a client on 127.0.0.1: the harness the two-games tests share.</summary>
public static class TwoGames
{
    /// <summary>One example process, fed commands on stdin; its output is read as it comes.</summary>
    public sealed class GameProcess : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new();
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;

        public GameProcess(string option, int port, string ready, params string[] more)
        {
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { typeof(World).Assembly.Location, option, port.ToString(), "--folder", Folder }.Concat(more)) start.ArgumentList.Add(arg);
            process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try { Until(ready, 0); }
            catch { Dispose(); throw; }
        }

        /// <summary>Waits until the output from offset on holds text, and returns that part.</summary>
        public string Until(string text, int from)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                lock (output)
                    if (output.ToString(from, output.Length - from) is var said && said.Contains(text)) return said;
                if (clock.Elapsed.TotalSeconds > 30) lock (output) throw new TimeoutException($"No \"{text}\" in:\n{output}");
                Thread.Sleep(20);
            }
        }

        /// <summary>Runs a command and returns what it printed (a "wait 0" marks its end).</summary>
        public string Run(string line)
        {
            int from;
            lock (output) from = output.Length;
            process.StandardInput.WriteLine(line);
            process.StandardInput.WriteLine("wait 0");
            var said = Until("Waited 0 s.", from).ReplaceLineEndings("\n");
            return said[..said.IndexOf("Waited 0 s.")];
        }

        /// <summary>What is on screen once it holds text (news from the other game takes a moment).</summary>
        public string Show(string text)
        {
            var clock = Stopwatch.StartNew();
            string shown;
            while (!(shown = Run("show")).Contains(text) && clock.Elapsed.TotalSeconds < 10) Run("wait 0.2");
            return shown;
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public int Quit()
        {
            process.StandardInput.WriteLine("quit");
            Until("Left the world.", 0);
            Assert.True(process.WaitForExit(15000));
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited) { process.Kill(true); process.WaitForExit(); }
            process.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
