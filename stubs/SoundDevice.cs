// Stand-in for the sound card under VoiceClient: this machine has no microphone or speaker.
// The microphone plays the 16-bit PCM WAV file named by the MicrophoneWav setting over and over,
// paced like a real device (silence without a file); the speaker drops what it is given.
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace AccountLogin
{
    internal class Microphone
    {
        private readonly short[] samples = new short[0];
        private readonly int frameSamples, frameMs;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private long frames;
        private int pos;

        public Microphone(int frameSamples, int frameMs)
        {
            this.frameSamples = frameSamples;
            this.frameMs = frameMs;
            string file = ConfigurationManager.AppSettings["MicrophoneWav"];
            if (!string.IsNullOrEmpty(file) && File.Exists(file)) samples = ReadWav(file);
        }

        /// <summary>The next frame, once its time has come.</summary>
        public short[] Read()
        {
            long wait = ++frames * frameMs - clock.ElapsedMilliseconds;
            if (wait > 0) Thread.Sleep((int)wait);
            var frame = new short[frameSamples];
            if (samples.Length == 0) return frame;
            for (int i = 0; i < frame.Length; i++, pos = (pos + 1) % samples.Length) frame[i] = samples[pos];
            return frame;
        }

        /// <summary>The first channel of a 16-bit PCM file; anything else gives silence.</summary>
        private static short[] ReadWav(string file)
        {
            using (var r = new BinaryReader(File.OpenRead(file)))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") return new short[0];
                r.ReadBytes(8);
                int channels = 1, bits = 0;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                    int size = r.ReadInt32();
                    if (id == "fmt ")
                    {
                        byte[] fmt = r.ReadBytes(size);
                        channels = BitConverter.ToInt16(fmt, 2);
                        bits = BitConverter.ToInt16(fmt, 14);
                    }
                    else if (id == "data" && bits == 16 && channels > 0)
                    {
                        byte[] data = r.ReadBytes(size);
                        var result = new short[data.Length / 2 / channels];
                        for (int i = 0; i < result.Length; i++) result[i] = BitConverter.ToInt16(data, i * 2 * channels);
                        return result;
                    }
                    else r.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
                }
                return new short[0];
            }
        }
    }

    internal class Speaker
    {
        public void Play(short[] frame) { }
    }
}
