using System;
using System.Drawing;
using System.Windows.Forms;

namespace AccountLogin
{
    /// <summary>A dark rounded text field that shows its placeholder while it is empty.</summary>
    internal class InputBox : Control
    {
        public readonly TextBox Box;
        private readonly float S;
        private string placeholder;

        public InputBox(string placeholder, bool password, float scale)
        {
            S = scale;
            this.placeholder = placeholder;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Only the TextBox inside takes focus, so Tab lands where typing works.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Color.FromArgb(21, 21, 21);
            Box = new HintBox(this)
            {
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(11, 11, 11),
                ForeColor = Color.FromArgb(230, 230, 230),
                Font = new Font("Segoe UI", 11),
                UseSystemPasswordChar = password
            };
            Controls.Add(Box);
            // A click on the padding around the text still puts the caret in the field.
            MouseDown += delegate { Box.Focus(); };
            Box.TextChanged += delegate { Box.Invalidate(); };
        }

        private int Px(float v) { return (int)Math.Round(v * S); }

        public void SetPlaceholder(string text)
        {
            placeholder = text;
            Box.Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (Box == null) return;
            int pad = Px(12);
            Box.Bounds = new Rectangle(pad, (Height - Box.PreferredHeight) / 2, Math.Max(1, Width - pad * 2), Box.PreferredHeight);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : BackColor);
            Theme.Prepare(g);
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var b = new SolidBrush(Box.BackColor)) using (var path = Theme.Rounded(r, Px(6))) g.FillPath(b, path);
            Color edge = Box.Focused ? Color.FromArgb(120, 45, 45) : Color.FromArgb(40, 40, 44);
            using (var p = new Pen(edge)) using (var path = Theme.Rounded(r, Px(6))) g.DrawPath(p, path);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Box.Font.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The placeholder is painted over the TextBox's own paint, so it stays while the empty
        /// field has the caret.
        /// </summary>
        private class HintBox : TextBox
        {
            private readonly InputBox owner;

            public HintBox(InputBox owner)
            {
                this.owner = owner;
                GotFocus += delegate { owner.Invalidate(); };
                LostFocus += delegate { owner.Invalidate(); };
            }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                if (m.Msg != 0x000F || TextLength > 0 || string.IsNullOrEmpty(owner.placeholder)) return;   // WM_PAINT
                using (Graphics g = CreateGraphics())
                    TextRenderer.DrawText(g, owner.placeholder, Font, new Point(0, 0), Color.FromArgb(110, 110, 115), BackColor, TextFormatFlags.NoPrefix);
            }
        }
    }
}
