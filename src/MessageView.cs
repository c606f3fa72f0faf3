/*
 * Draws a scrollable chat message list by custom painting. SetMessages and MessagesChanged feed
 * messages in, Relayout turns them into rows with absolute content Y positions and a total
 * contentH, and OnPaint draws the rows that overlap the view, shifted up by scroll. A message from
 * the same sender within seven minutes on the same day joins the previous message's group without
 * its own header. Scrolling the wheel near the top raises NeedOlder once, and the latch stays set
 * until SetMessages or MessagesChanged(true) clears it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AccountLogin {
    internal class MessageView : Control {
        /// <summary>
        /// The same flags are used for measuring and drawing, so measured heights match the drawn
        /// text; NoPrefix keeps '&amp;' literal.
        /// </summary>
        private const TextFormatFlags TextFlags = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl
            | TextFormatFlags.WordBreak;
        /// <summary>
        /// When true, the intro block is not drawn, the top padding shrinks, and NeedOlder can
        /// fire.
        /// </summary>
        public bool HasMore;
        public event Action NeedOlder;
        public string IntroTitle = "";
        public string IntroText = "";
        public string Me;

        /// <summary>
        /// Scale factor applied by Px to every design-pixel value.
        /// </summary>
        private readonly float S;
        private List<Msg> msgs = new List<Msg>();
        private readonly List<Row> rows = new List<Row>();
        private readonly Font textFont, nameFont, timeFont, introFont, avatarFont;
        /// <summary>
        /// scroll is how many content pixels are above the view; shownH is the height seen at the
        /// previous resize; hoverRow indexes rows, or is -1 for none.
        /// </summary>
        private int scroll, contentH, shownH, hoverRow = -1;
        private bool requestedOlder;

        public MessageView(float scale) {
            S = scale;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            textFont = new Font("Segoe UI", 10.5f);
            nameFont = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            timeFont = new Font("Segoe UI", 8f);
            introFont = new Font("Segoe UI", 18f, FontStyle.Bold);
            avatarFont = new Font("Segoe UI", 13f, FontStyle.Bold);
        }

        /// <summary>
        /// For example, at scale 1.5, Px(76) returns 114.
        /// </summary>
        private int Px(float v) { return (int)Math.Round(v * S); }
        private int TextLeft { get { return Px(76); } }
        /// <summary>
        /// Never narrower than Px(50), so text measurement still works in a tiny control.
        /// </summary>
        private int TextWidth { get { return Math.Max(Px(50), Width - TextLeft - Px(24)); } }
        private int IntroHeight { get { return HasMore ? Px(16) : Px(110); } }

        /// <summary>
        /// A null list becomes an empty list. The given list is kept by reference, so later edits
        /// by the caller appear after MessagesChanged.
        /// </summary>
        public void SetMessages(List<Msg> list) {
            msgs = list ?? new List<Msg>();
            requestedOlder = false;
            Relayout();
            ScrollToBottom();
            Invalidate();
        }

        public void MessagesChanged(bool olderAdded) {
            if (olderAdded) {
                int before = contentH;
                Relayout();
                // Older messages are inserted above, so every row moves down by the growth in
                // height; shifting scroll by the same amount keeps the view still. For example,
                // contentH going from 1000 to 1600 moves scroll from 30 to 630.
                scroll += contentH - before;
                requestedOlder = false;
            } else {
                // Read before Relayout, because Relayout changes contentH.
                bool atBottom = AtBottom;
                Relayout();
                if (atBottom) {
                    ScrollToBottom();
                }
            }
            ClampScroll();
            Invalidate();
        }

        public void ScrollToBottom() {
            scroll = Math.Max(0, contentH - Height);
        }

        private bool AtBottom {
            // Being within 40 scaled pixels of the end counts as the bottom, so new messages still
            // follow the view.
            get { return scroll >= contentH - Height - Px(40); }
        }

        private void ClampScroll() {
            scroll = Math.Max(0, Math.Min(scroll, Math.Max(0, contentH - Height)));
        }

        private void Relayout() {
            rows.Clear();
            int y = IntroHeight;
            int tw = TextWidth;
            Msg prev = null;
            foreach (Msg m in msgs) {
                // A header starts a new group: it is used for the first message, a new sender, a
                // gap over 7 minutes, or a new calendar day.
                bool head = prev == null || prev.From != m.From
                    || (m.Time - prev.Time).TotalMinutes > 7
                    || prev.Time.Date != m.Time.Date;
                // A floor of 20 pixels gives empty text one line of space.
                int th = Math.Max(Px(20),
                    TextRenderer.MeasureText(m.Text, textFont, new Size(tw, int.MaxValue), TextFlags).Height);
                Row r = new Row { M = m, Head = head, TextH = th };
                if (head) {
                    y += Px(14);
                    r.Y = y;
                    // At scale 1 with 20-pixel text, a header row gets a 14-pixel gap above it and
                    // H = 24 + 20 + 2 = 46.
                    r.H = Px(24) + th + Px(2);
                } else {
                    r.Y = y;
                    r.H = th + Px(2);
                }
                rows.Add(r);
                y += r.H;
                prev = m;
            }
            // Adds 18 pixels of bottom padding after the last row.
            contentH = y + Px(18);
        }

        private static string FormatTime(DateTime t, bool full) {
            // The short form is shown only when hovering over rows without a header.
            if (!full) return t.ToString("h:mm tt");
            if (t.Date == DateTime.Today) return "Today at " + t.ToString("h:mm tt");
            if (t.Date == DateTime.Today.AddDays(-1)) return "Yesterday at " + t.ToString("h:mm tt");
            return t.ToString("M/d/yyyy h:mm tt");
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            Theme.Prepare(g);

            if (!HasMore) {
                // The intro sits in content space at y = 24 and scrolls with the rows, within the
                // 110-pixel IntroHeight.
                int y = Px(24) - scroll;
                TextRenderer.DrawText(g, IntroTitle, introFont, new Point(Px(20), y), Theme.Text,
                    TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, IntroText, textFont, new Rectangle(Px(22), y + Px(40),
                    Width - Px(44), Px(40)), Theme.Muted, TextFlags);
                using (Pen pen = new Pen(Theme.Line)) {
                    g.DrawLine(pen, Px(20), y + Px(80), Width - Px(20), y + Px(80));
                }
            }

            for (int i = 0; i < rows.Count; i++) {
                Row r = rows[i];
                int yy = r.Y - scroll;
                // Rows entirely above or below the view are skipped.
                if (yy + r.H < 0 || yy > Height) continue;

                if (i == hoverRow) {
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(26, 26, 28))) {
                        // Header rows have their highlight extended 2 pixels above and below.
                        g.FillRectangle(br, 0, yy - (r.Head ? Px(2) : 0), Width,
                            r.H + (r.Head ? Px(4) : 0));
                    }
                }
                if (r.Head) {
                    Theme.Avatar(g, r.M.From, new RectangleF(Px(18), yy + Px(2), Px(40), Px(40)),
                        avatarFont);
                    Color nameColor = (r.M.From == Me) ? Color.FromArgb(240, 110, 110) : Theme.Text;
                    TextRenderer.DrawText(g, r.M.From, nameFont, new Point(TextLeft, yy), nameColor,
                        TextFormatFlags.NoPrefix);
                    // The name width places the timestamp just after the name.
                    int nw = TextRenderer.MeasureText(r.M.From, nameFont).Width;
                    TextRenderer.DrawText(g, FormatTime(r.M.Time, true), timeFont,
                        new Point(TextLeft + nw + Px(4), yy + Px(4)), Theme.Faint, TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(g, r.M.Text, textFont, new Rectangle(TextLeft, yy + Px(22),
                        TextWidth, r.TextH), Theme.Soft, TextFlags);
                } else {
                    if (i == hoverRow) {
                        TextRenderer.DrawText(g, FormatTime(r.M.Time, false), timeFont,
                            new Point(Px(16), yy + Px(3)), Theme.Faint, TextFormatFlags.NoPrefix);
                    }
                    TextRenderer.DrawText(g, r.M.Text, textFont, new Rectangle(TextLeft, yy,
                        TextWidth, r.TextH), Theme.Soft, TextFlags);
                }
            }

            if (contentH > Height) {
                // The thumb length is proportional to the visible fraction, with a minimum of 30.
                // For example, with Height 400 and contentH 1600 it is 100; at scroll 600 of the
                // 1200 maximum, barY = 300 × 600 / 1200 = 150.
                float barH = Math.Max(Px(30), ((float)Height * Height) / contentH);
                float barY = (Height - barH) * scroll / Math.Max(1, contentH - Height);
                using (SolidBrush br = new SolidBrush(Color.FromArgb(55, 55, 60))) {
                    g.FillRectangle(br, Width - Px(6), barY, Px(4), barH);
                }
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            // One notch (delta 120) moves 60 scaled pixels, and a positive delta scrolls up.
            scroll -= e.Delta * Px(60) / 120;
            ClampScroll();
            // The latch stops NeedOlder firing on every wheel step while older messages load.
            if (scroll < Px(60) && HasMore && !requestedOlder && NeedOlder != null) {
                requestedOlder = true;
                NeedOlder();
            }
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            // Converts the mouse position to content coordinates, then finds the row containing
            // it.
            int y = e.Y + scroll;
            int idx = -1;
            for (int i = 0; i < rows.Count; i++) {
                if (y >= rows[i].Y && y < rows[i].Y + rows[i].H) { idx = i; break; }
            }
            if (idx != hoverRow) { hoverRow = idx; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            if (hoverRow != -1) { hoverRow = -1; Invalidate(); }
        }

        protected override void OnResize(EventArgs e) {
            // Height is already the new value here, so the bottom check uses the height from the
            // last resize, the one the user was looking at.
            bool atBottom = scroll >= contentH - shownH - Px(40);
            shownH = Height;
            base.OnResize(e);
            // Skips layout while the fonts are not yet created.
            if (textFont == null) return;
            Relayout();
            if (atBottom) ScrollToBottom();
            ClampScroll();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) { textFont.Dispose(); nameFont.Dispose(); timeFont.Dispose(); introFont.Dispose(); avatarFont.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Y is the row's top in content coordinates, H is its full height including spacing, and
        /// TextH is the measured height of the message body.
        /// </summary>
        private class Row {
            public Msg M;
            public bool Head;
            public int Y, H, TextH;
        }
    }
}
