/*
 * Exercises voice chat between two logged-in clients, and the voice relay's refusal of a
 * connection that no login set up. The microphone input is set through a server setting to a
 * generated tone file, so a speaking client sends frames without real hardware. Actions go through
 * the chat view's own handlers and rectangles, and each result is read back from its fields.
 * Results that depend on network round trips are polled. The setting is cleared in a finally so
 * later tests start without the tone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace AccountLogin.Tests
{
    public class VoiceTests
    {
        /// <summary>One second of a loud 440 Hz tone, 8 kHz 16-bit mono.</summary>
        static string ToneWav()
        {
            string file = Path.GetTempFileName();
            using (var w = new BinaryWriter(File.Create(file)))
            {
                // 8000 samples at 8 kHz make one second; each takes 2 bytes, so the data chunk is
                // 16000 bytes.
                int n = 8000;
                // In the 44-byte header, the RIFF size is 36 + 16000 = 16036, the byte rate is
                // 8000 × 2 = 16000 and the block align is 2.
                w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(n * 2);
                // Amplitude 8000 of the 32767 range: at i = 5 the phase is 2π·440·5/8000 ≈ 1.73
                // rad, and sin ≈ 0.988 gives about 7901.
                for (int i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000)));
            }
            return file;
        }

        /// <summary>
        /// Clicks 3 px inside the top-left corner of the named rectangle; the rectangle is read at
        /// click time so the current layout is used.
        /// </summary>
        static void Click(ChatView c, string rect)
        {
            Ui.Do(() =>
            {
                Rectangle r = Priv.Get<Rectangle>(c, rect);
                Priv.Call(c, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, r.X + 3, r.Y + 3, 0));
            });
        }

        /// <summary>
        /// Returns the label of the user's own member row under lounge. Single throws if that row
        /// is missing or duplicated, which fails the test.
        /// </summary>
        static string MyRow(ChatView c, string me)
        {
            return App.Items(Priv.Get<OwnerList>(c, "side")).Single(i => i.Key == "vm:lounge:" + me).Text;
        }

        [Fact]
        public void Voice_JoinHearMuteDeafenLeave()
        {
            using (new TestServer())
            {
                TestServer.Setting("MicrophoneWav", ToneWav());
                LoginForm fa = App.Open(), fb = App.Open();
                try
                {
                    ChatView a = App.LogIn(fa, "alice"), b = App.LogIn(fb, "bob");
                    // The test expects general to be unknown, so the join is refused with a toast.
                    Ui.Do(() => Priv.Call(a, "JoinVoice", "general"));
                    Ui.WaitFor(() => Priv.Get<string>(a, "toast") == "That voice channel doesn't exist.", "the refused join");

                    // A click on the channel's row in the side list.
                    Ui.Do(() =>
                    {
                        var side = Priv.Get<OwnerList>(a, "side");
                        // Finds the lounge row and clicks 5 px into its rectangle, the same path a
                        // user's click takes.
                        int row = Priv.Get<List<ListItem>>(side, "items").FindIndex(i => i.Key == "vc:lounge");
                        Rectangle r = (Rectangle)Priv.Call(side, "RowRect", row);
                        Priv.Call(side, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, r.X + 5, r.Y + 5, 0));
                    });
                    // Checked right away: the click sets Connecting... before the connection
                    // completes.
                    Assert.Equal("Connecting...", Ui.Run(() => Priv.Get<string>(a, "voiceStatus")));
                    Ui.Do(() => Priv.Call(b, "JoinVoice", "lounge"));
                    Ui.WaitFor(() => Priv.Get<string>(a, "voiceStatus") == "Voice Connected", "alice's connection");
                    Ui.WaitFor(() => Priv.Get<string>(b, "voiceStatus") == "Voice Connected", "bob's connection");
                    // Indented rows are channel members, so a count of two means both users show
                    // under lounge.
                    Ui.WaitFor(() => App.Items(Priv.Get<OwnerList>(a, "side")).Count(i => i.Indent) == 2, "both in the channel");

                    Ui.WaitFor(() => (bool)Priv.Call(b, "IsTalking", "alice"), "alice's voice on bob's screen");
                    Click(a, "muteRect");
                    Assert.Equal("alice  (muted)", MyRow(a, "alice"));
                    // Muting must stop alice's frames from reaching bob.
                    Ui.WaitFor(() => !(bool)Priv.Call(b, "IsTalking", "alice"), "alice's frames to stop");
                    // Deafening while muted shows only the deafened label. Unmuting then clears it
                    // too and alice is heard again, so unmuting also lifts deafen.
                    Click(a, "deafRect");
                    Assert.Equal("alice  (deafened)", MyRow(a, "alice"));
                    Click(a, "muteRect");
                    Assert.Equal("alice", MyRow(a, "alice"));
                    Ui.WaitFor(() => (bool)Priv.Call(b, "IsTalking", "alice"), "alice's voice again");

                    Click(a, "leaveRect");
                    // Leaving clears voiceChannel at once, while bob's member list updates only
                    // after the relay reports it.
                    Assert.Null(Ui.Run(() => Priv.Get<string>(a, "voiceChannel")));
                    Ui.WaitFor(() => Priv.Get<Dictionary<string, List<string>>>(b, "voiceMembers")["lounge"].SequenceEqual(new[] { "bob" }), "alice gone from the channel");
                }
                finally
                {
                    App.Close(fa, fb);
                    TestServer.Setting("MicrophoneWav", "");
                }
            }
        }

        [Fact]
        public void Relay_RefusesUnknownToken()
        {
            using (var s = new TestServer())
            {
                string failure = null;
                // Connects straight to the relay's voice port without logging in. Failed is
                // subscribed before Start so the refusal cannot be missed.
                using (var v = new VoiceClient(new IPEndPoint(IPAddress.Loopback, s.Server.VoicePort), new byte[16], false))
                {
                    v.Failed += m => failure = m;
                    v.Start();
                    Ui.WaitFor(() => failure != null, "the refusal", 10);
                }
                // Checked after disposal, against the exact message passed to Failed.
                Assert.Equal("The voice server refused the connection.", failure);
            }
        }
    }
}
