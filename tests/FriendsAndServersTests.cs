/*
 * Exercises friends, servers (guilds) and channels with two logged-in windows against a fresh
 * ChatServer per test. Setup often goes straight through the API with a view's own token
 * (MakeServer, Join) and then waits until the view's FindGuild sees the result, since updates
 * reach the view asynchronously. UI paths are driven by calling the view's private menu builders,
 * then Ui.AnswerPrompts, then Ui.ClickMenu: the answers are queued on the thread pool first
 * because ClickMenu waits for any prompt the click opens to close. Toasts and the view's current
 * server and conversation are checked as the outcome, on both sides of each action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace AccountLogin.Tests
{
    public class FriendsAndServersTests
    {
        /// <summary>
        /// Copied on the UI thread so the test can enumerate it while the view replaces entries.
        /// </summary>
        static List<FriendInfo> Friends(ChatView c) { return Ui.Run(() => new List<FriendInfo>(Priv.Get<List<FriendInfo>>(c, "friends"))); }

        /// <summary>
        /// FindGuild gives null for a server the view doesn't have, which LeaveAndDelete relies on.
        /// </summary>
        static GuildInfo Guild(ChatView c, string id) { return Ui.Run(() => (GuildInfo)Priv.Call(c, "FindGuild", id)); }

        /// <summary>
        /// "current" is the open conversation id, such as "ch:" plus a channel id; pass
        /// "currentGuild" for the selected server.
        /// </summary>
        static string Current(ChatView c, string field = "current") { return Ui.Run(() => Priv.Get<string>(c, field)); }

        static string Token(ChatView c) { return Ui.Run(() => Priv.Get<ApiClient>(c, "api").Token); }

        /// <summary>The owner's server, made through the API, with its id once the view knows it.</summary>
        static string MakeServer(ChatView owner, string name)
        {
            // Creates the server through the API as its owner, bypassing the menu and prompt.
            string id = TestServer.Call(Token(owner), "api/guilds", new Dictionary<string, object> { { "action", "create" }, { "name", name } }).Get("id");
            Ui.WaitFor(() => Priv.Call(owner, "FindGuild", id) != null, "the new server");
            return id;
        }

        /// <summary>
        /// Joins through the API with the view's own token, then waits for the view to list the
        /// server.
        /// </summary>
        static void Join(ChatView c, string invite)
        {
            string id = TestServer.Call(Token(c), "api/guilds", new Dictionary<string, object> { { "action", "join" }, { "invite", invite } }).Get("id");
            Ui.WaitFor(() => Priv.Call(c, "FindGuild", id) != null, "the joined server");
        }

        /// <summary>
        /// The rail's add-server menu, with the code typed into the prompt that "Join a Server"
        /// opens.
        /// </summary>
        static void JoinWith(ChatView c, string code)
        {
            Ui.Do(() => Priv.Call(c, "AddServerMenu"));
            Ui.AnswerPrompts(code);
            Ui.ClickMenu("Join a Server");
        }

        /// <summary>
        /// Opens the server's context menu at a fixed point; the later MenuItems and ClickMenu find
        /// it on screen.
        /// </summary>
        static void ServerMenu(ChatView c, string id) { Ui.Do(() => Priv.Call(c, "GuildMenu", id, new Point(80, 60))); }

        [Fact]
        public void Friends_RequestAcceptRemove()
        {
            using (new TestServer())
            {
                LoginForm fa = App.Open(), fb = App.Open();
                try
                {
                    // bob registers as "Bob"; alice later types "bob" and the toast names him
                    // "Bob", so the lookup ignores case and reports the stored name.
                    ChatView a = App.LogIn(fa, "alice"), b = App.LogIn(fb, "Bob");
                    Ui.Do(() => Priv.Call(a, "ShowFriends", "add"));
                    InputBox box = Priv.Get<InputBox>(a, "addFriend");
                    // A blank name does nothing: no request is made and the toast stays empty.
                    Ui.Do(() => { box.Box.Text = "  "; Priv.Call(a, "SendFriendRequest"); });
                    Assert.Equal("", App.Toast(a));
                    Ui.Do(() => { box.Box.Text = "nobody"; Priv.Call(a, "SendFriendRequest"); });
                    Ui.WaitFor(() => Priv.Get<string>(a, "toast") == "There's no user named nobody.", "the server's error");
                    Ui.Do(() => { box.Box.Text = "bob"; Priv.Call(a, "SendFriendRequest"); });
                    Ui.WaitFor(() => Priv.Get<string>(a, "toast") == "Friend request sent to Bob.", "the request");

                    Ui.WaitFor(() => Friends(b).Any(x => x.Name == "alice" && x.Status == "incoming"), "the incoming request");
                    // The one incoming request is what the home badge counts here.
                    Assert.Equal(1, Ui.Run(() => Priv.Get<GuildRail>(b, "rail").HomeBadge));
                    Ui.Do(() => Priv.Call(b, "ShowFriends", "pending"));
                    ListItem request = App.Items(Priv.Get<OwnerList>(b, "friendsList")).Single(i => i.Tag == "alice");
                    // A pending request offers Accept at index 0 and Decline at index 1, as
                    // FriendButton's index.
                    Assert.Equal(new[] { "Accept", "Decline" }, request.Buttons);
                    Ui.Do(() => Priv.Call(b, "FriendButton", request, 0));
                    Ui.WaitFor(() => Priv.Get<string>(b, "toast") == "You're now friends with alice.", "the accept");
                    Ui.WaitFor(() => Friends(a).Any(x => x.Name == "Bob" && x.Status == "friend"), "the friendship on the other side");

                    // A friend is listed among the home members once the request is accepted.
                    Ui.Do(() => Priv.Call(a, "OpenGuild", "home"));
                    Assert.Contains(App.Items(Priv.Get<OwnerList>(a, "members")), i => i.Text == "Bob");
                    Ui.Do(() => Priv.Call(a, "ShowFriends", "all"));
                    ListItem friend = App.Items(Priv.Get<OwnerList>(a, "friendsList")).Single(i => i.Tag == "Bob");
                    // Index 1 on a friend row removes the friend.
                    Ui.Do(() => Priv.Call(a, "FriendButton", friend, 1));
                    Ui.WaitFor(() => Priv.Get<string>(a, "toast") == "Bob was removed from your friends.", "the removal");
                    Ui.WaitFor(() => Friends(b).Count == 0, "the friendship to end on the other side");
                }
                finally { App.Close(fa, fb); }
            }
        }

        [Fact]
        public void CreateServer_FromRailMenu_OpensItOwned()
        {
            using (new TestServer())
            {
                LoginForm f = App.Open();
                try
                {
                    ChatView c = App.LogIn(f, "alice");
                    Ui.Do(() => Priv.Call(c, "AddServerMenu"));
                    // The first answer is empty: OK leaves the prompt open (" (still open)"), and
                    // the second answer fills the same box, which still held "" before, then
                    // closes it.
                    List<string> seen = Ui.AnswerPrompts("", "Game Night");
                    Ui.ClickMenu("Create a Server");
                    Assert.Equal(new[] { " (still open)", "" }, seen);
                    Ui.WaitFor(() => Priv.Get<string>(c, "toast") == "Server created.", "the new server");
                    // The new server becomes the selected one, alice owns it, and its single text
                    // channel opens.
                    GuildInfo g = Guild(c, Current(c, "currentGuild"));
                    Assert.Equal("Game Night", g.Name);
                    Assert.True(g.IsOwner("alice"));
                    Assert.Equal("ch:" + g.Channels.Single(x => x.Type == "text").Id, Current(c));
                }
                finally { App.Close(f); }
            }
        }

        [Fact]
        public void InviteAndJoin_WrongCodeThenJoinedThenAlreadyIn()
        {
            using (new TestServer())
            {
                LoginForm fa = App.Open(), fb = App.Open();
                try
                {
                    ChatView a = App.LogIn(fa, "alice"), b = App.LogIn(fb, "bob");
                    string id = MakeServer(a, "Game Night");
                    ServerMenu(a, id);
                    // null types nothing, so the prompt's box is read as it was filled in: the
                    // invite code.
                    List<string> shown = Ui.AnswerPrompts((string)null);
                    Ui.ClickMenu("Invite People");
                    string invite = Guild(a, id).Invite;
                    Assert.Equal(new[] { invite }, shown);

                    JoinWith(b, "WRONG123");
                    Ui.WaitFor(() => Priv.Get<string>(b, "toast") == "That invite code isn't valid.", "the server's error");
                    // A rejected code leaves the view on the "main" server.
                    Assert.Equal("main", Current(b, "currentGuild"));
                    JoinWith(b, invite);
                    Ui.WaitFor(() => Priv.Get<string>(b, "toast") == "Joined!", "the join");
                    Assert.Equal(id, Current(b, "currentGuild"));
                    // Back on main, joining the same code again gives the error, yet the view
                    // still opens that server.
                    Ui.Do(() => Priv.Call(b, "OpenGuild", "main"));
                    JoinWith(b, invite);
                    Ui.WaitFor(() => Priv.Get<string>(b, "toast") == "You're already in that server.", "the second join's error");
                    Assert.Equal(id, Current(b, "currentGuild"));
                }
                finally { App.Close(fa, fb); }
            }
        }

        [Fact]
        public void LeaveAndDelete_RemoveTheServer_MovingOthersOut()
        {
            using (new TestServer())
            {
                LoginForm fa = App.Open(), fb = App.Open();
                try
                {
                    ChatView a = App.LogIn(fa, "alice"), b = App.LogIn(fb, "bob");
                    string left = MakeServer(a, "Left"), deleted = MakeServer(a, "Deleted");
                    Join(b, Guild(a, left).Invite);
                    // bob joins both of alice's servers so one can be left and the other deleted
                    // under him.
                    Join(b, Guild(a, deleted).Invite);

                    Ui.Do(() => Priv.Call(b, "OpenGuild", left));
                    ServerMenu(b, left);
                    // bob doesn't own the server, so his menu has no delete entry.
                    Assert.DoesNotContain(Ui.MenuItems(), i => i.Text == "Delete Server");
                    // null accepts the confirmation prompt as it stands.
                    Ui.AnswerPrompts((string)null);
                    Ui.ClickMenu("Leave Server");
                    Ui.WaitFor(() => Priv.Get<string>(b, "toast") == "You left Left.", "the leave");
                    Assert.Null(Guild(b, left));
                    // Leaving the server that was open drops it from the view and selects "main".
                    Assert.Equal("main", Current(b, "currentGuild"));

                    // bob sits in the server alice is about to delete, so his view must move him
                    // out.
                    Ui.Do(() => Priv.Call(b, "OpenGuild", deleted));
                    ServerMenu(a, deleted);
                    Ui.AnswerPrompts((string)null);
                    Ui.ClickMenu("Delete Server");
                    Ui.WaitFor(() => Priv.Get<string>(a, "toast") == "Server deleted.", "the delete");
                    Ui.WaitFor(() => Priv.Get<string>(b, "toast") == "That server is no longer available.", "the other member to be moved out");
                    Assert.Equal("main", Current(b, "currentGuild"));
                }
                finally { App.Close(fa, fb); }
            }
        }

        [Fact]
        public void Channels_OwnerCreatesAndDeletes_OthersMovedOut()
        {
            using (new TestServer())
            {
                LoginForm fa = App.Open(), fb = App.Open();
                try
                {
                    ChatView a = App.LogIn(fa, "alice"), b = App.LogIn(fb, "bob");
                    string id = MakeServer(a, "Game Night");
                    Join(b, Guild(a, id).Invite);
                    Ui.Do(() => Priv.Call(a, "OpenGuild", id));

                    // The "+" of the Text Channels header.
                    ListItem header = App.Items(Priv.Get<OwnerList>(a, "side")).Single(i => i.Key == "add:text");
                    // Only the server's owner sees the "+" on the Text Channels header; bob's side
                    // list has none below.
                    Assert.True(header.HeaderAdd);
                    Ui.AnswerPrompts("Game Chat");
                    Ui.Do(() => Priv.Call(a, "CreateChannel", id, "text"));
                    // "Game Chat" becomes the channel name "game-chat", and the new channel opens
                    // for its creator.
                    Ui.WaitFor(() => Priv.Call(a, "ChannelName", Priv.Get<string>(a, "current")) as string == "game-chat", "the new channel to open");
                    // Strips the "ch:" prefix of the conversation id, leaving the channel id.
                    string channel = Current(a).Substring(3);

                    ServerMenu(a, id);
                    Ui.AnswerPrompts("Squad");
                    Ui.ClickMenu("Create Voice Channel");
                    Ui.WaitFor(() => Guild(a, id).Channels.Any(x => x.Name == "Squad" && x.Type == "voice"), "the voice channel");

                    // Someone who doesn't own the server is offered neither.
                    Ui.Do(() => Priv.Call(b, "OpenConv", "ch:" + channel));
                    Assert.DoesNotContain(App.Items(Priv.Get<OwnerList>(b, "side")), i => i.HeaderAdd);
                    ServerMenu(b, id);
                    Assert.DoesNotContain(Ui.MenuItems(), i => i.Text.StartsWith("Create"));
                    // Closes bob's menu so it doesn't stay on screen among the menus that the
                    // later ClickMenu searches.
                    Ui.Do(() => { foreach (var i in Ui.MenuItems()) ((System.Windows.Forms.ToolStripDropDown)i.Owner).Close(); });

                    ListItem row = App.Items(Priv.Get<OwnerList>(a, "side")).Single(i => i.Key == "ch:" + channel);
                    // bob still has this channel open, so deleting it must move him out with a
                    // toast.
                    Ui.Do(() => Priv.Call(a, "ChannelMenu", row, new Point(100, 100)));
                    Ui.AnswerPrompts((string)null);
                    Ui.ClickMenu("Delete Channel");
                    Ui.WaitFor(() => Priv.Get<string>(b, "toast") == "That channel was deleted.", "the member inside to be moved out");
                    Assert.Null(Ui.Run(() => Priv.Call(b, "FindChannel", channel)));
                }
                finally { App.Close(fa, fb); }
            }
        }
    }
}
