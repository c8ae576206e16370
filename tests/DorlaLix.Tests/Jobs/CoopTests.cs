/*
 * Starts two processes of the built example program, a host and a guest, each with its own
 * temporary folders, and points both at the same lobby and UDP port map through environment
 * variables. Copy drives a process by writing lines to its standard input and collecting what it
 * prints. Run sends a trailing /money as a marker that the line before it has been handled. Until
 * trades short waits between the two processes and repeats a command until the reply holds the
 * expected text. The test chains these steps to follow a Zen mode request from the guest's window
 * through the host and back to both copies.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace DorlaLix.Tests.Jobs;

/// <summary>Job 32: two running copies of the example, a host and a guest, linked over the Steam stand-in on 127.0.0.1.</summary>
public class CoopTests
{
    /// <summary>
    /// These fixed ids serve three purposes: each process's --steam-id, the lobby owner and member
    /// list, and the keys of the port map.
    /// </summary>
    const ulong HostId = 76561197960265729, GuestId = 76561197960265730;

    /// <summary>A copy of the built example in folders of its own, typed into over standard input.</summary>
    sealed class Copy : IDisposable
    {
        /// <summary>
        /// Each copy gets a fresh folder, so two copies never share game or data files; Dispose
        /// removes it.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "dorlalix-coop-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The output event writes to this on a background thread, so every read and write takes
        /// the lock.
        /// </summary>
        readonly StringBuilder _output = new StringBuilder();
        readonly Process _process;

        public Copy(ulong id, string ports, bool guest)
        {
            // Maps the test's output folder onto the example's by swapping the project path, e.g.
            // .../tests/DorlaLix.Tests/bin/Debug/ becomes .../examples/Host/bin/Debug/.
            string program = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "DorlaLix.Tests"), Path.Combine("examples", "Host")), "DorlaLix.Host.dll");
            Assert.True(File.Exists(program), "build the example first: " + program);
            // Uses the dotnet host named by DOTNET_HOST_PATH when it is set, otherwise "dotnet" as
            // found on the path.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            // ArgumentList passes each entry as a single argument, so temporary paths with spaces
            // need no quoting.
            foreach (string arg in new[] { program, "--game", Path.Combine(_root, "game"), "--data", Path.Combine(_root, "data"), "--steam-id", id.ToString() })
                start.ArgumentList.Add(arg);
            if (guest) start.ArgumentList.Add("--guest");
            start.Environment["DORLALIX_LOBBY_OWNER"] = HostId.ToString();
            start.Environment["DORLALIX_LOBBY_MEMBERS"] = HostId + "," + GuestId;
            start.Environment["DORLALIX_STEAM_PORTS"] = ports;
            _process = Process.Start(start);
            // The handler is attached before BeginOutputReadLine, so the first lines are not lost.
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public void Type(params string[] lines)
        {
            foreach (string line in lines) _process.StandardInput.WriteLine(line);
        }

        /// <summary>Types the line, then /money to know when it has run; returns what they printed.</summary>
        public string Run(string line)
        {
            // Only output printed after this point is searched, so a /money reply from an earlier
            // call cannot end the wait.
            int mark = Output.Length;
            Type(line, "/money");
            // Polls every 50 ms for up to 30 s. It stops once the echoed ">>> /money" and a later
            // "money: " line have both appeared, because lines are read in order and that means
            // the line typed before /money has run.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(50))
                if (Output.IndexOf(">>> /money", mark, StringComparison.Ordinal) is int at and >= 0 && Output.IndexOf("money: ", at, StringComparison.Ordinal) >= 0)
                    return Output.Substring(mark);
            // Assert.Fail throws, so the return is never reached.
            Assert.Fail("no answer to '" + line + "':\n" + Output);
            return null;
        }

        public void Dispose()
        {
            // Kills the whole process tree and waits up to 10 s so the folders are free; if the
            // delete still fails, the folder is left behind.
            _process.Kill(true);
            _process.WaitForExit(10000);
            _process.Dispose();
            try { Directory.Delete(_root, true); }
            catch (IOException) { }
        }
    }

    /// <summary>Two free UDP ports on 127.0.0.1, one for each Steam id.</summary>
    static string Ports()
    {
        static Socket Bound()
        {
            // Binding to port 0 lets the system choose a free port, and keeping both sockets open
            // together makes the two ports differ.
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return socket;
        }
        using Socket a = Bound(), b = Bound();
        // Produces "id=port,id=port", e.g. "<HostId>=50123,<GuestId>=50124". The sockets close on
        // return, so the processes can bind those ports.
        return $"{HostId}={((IPEndPoint)a.LocalEndPoint).Port},{GuestId}={((IPEndPoint)b.LocalEndPoint).Port}";
    }

    /// <summary>Both copies run a second (in real time, as the lobby is open), then one runs the line, until it prints the text.</summary>
    static void Until(Copy host, Copy guest, Copy who, string line, string text)
    {
        string printed = "";
        // The clock is checked only between rounds, and each Run can wait 30 s on its own, so a
        // slow round can run past 60 s; only the latest round's reply is tested.
        for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(60) && !printed.Contains(text);)
        {
            (who == host ? guest : host).Type("/wait 0.5");
            // The other copy's wait is typed without blocking, but this copy's wait is awaited, so
            // both have advanced before the line runs.
            who.Run("/wait 0.5");
            printed = who.Run(line);
        }
        Assert.True(printed.Contains(text), $"'{line}' never printed '{text}':\n{who.Output}");
    }

    [Fact]
    public void AZenSwitchTheGuestAsksForFromItsWindowShowsInBothCopiesAquarium()
    {
        string ports = Ports();
        using var host = new Copy(HostId, ports, false);
        using var guest = new Copy(GuestId, ports, true);
        // The three replies are joined, so the placement message can come from any of them.
        Assert.Contains("Aquarium placed", host.Run("tank.place") + host.Run("/key F8") + host.Run("/key Mouse0"));

        // The guest must see the host's tank before its menu can ask for a change.
        Until(host, guest, guest, "tank.status", "copy of the host's tank");
        Assert.Contains("Asking the host...", guest.Run("tank.menu") + guest.Run("/click Zen mode is OFF: turn on"));

        // The switch has to show on the guest first and then on the host.
        Until(host, guest, guest, "tank.status", "Zen: no attacks");
        Until(host, guest, host, "tank.status", "Zen: no attacks");
    }
}
