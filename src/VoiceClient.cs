using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AccountLogin
{
    /// <summary>
    /// One voice connection to the server's UDP relay. The client says hello with its token until
    /// the relay accepts or refuses it, then sends its microphone in 20 ms frames of 8 kHz 16-bit
    /// mono and plays the frames that others send, each tagged with the sender's name.
    /// Packets: 1 hello + token, 2 accepted, 3 refused, 4 own frame, 5 name length + name + frame.
    /// </summary>
    internal class VoiceClient : IDisposable
    {
        public event Action Connected;
        /// <summary>Raised off the UI thread with a sentence for the person.</summary>
        public event Action<string> Failed;

        public bool Muted { get; set; }
        public bool Deafened { get; set; }

        private const int FrameSamples = 160, FrameMs = 20;
        // A frame whose RMS passes this counts as speech; speech shows for a moment after it.
        private const double SpeechLevel = 500;
        private static readonly TimeSpan SpeechHold = TimeSpan.FromMilliseconds(300);

        private readonly IPEndPoint server;
        private readonly byte[] token;
        private readonly bool capture;
        private readonly UdpClient udp = new UdpClient();
        private readonly Speaker speaker = new Speaker();
        private readonly Dictionary<string, DateTime> heard = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private volatile bool accepted, ended;
        private DateTime ownSpeech;

        public VoiceClient(IPEndPoint server, byte[] token, bool capture)
        {
            this.server = server;
            this.token = token;
            this.capture = capture;
        }

        /// <summary>Our own voice, from what the microphone gave lately.</summary>
        public bool Speaking { get { return !Muted && !Deafened && DateTime.UtcNow - ownSpeech < SpeechHold; } }

        public bool IsSpeaking(string name)
        {
            DateTime t;
            lock (heard) return heard.TryGetValue(name, out t) && DateTime.UtcNow - t < SpeechHold;
        }

        public void Start()
        {
            udp.Connect(server);
            new Thread(Receive) { IsBackground = true, Name = "voice receive" }.Start();
            new Thread(Send) { IsBackground = true, Name = "voice send" }.Start();
        }

        private void Send()
        {
            try
            {
                byte[] hello = new byte[token.Length + 1];
                hello[0] = 1;
                Buffer.BlockCopy(token, 0, hello, 1, token.Length);
                // UDP can lose the hello, so it is repeated until an answer or 5 s.
                for (int i = 0; i < 10 && !accepted && !ended; i++)
                {
                    udp.Send(hello, hello.Length);
                    Thread.Sleep(500);
                }
                if (ended) return;
                if (!accepted) { Fail("The voice server didn't answer."); return; }
                if (!capture) return;
                var mic = new Microphone(FrameSamples, FrameMs);
                while (!ended)
                {
                    short[] frame = mic.Read();
                    if (Muted || Deafened) continue;
                    if (Level(frame) > SpeechLevel) ownSpeech = DateTime.UtcNow;
                    byte[] packet = new byte[frame.Length * 2 + 1];
                    packet[0] = 4;
                    Buffer.BlockCopy(frame, 0, packet, 1, frame.Length * 2);
                    udp.Send(packet, packet.Length);
                }
            }
            catch (Exception) when (ended) { }
            catch (Exception) { Fail("Voice connection lost."); }
        }

        private void Receive()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (!ended)
            {
                byte[] p;
                try { p = udp.Receive(ref from); }
                catch (SocketException) { continue; }   // the relay not listening yet reads as refused
                catch (ObjectDisposedException) { return; }
                if (p.Length == 0) continue;
                if (p[0] == 2 && !accepted)
                {
                    accepted = true;
                    if (Connected != null) Connected();
                }
                else if (p[0] == 3 && !accepted) { Fail("The voice server refused the connection."); return; }
                else if (p[0] == 5 && p.Length > 1 && p.Length >= 2 + p[1])
                {
                    string name = Encoding.UTF8.GetString(p, 2, p[1]);
                    var frame = new short[(p.Length - 2 - p[1]) / 2];
                    Buffer.BlockCopy(p, 2 + p[1], frame, 0, frame.Length * 2);
                    if (Level(frame) > SpeechLevel) lock (heard) heard[name] = DateTime.UtcNow;
                    if (!Deafened) speaker.Play(frame);
                }
            }
        }

        private static double Level(short[] frame)
        {
            double sum = 0;
            foreach (short s in frame) sum += (double)s * s;
            return frame.Length == 0 ? 0 : Math.Sqrt(sum / frame.Length);
        }

        private void Fail(string message)
        {
            if (ended) return;
            ended = true;
            if (Failed != null) Failed(message);
        }

        public void Dispose()
        {
            ended = true;
            udp.Close();
        }
    }
}
