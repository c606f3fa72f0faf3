using System.Drawing;

namespace AccountLogin
{
    /// <summary>One row of an OwnerList.</summary>
    internal class ListItem
    {
        public string Key, Text, Tag, Sub;
        public bool Header, HeaderAdd, Avatar, Bright, Dim, Indent, VoiceIcon, Speaking;
        public int Badge;
        /// <summary>Color.Empty means no status dot.</summary>
        public Color Dot;
        /// <summary>Row buttons from left to right; ButtonClicked gets the index.</summary>
        public string[] Buttons;
    }
}
