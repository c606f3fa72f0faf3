// Stand-in for the server's voice relay: a UDP socket that admits a client presenting a token
// that ChatServer handed out on voice join, and passes each of its frames to the others in the
// same channel, tagged with the sender's name. Packets as in the client's VoiceClient.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StubServer
{
    class VoiceRelay
    {
        class Seat { public string User, Channel; }

        readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        readonly Dictionary<string, Seat> tokens = new Dictionary<string, Seat>();
        readonly Dictionary<IPEndPoint, Seat> clients = new Dictionary<IPEndPoint, Seat>();

        public int Port { get { return ((IPEndPoint)udp.Client.LocalEndPoint).Port; } }

        public void Start() { new Thread(Run) { IsBackground = true }.Start(); }

        public void Allow(byte[] token, string user, string channel)
        {
            Drop(user);
            lock (tokens) tokens[Convert.ToBase64String(token)] = new Seat { User = user, Channel = channel };
        }

        /// <summary>Takes the user out: their token and their connection stop working.</summary>
        public void Drop(string user)
        {
            lock (tokens)
            {
                foreach (var k in new List<string>(tokens.Keys)) if (tokens[k].User == user) tokens.Remove(k);
                foreach (var k in new List<IPEndPoint>(clients.Keys)) if (clients[k].User == user) clients.Remove(k);
            }
        }

        void Run()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] p;
                try { p = udp.Receive(ref from); }
                catch (SocketException) { continue; }    // a client gone away
                catch (ObjectDisposedException) { return; }
                if (p.Length == 0) continue;
                var sender = new IPEndPoint(from.Address, from.Port);
                lock (tokens)
                {
                    Seat seat;
                    if (p[0] == 1)
                    {
                        bool known = tokens.TryGetValue(Convert.ToBase64String(p, 1, p.Length - 1), out seat);
                        if (known) clients[sender] = seat;
                        Send(new[] { known ? (byte)2 : (byte)3 }, sender);
                    }
                    else if (p[0] == 4 && clients.TryGetValue(sender, out seat))
                    {
                        byte[] name = Encoding.UTF8.GetBytes(seat.User);
                        byte[] outp = new byte[p.Length + 1 + name.Length];
                        outp[0] = 5;
                        outp[1] = (byte)name.Length;
                        Buffer.BlockCopy(name, 0, outp, 2, name.Length);
                        Buffer.BlockCopy(p, 1, outp, 2 + name.Length, p.Length - 1);
                        foreach (var kv in clients)
                            if (kv.Value.Channel == seat.Channel && !kv.Key.Equals(sender)) Send(outp, kv.Key);
                    }
                }
            }
        }

        void Send(byte[] data, IPEndPoint to)
        {
            try { udp.Send(data, data.Length, to); } catch (SocketException) { }
        }
    }
}
