/*
 * Shows a borderless modal dialog in three forms, built by the static wrappers: an editable text
 * prompt, a read-only value with a Copy button, or a confirmation without a text field. The
 * constructor lays everything out once. It measures the wrapped body text to place the optional
 * InputBox, then puts the OK and Cancel rectangles under it. Painting, hover, clicks and the
 * Return and Escape keys all work from those two rectangles. Accept is the one path that closes
 * with OK, and it fills Result for the wrapper to read once ShowDialog returns.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AccountLogin
{
    /// <summary>
    /// A dark, accent-coloured modal prompt for a text value, a read-only
    /// value to copy, or a yes/no confirmation.
    /// </summary>
    internal class DarkPrompt : Form
    {
        /// <summary>
        /// Scale factor that Px multiplies into every layout number, so all sizes below are in
        /// unscaled units.
        /// </summary>
        private readonly float S;
        private readonly string title, text, okText;
        private readonly bool danger;
        private readonly InputBox box;
        /// <summary>
        /// Hit areas for the two owner-drawn buttons, fixed in the constructor and shared by
        /// painting, hover tracking and clicks.
        /// </summary>
        private Rectangle okRect, cancelRect;
        private readonly Font titleFont = new Font("Segoe UI", 13f, FontStyle.Bold);
        private readonly Font textFont = new Font("Segoe UI", 10f);
        private readonly Font btnFont = new Font("Segoe UI", 10f);

        /// <summary>
        /// Trimmed box text that Accept sets, or empty when there is no box; it stays null if the
        /// dialog is cancelled.
        /// </summary>
        public string Result;

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        private DarkPrompt(float scale, string title, string text, bool input,
                           string placeholder, string initial, bool readOnly, string okText, bool danger)
        {
            S = scale;
            this.title = title;
            this.text = text;
            this.okText = okText;
            this.danger = danger;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            KeyPreview = true;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(24, 24, 26);
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);

            // The measuring width of 392 matches the width of the rectangle OnPaint wraps the body
            // text in, so the measured height is the height that gets drawn.
            Size textSize = TextRenderer.MeasureText(text ?? "", textFont, new Size(Px(392f), int.MaxValue),
                                                     TextFormatFlags.WordBreak);
            int textH = textSize.Height;
            // Example at scale 1 with 40 px of text: the text starts near 58, so y = 58 + 40 + 14
            // = 112, which is where the box or the buttons begin.
            int y = Px(58f) + textH + Px(14f);
            if (input)
            {
                box = new InputBox(placeholder ?? "", false, S)
                {
                    Bounds = new Rectangle(Px(24f), y, Px(392f), Px(42f))
                };
                box.Box.Text = initial ?? "";
                box.Box.ReadOnly = readOnly;
                box.Box.MaxLength = 40;
                Controls.Add(box);
                // Continuing the example: the box fills 112 to 154, and y moves to 112 + 42 + 18 =
                // 172.
                y += Px(42f) + Px(18f);
            }
            // The extra 52 holds the button row, so the height becomes 224 in the example.
            ClientSize = new Size(Px(440f), y + Px(52f));
            // OK is right-aligned 24 from the edge: x = 440 - 24 - 120 = 296, and y = 224 - 52 =
            // 172.
            okRect = new Rectangle(ClientSize.Width - Px(24f) - Px(120f), ClientSize.Height - Px(52f), Px(120f), Px(36f));
            // Cancel sits left of OK: x = 296 - 100 = 196, width 92, which leaves an 8 px gap.
            cancelRect = new Rectangle(okRect.X - Px(100f), okRect.Y, Px(92f), Px(36f));
        }

        /// <summary>
        /// Rounds rather than truncates, so Px(42) at scale 1.5 gives 63.
        /// </summary>
        private int Px(float v) { return (int)Math.Round(v * S); }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus goes to the box and selects its whole text, so typing replaces the initial
            // value, and in copy mode the value is already highlighted.
            if (box != null) { box.Box.Focus(); box.Box.SelectAll(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Theme.Prepare(g);
            using (var border = new Pen(Color.FromArgb(55, 55, 60)))
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            using (var top = new SolidBrush(Theme.Accent))
                g.FillRectangle(top, 0, 0, Width, Px(3f));

            TextRenderer.DrawText(g, title, titleFont, new Point(Px(22f), Px(20f)), Theme.Text, TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, text ?? "", textFont, new Rectangle(Px(24f), Px(56f), Px(392f), Height),
                                  Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

            TextRenderer.DrawText(g, "Cancel", btnFont, cancelRect,
                hot == "cancel" ? Theme.Text : Theme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            // The OK fill turns to the accent colour while hovered, and otherwise uses one of two
            // fixed reds chosen by danger.
            Color okBg = danger ? (hot == "ok" ? Theme.Accent : Color.FromArgb(180, 40, 40))
                                : (hot == "ok" ? Theme.Accent : Color.FromArgb(170, 50, 50));
            using (var b = new SolidBrush(okBg))
            using (var path = Theme.Rounded(okRect, Px(4f)))
                g.FillPath(b, path);
            TextRenderer.DrawText(g, okText, btnFont, okRect, Color.White,
                                  TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Holds "ok", "cancel" or "", naming the button under the pointer, and OnPaint reads it to
        /// pick the highlight colours.
        /// </summary>
        private string hot = "";
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            string now = okRect.Contains(e.Location) ? "ok" : cancelRect.Contains(e.Location) ? "cancel" : "";
            // Repaints only when the hovered button changes, not on every mouse move.
            if (now != hot) { hot = now; Invalidate(); }
            Cursor = now.Length > 0 ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The press is forwarded through ReleaseCapture and SendMessage only outside both
            // buttons, so presses on a button still complete in OnMouseUp.
            if (e.Button == MouseButtons.Left && !okRect.Contains(e.Location) && !cancelRect.Contains(e.Location))
            {
                ReleaseCapture();
                SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // A button fires on release inside its rectangle, so a press that is dragged off
            // before release does nothing.
            if (okRect.Contains(e.Location)) Accept();
            else if (cancelRect.Contains(e.Location)) { DialogResult = DialogResult.Cancel; Close(); }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Handled here because ProcessCmdKey runs before the focused text box handles the key,
            // so Return accepts and Escape cancels even while typing.
            if (keyData == Keys.Return) { Accept(); return true; }
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Accept()
        {
            Result = box != null ? box.Box.Text.Trim() : "";
            // An empty editable box keeps the dialog open. A read-only box or no box at all always
            // closes with OK.
            if (box != null && !box.Box.ReadOnly && Result.Length == 0) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // The three fonts are created by this form, so it disposes them here.
            if (disposing) { titleFont.Dispose(); textFont.Dispose(); btnFont.Dispose(); }
            base.Dispose(disposing);
        }

        // ---- convenience wrappers ----

        /// <summary>Dark text prompt. Null when cancelled.</summary>
        public static string Ask(IWin32Window owner, float scale, string title, string text,
                                 string placeholder, string okText)
        {
            using (var d = new DarkPrompt(scale, title, text, true, placeholder, "", false, okText, false))
                return d.ShowDialog(owner) == DialogResult.OK ? d.Result : null;
        }

        public static bool Confirm(IWin32Window owner, float scale, string title, string text, string okText)
        {
            using (var d = new DarkPrompt(scale, title, text, false, null, null, false, okText, true))
                return d.ShowDialog(owner) == DialogResult.OK;
        }

        /// <summary>Read-only field with a Copy button.</summary>
        public static void ShowCopy(IWin32Window owner, float scale, string title, string text, string value)
        {
            // Return only leaves once the clipboard call succeeds. Cancel or Escape ends the loop
            // without copying.
            using (var d = new DarkPrompt(scale, title, text, true, "", value, true, "Copy", false))
                // A failed copy shows the dialog again, so the code is not lost.
                while (d.ShowDialog(owner) == DialogResult.OK)
                    try { Clipboard.SetText(value); return; } catch { }
        }
    }
}
