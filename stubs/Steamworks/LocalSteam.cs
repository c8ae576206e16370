// Stand-in only: the Steam settings (environment variables, read at first use) and the UDP transport on 127.0.0.1 behind the Steamworks stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Steamworks
{
    internal static class LocalSteam
    {
        /// <summary>Each datagram: sender id, channel, message length, offset of this piece.</summary>
        private const int Header = 20, Piece = 60000, MaxMessage = 512 * 1024;

        public static readonly ulong Me = Id(Setting("DORLALIX_STEAM_ID") ?? "76561197960265729");
        public static readonly string Name = Setting("DORLALIX_STEAM_NAME") ?? "Player";
        public static readonly ulong LobbyOwner = Id(Setting("DORLALIX_LOBBY_OWNER") ?? "0");
        public static readonly ulong[] LobbyMembers = List("DORLALIX_LOBBY_MEMBERS").Select(Id).ToArray();
        private static readonly Dictionary<ulong, int> _ports = List("DORLALIX_STEAM_PORTS")
            .Select(p => p.Split('=')).ToDictionary(p => Id(p[0]), p => int.Parse(p[1]));

        private static string _socketProblem;
        private static readonly Lazy<Socket> _socket = new Lazy<Socket>(Open);
        private static readonly HashSet<ulong> _accepted = new HashSet<ulong>(), _failed = new HashSet<ulong>();
        /// <summary>Messages from users whose session request is not accepted yet.</summary>
        private static readonly Dictionary<ulong, List<(int Channel, byte[] Data)>> _waiting = new Dictionary<ulong, List<(int, byte[])>>();
        private static readonly Dictionary<ulong, (byte[] Data, int Filled)> _partial = new Dictionary<ulong, (byte[], int)>();
        private static readonly List<(ulong From, int Channel, byte[] Data)> _inbox = new List<(ulong, int, byte[])>();

        private static string Setting(string name) => Environment.GetEnvironmentVariable(name) is string s && s.Trim().Length > 0 ? s : null;
        private static IEnumerable<string> List(string name) => (Setting(name) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        private static ulong Id(string text) => ulong.Parse(text);

        private static Socket Open()
        {
            if (!_ports.TryGetValue(Me, out int port))
            {
                _socketProblem = "no port for " + Me + " in DORLALIX_STEAM_PORTS";
                return null;
            }
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
                return socket;
            }
            catch (SocketException e)
            {
                socket.Dispose();
                _socketProblem = "cannot listen on 127.0.0.1:" + port + ": " + e.Message;
                return null;
            }
        }

        /// <summary>Sends in pieces that fit a datagram. Sending to a user accepts their session, as Steam does.</summary>
        public static bool Send(ulong to, int channel, byte[] data)
        {
            Socket socket = _socket.Value;
            if (socket == null || !_ports.TryGetValue(to, out int port))
            {
                // A peer with no port, or any peer when this user's own socket could not open,
                // gets one session-failed callback, queued for the next RunCallbacks, and gets
                // another only after Accept or Close clears it; Steam itself reports an
                // unreachable peer only once its connection attempt ends.
                if (_failed.Add(to)) Fail(to, _socketProblem ?? "no port for " + to + " in DORLALIX_STEAM_PORTS");
                return false;
            }
            Accept(to);
            var target = new IPEndPoint(IPAddress.Loopback, port);
            int offset = 0;
            do
            {
                int length = Math.Min(Piece, data.Length - offset);
                var datagram = new byte[Header + length];
                BitConverter.TryWriteBytes(datagram.AsSpan(0), Me);
                BitConverter.TryWriteBytes(datagram.AsSpan(8), channel);
                BitConverter.TryWriteBytes(datagram.AsSpan(12), data.Length);
                BitConverter.TryWriteBytes(datagram.AsSpan(16), offset);
                Buffer.BlockCopy(data, offset, datagram, Header, length);
                try { socket.SendTo(datagram, target); }
                catch (SocketException) { return false; }
                offset += length;
            }
            while (offset < data.Length);
            return true;
        }

        private static void Fail(ulong peer, string problem)
        {
            var failed = new SteamNetworkingMessagesSessionFailed_t();
            failed.m_info.m_identityRemote.SetSteamID64(peer);
            failed.m_info.m_eEndReason = 5003; // k_ESteamNetConnectionEnd_Misc_Timeout: the peer could not be reached
            failed.m_info.m_szEndDebug = problem;
            Callback<SteamNetworkingMessagesSessionFailed_t>.Post(failed);
        }

        /// <summary>Takes in the datagrams that arrived; pieces are joined in order per sender.</summary>
        public static void Pump()
        {
            Socket socket = _socket.Value;
            if (socket == null) return;
            var datagram = new byte[65536];
            while (socket.Available > 0)
            {
                int length = socket.Receive(datagram) - Header;
                if (length < 0) continue;
                ulong from = BitConverter.ToUInt64(datagram, 0);
                int channel = BitConverter.ToInt32(datagram, 8), total = BitConverter.ToInt32(datagram, 12), offset = BitConverter.ToInt32(datagram, 16);
                if (offset == 0 && (uint)total <= MaxMessage) _partial[from] = (new byte[total], 0);
                // A piece that is not the next one expected from its sender, or that runs past the
                // message, is dropped, and the message waits unfinished until another offset-0
                // piece replaces it; nothing is resent, unlike Steam's reliable sends.
                if (!_partial.TryGetValue(from, out var part) || offset != part.Filled || offset + length > part.Data.Length) continue;
                Buffer.BlockCopy(datagram, Header, part.Data, offset, length);
                _partial[from] = (part.Data, part.Filled + length);
                if (part.Filled + length < part.Data.Length) continue;
                _partial.Remove(from);
                Arrived(from, channel, part.Data);
            }
        }

        private static void Arrived(ulong from, int channel, byte[] data)
        {
            if (_accepted.Contains(from))
            {
                _inbox.Add((from, channel, data));
                return;
            }
            if (!_waiting.TryGetValue(from, out var waiting))
            {
                _waiting[from] = waiting = new List<(int, byte[])>();
                var request = new SteamNetworkingMessagesSessionRequest_t();
                request.m_identityRemote.SetSteamID64(from);
                Callback<SteamNetworkingMessagesSessionRequest_t>.Post(request);
            }
            waiting.Add((channel, data));
        }

        public static bool Accept(ulong peer)
        {
            _accepted.Add(peer);
            _failed.Remove(peer);
            if (!_waiting.Remove(peer, out var waiting)) return false;
            foreach (var (channel, data) in waiting) _inbox.Add((peer, channel, data));
            return true;
        }

        public static bool Close(ulong peer)
        {
            _failed.Remove(peer);
            _partial.Remove(peer);
            return _accepted.Remove(peer) | _waiting.Remove(peer);
        }

        public static List<(ulong From, byte[] Data)> Receive(int channel, int max)
        {
            Pump();
            var taken = _inbox.Where(m => m.Channel == channel).Take(max).ToList();
            foreach (var m in taken) _inbox.Remove(m);
            return taken.Select(m => (m.From, m.Data)).ToList();
        }
    }
}
