using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AccountLogin.Tests
{
    public class ChatViewTests
    {
        /// <summary>
        /// Copies the conversation's list on the UI thread so the test can enumerate it while the
        /// view keeps appending; a conversation the view has never loaded gives an empty list
        /// instead of throwing.
        /// </summary>
        static List<Msg> Conv(ChatView c, string conv)
        {
            return Ui.Run(() =>
            {
                List<Msg> list;
                return Priv.Get<Dictionary<string, List<Msg>>>(c, "convs").TryGetValue(conv, out list) ? new List<Msg>(list) : new List<Msg>();
            });
        }

        static void Send(ChatView c, string text)
        {
            Ui.Do(() => { Priv.Get<InputBox>(c, "input").Box.Text = text; Priv.Call(c, "SendCurrent"); });
        }

        /// <summary>
        /// The session token the view's ApiClient holds, so a test can later use it straight
        /// against the server.
        /// </summary>
        static string Token(ChatView c) { return Ui.Run(() => Priv.Get<ApiClient>(c, "api").Token); }

        /// <summary>
        /// Registers with the default password "secret1" and logs in through the API only, so this
        /// user posts and sends without a window; Register throws if the name is already taken on
        /// the current server.
        /// </summary>
        static string LogInToken(string name)
        {
            App.Register(name);
            return TestServer.Call(null, "api/login", new Dictionary<string, object> { { "username", name }, { "password", "secret1" } }).Get("token");
        }

        /// <summary>
        /// carol is registered but never logs in, so she is listed with the offline dot while alice
        /// is online.
        /// </summary>
        [Fact]
        public void Connect_OpensGeneralWithMembers_ThenReconnects()
        {
            using (var s = new TestServer())
            {
                App.Register("carol");
                LoginForm f = App.Open();
                try
                {
                    ChatView c = App.LogIn(f, "alice");
                    Assert.Equal("ch:general", Ui.Run(() => Priv.Get<string>(c, "current")));
                    List<ListItem> members = App.Items(Priv.Get<OwnerList>(c, "members"));
                    Assert.Contains(members, i => i.Text == "alice" && i.Dot == Theme.Online);
                    Assert.Contains(members, i => i.Text == "carol" && i.Dot == Theme.Offline);

                    // Stopping and restarting the same ChatServer object keeps its port, so the
                    // view's reconnect attempts find it again.
                    s.Server.Stop();
                    Ui.WaitFor(() => Priv.Get<string>(c, "toast") == "Connection lost. Reconnecting...", "the lost connection");
                    s.Server.Start();
                    Ui.WaitFor(() => Priv.Get<string>(c, "toast") == "Reconnected.", "the reconnection");
                }
                finally { App.Close(f); }
            }
        }

        /// <summary>
        /// No server is listening yet, so every call fails and the view shows the retry toast; the
        /// token was never issued, so once a server appears on that port the view gets rejected and
        /// raises LoggedOut.
        /// </summary>
        [Fact]
        public void Start_WithoutServer_RetriesThenEndsSessionTheServerDoesNotKnow()
        {
            int port = TestServer.FreePort();
            TestServer.Setting("ServerUrl", "http://localhost:" + port + "/");
            string reason = null;
            // The view is built and started on the UI thread directly, without a LoginForm, so the
            // test must dispose it itself in finally.
            ChatView c = Ui.Run(() =>
            {
                var v = new ChatView(new ApiClient { Token = "unknown" }, "alice", 1f);
                v.LoggedOut += r => reason = r;
                v.Start();
                return v;
            });
            try
            {
                Ui.WaitFor(() => Priv.Get<string>(c, "toast") == "Can't reach the server. Retrying...", "the retry");
                using (new TestServer(port: port))
                    Ui.WaitFor(() => reason == "Your session expired. Please log in again.", "the session to end");
            }
            finally { Ui.Do(c.Dispose); }
        }

        [Fact]
        public void SendAndReceive_InGeneral()
        {
            using (var s = new TestServer())
            {
                LoginForm fa = App.Open(), fb = App.Open();
                try
                {
                    ChatView a = App.LogIn(fa, "alice"), b = App.LogIn(fb, "bob");
                    // A whitespace-only message is dropped: Assert.Single below shows only one
                    // message reached bob.
                    Send(a, "   ");
                    Send(a, "hello bob");
                    // The box is already empty when SendCurrent returns, before any reply from the
                    // server.
                    Assert.Equal("", Ui.Run(() => Priv.Get<InputBox>(a, "input").Box.Text));
                    Ui.WaitFor(() => Conv(a, "ch:general").Any(m => m.Text == "hello bob"), "the sender's copy");
                    Ui.WaitFor(() => Conv(b, "ch:general").Any(m => m.Text == "hello bob" && m.From == "alice"), "the other side's copy");
                    Assert.Single(Conv(b, "ch:general"));

                    s.Server.Stop();
                    Ui.WaitFor(() => Priv.Get<string>(a, "toast") == "Connection lost. Reconnecting...", "the lost connection");
                    // With the server down the send fails, and the text stays in the box so it can
                    // be sent again.
                    Send(a, "lost words");
                    Ui.WaitFor(() => Priv.Get<string>(a, "toast") == "Couldn't reach the server.", "the send error");
                    Assert.Equal("lost words", Ui.Run(() => Priv.Get<InputBox>(a, "input").Box.Text));
                }
                finally { App.Close(fa, fb); }
            }
        }

        [Fact]
        public void History_LoadsNewestPageThenOlderOnScrollUp()
        {
            using (new TestServer())
            {
                string poster = LogInToken("poster");
                // Sixty messages go in before alice logs in, so her first load has to page.
                for (int i = 1; i <= 60; i++)
                    TestServer.Call(poster, "api/send", new Dictionary<string, object> { { "conv", "ch:general" }, { "text", "message " + i } });
                LoginForm f = App.Open();
                try
                {
                    ChatView c = App.LogIn(f, "alice");
                    MessageView view = Priv.Get<MessageView>(c, "view");
                    Ui.WaitFor(() => view.HasMore, "the newest page");
                    // The newest page holds 50 of the 60, so it starts at message 11 (60 - 50 +
                    // 1).
                    Assert.Equal(50, Conv(c, "ch:general").Count);
                    Assert.Equal("message 11", Conv(c, "ch:general")[0].Text);

                    // A wheel delta of 120000 is 1000 notches up, far past the top; the scroll is
                    // clamped to 0, which starts loading the older page.
                    Ui.Do(() => Priv.Call(view, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, 120 * 1000)));
                    Assert.Equal(0, Ui.Run(() => Priv.Get<int>(view, "scroll")));
                    Ui.WaitFor(() => Conv(c, "ch:general").Count == 60, "the older page");
                    Assert.False(Ui.Run(() => view.HasMore));
                    // The messages that were on screen stay there: the view moved down by what came above.
                    Assert.True(Ui.Run(() => Priv.Get<int>(view, "scroll")) > 0);
                }
                finally { App.Close(f); }
            }
        }

        [Fact]
        public void DirectMessage_UnreadUntilOpened_NewestOnTop()
        {
            using (new TestServer())
            {
                LoginForm fa = App.Open(), fb = App.Open();
                try
                {
                    ChatView a = App.LogIn(fa, "alice"), b = App.LogIn(fb, "bob");
                    string carol = LogInToken("carol");
                    TestServer.Call(carol, "api/send", new Dictionary<string, object> { { "conv", "dm:bob|carol" }, { "text", "first" } });
                    // carol's DM reaches bob first, so alice's DM must move above it to be on top.
                    Ui.WaitFor(() => Priv.Get<List<string>>(b, "dms").Contains("dm:bob|carol"), "carol's DM");

                    // DM ids in these tests join the two names in alphabetical order with "|".
                    Ui.Do(() => Priv.Call(a, "OpenDm", "bob"));
                    Assert.Equal("dm:alice|bob", Ui.Run(() => Priv.Get<string>(a, "current")));
                    Send(a, "psst");

                    Ui.WaitFor(() => Priv.Get<List<string>>(b, "dms").FirstOrDefault() == "dm:alice|bob", "alice's DM on top");
                    Assert.Equal(1, Ui.Run(() => Priv.Get<Dictionary<string, int>>(b, "unread")["dm:alice|bob"]));
                    GuildRail rail = Priv.Get<GuildRail>(b, "rail");
                    // The home badge reads 2 with one unread DM message from carol and one from
                    // alice, and drops to 1 once alice's DM is opened.
                    Assert.Equal(2, Ui.Run(() => rail.HomeBadge));

                    Ui.Do(() => Priv.Call(b, "OpenConv", "dm:alice|bob"));
                    Assert.False(Ui.Run(() => Priv.Get<Dictionary<string, int>>(b, "unread").ContainsKey("dm:alice|bob")));
                    Assert.Equal(1, Ui.Run(() => rail.HomeBadge));
                    Ui.WaitFor(() => Conv(b, "dm:alice|bob").Any(m => m.Text == "psst"), "the DM's history");
                }
                finally { App.Close(fa, fb); }
            }
        }

        [Fact]
        public void LogOut_ReturnsToLoginAndEndsToken()
        {
            using (new TestServer())
            {
                LoginForm f = App.Open();
                try
                {
                    ChatView c = App.LogIn(f, "alice");
                    string token = Token(c);
                    Rectangle r = Ui.Run(() => Priv.Get<Rectangle>(c, "logoutRect"));
                    // Clicks 5 pixels inside the top-left of the logout button's rectangle.
                    Ui.Do(() => Priv.Call(c, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, r.X + 5, r.Y + 5, 0)));
                    Assert.Equal("Login", App.Mode(f));
                    Assert.Equal("You've been logged out.", App.Status(f));
                    // Polled because the server may end the token only after the window has
                    // already switched back.
                    Ui.WaitFor(() => TestServer.Call(token, "api/state").Status == 401, "the token to end");
                }
                finally { App.Close(f); }
            }
        }

        [Fact]
        public void SessionExpiry_ServerRestarted_BackToLogin()
        {
            // Not in a using block: this server is disposed mid-test so a new one can take the
            // same port.
            var s = new TestServer();
            LoginForm f = App.Open();
            try
            {
                App.LogIn(f, "alice");
                s.Dispose();
                // The new server has no record of alice's token, so the view's next call is
                // rejected and the form returns to login with the expiry status.
                using (new TestServer(port: s.Port))
                    Ui.WaitFor(() => Priv.Get<string>(f, "status") == "Your session expired. Please log in again.", "the expiry");
                Assert.Equal("Login", App.Mode(f));
            }
            finally { App.Close(f); }
        }
    }
}
