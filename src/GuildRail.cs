/*
 * Draws a vertical, always-dark strip of round icons: a Home icon, one icon per guild entry, then
 * an add icon. IconLayout lays these out again on each call, in content coordinates that ignore
 * scrolling. Painting, hit testing and the scroll limit all use it, so they never disagree.
 * Callers set the guild list, the selection and the Home badge through Refresh. The control keeps
 * the hover key and the scroll offset itself, and reports clicks as item keys: "home", "add" or a
 * guild Id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AccountLogin
{
    /// <summary>
    /// Discord-style rail: Home at the top, one entry per guild, an add button
    /// at the bottom. Always dark, same in every theme.
    /// </summary>
    internal class GuildRail : Control
    {
        public class Entry
        {
            public string Id;
            public string Name;
            public bool Unread;
        }

        /// <summary>
        /// Filled only by Refresh, which copies the given entries into this list. Guild Ids are
        /// compared with Selected and with the layout keys.
        /// </summary>
        public readonly List<Entry> Guilds = new List<Entry>();
        /// <summary>
        /// Compared against layout keys, so it can be "home", "add" or a guild Id.
        /// </summary>
        public string Selected = "home";
        public int HomeBadge;

        public event Action<string> Clicked;
        public event Action<string, Point> RightClicked;

        private readonly float S;
        private readonly Font initialsFont;
        private readonly Font badgeFont;
        private readonly ToolTip tip = new ToolTip { InitialDelay = 200, ReshowDelay = 50 };
        private string hover = "";
        /// <summary>
        /// Vertical offset in pixels, subtracted from every layout rectangle, and kept between 0
        /// and ContentHeight - Height.
        /// </summary>
        private int scroll;

        public GuildRail(float scale)
        {
            S = scale;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(9, 9, 9);
            initialsFont = new Font("Segoe UI", 12f, FontStyle.Bold);
            badgeFont = new Font("Segoe UI", 8f, FontStyle.Bold);
        }

        private int Px(float v) { return (int)Math.Round(v * S); }
        private int IconSize { get { return Px(48f); } }

        /// <summary>
        /// Example at scale 1 with Width 72 and two guilds: x = 12, Home fills 12 to 60, the guilds
        /// start at 80 and 136, and add starts at 192. The 20 px gap after Home makes room for the
        /// separator.
        /// </summary>
        private List<KeyValuePair<string, Rectangle>> IconLayout()
        {
            var items = new List<KeyValuePair<string, Rectangle>>();
            int x = (Width - IconSize) / 2;
            int y = Px(12f);
            items.Add(new KeyValuePair<string, Rectangle>("home", new Rectangle(x, y, IconSize, IconSize)));
            y += IconSize + Px(20f);
            foreach (var g in Guilds)
            {
                items.Add(new KeyValuePair<string, Rectangle>(g.Id, new Rectangle(x, y, IconSize, IconSize)));
                y += IconSize + Px(8f);
            }
            items.Add(new KeyValuePair<string, Rectangle>("add", new Rectangle(x, y, IconSize, IconSize)));
            return items;
        }

        private int ContentHeight()
        {
            var items = IconLayout();
            // The add icon is always last, so its bottom plus a 12 px margin is the full content
            // height: 252 in the layout example.
            return items[items.Count - 1].Value.Bottom + Px(12f);
        }

        private string HitTest(Point p)
        {
            foreach (var item in IconLayout())
            {
                Rectangle r = item.Value;
                // Layout rectangles are in content coordinates, so they are moved up by the scroll
                // offset before being tested against the control-space point.
                r.Offset(0, -scroll);
                if (r.Contains(p)) return item.Key;
            }
            return "";
        }

        public void Refresh(List<Entry> entries, string selected, int homeBadge)
        {
            Guilds.Clear();
            Guilds.AddRange(entries);
            Selected = selected;
            HomeBadge = homeBadge;
            // Min is applied first, then Max. When the content is shorter than the control, the
            // limit goes negative and scroll becomes 0.
            scroll = Math.Max(0, Math.Min(scroll, ContentHeight() - Height));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Theme.Prepare(g);

            foreach (var item in IconLayout())
            {
                string id = item.Key;
                Rectangle r = item.Value;
                r.Offset(0, -scroll);
                // Icons wholly above or below the visible area are skipped.
                if (r.Bottom < 0 || r.Top > Height) continue;

                bool sel = id == Selected;
                bool hot = id == hover;
                // The result is null for "home" and "add", which is why the code below checks
                // entry before using Name or Unread.
                Entry entry = Guilds.Find(x => x.Id == id);

                // Selection pill (left) / hover pill / unread dot
                int pill = sel ? Px(40f) : hot ? Px(20f) : (entry != null && entry.Unread) ? Px(8f) : 0;
                // The pill starts at x = -4 and is 8 wide, so only its right half shows as a
                // rounded tab on the left edge. Its height is 40 when selected, 20 when hovered
                // and 8 when unread.
                if (pill > 0 && id != "add")
                {
                    using (var b = new SolidBrush(Color.White))
                    using (var path = Theme.Rounded(new RectangleF(-Px(4f), r.Y + (r.Height - pill) / 2f, Px(8f), pill), Px(4f)))
                        g.FillPath(b, path);
                }

                // Icon
                float rad = sel || hot ? Px(16f) : IconSize / 2f;
                Color c = id == "home"
                    ? (sel || hot ? Theme.Accent : Color.FromArgb(36, 36, 40))
                    : id == "add"
                        ? (hot ? Color.FromArgb(35, 165, 90) : Color.FromArgb(36, 36, 40))
                        : Theme.AvatarColor(entry != null ? entry.Name : id);
                using (var b = new SolidBrush(c))
                using (var path = Theme.Rounded(r, rad))
                    g.FillPath(b, path);

                // Glyph / initials
                if (id == "home")
                {
                    // Little chat bubble
                    DrawBubble(g, r);
                }
                else if (id == "add")
                {
                    using (var pen = new Pen(hot ? Color.White : Color.FromArgb(35, 165, 90), Px(3f)))
                    {
                        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
                        float l = Px(9f);
                        g.DrawLine(pen, cx - l, cy, cx + l, cy);
                        g.DrawLine(pen, cx, cy - l, cx, cy + l);
                    }
                }
                else
                {
                    TextRenderer.DrawText(g, GuildInfo.Initials(entry != null ? entry.Name : "?"), initialsFont, r,
                        Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                }

                // Badge
                if (id == "home" && HomeBadge > 0)
                {
                    // Counts above 99 show as "99+" so the text fits the 22 px circle.
                    string txt = HomeBadge > 99 ? "99+" : HomeBadge.ToString();
                    Rectangle badge = new Rectangle(r.Right - Px(18f), r.Bottom - Px(18f), Px(22f), Px(22f));
                    // A disc in the background colour, 3 px wider on every side, is drawn first so
                    // the red badge looks cut out of the icon.
                    using (var ring = new SolidBrush(BackColor))
                        g.FillEllipse(ring, badge.X - Px(3f), badge.Y - Px(3f), badge.Width + Px(6f), badge.Height + Px(6f));
                    using (var red = new SolidBrush(Color.FromArgb(240, 71, 71)))
                        g.FillEllipse(red, badge);
                    TextRenderer.DrawText(g, txt, badgeFont, badge, Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                }

                // Separator under Home
                if (id == "home")
                {
                    // Drawn 9 px below Home and 2 px tall, inside the 20 px gap that IconLayout
                    // leaves after it.
                    using (var b = new SolidBrush(Theme.Line))
                        g.FillRectangle(b, r.X + Px(10f), r.Bottom + Px(9f), r.Width - Px(20f), Px(2f));
                }
            }
        }

        private void DrawBubble(Graphics g, Rectangle r)
        {
            // A white rounded bar plus a small triangle below its left end, forming a speech
            // bubble inside the Home icon.
            RectangleF box = new RectangleF(r.X + Px(12f), r.Y + Px(14f), r.Width - Px(24f), Px(16f));
            using (var b = new SolidBrush(Color.White))
            {
                using (var path = Theme.Rounded(box, Px(5f))) g.FillPath(b, path);
                g.FillPolygon(b, new[]
                {
                    new PointF(box.X + Px(6f), box.Bottom - 1f),
                    new PointF(box.X + Px(14f), box.Bottom - 1f),
                    new PointF(box.X + Px(5f), box.Bottom + Px(6f))
                });
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            string h = HitTest(e.Location);
            // Repainting and the tooltip update happen only when the hovered key changes.
            if (h != hover)
            {
                hover = h;
                Invalidate();
                string tag = h == "home" ? "Home (friends & messages)" : h == "add" ? "Create or join a server" : "";
                Entry en = Guilds.Find(x => x.Id == h);
                // A guild shows its name as the tooltip, replacing the empty default.
                if (en != null) tag = en.Name;
                tip.SetToolTip(this, tag);
            }
            Cursor = h.Length > 0 ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover = "";
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            string id = HitTest(e.Location);
            if (id.Length == 0) return;
            // A left click reports any key, including "home" and "add". A right click reports only
            // guilds, with the location in control coordinates.
            if (e.Button == MouseButtons.Left && Clicked != null) Clicked(id);
            else if (e.Button == MouseButtons.Right && id != "home" && id != "add" && RightClicked != null)
                RightClicked(id, e.Location);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One wheel notch has a Delta of 120 and scrolls Px(40). Example at scale 1: scroll 0
            // with Delta -120 gives 40, then it is clamped to ContentHeight - Height.
            scroll = Math.Max(0, Math.Min(scroll - e.Delta * Px(40f) / 120, ContentHeight() - Height));
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the tooltip and the two fonts this control created.
            if (disposing) { tip.Dispose(); initialsFont.Dispose(); badgeFont.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
