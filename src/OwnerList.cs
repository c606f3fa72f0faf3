using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AccountLogin
{
    /// <summary>
    /// An owner-drawn list for the channel list, the member list and the friends hub: section
    /// headers, avatars with status dots, badges, a sub line, voice channels with their members,
    /// and row buttons.
    /// </summary>
    internal class OwnerList : Control
    {
        public event Action<ListItem> ItemClicked;
        public event Action<ListItem, Point> ItemRightClicked;
        /// <summary>The index is into the row's Buttons; a header's "+" raises it with 0.</summary>
        public event Action<ListItem, int> ButtonClicked;

        public string SelectedKey;
        /// <summary>Shown when the list holds headers only; null shows nothing.</summary>
        public string EmptyText;

        private readonly float S;
        private readonly List<ListItem> items = new List<ListItem>();
        private readonly List<Rectangle> rects = new List<Rectangle>();
        private readonly Font textFont, headerFont, subFont, badgeFont, avatarFont, smallAvatarFont;
        private int scroll, contentH, hover = -1;

        public OwnerList(float scale)
        {
            S = scale;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            textFont = new Font("Segoe UI", 10);
            headerFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            subFont = new Font("Segoe UI", 8.5f);
            badgeFont = new Font("Segoe UI", 8, FontStyle.Bold);
            avatarFont = new Font("Segoe UI", 11, FontStyle.Bold);
            smallAvatarFont = new Font("Segoe UI", 7.5f, FontStyle.Bold);
        }

        private int Px(float v) { return (int)Math.Round(v * S); }

        public void Refresh(List<ListItem> list)
        {
            items.Clear();
            items.AddRange(list);
            Relayout();
            Invalidate();
        }

        private void Relayout()
        {
            rects.Clear();
            int y = Px(8);
            foreach (ListItem it in items)
            {
                int h = it.Header ? Px(36) : it.Indent ? Px(28) : it.Buttons != null ? Px(58) : it.Avatar ? Px(44) : Px(34);
                rects.Add(new Rectangle(Px(8), y, Math.Max(1, Width - Px(16)), h));
                y += h + (it.Header ? 0 : Px(2));
            }
            contentH = y + Px(8);
            scroll = Math.Max(0, Math.Min(scroll, contentH - Height));
            if (hover >= items.Count) hover = -1;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (textFont != null) Relayout();
        }

        private Rectangle RowRect(int i)
        {
            Rectangle r = rects[i];
            r.Offset(0, -scroll);
            return r;
        }

        private Rectangle AddRect(Rectangle row)
        {
            return new Rectangle(row.Right - Px(24), row.Bottom - Px(26), Px(20), Px(20));
        }

        /// <summary>Buttons sit at the right of the row, the first one leftmost.</summary>
        private Rectangle ButtonRect(ListItem it, Rectangle row, int index)
        {
            int w = Px(84), gap = Px(8), h = Px(30);
            int right = row.Right - Px(12) - (it.Buttons.Length - 1 - index) * (w + gap);
            return new Rectangle(right - w, row.Y + (row.Height - h) / 2, w, h);
        }

        private int RowAt(Point p)
        {
            for (int i = 0; i < items.Count; i++) if (RowRect(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Theme.Prepare(g);
            bool anyRow = false;
            int bottom = Px(8);
            for (int i = 0; i < items.Count; i++)
            {
                ListItem it = items[i];
                Rectangle r = RowRect(i);
                bottom = r.Bottom;
                if (!it.Header) anyRow = true;
                if (r.Bottom < 0 || r.Top > Height) continue;
                if (it.Header) { DrawHeader(g, it, r, i == hover); continue; }

                bool selected = it.Key != null && it.Key == SelectedKey;
                Color back = selected ? Theme.Selected : i == hover ? Theme.Hover : BackColor;
                if (back != BackColor)
                    using (var b = new SolidBrush(back)) using (var path = Theme.Rounded(r, Px(4))) g.FillPath(b, path);

                int x = r.X + (it.Indent ? Px(30) : Px(8));
                if (it.VoiceIcon) { DrawSpeaker(g, x, r.Y + r.Height / 2, selected || it.Bright ? Theme.Text : Theme.Muted); x += Px(24); }
                if (it.Avatar || it.Indent)
                {
                    int size = it.Indent ? Px(20) : Px(32);
                    var box = new RectangleF(x, r.Y + (r.Height - size) / 2f, size, size);
                    if (it.Speaking)
                        using (var p = new Pen(Theme.Online, Px(2))) g.DrawEllipse(p, box.X - Px(2), box.Y - Px(2), box.Width + Px(4), box.Height + Px(4));
                    Theme.Avatar(g, it.Tag ?? it.Text, box, it.Indent ? smallAvatarFont : avatarFont);
                    if (it.Dot != Color.Empty) Theme.Dot(g, box.Right - Px(4), box.Bottom - Px(4), Px(5), it.Dot, back);
                    x += size + Px(10);
                }

                int right = r.Right - Px(8);
                if (it.Buttons != null) right = ButtonRect(it, r, 0).X - Px(8);
                if (it.Badge > 0) right = DrawBadge(g, it.Badge, right, r.Y + r.Height / 2) - Px(6);

                Color col = it.Bright || selected ? Theme.Text : it.Dim ? Theme.Faint : Theme.Muted;
                var flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
                if (it.Sub != null)
                {
                    int half = r.Height / 2;
                    TextRenderer.DrawText(g, it.Text, textFont, new Rectangle(x, r.Y + Px(3), right - x, half - Px(1)), col, flags);
                    TextRenderer.DrawText(g, it.Sub, subFont, new Rectangle(x, r.Y + half, right - x, half - Px(3)), Theme.Muted, flags);
                }
                else
                {
                    TextRenderer.DrawText(g, it.Text, textFont, new Rectangle(x, r.Y, right - x, r.Height), col, flags);
                }

                if (it.Buttons != null)
                    for (int b = 0; b < it.Buttons.Length; b++)
                    {
                        Rectangle br = ButtonRect(it, r, b);
                        bool red = b == 0;
                        using (var brush = new SolidBrush(red ? Color.FromArgb(170, 50, 50) : Color.FromArgb(40, 40, 44)))
                        using (var path = Theme.Rounded(br, Px(4))) g.FillPath(brush, path);
                        TextRenderer.DrawText(g, it.Buttons[b], subFont, br, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    }
            }
            if (!anyRow && EmptyText != null)
                TextRenderer.DrawText(g, EmptyText, textFont, new Rectangle(Px(16), bottom + Px(24), Width - Px(32), Px(60)), Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

        private void DrawHeader(Graphics g, ListItem it, Rectangle r, bool hot)
        {
            TextRenderer.DrawText(g, it.Text.ToUpperInvariant(), headerFont, new Rectangle(r.X + Px(8), r.Bottom - Px(24), r.Width - Px(40), Px(20)),
                Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if (!it.HeaderAdd) return;
            Rectangle a = AddRect(r);
            using (var p = new Pen(hot ? Theme.Text : Theme.Muted, Px(2)))
            {
                float cx = a.X + a.Width / 2f, cy = a.Y + a.Height / 2f, l = Px(5);
                g.DrawLine(p, cx - l, cy, cx + l, cy);
                g.DrawLine(p, cx, cy - l, cx, cy + l);
            }
        }

        /// <summary>Draws the badge ending at right; returns its left edge.</summary>
        private int DrawBadge(Graphics g, int count, int right, int cy)
        {
            string txt = count > 99 ? "99+" : count.ToString();
            int w = Math.Max(Px(20), TextRenderer.MeasureText(txt, badgeFont).Width + Px(6));
            var r = new Rectangle(right - w, cy - Px(10), w, Px(20));
            using (var b = new SolidBrush(Color.FromArgb(240, 71, 71))) using (var path = Theme.Rounded(r, Px(10))) g.FillPath(b, path);
            TextRenderer.DrawText(g, txt, badgeFont, r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            return r.X;
        }

        private void DrawSpeaker(Graphics g, int x, int cy, Color c)
        {
            float u = S;
            using (var b = new SolidBrush(c))
                g.FillPolygon(b, new[]
                {
                    new PointF(x, cy - 3 * u), new PointF(x + 4 * u, cy - 3 * u), new PointF(x + 9 * u, cy - 8 * u),
                    new PointF(x + 9 * u, cy + 8 * u), new PointF(x + 4 * u, cy + 3 * u), new PointF(x, cy + 3 * u)
                });
            using (var p = new Pen(c, 1.5f * u))
            {
                g.DrawArc(p, x + 7 * u, cy - 5 * u, 8 * u, 10 * u, -50, 100);
                g.DrawArc(p, x + 7 * u, cy - 9 * u, 12 * u, 18 * u, -50, 100);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = RowAt(e.Location);
            if (i != hover) { hover = i; Invalidate(); }
            bool hand = i >= 0 && (!items[i].Header || (items[i].HeaderAdd && AddRect(RowRect(i)).Contains(e.Location)));
            Cursor = hand ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hover != -1) { hover = -1; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            int i = RowAt(e.Location);
            if (i < 0) return;
            ListItem it = items[i];
            Rectangle r = RowRect(i);
            if (it.Header)
            {
                // Headers only answer through their "+".
                if (e.Button == MouseButtons.Left && it.HeaderAdd && AddRect(r).Contains(e.Location) && ButtonClicked != null) ButtonClicked(it, 0);
                return;
            }
            if (e.Button == MouseButtons.Right) { if (ItemRightClicked != null) ItemRightClicked(it, e.Location); return; }
            if (e.Button != MouseButtons.Left) return;
            if (it.Buttons != null)
                for (int b = 0; b < it.Buttons.Length; b++)
                    if (ButtonRect(it, r, b).Contains(e.Location)) { if (ButtonClicked != null) ButtonClicked(it, b); return; }
            if (ItemClicked != null) ItemClicked(it);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            scroll = Math.Max(0, Math.Min(scroll - e.Delta * Px(40) / 120, contentH - Height));
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                textFont.Dispose(); headerFont.Dispose(); subFont.Dispose();
                badgeFont.Dispose(); avatarFont.Dispose(); smallAvatarFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
