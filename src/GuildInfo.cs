using System;
using System.Collections.Generic;

namespace AccountLogin
{
    /// <summary>A server (guild) as the API sends it.</summary>
    internal class GuildInfo
    {
        public string Id;
        public string Name;
        public bool Public;
        public string Invite;
        public List<string> Members = new List<string>();
        public List<ChInfo> Channels = new List<ChInfo>();
        private string owner;

        public bool IsOwner(string name)
        {
            return string.Equals(owner, name, StringComparison.OrdinalIgnoreCase);
        }

        public static GuildInfo From(Dictionary<string, object> d)
        {
            var g = new GuildInfo
            {
                Id = Json.Str(d, "id"),
                Name = Json.Str(d, "name"),
                Public = Json.Bool(d, "public"),
                Invite = Json.Str(d, "invite"),
                Members = Json.Strings(Json.Get(d, "members")),
                owner = Json.Str(d, "owner")
            };
            foreach (var c in Json.Items(Json.Get(d, "channels")))
                g.Channels.Add(new ChInfo { Id = Json.Str(c, "id"), Name = Json.Str(c, "name"), Type = Json.Str(c, "type") });
            return g;
        }

        /// <summary>The first letter of up to three words, for the rail icon: "Game Night" gives "GN".</summary>
        public static string Initials(string name)
        {
            string s = "";
            foreach (string w in (name ?? "").Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries))
                if (s.Length < 3) s += char.ToUpperInvariant(w[0]);
            return s.Length > 0 ? s : "?";
        }
    }
}
