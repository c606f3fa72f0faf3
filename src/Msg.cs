using System;

namespace AccountLogin
{
    /// <summary>One chat message; Conv is "ch:&lt;channel id&gt;" or "dm:&lt;a&gt;|&lt;b&gt;".</summary>
    internal class Msg
    {
        public long Id;
        public string Conv;
        public string From;
        public string Text;
        /// <summary>Local time, so MessageView can compare it with DateTime.Today.</summary>
        public DateTime Time;
    }
}
