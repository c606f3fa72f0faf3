// Stand-in for AccountLogin's server: the JSON API that the client calls (accounts, state and
// long-poll sync, history, messages, friends, servers and channels, voice join and leave), the
// voice relay and the published update. Everything lives in memory and is gone on restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace StubServer
{
    public class ChatServer
    {
        class User { public string Name, PasswordHash; public DateTime LastSeen; }
        class Channel { public string Id, Name, Type; }
        class Guild
        {
            public string Id, Name, Owner, Invite;
            public bool Public;
            public List<string> Members = new List<string>();
            public List<Channel> Channels = new List<Channel>();
        }
        class Message { public long Id, Time; public string Conv, From, Text; }
        class ApiError : Exception
        {
            public readonly int Status;
            public ApiError(int status, string message) : base(message) { Status = status; }
        }

        const int PageSize = 50;
        static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(45);

        readonly HttpListener listener = new HttpListener();
        readonly VoiceRelay relay = new VoiceRelay();
        readonly string publish, publishedSha;
        readonly object gate = new object();
        readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        readonly Timer onlineTimer;

        // Users are keyed by lowercased name; conversations and lists use the stored name.
        readonly Dictionary<string, User> users = new Dictionary<string, User>();
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly HashSet<string> friendships = new HashSet<string>();   // "a|b", lowercased, ordered
        readonly HashSet<string> requests = new HashSet<string>();      // "from|to", lowercased
        readonly List<Guild> guilds = new List<Guild>();
        readonly List<Message> messages = new List<Message>();
        readonly Dictionary<string, List<string>> voice = new Dictionary<string, List<string>>();
        long version = 1, nextId = 1;
        string onlineSignature = "";

        public int VoicePort { get { return relay.Port; } }

        public ChatServer(int port, string publish)
        {
            // The build on offer is announced by the hash it had at start, as a release would be.
            this.publish = publish;
            if (publish != null && File.Exists(publish)) publishedSha = Sha256(File.ReadAllBytes(publish));
            listener.Prefixes.Add("http://*:" + port + "/");
            var main = new Guild { Id = "main", Name = "Main", Owner = "", Invite = "", Public = true };
            main.Channels.Add(new Channel { Id = "general", Name = "general", Type = "text" });
            main.Channels.Add(new Channel { Id = "lounge", Name = "Lounge", Type = "voice" });
            guilds.Add(main);
            onlineTimer = new Timer(delegate { lock (gate) CheckOnline(); }, null, 5000, 5000);
            relay.Start();
        }

        /// <summary>Starts answering; after Stop it answers again with everything it held.</summary>
        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>Stops answering HTTP, as a server gone away would; the data stays.</summary>
        public void Stop()
        {
            listener.Stop();
            lock (gate) Monitor.PulseAll(gate);
        }

        void Accept()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                // A thread a request, since a sync holds its own for up to 25 s.
                new Thread(() => Handle(ctx)) { IsBackground = true }.Start();
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            object reply;
            try
            {
                string path = ctx.Request.Url.AbsolutePath.Trim('/');
                if (path == "download/AccountLogin.exe") { Download(ctx); return; }
                Dictionary<string, object> body = null;
                if (ctx.Request.HttpMethod == "POST")
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        body = new JavaScriptSerializer().DeserializeObject(r.ReadToEnd()) as Dictionary<string, object>;
                reply = Route(ctx.Request.HttpMethod + " " + path, body ?? new Dictionary<string, object>(), ctx.Request);
            }
            catch (ApiError e)
            {
                status = e.Status;
                var error = new Dictionary<string, object> { { "error", e.Message } };
                foreach (System.Collections.DictionaryEntry kv in e.Data) error[(string)kv.Key] = kv.Value;
                reply = error;
            }
            catch (ArgumentException) { status = 400; reply = new Dictionary<string, object> { { "error", "That request isn't valid JSON." } }; }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }   // the client hung up
        }

        void Download(HttpListenerContext ctx)
        {
            if (publish == null || !File.Exists(publish)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
            byte[] bytes = File.ReadAllBytes(publish);
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength64 = bytes.Length;
            try { ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); ctx.Response.Close(); } catch (Exception) { }
        }

        object Route(string route, Dictionary<string, object> b, HttpListenerRequest req)
        {
            if (route == "GET api/update")
                return publishedSha != null ? Obj("sha256", publishedSha) : Obj();
            if (route == "POST api/register") return Register(Str(b, "username"), Str(b, "password"));
            if (route == "POST api/login") return Login(Str(b, "username"), Str(b, "password"));
            string me = Authorize(req);
            if (route == "GET api/sync") return Sync(me, Long(req.QueryString["after"]), Long(req.QueryString["ver"]));
            lock (gate)
            {
                switch (route)
                {
                    case "POST api/logout": return Logout(me, req);
                    case "GET api/state": return State(me);
                    case "GET api/history": return History(me, req.QueryString["conv"] ?? "", Long(req.QueryString["before"]));
                    case "POST api/send": return Send(me, Str(b, "conv"), Str(b, "text"));
                    case "POST api/friends": return Friends(me, Str(b, "action"), Str(b, "username"));
                    case "POST api/guilds": return Guilds(me, b);
                    case "POST api/voice/join": return VoiceJoin(me, Str(b, "channel"));
                    case "POST api/voice/leave": LeaveVoice(me); return Obj();
                }
            }
            throw new ApiError(404, "Not found.");
        }

        // ------------------------------------------------------------- accounts

        object Register(string name, string password)
        {
            if (!Regex.IsMatch(name, "^[A-Za-z0-9_]{3,20}$")) throw new ApiError(400, "Username: 3-20 letters, numbers or _");
            if (password.Length < 6) throw new ApiError(400, "Password must be at least 6 characters.");
            lock (gate)
            {
                if (users.ContainsKey(name.ToLowerInvariant())) throw new ApiError(409, "That username is taken.");
                users[name.ToLowerInvariant()] = new User { Name = name, PasswordHash = Sha256(Encoding.UTF8.GetBytes(password)) };
                Changed();
            }
            return Obj();
        }

        object Login(string name, string password)
        {
            lock (gate)
            {
                User u;
                if (!users.TryGetValue(name.ToLowerInvariant(), out u) || u.PasswordHash != Sha256(Encoding.UTF8.GetBytes(password)))
                    throw new ApiError(401, "Wrong username or password.");
                byte[] t = new byte[24];
                random.GetBytes(t);
                string token = Sha256(t);
                tokens[token] = u.Name.ToLowerInvariant();
                u.LastSeen = DateTime.UtcNow;
                CheckOnline();
                return Obj("token", token, "username", u.Name);
            }
        }

        string Authorize(HttpListenerRequest req)
        {
            string h = req.Headers["Authorization"] ?? "";
            string key;
            lock (gate)
            {
                if (!h.StartsWith("Bearer ") || !tokens.TryGetValue(h.Substring(7), out key)) throw new ApiError(401, "You're not logged in.");
                users[key].LastSeen = DateTime.UtcNow;
                return users[key].Name;
            }
        }

        object Logout(string me, HttpListenerRequest req)
        {
            tokens.Remove(req.Headers["Authorization"].Substring(7));
            LeaveVoice(me);
            CheckOnline();
            return Obj();
        }

        bool Online(User u)
        {
            return tokens.ContainsValue(u.Name.ToLowerInvariant()) && DateTime.UtcNow - u.LastSeen < OnlineWindow;
        }

        /// <summary>Who is online changes with time too, so it is compared, not only set.</summary>
        void CheckOnline()
        {
            string sig = string.Join(",", users.Values.Where(Online).Select(u => u.Name));
            if (sig != onlineSignature) { onlineSignature = sig; Changed(); }
        }

        void Changed()
        {
            version++;
            Monitor.PulseAll(gate);
        }

        // ------------------------------------------------------------ state and sync

        object State(string me)
        {
            var result = People(me);
            var dms = messages.Where(m => m.Conv.StartsWith("dm:") && CanSee(me, m.Conv)).Reverse().Select(m => m.Conv).Distinct();
            result["dms"] = dms.Select(c => Obj("conv", c)).ToList();
            result["maxId"] = nextId - 1;
            result["version"] = version;
            return result;
        }

        Dictionary<string, object> People(string me)
        {
            var visible = guilds.Where(g => g.Public || Has(g.Members, me)).ToList();
            return new Dictionary<string, object>
            {
                { "users", users.Values.OrderBy(u => u.Name).Select(u => Obj("name", u.Name, "online", Online(u))).ToList() },
                { "friends", FriendsOf(me) },
                { "guilds", visible.Select(GuildJson).ToList() },
                { "voice", visible.SelectMany(g => g.Channels).Where(c => c.Type == "voice")
                    .Select(c => Obj("channel", c.Id, "members", VoiceOf(c.Id).ToList())).ToList() }
            };
        }

        object Sync(string me, long after, long ver)
        {
            lock (gate)
            {
                DateTime until = DateTime.UtcNow.AddSeconds(25);
                while (nextId - 1 <= after && version == ver && DateTime.UtcNow < until && listener.IsListening)
                    Monitor.Wait(gate, until - DateTime.UtcNow);
                var result = version != ver ? People(me) : new Dictionary<string, object>();
                result["messages"] = messages.Where(m => m.Id > after && CanSee(me, m.Conv)).Select(MessageJson).ToList();
                result["maxId"] = nextId - 1;
                result["version"] = version;
                return result;
            }
        }

        object History(string me, string conv, long before)
        {
            if (!CanSee(me, conv)) throw new ApiError(403, "You can't read that conversation.");
            var older = messages.Where(m => m.Conv == conv && (before == 0 || m.Id < before)).ToList();
            var page = older.Skip(Math.Max(0, older.Count - PageSize)).Select(MessageJson).ToList();
            return Obj("messages", page, "hasMore", older.Count > PageSize);
        }

        object Send(string me, string conv, string text)
        {
            text = text.Trim();
            if (text.Length == 0) throw new ApiError(400, "A message can't be empty.");
            if (text.Length > 2000) throw new ApiError(400, "That message is too long.");
            if (conv.StartsWith("dm:"))
            {
                string[] p = conv.Substring(3).Split('|');
                if (p.Length != 2 || string.CompareOrdinal(p[0], p[1]) >= 0 || p[0] != p[0].ToLowerInvariant() || p[1] != p[1].ToLowerInvariant())
                    throw new ApiError(400, "That isn't a conversation.");
                if (!users.ContainsKey(p[0]) || !users.ContainsKey(p[1])) throw new ApiError(404, "There's no such user.");
            }
            if (!CanSee(me, conv)) throw new ApiError(403, "You can't send messages there.");
            var m = new Message { Id = nextId++, Conv = conv, From = me, Text = text, Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            messages.Add(m);
            Monitor.PulseAll(gate);
            return Obj("message", MessageJson(m));
        }

        /// <summary>A text channel of a server one is in, or a DM one is part of.</summary>
        bool CanSee(string me, string conv)
        {
            if (conv.StartsWith("dm:")) return conv.Substring(3).Split('|').Contains(me.ToLowerInvariant());
            Guild g = null;
            Channel c = conv.StartsWith("ch:") ? FindChannel(conv.Substring(3), out g) : null;
            return c != null && c.Type == "text" && (g.Public || Has(g.Members, me));
        }

        // ------------------------------------------------------------ friends

        object Friends(string me, string action, string name)
        {
            User other;
            if (!users.TryGetValue(name.Trim().ToLowerInvariant(), out other)) throw new ApiError(404, "There's no user named " + name.Trim() + ".");
            string a = me.ToLowerInvariant(), b = other.Name.ToLowerInvariant(), pair = Pair(a, b);
            if (action == "request")
            {
                if (a == b) throw new ApiError(400, "You can't add yourself.");
                if (friendships.Contains(pair)) throw new ApiError(409, "You're already friends with " + other.Name + ".");
                if (requests.Contains(a + "|" + b)) throw new ApiError(409, "You already sent " + other.Name + " a friend request.");
                // Asking someone who already asked you makes you friends.
                if (requests.Remove(b + "|" + a)) friendships.Add(pair); else requests.Add(a + "|" + b);
            }
            else if (action == "accept")
            {
                if (!requests.Remove(b + "|" + a)) throw new ApiError(404, other.Name + " hasn't sent you a friend request.");
                friendships.Add(pair);
            }
            else if (action == "remove")
            {
                bool any = friendships.Remove(pair) | requests.Remove(a + "|" + b) | requests.Remove(b + "|" + a);
                if (!any) throw new ApiError(404, other.Name + " isn't on your friends list.");
            }
            else throw new ApiError(400, "Unknown action.");
            Changed();
            return Obj("friends", FriendsOf(me), "name", other.Name);
        }

        List<object> FriendsOf(string me)
        {
            string a = me.ToLowerInvariant();
            var list = new List<object>();
            foreach (User u in users.Values.OrderBy(u => u.Name))
            {
                string b = u.Name.ToLowerInvariant();
                string status = friendships.Contains(Pair(a, b)) ? "friend" : requests.Contains(b + "|" + a) ? "incoming" : requests.Contains(a + "|" + b) ? "outgoing" : null;
                if (status != null) list.Add(Obj("name", u.Name, "status", status, "online", Online(u)));
            }
            return list;
        }

        // ------------------------------------------------------------ servers and channels

        object Guilds(string me, Dictionary<string, object> b)
        {
            string action = Str(b, "action"), id;
            Guild g;
            switch (action)
            {
                case "create":
                    string name = Str(b, "name").Trim();
                    if (name.Length == 0 || name.Length > 40) throw new ApiError(400, "A server name is 1 to 40 characters.");
                    g = new Guild { Id = "g" + Guid.NewGuid().ToString("N").Substring(0, 8), Name = name, Owner = me, Invite = Invite() };
                    g.Members.Add(me);
                    g.Channels.Add(new Channel { Id = NewChannelId(), Name = "general", Type = "text" });
                    guilds.Add(g);
                    id = g.Id;
                    break;
                case "join":
                    string code = Str(b, "invite").Trim();
                    g = guilds.FirstOrDefault(x => !x.Public && string.Equals(x.Invite, code, StringComparison.OrdinalIgnoreCase));
                    if (g == null) throw new ApiError(404, "That invite code isn't valid.");
                    if (Has(g.Members, me))
                        throw new ApiError(409, "You're already in that server.") { Data = { { "id", g.Id } } };
                    g.Members.Add(me);
                    id = g.Id;
                    break;
                case "leave":
                    g = MyGuild(me, Str(b, "guild"));
                    if (g.Public) throw new ApiError(400, "Everyone is in this server.");
                    if (g.Owner == me) throw new ApiError(400, "The owner can't leave; delete the server instead.");
                    g.Members.RemoveAll(n => n == me);
                    foreach (var c in g.Channels) if (Has(VoiceOf(c.Id), me)) LeaveVoice(me);
                    id = g.Id;
                    break;
                case "delete":
                    g = OwnedGuild(me, Str(b, "guild"));
                    guilds.Remove(g);
                    foreach (var c in g.Channels) RemoveChannel(c);
                    id = g.Id;
                    break;
                case "createChannel":
                    g = OwnedGuild(me, Str(b, "guild"));
                    string type = Str(b, "type"), cname = Str(b, "name").Trim();
                    if (type != "text" && type != "voice") throw new ApiError(400, "A channel is text or voice.");
                    // Text channel names are lowercase with dashes, as the prompt tells.
                    if (type == "text") cname = Regex.Replace(cname.ToLowerInvariant(), @"\s+", "-");
                    if (cname.Length == 0 || cname.Length > 40) throw new ApiError(400, "A channel name is 1 to 40 characters.");
                    var ch = new Channel { Id = NewChannelId(), Name = cname, Type = type };
                    g.Channels.Add(ch);
                    id = ch.Id;
                    break;
                case "deleteChannel":
                    g = OwnedGuild(me, Str(b, "guild"));
                    Channel del = g.Channels.FirstOrDefault(c => c.Id == Str(b, "channel"));
                    if (del == null) throw new ApiError(404, "That channel doesn't exist.");
                    g.Channels.Remove(del);
                    RemoveChannel(del);
                    id = del.Id;
                    break;
                default:
                    throw new ApiError(400, "Unknown action.");
            }
            Changed();
            return Obj("guilds", guilds.Where(x => x.Public || Has(x.Members, me)).Select(GuildJson).ToList(), "id", id);
        }

        Guild MyGuild(string me, string id)
        {
            Guild g = guilds.FirstOrDefault(x => x.Id == id);
            if (g == null || !(g.Public || Has(g.Members, me))) throw new ApiError(404, "That server doesn't exist.");
            return g;
        }

        Guild OwnedGuild(string me, string id)
        {
            Guild g = MyGuild(me, id);
            if (g.Owner != me) throw new ApiError(403, "Only the server's owner can do that.");
            return g;
        }

        void RemoveChannel(Channel c)
        {
            messages.RemoveAll(m => m.Conv == "ch:" + c.Id);
            foreach (string n in VoiceOf(c.Id).ToList()) LeaveVoice(n);
        }

        string NewChannelId() { return "c" + Guid.NewGuid().ToString("N").Substring(0, 8); }

        string Invite()
        {
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            byte[] r = new byte[8];
            random.GetBytes(r);
            return new string(r.Select(x => letters[x % letters.Length]).ToArray());
        }

        // ------------------------------------------------------------ voice

        object VoiceJoin(string me, string channel)
        {
            Guild g;
            Channel c = FindChannel(channel, out g);
            if (c == null || c.Type != "voice" || !(g.Public || Has(g.Members, me))) throw new ApiError(404, "That voice channel doesn't exist.");
            LeaveVoice(me);
            if (!voice.ContainsKey(c.Id)) voice[c.Id] = new List<string>();
            voice[c.Id].Add(me);
            byte[] token = new byte[16];
            random.GetBytes(token);
            relay.Allow(token, me, c.Id);
            Changed();
            return Obj("port", relay.Port, "token", Convert.ToBase64String(token));
        }

        void LeaveVoice(string me)
        {
            relay.Drop(me);
            foreach (var list in voice.Values) if (list.RemoveAll(n => n == me) > 0) Changed();
        }

        IEnumerable<string> VoiceOf(string channel)
        {
            List<string> list;
            return voice.TryGetValue(channel, out list) ? list : Enumerable.Empty<string>();
        }

        // ------------------------------------------------------------ helpers

        Channel FindChannel(string id, out Guild guild)
        {
            foreach (Guild g in guilds)
                foreach (Channel c in g.Channels)
                    if (c.Id == id) { guild = g; return c; }
            guild = null;
            return null;
        }

        object GuildJson(Guild g)
        {
            return Obj("id", g.Id, "name", g.Name, "owner", g.Owner, "public", g.Public, "invite", g.Invite, "members", g.Members.ToList(),
                "channels", g.Channels.Select(c => Obj("id", c.Id, "name", c.Name, "type", c.Type)).ToList());
        }

        static object MessageJson(Message m)
        {
            return Obj("id", m.Id, "conv", m.Conv, "from", m.From, "text", m.Text, "time", m.Time);
        }

        static bool Has(IEnumerable<string> names, string name)
        {
            return names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        static string Pair(string a, string b) { return string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a; }

        static Dictionary<string, object> Obj(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        static long Long(string s) { long v; return long.TryParse(s, out v) ? v : 0; }

        static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
