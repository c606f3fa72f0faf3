/*
 * Builds the whole post-login screen as one custom-painted control that hosts child list controls
 * and paints the headers, tabs, toast line, voice panel and user bar itself. Start fetches the
 * initial state, retrying until it succeeds, and then hands off to SyncLoop, which long-polls
 * using the lastId and version cursors. Each response goes through AddMessage and ApplyPeople,
 * which rebuild the side list, member list, guild rail and friends list from shared in-memory
 * collections. The current key and currentGuild drive navigation: OpenGuild, OpenConv and
 * ShowFriends set them and swap which panels are visible. Every async server call checks running
 * and IsDisposed after its await and ends the session on status 401.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AccountLogin
{
    /// <summary>The whole main screen after you log in: a guild rail on the far left, channels or the friends hub in the middle.</summary>
    internal class ChatView : Control
    {
        /// <summary>
        /// Raised by Expire with an explanatory message, or by LogOut with null. Either way the
        /// sync loop has already been stopped.
        /// </summary>
        public event Action<string> LoggedOut;
        /// <summary>
        /// Id of the guild opened after the first state arrives and after deleting or leaving a
        /// server. "home" is a separate pseudo-guild that holds the friends hub and the DMs.
        /// </summary>
        private const string GuildMain = "main";

        /// <summary>
        /// Used by Flash to blink the owning form's taskbar entry when a DM arrives while another
        /// window is active.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool FlashWindow(IntPtr hWnd, bool invert);

        /// <summary>
        /// Shared client for every request. LogOut copies its Token into a separate client for the
        /// logout call.
        /// </summary>
        private readonly ApiClient api;
        public readonly string Me;
        /// <summary>
        /// UI scale factor. Every pixel size passes through Px, so all geometry scales together.
        /// </summary>
        private readonly float S;
        /// <summary>
        /// Ticks every 500 ms and only clears expired toasts.
        /// </summary>
        private readonly System.Windows.Forms.Timer uiTimer = new System.Windows.Forms.Timer();

        // Navigation. current is what the middle panel shows: null (home / pick something), "friends", "ch:<id>", "dm:<a>|<b>".
        private string current = "ch:general";
        /// <summary>
        /// One of "online", "all", "pending" or "add". It is kept across visits, so returning to
        /// Home reopens the same tab.
        /// </summary>
        private string friendsTab = "online";

        // Data from the server.
        private readonly List<GuildInfo> guilds = new List<GuildInfo>();
        /// <summary>
        /// Either a guild id or "home". OpenConv derives it from the conversation key via
        /// GuildOfConv.
        /// </summary>
        private string currentGuild = GuildMain;
        /// <summary>
        /// The last conversation key opened per guild, including "home", so that switching servers
        /// returns to the same place.
        /// </summary>
        private readonly Dictionary<string, string> lastConvInGuild = new Dictionary<string, string>();
        private readonly List<Member> users = new List<Member>();
        private readonly List<FriendInfo> friends = new List<FriendInfo>();
        /// <summary>
        /// DM conversation keys, newest activity first. AddMessage moves a DM to the front whenever
        /// a message for it arrives.
        /// </summary>
        private readonly List<string> dms = new List<string>();
        /// <summary>
        /// Message lists per conversation key. AddMessage and LoadHistory keep each list sorted
        /// ascending by Id, with no repeated ids.
        /// </summary>
        private readonly Dictionary<string, List<Msg>> convs = new Dictionary<string, List<Msg>>();
        /// <summary>
        /// Whether the server reported older history for a conversation. It is copied into the view
        /// when the conversation is shown.
        /// </summary>
        private readonly Dictionary<string, bool> hasMore = new Dictionary<string, bool>();
        /// <summary>
        /// Conversations whose first history page has already been requested successfully, so
        /// OpenConv does not fetch it again.
        /// </summary>
        private readonly HashSet<string> loaded = new HashSet<string>();
        /// <summary>
        /// Unread counts per conversation. They grow only for live messages from others in a
        /// conversation that is not open, and OpenConv clears them.
        /// </summary>
        private readonly Dictionary<string, int> unread = new Dictionary<string, int>();
        /// <summary>
        /// Sync cursor sent to api/sync. It stays zero together with version until the initial
        /// state is applied, and ValidateLocation uses that to skip its checks.
        /// </summary>
        private long lastId;
        private long version;
        /// <summary>
        /// Goes false on logout, expiry or dispose. The loops and every pending async callback
        /// check it after each await.
        /// </summary>
        private bool running = true;
        /// <summary>
        /// Blocks a second send while one is still in flight.
        /// </summary>
        private bool sending;
        /// <summary>
        /// False after a failed sync. While false, the connection toast never times out and the
        /// user-bar dot is drawn offline.
        /// </summary>
        private bool connected = true;

        // Voice stays a classic panel at the bottom of the channel list.
        private VoiceClient voice;
        /// <summary>
        /// Channel id of the voice session. It is set before the connection completes so the panel
        /// can show "Connecting...", and VoicePanelH depends on it.
        /// </summary>
        private string voiceChannel;
        /// <summary>
        /// Gives a 4 second grace period in ValidateLocation before the server's member list counts
        /// as proof of disconnection.
        /// </summary>
        private DateTime voiceJoinedAt;
        /// <summary>
        /// Maps each voice channel id to the names the server reports in it.
        /// </summary>
        private readonly Dictionary<string, List<string>> voiceMembers = new Dictionary<string, List<string>>();
        private string voiceStatus = "";
        private Color voiceStatusColor;
        /// <summary>
        /// Polls speaking state every 100 ms, only while a VoiceClient exists.
        /// </summary>
        private readonly System.Windows.Forms.Timer voiceTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Comma-joined names of everyone currently talking. The side list is rebuilt only when
        /// this string changes.
        /// </summary>
        private string speakingSignature = "";

        // Panels.
        private readonly OwnerList side;
        private readonly OwnerList members;
        private readonly OwnerList friendsList;
        private readonly GuildRail rail;
        private readonly MessageView view;
        private readonly InputBox input;
        private readonly InputBox addFriend;

        // Fonts.
        private readonly Font titleFont;
        private readonly Font smallFont;
        private readonly Font smallBold;
        private readonly Font tabFont;
        private readonly Font avatarFont;
        private readonly Font nameFont;
        private readonly Font hashFont;

        /// <summary>
        /// Rounds to the nearest integer with Math.Round's default to-even rule. At S = 1.25,
        /// Px(50) is 62.5, which gives 62, and Px(72) is 90.
        /// </summary>
        private int Px(float v) { return (int)Math.Round(v * S); }
        private int RailW { get { return Px(72); } }
        private int SideW { get { return Px(240); } }
        private int LeftW { get { return RailW + SideW; } }
        private int MembersW { get { return Px(232); } }
        private int HeaderH { get { return Px(50); } }
        private int UserBarH { get { return Px(58); } }
        /// <summary>
        /// Zero when not in voice, which lets the side list extend down to the user bar.
        /// </summary>
        private int VoicePanelH { get { return voiceChannel == null ? 0 : Px(78); } }
        private bool OnFriends { get { return current == "friends"; } }

        /// <summary>
        /// Bottom status text. It shows until toastUntil passes, and it is kept longer while
        /// disconnected.
        /// </summary>
        private string toast = "";
        private Color toastColor;
        private DateTime toastUntil;

        // Fixed-position hit rects.
        private readonly List<KeyValuePair<string, Rectangle>> tabRects = new List<KeyValuePair<string, Rectangle>>();
        /// <summary>
        /// Computed in OnLayout, except tabRects, and used by both OnPaint and HitTest.
        /// </summary>
        private Rectangle userBar, logoutRect, addButtonRect, sideHeader;
        private Rectangle voicePanel, muteRect, deafRect, leaveRect;
        /// <summary>
        /// HitTest key under the mouse, or empty. OnPaint uses it to draw hover colors.
        /// </summary>
        private string hot = "";

        /// <summary>
        /// Creates the fonts and child controls, then wires every event. Nothing talks to the
        /// server until Start is called.
        /// </summary>
        public ChatView(ApiClient api, string me, float scale)
        {
            this.api = api;
            Me = me;
            S = scale;
            // The control paints everything outside the child controls itself, double-buffered,
            // and repaints on resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
            titleFont = new Font("Segoe UI", 12, FontStyle.Bold);
            smallFont = new Font("Segoe UI", 8.5f);
            tabFont = new Font("Segoe UI", 10);
            avatarFont = new Font("Segoe UI", 10, FontStyle.Bold);
            nameFont = new Font("Segoe UI", 10, FontStyle.Bold);
            smallBold = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            hashFont = new Font("Segoe UI", 15);

            side = new OwnerList(S) { BackColor = Theme.Side };
            members = new OwnerList(S) { BackColor = Theme.Side };
            friendsList = new OwnerList(S) { BackColor = Theme.Bg, Visible = false };
            view = new MessageView(S) { Me = me };
            // Message input capped at 2000 characters. The add-friend box below is capped at 20
            // and starts hidden.
            input = new InputBox("Message #general", false, S);
            input.Box.MaxLength = 2000;
            addFriend = new InputBox("Enter a username", false, S) { Visible = false };
            addFriend.Box.MaxLength = 20;
            rail = new GuildRail(S);
            Controls.Add(rail);
            Controls.Add(side);
            Controls.Add(members);
            Controls.Add(friendsList);
            Controls.Add(view);
            Controls.Add(input);
            Controls.Add(addFriend);

            // The rail reports "add" for its plus button. Any other id is a guild to open.
            rail.Clicked += delegate(string id)
            {
                if (id == "add") { AddServerMenu(); return; }
                OpenGuild(id);
            };
            // The point arrives in rail coordinates and is converted through screen coordinates,
            // because GuildMenu shows the menu relative to this control.
            rail.RightClicked += delegate(string id, Point p) { GuildMenu(id, PointToClient(rail.PointToScreen(p))); };

            // Dispatches on key prefix. Headers have null keys and do nothing, "vc:" joins voice,
            // "vm:" voice-member rows ignore left clicks, and anything else is a conversation key.
            side.ItemClicked += delegate(ListItem it)
            {
                if (it.Key == null) return;
                if (it.Key == "friends") { ShowFriends(friendsTab); return; }
                if (it.Key.StartsWith("vc:", StringComparison.Ordinal)) { JoinVoice(it.Key.Substring(3)); return; }
                if (it.Key.StartsWith("vm:", StringComparison.Ordinal)) return;
                OpenConv(it.Key);
            };
            // Header plus buttons. CreateChannel checks ownership again before prompting.
            side.ButtonClicked += delegate(ListItem it, int index)
            {
                if (it.Key == "add:text") { CreateChannel(currentGuild, "text"); return; }
                if (it.Key == "add:voice") CreateChannel(currentGuild, "voice");
            };
            voiceTimer.Interval = 100;
            // Builds a signature of who is talking across all voice channels. For example, if
            // alice and bob talk, it is "alice,bob,", and the side list is rebuilt only when that
            // differs from the last one.
            voiceTimer.Tick += delegate
            {
                if (voice == null) return;
                var sig = new System.Text.StringBuilder();
                foreach (var kv in voiceMembers)
                    foreach (var n in kv.Value)
                        if (IsTalking(n)) sig.Append(n).Append(',');
                string s = sig.ToString();
                if (s != speakingSignature) { speakingSignature = s; RebuildSide(); }
            };
            // Both left and right clicks open the person menu at the cursor position, converted to
            // this control's coordinates.
            members.ItemClicked += delegate(ListItem it) { MemberMenu(it, members, PointToClient(Cursor.Position)); };
            members.ItemRightClicked += delegate(ListItem it, Point p) { MemberMenu(it, members, PointToClient(Cursor.Position)); };
            // Channel rows ("ch:" or "vc:") get the channel menu. Other rows that carry a person
            // name in Tag, such as DMs and voice members, get the person menu.
            side.ItemRightClicked += delegate(ListItem it, Point p)
            {
                if (it.Key != null && (it.Key.StartsWith("ch:", StringComparison.Ordinal) || it.Key.StartsWith("vc:", StringComparison.Ordinal))) { ChannelMenu(it, PointToClient(Cursor.Position)); return; }
                if (it.Tag != null) MemberMenu(it, side, PointToClient(Cursor.Position));
            };
            friendsList.ButtonClicked += FriendButton;
            // Rows with a name in Tag open a DM. Header rows have no Tag.
            friendsList.ItemClicked += delegate(ListItem it) { if (it.Tag != null) OpenDm(it.Tag); };
            // The message view asks for an older page when needed, and LoadHistory uses the oldest
            // loaded id as the cursor.
            view.NeedOlder += delegate { LoadHistory(current, true); };
            input.Box.KeyDown += delegate(object o, KeyEventArgs e)
            {
                // SuppressKeyPress keeps Enter from reaching the text box after it triggers a
                // send.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SendCurrent(); }
            };
            addFriend.Box.KeyDown += delegate(object o, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SendFriendRequest(); }
            };
            // Only the Send Request button's area is repainted, because its color depends on
            // whether the box has text.
            addFriend.Box.TextChanged += delegate { Invalidate(addButtonRect); };

            uiTimer.Interval = 500;
            uiTimer.Tick += delegate
            {
                // A toast is cleared only while connected, so the connection-lost message stays
                // visible until sync recovers.
                if (toast.Length > 0 && DateTime.Now > toastUntil && connected) { toast = ""; Invalidate(); }
            };
            uiTimer.Start();
        }

        /// <summary>
        /// Meant to be called once after construction. It loops until api/state succeeds, waiting 3
        /// seconds between attempts, then starts SyncLoop exactly once and returns.
        /// </summary>
        public async void Start()
        {
            // A 60 second duration keeps the message up for the whole connection attempt.
            ShowToast("Connecting...", Theme.Muted, 60);
            while (running)
            {
                ApiResult r = await api.GetAsync("api/state", 15000);
                // The view may have been logged out or disposed during the await, so nothing is
                // touched in that case.
                if (!running || IsDisposed) return;
                if (r.Status == 401) { Expire(); return; }
                if (r.Ok)
                {
                    // DM keys are merged rather than replaced, so a DM opened before the state
                    // arrived keeps its place and duplicates are skipped.
                    foreach (Dictionary<string, object> c in Json.Items(Json.Get(r.Data, "dms")))
                    {
                        string conv = Json.Str(c, "conv");
                        if (!dms.Contains(conv)) dms.Add(conv);
                    }
                    // Runs before the cursors are set. On the first state both are still zero, so
                    // ValidateLocation returns early instead of redirecting.
                    ApplyPeople(r.Data);
                    lastId = Json.Long(r.Data, "maxId");
                    version = Json.Long(r.Data, "version");
                    toast = "";
                    // Prefers the main guild, then the first guild listed, then Home.
                    OpenGuild(FindGuild(GuildMain) != null ? GuildMain : (guilds.Count > 0 ? guilds[0].Id : "home"));
                    SyncLoop();
                    return;
                }
                ShowToast("Can't reach the server. Retrying...", Theme.Bad, 60);
                await Task.Delay(3000);
            }
        }

        /// <summary>
        /// Long-polls api/sync with a 35 second timeout. After consecutive failures it waits 1
        /// second per failure, capped at 10 seconds. For example, the third failure waits 3 seconds
        /// and the twelfth waits 10.
        /// </summary>
        private async void SyncLoop()
        {
            int failures = 0;
            while (running && !IsDisposed)
            {
                ApiResult r = await api.GetAsync("api/sync?after=" + lastId + "&ver=" + version, 35000);
                if (!running || IsDisposed) return;
                if (r.Status == 401) { Expire(); return; }
                if (!r.Ok)
                {
                    failures++;
                    connected = false;
                    ShowToast("Connection lost. Reconnecting...", Theme.Bad, 60);
                    await Task.Delay(Math.Min(10000, 1000 * failures));
                    continue;
                }
                // Shown only on the first success after a failure, for 2 seconds.
                if (!connected) { connected = true; ShowToast("Reconnected.", Theme.Good, 2); }
                failures = 0;
                // Messages from sync are treated as live, so they can raise unread counts and
                // flash the window.
                foreach (Dictionary<string, object> m in Json.Items(Json.Get(r.Data, "messages")))
                    AddMessage(Json.ToMsg(m), true);
                // Math.Max keeps the message cursor from moving backward, while version is always
                // taken from the latest response.
                lastId = Math.Max(lastId, Json.Long(r.Data, "maxId"));
                version = Json.Long(r.Data, "version");
                ApplyPeople(r.Data);
            }
        }

        /// <summary>
        /// Stops all loops, drops the voice client without telling the server, and raises LoggedOut
        /// with a message.
        /// </summary>
        private void Expire()
        {
            running = false;
            LeaveVoice(false);
            if (LoggedOut != null) LoggedOut("Your session expired. Please log in again.");
        }

        /// <summary>
        /// Ignored once the session has already ended. The logout request goes out through a
        /// separate client with the same token and is not awaited before LoggedOut fires.
        /// </summary>
        public void LogOut()
        {
            if (!running) return;
            running = false;
            LeaveVoice(false);
            var bye = new ApiClient { Token = api.Token };
            bye.PostAsync("api/logout", null);
            if (LoggedOut != null) LoggedOut(null);
        }

        // ---------------------------------------------------------------- data

        private void ApplyPeople(Dictionary<string, object> data)
        {
            // Each section is replaced only when the payload contains it. This lets FriendAction
            // pass only friends and GuildAction pass only guilds without wiping the other lists.
            object users = Json.Get(data, "users");
            if (users != null)
            {
                this.users.Clear();
                foreach (var u in Json.Items(users))
                    this.users.Add(new Member { Name = Json.Str(u, "name"), Online = Json.Bool(u, "online") });
            }
            object friends = Json.Get(data, "friends");
            if (friends != null)
            {
                this.friends.Clear();
                foreach (var f in Json.Items(friends))
                    this.friends.Add(new FriendInfo { Name = Json.Str(f, "name"), Status = Json.Str(f, "status"), Online = Json.Bool(f, "online") });
            }
            object guilds = Json.Get(data, "guilds");
            if (guilds != null)
            {
                this.guilds.Clear();
                foreach (var g in Json.Items(guilds)) this.guilds.Add(GuildInfo.From(g));
            }
            object vc = Json.Get(data, "voice");
            if (vc != null)
            {
                // The voice map is rebuilt from scratch, so a channel missing from the payload
                // ends up with no members.
                voiceMembers.Clear();
                foreach (var v in Json.Items(vc))
                    voiceMembers[Json.Str(v, "channel")] = Json.Strings(Json.Get(v, "members"));
            }
            // A deleted guild or channel must not leave us staring at a ghost.
            ValidateLocation();
            // Rebuilds happen after ValidateLocation has possibly moved the view. The friends list
            // is rebuilt only while the friends hub is showing.
            RebuildSide();
            RebuildMembers();
            if (OnFriends) RebuildFriends();
            Invalidate();
        }

        /// <summary>If where we were disappears (deleted server or channel), send the person somewhere that exists.</summary>
        private void ValidateLocation()
        {
            if (lastId == 0 && version == 0) return; // not connected yet
            // A guild that disappeared sends the user to the main guild if it still exists,
            // otherwise to Home.
            if (currentGuild != "home" && FindGuild(currentGuild) == null)
            {
                ShowToast("That server is no longer available.", Theme.Bad, 5);
                OpenGuild(FindGuild(GuildMain) != null ? GuildMain : "home");
            }
            else if (current.StartsWith("ch:", StringComparison.Ordinal) && FindChannel(current.Substring(3)) == null)
            {
                // Reopening the same guild picks its first text channel, because the remembered
                // channel no longer resolves.
                ShowToast("That channel was deleted.", Theme.Bad, 5);
                OpenGuild(currentGuild);
            }
            if (voiceChannel != null && voice != null)
            {
                List<string> got;
                // Names are compared case-insensitively against the server's member list for the
                // active voice channel.
                bool iAmIn = voiceMembers.TryGetValue(voiceChannel, out got) && got.Exists(delegate(string n) { return string.Equals(n, Me, StringComparison.OrdinalIgnoreCase); });
                // Leaves when the channel is gone, or when the server has not listed us for more
                // than 4 seconds after joining. For example, joining at 10:00:00 and still being
                // unlisted on a sync at 10:00:05 disconnects.
                if (FindChannel(voiceChannel) == null || (!iAmIn && DateTime.Now - voiceJoinedAt > TimeSpan.FromSeconds(4)))
                {
                    // The server is not told, because it already considers us out.
                    LeaveVoice(false);
                    ShowToast("You were disconnected from voice.", Theme.Bad, 5);
                }
            }
        }

        private GuildInfo FindGuild(string id)
        {
            // Linear search by exact id. Returns null when no guild matches.
            return guilds.Find(delegate(GuildInfo g) { return g.Id == id; });
        }

        private ChInfo FindChannel(string channelId)
        {
            GuildInfo g;
            return FindChannel(channelId, out g);
        }

        /// <summary>
        /// Searches every guild's channels in order and returns the first matching id along with
        /// its owning guild, or null for both.
        /// </summary>
        private ChInfo FindChannel(string channelId, out GuildInfo guild)
        {
            foreach (var g in guilds)
                foreach (var c in g.Channels)
                    if (c.Id == channelId) { guild = g; return c; }
            guild = null;
            return null;
        }

        /// <summary>
        /// Maps a conversation to the guild that owns it. DMs, the friends hub, null and channels
        /// that no longer resolve all map to "home". The key is assumed to have a 3-character
        /// prefix.
        /// </summary>
        private string GuildOfConv(string conv)
        {
            if (conv == null || conv == "friends" || conv.StartsWith("dm:", StringComparison.Ordinal)) return "home";
            GuildInfo g;
            return FindChannel(conv.Substring(3), out g) == null ? "home" : g.Id;
        }

        /// <summary>
        /// Skips a message whose id is already present by scanning the list. It appends the message
        /// and re-sorts only when it arrived out of order: with ids 5 and 9, adding 7 gives 5, 9,
        /// 7, which triggers the sort to produce 5, 7, 9.
        /// </summary>
        private void AddMessage(Msg m, bool live)
        {
            List<Msg> list;
            if (!convs.TryGetValue(m.Conv, out list)) convs[m.Conv] = list = new List<Msg>();
            foreach (Msg x in list) if (x.Id == m.Id) return;
            list.Add(m);
            if (list.Count > 1 && list[list.Count - 2].Id > m.Id)
                list.Sort(delegate(Msg a, Msg b) { return a.Id.CompareTo(b.Id); });
            // Any new DM message moves that conversation to the top of the DM list.
            if (m.Conv.StartsWith("dm:", StringComparison.Ordinal)) { dms.Remove(m.Conv); dms.Insert(0, m.Conv); }
            if (m.Conv == current)
            {
                // The open conversation only needs a view refresh. Unread counts are kept for
                // other conversations.
                view.MessagesChanged(false);
            }
            else if (live && m.From != Me)
            {
                // A missing count reads as 0, so the first unread message stores 1.
                int n; unread.TryGetValue(m.Conv, out n); unread[m.Conv] = n + 1;
                if (m.Conv.StartsWith("dm:", StringComparison.Ordinal)) Flash();
            }
            // Even an open DM flashes the taskbar when the app window is not active.
            if (m.Conv == current && live && m.From != Me && m.Conv.StartsWith("dm:", StringComparison.Ordinal) && !IsAppActive()) Flash();
            RebuildSide();
        }

        private bool IsAppActive()
        {
            var f = FindForm();
            // True only when this control's form is the active form of the application.
            return f != null && Form.ActiveForm == f;
        }

        private void Flash()
        {
            var f = FindForm();
            // Flashes only when the form exists and is not already active.
            if (f != null && !IsAppActive()) FlashWindow(f.Handle, true);
        }

        /// <summary>
        /// Fetches a page of history. It uses the oldest loaded id as the "before" cursor when
        /// loading older messages and 0 for the first page, then merges the page into the existing
        /// list without duplicates.
        /// </summary>
        private async void LoadHistory(string conv, bool older)
        {
            List<Msg> existing;
            convs.TryGetValue(conv, out existing);
            long before = older && existing != null && existing.Count > 0 ? existing[0].Id : 0;
            ApiResult r = await api.GetAsync("api/history?conv=" + Uri.EscapeDataString(conv) + "&before=" + before, 10000);
            if (!running || IsDisposed) return;
            if (r.Status == 401) { Expire(); return; }
            if (!r.Ok) { ShowToast("Couldn't load messages.", Theme.Bad, 4); return; }
            // The list is looked up again after the await because AddMessage may have created it
            // in the meantime.
            if (!convs.TryGetValue(conv, out existing)) convs[conv] = existing = new List<Msg>();
            var have = new HashSet<long>();
            foreach (Msg m in existing) have.Add(m.Id);
            foreach (var row in Json.Items(Json.Get(r.Data, "messages")))
            {
                Msg m = Json.ToMsg(row);
                if (have.Add(m.Id)) existing.Add(m);
            }
            // Server rows can come in any order relative to the local list, so the whole list is
            // sorted by id.
            existing.Sort(delegate(Msg a, Msg b) { return a.Id.CompareTo(b.Id); });
            loaded.Add(conv);
            // hasMore is stored even when the conversation is no longer open, so OpenConv can
            // restore it later.
            hasMore[conv] = Json.Bool(r.Data, "hasMore");
            if (conv == current)
            {
                view.HasMore = hasMore[conv];
                // Older pages tell the view that earlier messages were prepended. A first page
                // replaces the view's list entirely.
                if (older) view.MessagesChanged(true);
                else view.SetMessages(existing);
            }
        }

        private async void SendCurrent()
        {
            // Whitespace-only text is never sent. The target conversation is captured before the
            // await so switching conversations mid-send does not redirect the message.
            string text = input.Box.Text.Trim();
            if (text.Length == 0 || sending || OnFriends) return;
            string conv = current;
            sending = true;
            // The box is cleared right away. On failure the text is restored only if the user has
            // not typed something new since.
            input.Box.Text = "";
            ApiResult r = await api.PostAsync("api/send", new Dictionary<string, object> { { "conv", conv }, { "text", text } });
            sending = false;
            if (!running || IsDisposed) return;
            if (r.Status == 401) { Expire(); return; }
            if (!r.Ok)
            {
                if (input.Box.Text.Length == 0) { input.Box.Text = text; input.Box.SelectionStart = text.Length; }
                ShowToast(r.Error, Theme.Bad, 5);
                return;
            }
            var m = Json.Get(r.Data, "message") as Dictionary<string, object>;
            // The server's echo is added as non-live, so one's own message never raises unread
            // counts or flashes. Later duplicates from sync are skipped by id.
            if (m != null) AddMessage(Json.ToMsg(m), false);
        }

        // --------------------------------------------------------------- voice

        private bool IsTalking(string name)
        {
            // Our own name reads the local speaking flag, and other names ask the voice client.
            if (voice == null) return false;
            if (string.Equals(name, Me, StringComparison.OrdinalIgnoreCase)) return voice.Speaking;
            return voice.IsSpeaking(name);
        }

        /// <summary>
        /// Does nothing when already connected to the same channel. Otherwise it drops any previous
        /// session silently, asks the server to join, resolves the server host, and starts a
        /// VoiceClient on the returned port and token.
        /// </summary>
        private async void JoinVoice(string channel)
        {
            if (channel == voiceChannel && voice != null) return;
            LeaveVoice(false);
            voiceChannel = channel;
            voiceJoinedAt = DateTime.Now;
            SetVoiceStatus("Connecting...", Color.FromArgb(240, 178, 50));
            ApiResult r = await api.PostAsync("api/voice/join", new Dictionary<string, object> { { "channel", channel } });
            // Returns if the user left or switched voice channels during the request, so a stale
            // join cannot override a newer choice.
            if (!running || IsDisposed || voiceChannel != channel) return;
            if (r.Status == 401) { Expire(); return; }
            if (!r.Ok) { VoiceFailed(r.Error); return; }
            IPEndPoint endpoint;
            try
            {
                // The voice endpoint uses the API host name, resolved off the UI thread,
                // preferring an IPv4 address and falling back to the first address returned.
                var host = new Uri(api.BaseUrl).Host;
                IPAddress[] addresses = await Task.Run(delegate { return Dns.GetHostAddresses(host); });
                IPAddress address = Array.Find(addresses, delegate(IPAddress a) { return a.AddressFamily == AddressFamily.InterNetwork; })
                    ?? addresses[0];
                endpoint = new IPEndPoint(address, (int)Json.Long(r.Data, "port"));
            }
            catch { VoiceFailed("Couldn't find the voice server."); return; }
            if (!running || IsDisposed || voiceChannel != channel) return;
            // The server sends the session token base64-encoded.
            var c = new VoiceClient(endpoint, Convert.FromBase64String(Json.Str(r.Data, "token")), true);
            // Client events are marshalled to the UI thread. The voice == c check ignores events
            // from a client that has since been replaced or disposed.
            c.Connected += delegate { BeginInvoke(new Action(delegate
            {
                if (voice == c) SetVoiceStatus("Voice Connected", Theme.Online);
            })); };
            c.Failed += delegate(string msg)
            {
                BeginInvoke(new Action(delegate { if (voice == c) VoiceFailed(msg); }));
            };
            // The client is stored before it starts, so its callbacks pass the voice == c check.
            voice = c;
            voiceTimer.Start();
            c.Start();
            RebuildSide();
        }

        private void VoiceFailed(string message)
        {
            // Tells the server to leave, since a join request may already have succeeded there.
            LeaveVoice(true);
            ShowToast(message, Theme.Bad, 10);
        }

        /// <summary>
        /// Clears all voice state before disposing the old client on the thread pool. It also
        /// removes our own name from every voice member list locally, so the side list updates
        /// without waiting for the next sync.
        /// </summary>
        private void LeaveVoice(bool tellServer)
        {
            bool wasIn = voiceChannel != null;
            VoiceClient old = voice;
            voice = null;
            voiceChannel = null;
            voiceTimer.Stop();
            if (old != null) Task.Run(delegate { old.Dispose(); }); // keep the UI thread free
            // The leave request is posted only when asked to and only if a voice channel was set,
            // and it is not awaited.
            if (wasIn && tellServer) api.PostAsync("api/voice/leave", new Dictionary<string, object>());
            if (!IsDisposed && wasIn)
            {
                foreach (var kv in voiceMembers) kv.Value.RemoveAll(delegate(string n) { return string.Equals(n, Me, StringComparison.OrdinalIgnoreCase); });
                RebuildSide();
                PerformLayout();
                Invalidate();
            }
        }

        private void SetVoiceStatus(string text, Color color)
        {
            voiceStatus = text;
            voiceStatusColor = color;
            // Layout is redone because the status line lives inside the voice panel, whose height
            // depends on voiceChannel.
            PerformLayout();
            Invalidate();
        }

        // ---------------------------------------------------- clicks & switching

        private void OpenGuild(string id)
        {
            // Opening Home reopens the last DM if it still exists in the DM list. Otherwise it
            // shows the friends hub on the remembered tab.
            if (id == "home")
            {
                currentGuild = "home";
                // A DM or the friends hub, whichever was open last in the Home area.
                string hc;
                if (lastConvInGuild.TryGetValue("home", out hc) && hc.StartsWith("dm:", StringComparison.Ordinal) && dms.Contains(hc)) { OpenConv(hc); return; }
                ShowFriends(friendsTab);
                return;
            }
            GuildInfo g = FindGuild(id);
            // An unknown guild id falls back to Home.
            if (g == null) { OpenGuild("home"); return; }
            currentGuild = id;
            string last;
            // The remembered conversation is used only if its channel still exists. Otherwise the
            // guild's first text channel is chosen. The key is assumed to carry a 3-character
            // "ch:" prefix.
            if (!lastConvInGuild.TryGetValue(id, out last) || FindChannel(last.Substring(3)) == null)
            {
                ChInfo firstText = g.Channels.Find(delegate(ChInfo c) { return c.Type == "text"; });
                last = firstText != null ? "ch:" + firstText.Id : null;
            }
            // A guild with no text channel leaves current unchanged and only refreshes the lists,
            // the rail and the painted header.
            if (last != null) { OpenConv(last); return; }
            RebuildSide();
            RebuildMembers();
            RebuildRail();
            Invalidate();
        }

        private string ChannelName(string conv)
        {
            var c = conv != null && conv.StartsWith("ch:", StringComparison.Ordinal) ? FindChannel(conv.Substring(3)) : null;
            // Falls back to the key with "ch:" removed when the channel cannot be found, and to an
            // empty string for null.
            return c == null ? (conv ?? "").Replace("ch:", "") : c.Name;
        }

        /// <summary>
        /// Central switch to a channel or DM. It records the guild and last conversation, clears
        /// unread, shows the message view, sets intro and placeholder text, and fetches the first
        /// history page if it has never loaded.
        /// </summary>
        private void OpenConv(string conv)
        {
            if (conv == null) return;
            current = conv;
            currentGuild = GuildOfConv(conv);
            // This is what later lets OpenGuild return the user to this exact conversation.
            lastConvInGuild[currentGuild] = conv;
            unread.Remove(conv);
            friendsList.Visible = addFriend.Visible = false;
            view.Visible = input.Visible = true;
            List<Msg> list;
            // An empty list is created up front so the view always has an instance to bind to.
            if (!convs.TryGetValue(conv, out list)) convs[conv] = list = new List<Msg>();
            bool more;
            // Defaults to no older history until the server has answered.
            view.HasMore = hasMore.TryGetValue(conv, out more) ? more : false;
            if (conv.StartsWith("ch:", StringComparison.Ordinal))
            {
                string name = ChannelName(conv);
                view.IntroTitle = "Welcome to #" + name + "!";
                view.IntroText = "This is the start of the #" + name + " channel.";
                input.SetPlaceholder("Message #" + name);
            }
            else
            {
                string name = DmName(conv);
                view.IntroTitle = name;
                view.IntroText = "This is the beginning of your direct message history with " + name + ".";
                input.SetPlaceholder("Message @" + name);
            }
            view.SetMessages(list);
            // LoadHistory is async, so the view first shows whatever live messages were already
            // collected.
            if (!loaded.Contains(conv)) LoadHistory(conv, false);
            RebuildSide();
            RebuildMembers();
            PerformLayout();
            Invalidate();
            input.Box.Focus();
        }

        private void OpenDm(string name)
        {
            // A DM with oneself is never opened.
            if (string.Equals(name, Me, StringComparison.OrdinalIgnoreCase)) return;
            string c = DmConv(Me, name);
            // A brand-new DM goes to the top of the list so it appears in the side list
            // immediately.
            if (!dms.Contains(c)) dms.Insert(0, c);
            OpenConv(c);
        }

        /// <summary>
        /// Switches the middle panel to the friends hub. Home remembers "friends" so the next visit
        /// to Home returns here.
        /// </summary>
        private void ShowFriends(string tab)
        {
            current = "friends";
            currentGuild = "home";
            lastConvInGuild["home"] = "friends";
            friendsTab = tab;
            RebuildMembers();
            view.Visible = input.Visible = false;
            friendsList.Visible = true;
            // The add-friend box exists only on the "add" tab, and it gets keyboard focus when
            // that tab opens.
            addFriend.Visible = tab == "add";
            RebuildFriends();
            RebuildSide();
            PerformLayout();
            Invalidate();
            if (tab == "add") addFriend.Box.Focus();
        }

        /// <summary>
        /// Builds one key for a pair regardless of who opens it: names are lowercased and ordered
        /// by ordinal comparison. For example, DmConv("Bob", "alice") gives "dm:alice|bob".
        /// </summary>
        private static string DmConv(string a, string b)
        {
            string x = a.ToLowerInvariant(), y = b.ToLowerInvariant();
            return "dm:" + (String.CompareOrdinal(x, y) < 0 ? x + "|" + y : y + "|" + x);
        }

        /// <summary>
        /// Picks the part of the key that is not us. For "dm:alice|bob" viewed by Bob, the first
        /// part "alice" is not "bob", so alice is chosen. The displayed casing then comes from the
        /// users list when the name is found there.
        /// </summary>
        private string DmName(string conv)
        {
            string[] p = conv.Substring(3).Split('|');
            string other = p.Length == 2 && p[0] == Me.ToLowerInvariant() ? p[1] : p[0];
            foreach (Member m in users) if (string.Equals(m.Name, other, StringComparison.OrdinalIgnoreCase)) return m.Name;
            return other;
        }

        /// <summary>
        /// Unknown names are treated as offline.
        /// </summary>
        private bool IsOnline(string name)
        {
            foreach (Member m in users) if (string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) return m.Online;
            return false;
        }

        /// <summary>
        /// Returns null when there is no friend or pending-request record for the name.
        /// </summary>
        private FriendInfo FriendOf(string name)
        {
            foreach (FriendInfo f in friends) if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        // -------------------------------------------------------------- rebuild

        private void RebuildSide()
        {
            var items = new List<ListItem>();
            int pendingIncoming = 0;
            foreach (FriendInfo f in friends) if (f.Status == "incoming") pendingIncoming++;
            GuildInfo g = currentGuild == "home" ? null : FindGuild(currentGuild);

            if (g == null)
            {
                items.Add(new ListItem { Key = "friends", Text = "Friends", Badge = pendingIncoming, Bright = pendingIncoming > 0 });
                items.Add(new ListItem { Header = true, Text = "Direct Messages" });
                foreach (string conv in dms)
                {
                    int n; unread.TryGetValue(conv, out n);
                    string other = DmName(conv);
                    // DM rows carry the other person's name in Tag, which the right-click handler
                    // uses to open the person menu.
                    items.Add(new ListItem { Key = conv, Text = other, Tag = other, Avatar = true, Badge = n, Bright = n > 0, Dot = IsOnline(other) ? Theme.Online : Theme.Offline });
                }
            }
            else
            {
                bool owner = g.IsOwner(Me);
                // Headers with HeaderAdd show a plus button for owners, and ButtonClicked
                // dispatches on these "add:" keys.
                items.Add(new ListItem { Key = "add:text", Header = true, Text = "Text Channels", HeaderAdd = owner });
                foreach (ChInfo c in g.Channels)
                {
                    if (c.Type != "text") continue;
                    int n; unread.TryGetValue("ch:" + c.Id, out n);
                    // Text channels only brighten when unread. Unlike DMs, they show no count.
                    items.Add(new ListItem { Key = "ch:" + c.Id, Text = "#  " + c.Name, Bright = n > 0 });
                }
                items.Add(new ListItem { Key = "add:voice", Header = true, Text = "Voice Channels", HeaderAdd = owner });
                foreach (ChInfo c in g.Channels)
                {
                    if (c.Type != "voice") continue;
                    // The voice channel we are in is drawn bright.
                    items.Add(new ListItem { Key = "vc:" + c.Id, Text = c.Name, VoiceIcon = true, Bright = c.Id == voiceChannel });
                    List<string> mem;
                    if (voiceMembers.TryGetValue(c.Id, out mem))
                    {
                        foreach (string m in mem)
                        {
                            bool me = string.Equals(m, Me, StringComparison.OrdinalIgnoreCase);
                            string label = m;
                            // Deafened takes precedence over muted in our own label.
                            if (me && voice != null && voice.Deafened) label += "  (deafened)";
                            else if (me && voice != null && voice.Muted) label += "  (muted)";
                            // The key combines channel id and name, so the same person in two
                            // voice channels still gets distinct rows.
                            items.Add(new ListItem { Key = "vm:" + c.Id + ":" + m, Text = label, Tag = m, Indent = true, Speaking = IsTalking(m) });
                        }
                    }
                }
            }
            // Highlights the row matching the current conversation. The friends hub matches the
            // "friends" row.
            side.SelectedKey = current;
            side.Refresh(items);
            RebuildRail();
        }

        /// <summary>
        /// Marks a guild unread when any of its text channels has an unread entry. The Home badge
        /// adds up DM unread counts and incoming friend requests. For example, 3 unread in one DM
        /// plus 1 incoming request gives 4.
        /// </summary>
        private void RebuildRail()
        {
            var entries = new List<GuildRail.Entry>();
            foreach (var g in guilds)
            {
                bool un = false;
                foreach (var c in g.Channels) if (c.Type == "text" && unread.ContainsKey("ch:" + c.Id)) un = true;
                entries.Add(new GuildRail.Entry { Id = g.Id, Name = g.Name, Unread = un });
            }
            int incoming = 0;
            foreach (var kv in unread) if (kv.Key.StartsWith("dm:", StringComparison.Ordinal)) incoming += kv.Value;
            foreach (FriendInfo f in friends) if (f.Status == "incoming") incoming++;
            rail.Refresh(entries, currentGuild, incoming);
        }

        /// <summary>
        /// Home lists users who are accepted friends. A guild lists every user if it is public,
        /// otherwise only the guild's members. In both cases users are split into online and
        /// offline groups.
        /// </summary>
        private void RebuildMembers()
        {
            GuildInfo g = currentGuild == "home" ? null : FindGuild(currentGuild); 
            var on = new List<Member>();
            var off = new List<Member>();
            foreach (Member m in users)
            {
                bool show = g == null
                    ? friends.Exists(delegate(FriendInfo f) { return f.Status == "friend" && string.Equals(f.Name, m.Name, StringComparison.OrdinalIgnoreCase); })
                    : (g.Public || g.Members.Exists(delegate(string n) { return string.Equals(n, m.Name, StringComparison.OrdinalIgnoreCase); }));
                if (!show) continue;
                (m.Online ? on : off).Add(m);
            }
            var items = new List<ListItem>();
            // Home with no visible friends shows only a placeholder header.
            if (g == null && on.Count + off.Count == 0) { items.Add(new ListItem { Header = true, Text = "No friends yet" }); members.Refresh(items); return; }
            items.Add(new ListItem { Header = true, Text = (g == null ? "Friends online — " : "Online — ") + on.Count });
            foreach (Member m in on)
                items.Add(new ListItem { Key = "u:" + m.Name, Text = m.Name, Tag = m.Name, Avatar = true, Dot = Theme.Online, Bright = m.Name == Me, Sub = g != null && g.IsOwner(m.Name) ? "Server owner" : null });
            items.Add(new ListItem { Header = true, Text = "Offline — " + off.Count });
            foreach (Member m in off)
                items.Add(new ListItem { Key = "u:" + m.Name, Text = m.Name, Tag = m.Name, Avatar = true, Dot = Theme.Offline, Dim = true });
            members.Refresh(items);
        }

        /// <summary>
        /// The pending tab lists every record that is not an accepted friend: incoming requests get
        /// Accept and Decline, and all others get Cancel. The "add" tab produces no rows and no
        /// empty text.
        /// </summary>
        private void RebuildFriends()
        {
            var items = new List<ListItem>();
            if (friendsTab == "pending")
            {
                var pending = friends.FindAll(delegate(FriendInfo f) { return f.Status != "friend"; });
                items.Add(new ListItem { Header = true, Text = "Pending — " + pending.Count });
                foreach (FriendInfo f in pending)
                {
                    bool incoming = f.Status == "incoming";
                    items.Add(new ListItem
                    {
                        Text = f.Name, Tag = f.Name, Avatar = true,
                        Sub = incoming ? "Incoming friend request" : "Outgoing friend request",
                        Buttons = incoming ? new[] { "Accept", "Decline" } : new[] { "Cancel" }
                    });
                }
            }
            else if (friendsTab != "add")
            {
                bool onlineOnly = friendsTab == "online";
                // The online tab filters accepted friends by their online flag, while the all tab
                // keeps every accepted friend.
                var all = friends.FindAll(delegate(FriendInfo f) { return f.Status == "friend" && (!onlineOnly || f.Online); });
                items.Add(new ListItem { Header = true, Text = (onlineOnly ? "Online — " : "All friends — ") + all.Count });
                foreach (FriendInfo f in all)
                    items.Add(new ListItem
                    {
                        Text = f.Name, Tag = f.Name, Avatar = true,
                        Sub = f.Online ? "Online" : "Offline",
                        Dot = f.Online ? Theme.Online : Theme.Offline,
                        Buttons = new[] { "Message", "Remove" }
                    });
            }
            friendsList.EmptyText =
                friendsTab == "pending" ? "There are no pending friend requests." :
                friendsTab == "online" ? "No friends are online right now." :
                friendsTab == "all" ? "You don't have any friends yet. Click Add Friend to send a request." : null;
            friendsList.Refresh(items);
        }

        /// <summary>
        /// Maps the clicked button label to a server action. Decline, Cancel and Remove all use
        /// "remove" and differ only in the toast text.
        /// </summary>
        private void FriendButton(ListItem it, int index)
        {
            string b = it.Buttons[index];
            if (b == "Message") { OpenDm(it.Tag); return; }
            if (b == "Accept") { FriendAction("accept", it.Tag, "You're now friends with " + it.Tag + "."); return; }
            if (b == "Decline") { FriendAction("remove", it.Tag, "Friend request declined."); return; }
            if (b == "Cancel") { FriendAction("remove", it.Tag, "Friend request cancelled."); return; }
            if (b == "Remove") FriendAction("remove", it.Tag, it.Tag + " was removed from your friends.");
        }

        /// <summary>
        /// Posts the friend action. On success it replaces the local friends list with the one in
        /// the response and shows the success text, with "{name}" replaced by the name the server
        /// returns.
        /// </summary>
        private async void FriendAction(string action, string name, string success)
        {
            ApiResult r = await api.PostAsync("api/friends", new Dictionary<string, object> { { "action", action }, { "username", name } });
            if (!running || IsDisposed) return;
            if (r.Status == 401) { Expire(); return; }
            if (!r.Ok) { ShowToast(r.Error, Theme.Bad, 5); return; }
            // Passing only friends leaves users, guilds and voice untouched in ApplyPeople.
            ApplyPeople(new Dictionary<string, object> { { "friends", Json.Get(r.Data, "friends") } });
            if (success != null) ShowToast(success.Replace("{name}", Json.Str(r.Data, "name")), Theme.Good, 4);
        }

        private void SendFriendRequest()
        {
            string n = addFriend.Box.Text.Trim();
            if (n.Length == 0) return;
            // The box is cleared before the request, and the toast reports any error.
            addFriend.Box.Text = "";
            FriendAction("request", n, "Friend request sent to {name}.");
        }

        /// <summary>A flat, dark context menu.</summary>
        private ContextMenuStrip NewMenu()
        {
            // Queuing Dispose through BeginInvoke lets the Closed event finish before the menu is
            // disposed.
            var menu = new ContextMenuStrip { Renderer = new DarkRenderer(), ShowImageMargin = false, Font = tabFont };
            menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
            return menu;
        }

        /// <summary>The plus button on the rail: create a server or join one with an invite code.</summary>
        private void AddServerMenu()
        {
            // DarkPrompt.Ask returns null on cancel, in which case nothing is sent. Both actions
            // open the guild id returned by the server.
            var menu = NewMenu();
            menu.Items.Add("Create a Server", null, delegate
            {
                string name = DarkPrompt.Ask(FindForm(), S, "Create a server", "Give your new server a name. You can invite friends and add channels after.", "Server name", "Create");
                if (name != null) GuildAction(new Dictionary<string, object> { { "action", "create" }, { "name", name } }, "Server created.", OpenGuild);
            });
            menu.Items.Add("Join a Server", null, delegate
            {
                string invite = DarkPrompt.Ask(FindForm(), S, "Join a server", "Enter an invite code from a friend. (They can find it under their server's name > Invite People.)", "Invite code", "Join");
                if (invite != null) GuildAction(new Dictionary<string, object> { { "action", "join" }, { "invite", invite } }, "Joined!", OpenGuild);
            });
            menu.Show(Cursor.Position);
        }

        /// <summary>Right-click or gear on a server's name: settings depend on whether you own it.</summary>
        private void GuildMenu(string guildId, Point at)
        {
            // Public guilds offer no invite, leave or delete. Owners get channel creation, and
            // only the owner of a non-public guild can delete it.
            GuildInfo g = FindGuild(guildId);
            if (g == null) return;
            bool owner = g.IsOwner(Me);
            var menu = NewMenu();
            if (!g.Public)
                menu.Items.Add("Invite People", null, delegate
                {
                    DarkPrompt.ShowCopy(FindForm(), S, "Invite friends to " + g.Name, "Send them this invite code. In the app they click the + on the left, then Join a Server.", g.Invite);
                });
            if (owner)
            {
                menu.Items.Add("Create Text Channel", null, delegate { CreateChannel(g.Id, "text"); });
                menu.Items.Add("Create Voice Channel", null, delegate { CreateChannel(g.Id, "voice"); });
            }
            if (g.Public && !owner) menu.Items.Add(new ToolStripMenuItem("Everyone is in this server") { Enabled = false });
            if (!g.Public)
            {
                menu.Items.Add(new ToolStripSeparator());
                if (owner)
                    menu.Items.Add("Delete Server", null, delegate
                    {
                        if (DarkPrompt.Confirm(FindForm(), S, "Delete '" + g.Name + "'", "This deletes the server and all its channels for everyone. It can't be undone.", "Delete Server"))
                            GuildAction(new Dictionary<string, object> { { "action", "delete" }, { "guild", g.Id } }, "Server deleted.", delegate { OpenGuild(GuildMain); });
                    });
                else
                    menu.Items.Add("Leave Server", null, delegate
                    {
                        if (DarkPrompt.Confirm(FindForm(), S, "Leave '" + g.Name + "'", "You won't be able to see it again unless someone sends you the invite code.", "Leave Server"))
                            GuildAction(new Dictionary<string, object> { { "action", "leave" }, { "guild", g.Id } }, "You left " + g.Name + ".", delegate { OpenGuild(GuildMain); });
                    });
            }
            // The point is in this control's coordinates, as given by the rail handler or the
            // header click.
            menu.Show(this, at);
        }

        /// <summary>Right-click a channel: owner can delete it, anyone can join voice ones.</summary>
        private void ChannelMenu(ListItem it, Point at)
        {
            // The key's 3-character prefix is stripped to get the channel id, so both "ch:" and
            // "vc:" rows resolve here.
            string channelId = it.Key.Substring(3);
            GuildInfo g;
            ChInfo c = FindChannel(channelId, out g);
            if (c == null) return;
            var menu = NewMenu();
            // The voice item toggles between leaving and joining, depending on whether this is the
            // current voice channel.
            if (c.Type == "voice")
                menu.Items.Add(channelId == voiceChannel ? "Leave Voice" : "Join Voice", null, delegate
                {
                    if (channelId == voiceChannel) LeaveVoice(true); else JoinVoice(channelId);
                });
            if (g.IsOwner(Me))
                menu.Items.Add("Delete Channel", null, delegate
                {
                    string label = c.Type == "text" ? "#" + c.Name : c.Name;
                    if (DarkPrompt.Confirm(FindForm(), S, "Delete " + label, c.Type == "text" ? "The channel and its messages will be gone for everyone." : "Everyone in it will be disconnected.", "Delete Channel"))
                        GuildAction(new Dictionary<string, object> { { "action", "deleteChannel" }, { "guild", g.Id }, { "channel", channelId } }, "Channel deleted.", null);
                });
            // A text channel viewed by a non-owner has no items, so no menu is shown.
            if (menu.Items.Count == 0) { menu.Dispose(); return; }
            menu.Show(this, at);
        }

        private void CreateChannel(string guildId, string type)
        {
            GuildInfo g = FindGuild(guildId);
            // Only the guild owner can create channels. Otherwise it returns silently.
            if (g == null || !g.IsOwner(Me)) return;
            string name = DarkPrompt.Ask(FindForm(), S,
                type == "text" ? "Create text channel" : "Create voice channel",
                type == "text" ? "Channel names are lowercase, with dashes instead of spaces (like game-chat)." : "Name your voice channel (like Squad or Chill).",
                type == "text" ? "new-channel" : "Voice channel name", "Create Channel");
            if (name == null) return;
            // A newly created text channel opens right away. Voice channels are not joined
            // automatically.
            GuildAction(new Dictionary<string, object> { { "action", "createChannel" }, { "guild", guildId }, { "name", name }, { "type", type } }, null, delegate(string id)
            {
                if (type == "text" && !string.IsNullOrEmpty(id)) OpenConv("ch:" + id);
            });
        }

        /// <summary>
        /// Posts a guild action, applies the returned guild list, shows the success toast and
        /// passes the returned id to the continuation. The continuation runs on failure too, but
        /// only for a join whose guild is already known locally.
        /// </summary>
        private async void GuildAction(Dictionary<string, object> body, string success, Action<string> then)
        {
            ApiResult r = await api.PostAsync("api/guilds", body);
            if (!running || IsDisposed) return;
            if (r.Status == 401) { Expire(); return; }
            // The id is read before the Ok check, because the failure path below also uses it.
            string id = Json.Str(r.Data, "id");
            if (!r.Ok)
            {
                ShowToast(r.Error, Theme.Bad, 6);
                // "Already in this server" still lets us open it.
                if (id.Length > 0 && then != null && object.Equals(body["action"], "join") && FindGuild(id) != null) then(id);
                return;
            }
            // Applying only the guild list runs ValidateLocation, so deleting the open guild or
            // channel redirects before the continuation runs.
            ApplyPeople(new Dictionary<string, object> { { "guilds", Json.Get(r.Data, "guilds") } });
            if (success != null) ShowToast(success, Theme.Good, 4);
            if (then != null) then(id);
        }

        /// <summary>Right-click (or click) a person in any list.</summary>
        private void MemberMenu(ListItem it, Control source, Point at)
        {
            // Rows without a person name in Tag get no menu.
            string name = it.Tag;
            if (name == null) return;
            // Built like NewMenu, with disposal queued after the menu closes.
            var menu = new ContextMenuStrip { Renderer = new DarkRenderer(), ShowImageMargin = false, Font = tabFont };
            if (string.Equals(name, Me, StringComparison.OrdinalIgnoreCase))
            {
                menu.Items.Add(new ToolStripMenuItem("That's you!") { Enabled = false });
            }
            else
            {
                menu.Items.Add("Message", null, delegate { OpenDm(name); });
                FriendInfo f = FriendOf(name);
                // Which friend item appears depends on the relationship: none, accepted, incoming,
                // or an outgoing request.
                if (f == null) menu.Items.Add("Add Friend", null, delegate { FriendAction("request", name, "Friend request sent to {name}."); });
                else if (f.Status == "friend") menu.Items.Add("Remove Friend", null, delegate { FriendAction("remove", name, name + " was removed from your friends."); });
                else if (f.Status == "incoming") menu.Items.Add("Accept Friend Request", null, delegate { FriendAction("accept", name, "You're now friends with " + name + "."); });
                else menu.Items.Add("Cancel Friend Request", null, delegate { FriendAction("remove", name, "Friend request cancelled."); });
            }
            menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
            menu.Show(this, at);
        }

        private void ShowToast(string text, Color color, int seconds)
        {
            // Duration is in seconds from now. A null message becomes an empty string, which hides
            // the toast.
            toast = text ?? "";
            toastColor = color;
            toastUntil = DateTime.Now.AddSeconds(seconds);
            Invalidate();
        }

        // ----------------------------------------------------------- layout

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Layout is skipped until the child lists exist.
            if (side == null) return;
            int W = Width, H = Height;
            int left = LeftW;
            // The middle column never gets narrower than 200 scaled pixels, even if the window is
            // too small to fit all three columns.
            int mainW = Math.Max(Px(200), W - LeftW - MembersW);

            rail.Bounds = new Rectangle(0, 0, RailW, H);
            sideHeader = new Rectangle(RailW, 0, SideW, HeaderH);
            side.Bounds = new Rectangle(RailW, HeaderH, SideW, H - HeaderH - UserBarH - VoicePanelH);
            userBar = new Rectangle(RailW, H - UserBarH, SideW, UserBarH);
            voicePanel = new Rectangle(RailW, H - UserBarH - VoicePanelH, SideW, VoicePanelH);
            // Three buttons across the voice panel so Leave is never off the edge.
            int by = voicePanel.Y + Px(42);
            // At S = 1 each button is (240 - 32) / 3 = 69 px wide. With a 12 px margin and two 4
            // px gaps the row ends at 12 + 69 + 4 + 69 + 4 + 69 = 227, inside the 240 px side
            // column.
            int bw = (SideW - Px(32)) / 3;
            muteRect = new Rectangle(RailW + Px(12), by, bw, Px(28));
            deafRect = new Rectangle(muteRect.Right + Px(4), by, bw, Px(28));
            leaveRect = new Rectangle(deafRect.Right + Px(4), by, bw, Px(28));
            // Right-aligned in the user bar, 12 px from the side column's edge.
            logoutRect = new Rectangle(LeftW - Px(84), H - UserBarH + Px(15), Px(72), Px(28));

            members.Bounds = new Rectangle(W - MembersW, 0, MembersW, H);
            // The bottom 86 scaled pixels of the middle column are left for the toast line and the
            // input box.
            view.Bounds = new Rectangle(left, HeaderH, mainW, H - HeaderH - Px(86));
            input.Bounds = new Rectangle(left + Px(16), H - Px(60), mainW - Px(32), Px(44));

            if (friendsTab == "add")
            {
                // On the add tab the input leaves 150 px for the Send Request button, and the
                // friends list starts below them.
                addFriend.Bounds = new Rectangle(left + Px(24), HeaderH + Px(64), mainW - Px(48) - Px(150), Px(44));
                addButtonRect = new Rectangle(addFriend.Right + Px(10), addFriend.Top, Px(140), Px(44));
                friendsList.Bounds = new Rectangle(left, addFriend.Bottom + Px(16), mainW, H - addFriend.Bottom - Px(16) - Px(36));
            }
            else
            {
                addButtonRect = Rectangle.Empty;
                friendsList.Bounds = new Rectangle(left, HeaderH + Px(4), mainW, H - HeaderH - Px(4) - Px(36));
            }
        }

        /// <summary>
        /// Paints everything the child controls do not cover: the guild header, the top bar of the
        /// middle column, the toast line, the voice panel, the user bar and the column dividers.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            Theme.Prepare(g);
            int left = LeftW;
            int mainW = Width - LeftW - MembersW;

            // The server name is a button too: the chevron next to it opens the settings menu.
            var hcol = hot == "ghead" && currentGuild != "home" ? Theme.Hover : Theme.Side;
            // The header gets a hover color only inside a real guild, matching HitTest, which
            // ignores it on Home.
            using (var sb = new SolidBrush(hcol)) g.FillRectangle(sb, sideHeader);
            using (var p = new Pen(Theme.Line)) g.DrawLine(p, sideHeader.X, HeaderH - 1, sideHeader.Right, HeaderH - 1);
            GuildInfo curGuild = currentGuild == "home" ? null : FindGuild(currentGuild);
            string title = curGuild == null ? "Home" : curGuild.Name;
            TextRenderer.DrawText(g, title, titleFont, new Rectangle(sideHeader.X + Px(16), 0, SideW - Px(48), HeaderH), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (curGuild != null)
            {
                using (var p = new Pen(Theme.Soft, Px(2)))
                {
                    // Draws a small downward chevron near the right edge of the header, centered
                    // vertically.
                    float gx = sideHeader.Right - Px(24), gy = HeaderH / 2f;
                    g.DrawLines(p, new[] { new PointF(gx - Px(5), gy - Px(2)), new PointF(gx, gy + Px(3)), new PointF(gx + Px(5), gy - Px(2)) });
                }
            }
            using (var p = new Pen(Theme.Line)) g.DrawLine(p, left, HeaderH - 1, left + mainW, HeaderH - 1);

            // Top bar: either the friends hub tabs or the channel/DM name.
            tabRects.Clear();
            // The friends hub draws its title, then each tab sized to its text, recording each
            // tab's rectangle for HitTest.
            if (OnFriends)
            {
                TextRenderer.DrawText(g, "Friends", titleFont, new Point(left + Px(18), Px(13)), Theme.Text, TextFormatFlags.NoPrefix);
                int x = left + Px(18) + TextRenderer.MeasureText("Friends", titleFont).Width + Px(16);
                using (var p = new Pen(Theme.Line)) g.DrawLine(p, x - Px(8), Px(15), x - Px(8), Px(35));
                // Only incoming requests are counted in the Pending tab label, while the pending
                // list itself also shows outgoing ones.
                int pendingCount = friends.FindAll(delegate(FriendInfo f) { return f.Status == "incoming"; }).Count;
                string[] keys = { "online", "all", "pending", "add" };
                string[] names = { "Online", "All", pendingCount > 0 ? "Pending (" + pendingCount + ")" : "Pending", "Add Friend" };
                for (int i = 0; i < keys.Length; i++)
                {
                    Size sz = TextRenderer.MeasureText(names[i], tabFont);
                    Rectangle r = new Rectangle(x, Px(11), sz.Width + Px(16), Px(28));
                    bool sel = friendsTab == keys[i];
                    bool accent = keys[i] == "add";
                    // The Add Friend tab is filled when not selected and becomes transparent with
                    // accent-colored text when selected. The other tabs use the selected or hover
                    // fill.
                    Color back = accent ? (sel ? Color.Transparent : (hot == "tab:add" ? Theme.Accent : Theme.AccentDim))
                                        : (sel ? Theme.Selected : (hot == "tab:" + keys[i] ? Theme.Hover : Color.Transparent));
                    if (back != Color.Transparent)
                        using (var b = new SolidBrush(back)) using (var path = Theme.Rounded(r, Px(4))) g.FillPath(b, path);
                    Color col = (accent && sel) ? Theme.Accent : (sel || accent ? Theme.Text : Theme.Muted);
                    TextRenderer.DrawText(g, names[i], tabFont, r, col, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    tabRects.Add(new KeyValuePair<string, Rectangle>(keys[i], r));
                    x = r.Right + Px(6);
                }
                if (friendsTab == "add")
                {
                    TextRenderer.DrawText(g, "ADD FRIEND", smallBold, new Point(left + Px(24), HeaderH + Px(16)), Theme.Text, TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(g, "You can add friends with their username.", tabFont, new Point(left + Px(24), HeaderH + Px(36)), Theme.Muted, TextFormatFlags.NoPrefix);
                    // The Send Request button looks active only when the box has non-whitespace
                    // text, matching SendFriendRequest's own check.
                    bool ready = addFriend.Box.Text.Trim().Length > 0;
                    using (var b = new SolidBrush(hot == "addbtn" && ready ? Theme.Accent : (ready ? Color.FromArgb(170, 50, 50) : Theme.AccentDim)))
                    using (var path = Theme.Rounded(addButtonRect, Px(4))) g.FillPath(b, path);
                    TextRenderer.DrawText(g, "Send Request", tabFont, addButtonRect, ready ? Color.White : Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                }
            }
            else if (current.StartsWith("ch:", StringComparison.Ordinal))
            {
                TextRenderer.DrawText(g, "#", hashFont, new Point(left + Px(16), Px(9)), Theme.Muted, TextFormatFlags.NoPrefix);
                // Any key that is neither the friends hub nor a channel is treated as a DM.
                TextRenderer.DrawText(g, ChannelName(current), titleFont, new Point(left + Px(38), Px(13)), Theme.Text, TextFormatFlags.NoPrefix);
            }
            else
            {
                string name = DmName(current);
                var dmb = new RectangleF(left + Px(16), Px(11), Px(28), Px(28));
                Theme.Avatar(g, name, dmb, avatarFont);
                Theme.Dot(g, dmb.Right - Px(3), dmb.Bottom - Px(3), Px(4), IsOnline(name) ? Theme.Online : Theme.Offline, Theme.Bg);
                TextRenderer.DrawText(g, name, titleFont, new Point(left + Px(54), Px(13)), Theme.Text, TextFormatFlags.NoPrefix);
            }

            // Bottom toast line (errors, send failures).
            if (toast.Length > 0)
            {
                // The toast sits near the bottom on the friends hub and just above the input box
                // elsewhere.
                int y = OnFriends ? Height - Px(30) : Height - Px(84);
                TextRenderer.DrawText(g, toast, smallFont, new Point(left + Px(20), y), toastColor, TextFormatFlags.NoPrefix);
            }

            // Voice panel (classic, above the user bar).
            if (voiceChannel != null)
            {
                using (var sb = new SolidBrush(Color.FromArgb(13, 13, 13))) g.FillRectangle(sb, voicePanel);
                using (var p = new Pen(Theme.Line)) g.DrawLine(p, voicePanel.X, voicePanel.Y, voicePanel.Right, voicePanel.Y);
                TextRenderer.DrawText(g, voiceStatus, nameFont, new Point(voicePanel.X + Px(14), voicePanel.Y + Px(6)), voiceStatusColor, TextFormatFlags.NoPrefix);
                GuildInfo vg; ChInfo vch = FindChannel(voiceChannel, out vg);
                // Shows the raw channel id when the channel can no longer be found.
                string sub = vch != null ? vch.Name + " / " + vg.Name : voiceChannel;
                TextRenderer.DrawText(g, sub, smallFont, new Rectangle(voicePanel.X + Px(14), voicePanel.Y + Px(23), SideW - Px(40), Px(18)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                if (voice != null && voice.Speaking)
                    using (var b = new SolidBrush(Theme.Online)) g.FillEllipse(b, voicePanel.Right - Px(22), voicePanel.Y + Px(12), Px(8), Px(8));
                bool muted = voice != null && voice.Muted;
                bool deaf = voice != null && voice.Deafened;
                // Button labels flip with state. Leave is always drawn in the red style.
                DrawVoiceButton(g, muteRect, muted ? "Unmute" : "Mute", muted, "vmute");
                DrawVoiceButton(g, deafRect, deaf ? "Undeafen" : "Deafen", deaf, "vdeaf");
                DrawVoiceButton(g, leaveRect, "Leave", true, "vleave");
            }

            // User bar at the very bottom: who you are + log out.
            using (var sb = new SolidBrush(Color.FromArgb(11, 11, 11))) g.FillRectangle(sb, userBar);
            var meBox = new RectangleF(userBar.X + Px(12), userBar.Y + Px(13), Px(32), Px(32));
            Theme.Avatar(g, Me, meBox, avatarFont);
            // The user dot reflects the sync connection, not presence from the server.
            Theme.Dot(g, meBox.Right - Px(4), meBox.Bottom - Px(4), Px(5), connected ? Theme.Online : Theme.Offline, Color.FromArgb(11, 11, 11));
            TextRenderer.DrawText(g, Me, nameFont, new Rectangle(userBar.X + Px(52), userBar.Y + Px(11), logoutRect.X - userBar.X - Px(56), Px(20)), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, connected ? "Online" : "Reconnecting...", smallFont, new Point(userBar.X + Px(52), userBar.Y + Px(31)), Theme.Muted, TextFormatFlags.NoPrefix);
            if (hot == "logout") using (var sb = new SolidBrush(Theme.AccentDim)) using (var path = Theme.Rounded(logoutRect, Px(4))) g.FillPath(sb, path);
            TextRenderer.DrawText(g, "Log out", smallFont, logoutRect, hot == "logout" ? Color.White : Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            using (var p = new Pen(Theme.Line))
            {
                // Divider lines at the left edge of the middle column and the left edge of the
                // member list.
                g.DrawLine(p, LeftW - 1, 0, LeftW - 1, Height);
                g.DrawLine(p, Width - MembersW, 0, Width - MembersW, Height);
            }
        }

        /// <summary>
        /// Red buttons use the accent colors and others use fixed greys, each brighter when
        /// hovered.
        /// </summary>
        private void DrawVoiceButton(Graphics g, Rectangle r, string text, bool red, string key)
        {
            bool isHot = hot == key;
            Color back = red ? (isHot ? Theme.Accent : Theme.AccentDim) : (isHot ? Color.FromArgb(55, 55, 60) : Color.FromArgb(34, 34, 38));
            using (var b = new SolidBrush(back)) using (var path = Theme.Rounded(r, Px(4))) g.FillPath(b, path);
            TextRenderer.DrawText(g, text, smallFont, r, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        // ----------------------------------------------------------- mouse

        private string HitTest(Point p)
        {
            // Checked in priority order: voice buttons only while in voice, then log out, the
            // guild header (not on Home), then friend tabs and the send button only on the friends
            // hub.
            if (voiceChannel != null)
            {
                if (muteRect.Contains(p)) return "vmute";
                if (deafRect.Contains(p)) return "vdeaf";
                if (leaveRect.Contains(p)) return "vleave";
            }
            if (logoutRect.Contains(p)) return "logout";
            if (sideHeader.Contains(p) && currentGuild != "home") return "ghead";
            if (OnFriends)
            {
                foreach (var t in tabRects) if (t.Value.Contains(p)) return "tab:" + t.Key;
                if (friendsTab == "add" && addButtonRect.Contains(p)) return "addbtn";
            }
            return "";
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            string h = HitTest(e.Location);
            if (h != hot) { hot = h; Invalidate(); }
            // Any hot area shows a hand cursor.
            Cursor = h.Length > 0 ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears the hover state once the mouse leaves the control.
            if (hot.Length > 0) { hot = ""; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Only left clicks act on the painted areas.
            if (e.Button != MouseButtons.Left) return;
            string h = HitTest(e.Location);
            // Unmuting also undeafens. Deafening leaves the mute flag as it is.
            if (h == "vmute" && voice != null) { voice.Muted = !voice.Muted; if (!voice.Muted) voice.Deafened = false; RebuildSide(); Invalidate(); return; }
            if (h == "vdeaf" && voice != null) { voice.Deafened = !voice.Deafened; RebuildSide(); Invalidate(); return; }
            if (h == "vleave") { LeaveVoice(true); return; }
            if (h == "logout") { LogOut(); return; }
            // The settings menu opens just below the header's left side.
            if (h == "ghead") { GuildMenu(currentGuild, new Point(sideHeader.X + Px(8), sideHeader.Bottom)); return; }
            if (h.StartsWith("tab:", StringComparison.Ordinal)) { ShowFriends(h.Substring(4)); return; }
            if (h == "addbtn") SendFriendRequest();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stopping running first makes every pending async callback return without
                // touching disposed objects. The voice client is disposed on the thread pool, as
                // in LeaveVoice.
                running = false;
                if (voice != null) { VoiceClient old = voice; voice = null; Task.Run(delegate { old.Dispose(); }); }
                voiceTimer.Dispose();
                uiTimer.Dispose();
                titleFont.Dispose(); smallFont.Dispose(); tabFont.Dispose(); avatarFont.Dispose();
                nameFont.Dispose(); smallBold.Dispose(); hashFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
