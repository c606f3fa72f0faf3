using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AccountLogin
{
    // Borderless layered window so the whole form can fade in and fade out on close.
    class LoginForm : Form
    {
        /// <summary>
        /// Read by Windows Forms when the window handle is created, so these bits apply only at
        /// creation; changing them later would need the handle to be recreated. The added class
        /// style gives the borderless window a shadow.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.Style |= 0x000A0000;       // WS_MINIMIZEBOX | WS_SYSMENU - keeps taskbar button + animations
                p.ClassStyle |= 0x00020000;  // CS_DROPSHADOW
                return p;
            }
        }

        /// <summary>
        /// These two calls are used together in OnMouseDown: the press is released from this form
        /// and handed to the system, which then moves the borderless window as if its caption had
        /// been dragged.
        /// </summary>
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Palette for the login, register and loading screens; in chat mode the title strip is
        /// painted with Theme colors instead.
        /// </summary>
        static readonly Color Bg = Color.FromArgb(21, 21, 21);
        static readonly Color TextGray = Color.FromArgb(190, 190, 190);
        static readonly Color StatusOk = Color.FromArgb(120, 205, 130);
        static readonly Color StatusError = Color.FromArgb(232, 92, 92);
        static readonly Color StatusInfo = Color.FromArgb(150, 150, 150);
        /// <summary>
        /// Inset of the chat view from the left, right and bottom edges of the form, leaving a
        /// strip of this form's own surface where WndProc can report resize edges.
        /// </summary>
        const int ResizeBorder = 5;

        /// <summary>
        /// Filled with 75 flakes in the constructor and never grown or shrunk afterwards; Step and
        /// ExitChat only replace entries in place.
        /// </summary>
        List<Snowflake> flakes = new List<Snowflake>();
        /// <summary>
        /// A Windows Forms timer, so Tick and therefore Step run on the UI thread and can touch
        /// fields and controls directly.
        /// </summary>
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        Random rng = new Random();
        ApiClient api = new ApiClient();
        ChatView chat;

        Mode mode;
        string status = "";
        DateTime updateStart;
        /// <summary>
        /// Written by the download progress callback and read by Step on every tick; volatile so
        /// each tick reads the latest value written.
        /// </summary>
        volatile float downloadFraction;
        /// <summary>
        /// The fraction actually drawn, eased each tick toward the smaller of downloadFraction and
        /// the elapsed-time limit, so the bar moves smoothly rather than jumping.
        /// </summary>
        float shownProgress;
        /// <summary>
        /// The bar cannot reach 100% sooner than this many seconds after updateStart: with the
        /// download already done at 4 s, the target is 0.4.
        /// </summary>
        const double MinUpdateSeconds = 10;

        /// <summary>
        /// Height of the strip holding the window buttons; in chat mode it is the only area that
        /// Step repaints.
        /// </summary>
        int TitleH { get { return Px(34); } }

        string updatePhase = "";
        string loadingTitle = "Loading";
        readonly float S;          // DPI scale (1 = 96 dpi); everything is laid out as Px(logical)
        bool busy;
        readonly InputBox user, pass, confirm;
        readonly Font titleFont, textFont, buttonFont;
        RectangleF titleRect, statusRect, linkLine1, linkLine2;
        Rectangle buttonRect;
        bool buttonHover, buttonDown, linkHover;
        Color statusColor;
        string currentUser;
        /// <summary>
        /// wind is the horizontal push added to every flake each tick; it eases toward windTarget,
        /// which is re-rolled at random.
        /// </summary>
        float wind, windTarget;
        Rectangle closeRect, minRect;
        bool closeHover, closeDown, minHover, minDown, closing;
        /// <summary>
        /// Hover animation amounts from 0 to 1 for the minimize and close buttons, eased toward the
        /// hover flags each tick.
        /// </summary>
        float closeT, minT;

        /// <summary>
        /// S has to be known before anything is sized, because every size goes through Px;
        /// AutoScaleMode is None so Windows Forms does not scale the layout a second time.
        /// </summary>
        public LoginForm()
        {
            AutoScaleMode = AutoScaleMode.None;
            // At 144 dpi S is 1.5, so the 722 by 494 client size below becomes 1083 by 741 pixels.
            using (Graphics g = CreateGraphics()) S = g.DpiX / 96f;
            Text = "TalkGG";
            // If the icon can't be taken from the executable, the exception is swallowed and the
            // form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Bg;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Px(722), Px(494));
            // The form starts invisible; Step raises Opacity by 0.08 per tick, so it is fully
            // shown after 13 ticks, roughly 0.2 s.
            Opacity = 0;
            // All drawing happens in OnPaint into a double buffer, which avoids flicker when the
            // whole form is invalidated about 60 times a second.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            titleFont = new Font("Segoe UI", 22, FontStyle.Bold);
            textFont = new Font("Segoe UI", 11);
            buttonFont = new Font("Segoe UI", 11);

            user = new InputBox("Username", false, S);
            pass = new InputBox("Password", true, S);
            confirm = new InputBox("Confirm password", true, S);
            foreach (InputBox b in new[] { user, pass, confirm })
            {
                Controls.Add(b);
                // Enter in any of the three fields submits the form; suppressing the key press
                // stops the text box from handling the key itself.
                b.Box.KeyDown += (o, e) =>
                {
                    if (e.KeyCode == Keys.Return)
                    {
                        e.SuppressKeyPress = true;
                        Submit();
                    }
                };
            }
            user.TabIndex = 0;
            pass.TabIndex = 1;
            confirm.TabIndex = 2;

            // Flakes are spread over the whole height at first, so the first frame already shows
            // falling snow instead of an empty sky.
            for (int i = 0; i < 75; i++) flakes.Add(NewFlake(true));

            timer.Interval = 16;            // ~60 fps
            timer.Tick += (o, e) => Step();
            timer.Start();

            // Runs after the fonts and fields exist, so the layout it triggers places the fields
            // for the login screen.
            SetMode(Mode.Login);
        }

        /// <summary>
        /// Math.Round rounds halves to even: at S = 1.25, Px(34) is 42.5 and gives 42.
        /// </summary>
        int Px(float v) { return (int)Math.Round(v * S); }

        /// <summary>
        /// With anywhere true the flake is placed at a random height; otherwise it starts two radii
        /// above the top edge so it slides in. Sizes are clamped to at least 1 so a minimized,
        /// zero-size client area still yields a valid position.
        /// </summary>
        Snowflake NewFlake(bool anywhere)
        {
            float w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
            Snowflake f = new Snowflake();
            // Radius runs from 2.2 to 5.4 logical pixels, scaled by S.
            f.Radius = (2.2f + (float)rng.NextDouble() * 3.2f) * S;
            f.X = (float)rng.NextDouble() * w;
            f.Y = anywhere ? (float)rng.NextDouble() * h : -f.Radius * 2;
            // Larger flakes fall faster: a 5-pixel flake moves 0.35 + 0.8 = 1.15 logical pixels
            // per tick, plus up to 0.3 at random.
            f.Speed = (0.35f + f.Radius / S * 0.16f + (float)rng.NextDouble() * 0.3f) * S;
            f.Drift = (0.2f + (float)rng.NextDouble() * 0.5f) * S;
            f.Phase = (float)(rng.NextDouble() * Math.PI * 2);
            f.Rotation = (float)(rng.NextDouble() * Math.PI);
            f.Spin = ((float)rng.NextDouble() - 0.5f) * 0.03f;
            // Opacity of the flake from 90 to 199, so flakes never draw fully opaque.
            f.Alpha = 90 + rng.Next(110);
            return f;
        }

        /// <summary>
        /// Runs once per timer tick. In chat mode only the window-button animation and the close
        /// fade advance, and only the title strip is repainted, so the chat view below is left
        /// alone. On the other screens it moves the snow, eases the progress bar and repaints
        /// everything.
        /// </summary>
        void Step()
        {
            if (mode == Mode.Chat)
            {
                // Easing by 18% of the remaining distance per tick: from 0, the value is 0.18
                // after one tick and about 0.86 after ten.
                closeT += ((closeHover ? 1f : 0f) - closeT) * 0.18f;
                minT += ((minHover ? 1f : 0f) - minT) * 0.18f;
                if (closing)
                {
                    // Closing stops once Opacity is at or below 0.08, so the next subtraction
                    // can't go below zero; from full opacity this takes about 12 ticks. The timer
                    // is stopped before Close so no further tick touches the closed form.
                    if (Opacity <= 0.08) { timer.Stop(); Close(); return; }
                    Opacity -= 0.08;
                }
                Invalidate(new Rectangle(0, 0, ClientSize.Width, TitleH));
                return;
            }
            // On average once every 240 ticks, about 4 s, a new wind target between -0.4 and 0.4
            // logical pixels per tick is chosen; wind then moves 1% of the way toward it each
            // tick.
            if (rng.Next(240) == 0) windTarget = ((float)rng.NextDouble() - 0.5f) * 0.8f * S;
            wind += (windTarget - wind) * 0.01f;
            float w = ClientSize.Width, h = ClientSize.Height;
            for (int i = 0; i < flakes.Count; i++)
            {
                Snowflake f = flakes[i];
                f.Phase += 0.02f;
                f.Y += f.Speed;
                f.X += (float)Math.Sin(f.Phase) * f.Drift + wind;
                f.Rotation += f.Spin;
                // Flakes that drift 10 pixels past either side reappear on the other side;
                // shifting by the width plus 20 keeps the same 10-pixel margin.
                if (f.X < -10) f.X += w + 20; else if (f.X > w + 10) f.X -= w + 20;
                // A flake that falls past the bottom is replaced with a new one entering from the
                // top.
                if (f.Y > h + 10) flakes[i] = NewFlake(false);
            }
            if (mode == Mode.Updating)
            {
                // Elapsed seconds divided by MinUpdateSeconds, capped at 1: after 5 s the bar can
                // show at most 0.5, however far the download has got.
                float timeLimit = (float)Math.Min(1, (DateTime.Now - updateStart).TotalSeconds / MinUpdateSeconds);
                float target = Math.Min(downloadFraction, timeLimit);
                shownProgress += (target - shownProgress) * 0.15f;
                // Easing only approaches its target, so once the target is complete the value is
                // snapped to exactly 1; FinishLoading waits for 1, and without the snap that wait
                // could go on without end.
                if (target >= 1f && shownProgress > 0.998f) shownProgress = 1f;
            }
            closeT += ((closeHover ? 1f : 0f) - closeT) * 0.18f;
            minT += ((minHover ? 1f : 0f) - minT) * 0.18f;
            // The fade-out takes priority; otherwise the form keeps fading in until it is fully
            // opaque.
            if (closing)
            {
                if (Opacity <= 0.08) { timer.Stop(); Close(); return; }
                Opacity -= 0.08;
            }
            else if (Opacity < 1.0)
            {
                Opacity = Math.Min(1.0, Opacity + 0.08);
            }
            Invalidate();
        }

        /// <summary>
        /// Every switch clears the status line and both password fields but keeps the username, so
        /// going between Login and Register keeps what was typed. Chat is entered through EnterChat
        /// instead, which sets mode directly.
        /// </summary>
        void SetMode(Mode m)
        {
            mode = m;
            status = "";
            pass.Box.Text = "";
            confirm.Box.Text = "";
            // Welcome and Updating hide all input fields; Register is the only mode that shows the
            // confirm field.
            bool login = (m == Mode.Login || m == Mode.Register);
            user.Visible = pass.Visible = login;
            confirm.Visible = (m == Mode.Register);
            // Layout runs before painting so the rectangles match the new mode.
            PerformLayout();
            Invalidate();
            // Focus goes to the password box when a username is already filled in, otherwise to
            // the username box.
            if (login) ActiveControl = user.Box.Text.Length > 0 ? (Control)pass.Box : user.Box;
        }

        /// <summary>
        /// Computes every rectangle used for painting and hit-testing. In chat mode it only sizes
        /// the chat view; on the other screens it stacks the title, fields, button, status line and
        /// links as one block centered vertically.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (titleFont == null) return;       // fires during construction before fonts exist
            int W = ClientSize.Width, H = ClientSize.Height;
            // The two window buttons are each 46 logical pixels wide at the top right, placed in
            // every mode.
            closeRect = new Rectangle(W - Px(46), 0, Px(46), TitleH);
            minRect = new Rectangle(W - Px(92), 0, Px(46), TitleH);
            if (mode == Mode.Chat)
            {
                // At a client size of 1180 by 720 and S = 1, the chat view gets 1170 by 681
                // pixels, starting 5 from the left and 34 from the top.
                if (chat != null) chat.Bounds = new Rectangle(ResizeBorder, TitleH, W - ResizeBorder * 2, H - TitleH - ResizeBorder);
                return;
            }
            // Fields are 400 logical pixels wide, or 40 less than the window if that is narrower.
            int width = Math.Min(Px(400), W - Px(40));
            int left = (W - width) / 2;       // fixed center, no jump when labels change
            int fieldH = Px(40), gap = Px(8);
            bool login = (mode == Mode.Login || mode == Mode.Register);
            // Register shows three fields, Login two, and every other mode none.
            int fieldCount = !login ? 0 : mode == Mode.Register ? 3 : 2;
            int titleH = mode == Mode.Login ? Px(84) : Px(56);
            // For Login at S = 1 the block is 84 + 10 + 2 × 48 + 40 + 30 + 50 = 310 high, so in a
            // 494-high window it starts at (494 - 310) / 2 - 14 = 78.
            int blockH = titleH + Px(10)
                + fieldCount * (fieldH + gap)
                + fieldH + Px(30)
                + (login ? Px(50) : 0);
            // Never closer than 10 logical pixels to the top, even when the window is too short
            // for the block.
            int y = Math.Max(Px(10), (H - blockH) / 2 - Px(14));

            titleRect = new RectangleF(0, y, W, titleH); y += titleH + Px(10);
            // Fields are listed in display order, so the loop places only the first fieldCount;
            // hidden fields keep their previous bounds.
            InputBox[] fields = new[] { user, pass, confirm };
            for (int i = 0; i < fieldCount; i++)
            {
                fields[i].Bounds = new Rectangle(left, y, width, fieldH);
                y += fieldH + gap;
            }
            // In Updating mode the progress bar is drawn inside this same rectangle.
            buttonRect = new Rectangle(left, y, width, fieldH); y += fieldH;
            statusRect = new RectangleF(0, y + Px(4), W, Px(24)); y += Px(30);
            linkLine1 = new RectangleF(0, y, W, Px(24));
            linkLine2 = new RectangleF(0, y + Px(24), W, Px(24));
        }

        /// <summary>
        /// Paint order is background, heading or logo, button or progress bar, status, links, then
        /// the snow bank and flakes over all of it, and the window buttons last so snow is never
        /// drawn over them. In chat mode only the title strip with a small, still logo and the
        /// buttons are painted.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            if (mode == Mode.Chat)
            {
                g.Clear(Theme.TitleBar);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                DrawLogo(g, new RectangleF(Px(14), 0, Px(170), TitleH), 13, centered: false, animated: false);
                DrawWindowButtons(g);
                return;
            }
            g.Clear(Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // Welcome uses the logged-in name; Login draws the logo instead of a text heading.
                string heading = mode == Mode.Register ? "Create Account" : mode == Mode.Updating ? loadingTitle : "Welcome, " + currentUser;
                if (mode == Mode.Login)
                    DrawLogo(g, new RectangleF(titleRect.X, titleRect.Y - Px(6), titleRect.Width, titleRect.Height), 48f, true, true);
                else
                    g.DrawString(heading, titleFont, Brushes.White, titleRect, center);

                if (mode == Mode.Updating)
                {
                    DrawProgress(g, center);
                }
                else
                {
                    // Button.
                    Color c = buttonDown && buttonHover ? Color.FromArgb(34, 34, 34)
                        : buttonHover ? Color.FromArgb(26, 26, 26)
                        : Color.FromArgb(11, 11, 11);
                    using (SolidBrush b = new SolidBrush(c)) g.FillRectangle(b, buttonRect);
                    // The outline is drawn one pixel smaller, because a pen on the rectangle's
                    // full width and height would put the right and bottom lines outside the fill.
                    using (Pen p = new Pen(Color.FromArgb(buttonHover ? 60 : 32, buttonHover ? 60 : 32, buttonHover ? 60 : 32)))
                        g.DrawRectangle(p, buttonRect.X, buttonRect.Y, buttonRect.Width - 1, buttonRect.Height - 1);
                    // Any mode that isn't Login or Register, which here means Welcome, gets the
                    // log-out label.
                    string label = mode == Mode.Login ? "Login" : mode == Mode.Register ? "Register" : "Log out";
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(220, 220, 220)))
                        g.DrawString(label, buttonFont, b, buttonRect, center);

                    // Status.
                    if (status.Length > 0)
                    {
                        using (SolidBrush b = new SolidBrush(statusColor))
                            g.DrawString(status, textFont, b, statusRect, center);
                    }

                    // Link.
                    if (mode == Mode.Login || mode == Mode.Register)
                    {
                        string top = mode == Mode.Login ? "Don't have an account?" : "Already have an account?";
                        string link = mode == Mode.Login ? "Register" : "Login";
                        using (SolidBrush b = new SolidBrush(TextGray))
                            g.DrawString(top, textFont, b, linkLine1, center);
                        using (Font f = new Font(textFont, linkHover ? FontStyle.Underline : FontStyle.Regular))
                        using (SolidBrush b = new SolidBrush(linkHover ? Color.White : TextGray))
                            g.DrawString(link, f, b, linkLine2, center);
                    }
                }
            }

            DrawSnowBank(g);
            foreach (Snowflake f in flakes) DrawFlake(g, f);
            DrawWindowButtons(g);
        }

        /// <summary>
        /// Draws the bar where the submit button normally sits, vertically centered in it. The fill
        /// is inset by 1 pixel for the border; at a 400-pixel bar and half progress it is round(398
        /// × 0.5) = 199 pixels wide.
        /// </summary>
        void DrawProgress(Graphics g, StringFormat center)
        {
            int barH = Px(12);
            Rectangle bar = new Rectangle(buttonRect.X, buttonRect.Y + (buttonRect.Height - barH) / 2, buttonRect.Width, barH);
            using (SolidBrush track = new SolidBrush(Color.FromArgb(14, 14, 14))) g.FillRectangle(track, bar);
            int fillW = (int)Math.Round((bar.Width - 2) * Math.Max(0f, Math.Min(1f, shownProgress)));
            if (fillW > 0)
            {
                Rectangle fill = new Rectangle(bar.X + 1, bar.Y + 1, fillW, bar.Height - 2);
                using (LinearGradientBrush gb = new LinearGradientBrush(new Rectangle(bar.X, bar.Y, bar.Width, bar.Height),
                    Color.FromArgb(130, 28, 28), Color.FromArgb(235, 70, 70), LinearGradientMode.Horizontal))
                    g.FillRectangle(gb, fill);
                // Sweeping highlight along the filled part.
                float speed = 1.6f;
                // Cycles from 0 to 1 every 1.6 s, moving the highlight from just left of the fill
                // to its right end.
                float phase = (float)((DateTime.Now - updateStart).TotalSeconds % speed / speed);
                int segW = Px(60);
                float segX = fill.X - segW + (fill.Width + segW) * phase;
                RectangleF seg = new RectangleF(segX, fill.Y, segW, fill.Height);
                // The brush rectangle is a pixel wider on each side than the segment, so the
                // segment's edges fall within the gradient's span.
                using (LinearGradientBrush sh = new LinearGradientBrush(new RectangleF(segX - 1, fill.Y, segW + 2, fill.Height),
                    Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Horizontal))
                {
                    ColorBlend cb = new ColorBlend(3);
                    cb.Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(90, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) };
                    cb.Positions = new[] { 0f, 0.5f, 1f };
                    sh.InterpolationColors = cb;
                    // Clipping to the fill keeps the highlight off the empty part of the track.
                    g.SetClip(fill);
                    g.FillRectangle(sh, seg);
                    g.ResetClip();
                }
                // A bright leading edge at least 1 pixel wide marks where the fill ends.
                using (SolidBrush lead = new SolidBrush(Color.FromArgb(160, 255, 120, 120)))
                    g.FillRectangle(lead, fill.Right - Math.Max(1, Px(2)), fill.Y, Math.Max(1, Px(2)), fill.Height);
            }
            using (Pen p = new Pen(Color.FromArgb(150, 45, 45)))
                g.DrawRectangle(p, bar.X, bar.Y, bar.Width - 1, bar.Height - 1);
            // Floor means 100% is shown only once shownProgress has been snapped to 1; 0.999 still
            // reads 99%.
            int percent = (int)Math.Floor(Math.Min(1f, shownProgress) * 100);
            string label = updatePhase + "  " + percent + "%";
            using (SolidBrush b = new SolidBrush(TextGray))
                g.DrawString(label, textFont, b, new RectangleF(0, bar.Bottom + Px(10), ClientSize.Width, Px(24)), center);
        }

        /// <summary>
        /// Picks the logo font once per process and caches it in the static fields. Creating a
        /// FontFamily for a family that isn't installed throws ArgumentException, which drops back
        /// to bold Segoe UI.
        /// </summary>
        static void PickLogoFont()
        {
            if (logoFamily != null) return;
            try
            {
                logoFamily = new FontFamily("Segoe UI Black");
                logoStyle = FontStyle.Regular;
            }
            catch (ArgumentException)
            {
                logoFamily = new FontFamily("Segoe UI");
                logoStyle = FontStyle.Bold;
            }
        }

        // TalkGG logo, one letter at a time so the glow and wave can ride along.
        void DrawLogo(Graphics g, RectangleF area, float points, bool centered, bool animated)
        {
            PickLogoFont();
            // Converts points to pixels at the form's DPI: 48 points at S = 1 is 64 pixels.
            float size = points * S * 96f / 72f;
            // The animated logo spaces its letters a little wider to leave room for the wave.
            float gap = size * (animated ? 0.16f : 0.12f);
            const string word = "TALKGG";
            // Seconds since system start drive the wave, the glow pulse and the light sweep, so
            // their motion doesn't depend on how often paint runs.
            double t = Environment.TickCount / 1000.0;

            List<GraphicsPath> marks = new List<GraphicsPath>();
            List<RectangleF> bounds = new List<RectangleF>();
            float total = 0, maxH = 0;
            foreach (char c in word)
            {
                GraphicsPath gp = new GraphicsPath();
                // Each letter is added at the origin; its ink bounds can start away from zero,
                // which the translation below subtracts so letters sit flush.
                gp.AddString(c.ToString(), logoFamily, (int)logoStyle, size, PointF.Empty, StringFormat.GenericTypographic);
                RectangleF b = gp.GetBounds();
                marks.Add(gp);
                bounds.Add(b);
                total += b.Width;
                maxH = Math.Max(maxH, b.Height);
            }
            // Six letters leave five gaps between them.
            total += gap * (word.Length - 1);

            SmoothingMode oldSmoothing = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath whole = new GraphicsPath())
            using (GraphicsPath edge = new GraphicsPath())
            using (GraphicsPath face = new GraphicsPath())
            {
                float x = centered ? area.X + (area.Width - total) / 2 : area.X;
                // Bottoms are aligned: each letter is pushed down by the difference between the
                // tallest letter's height and its own.
                float baseY = area.Y + (area.Height - maxH) / 2;
                for (int i = 0; i < marks.Count; i++)
                {
                    // Each letter's wave is 0.9 radians behind the one before it, with an
                    // amplitude of 2.5 logical pixels, so the word ripples from left to right.
                    float wave = animated ? (float)Math.Sin(t * 2.2 + i * 0.9) * 2.5f * S : 0f;
                    using (Matrix mx = new Matrix())
                    {
                        mx.Translate(x - bounds[i].X, baseY - bounds[i].Y + (maxH - bounds[i].Height) + wave);
                        marks[i].Transform(mx);
                    }
                    whole.AddPath(marks[i], false);
                    (i < 4 ? edge : face).AddPath(marks[i], false);
                    x += bounds[i].Width + gap;
                    // Each letter's own path is disposed once it has been placed and added, since
                    // it is not used again.
                    marks[i].Dispose();
                }

                RectangleF wb = whole.GetBounds();
                // Animated glow pulses between 0.5 and 1.0; the still logo uses a fixed 0.6.
                float glow = animated ? (float)(0.75 + 0.25 * Math.Sin(t * 1.6)) : 0.6f;

                // Soft red aura.
                for (int w = animated ? 14 : 6; w >= 2; w -= animated ? 4 : 2)
                    using (Pen p = new Pen(Color.FromArgb((int)(26 * glow), 230, 50, 50), w * S) { LineJoin = LineJoin.Round })
                        g.DrawPath(p, whole);

                // White-to-red gradient over the first four letters.
                using (LinearGradientBrush faceBrush = new LinearGradientBrush(
                    new RectangleF(wb.X, wb.Y - 1, wb.Width, wb.Height + 2),
                    Color.White, Theme.Accent, LinearGradientMode.Vertical))
                {
                    // The gradient runs over the height of the whole word, so all letters share
                    // the same shading at the same height.
                    faceBrush.InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Color.White, Color.FromArgb(255, 215, 215), Color.FromArgb(240, 80, 80), Color.FromArgb(180, 30, 30) },
                        Positions = new[] { 0f, 0.35f, 0.75f, 1f }
                    };
                    g.FillPath(faceBrush, edge);
                }

                // Red glow over the last two letters.
                for (int w = animated ? 10 : 4; w >= 2; w -= 4)
                    using (Pen p = new Pen(Color.FromArgb(animated ? 40 : 30, 255, 40, 40), w * S) { LineJoin = LineJoin.Round })
                        g.DrawPath(p, face);
                using (LinearGradientBrush faceBrush = new LinearGradientBrush(
                    new RectangleF(wb.X, wb.Y - 1, wb.Width, wb.Height + 2),
                    Color.FromArgb(255, 95, 95), Color.FromArgb(170, 20, 20), LinearGradientMode.Vertical))
                    g.FillPath(faceBrush, face);

                if (animated)
                {
                    // Light sweep across the whole word.
                    double span = 3.5;
                    // The sweep repeats every 3.5 s, travelling from one segment width left of the
                    // word to one segment width past its right end.
                    double p = (t % span) / span;
                    float segW = wb.Height * 1.2f;
                    float segX = wb.X - segW + (float)p * (wb.Width + segW * 2);
                    RectangleF seg = new RectangleF(segX, wb.Y, segW, wb.Height);
                    // The gradient is tilted 20 degrees so the light band slants across the
                    // letters.
                    using (LinearGradientBrush sw = new LinearGradientBrush(new RectangleF(segX - 1, wb.Y, segW + 2, wb.Height),
                        Color.Transparent, Color.Transparent, 20f))
                    {
                        ColorBlend cb = new ColorBlend();
                        cb.Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(150, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) };
                        cb.Positions = new[] { 0f, 0.5f, 1f };
                        sw.InterpolationColors = cb;
                        // The current clip is saved, intersected with the letter outlines so the
                        // sweep lights only the letters, then put back before the saved region is
                        // disposed.
                        Region oldClip = g.Clip;
                        g.SetClip(whole, CombineMode.Intersect);
                        g.FillRectangle(sw, seg);
                        g.Clip = oldClip;
                        oldClip.Dispose();
                    }

                    // A little stripe under the logo, like a rule.
                    using (SolidBrush rule = new SolidBrush(Color.FromArgb(160, 205, 62, 62)))
                        g.FillRectangle(rule, wb.X + wb.Width * 0.3f, wb.Bottom + Px(10), wb.Width * 0.4f, Math.Max(1, Px(2)));
                }
            }
            // Restores the smoothing mode the caller had set.
            g.SmoothingMode = oldSmoothing;
        }

        /// <summary>
        /// Set once by PickLogoFont and shared by every form instance.
        /// </summary>
        static FontFamily logoFamily;
        static FontStyle logoStyle;

        // Classic flat window buttons at the top right: minimize, close.
        void DrawWindowButtons(Graphics g)
        {
            using (Pen p = new Pen(Color.FromArgb(48, 48, 52))) g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);

            if (minT > 0.01f)
            {
                // Pressing makes the minimize background slightly lighter than hover.
                using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(minT * 255), minDown ? 52 : 38, minDown ? 52 : 38, minDown ? 56 : 42)))
                    g.FillRectangle(b, minRect);
            }
            int bright = 140 + (int)(115 * minT);
            using (Pen p = new Pen(Color.FromArgb(bright, bright, bright), 1.5f * S))
            {
                float cx = minRect.X + minRect.Width / 2f, cy = minRect.Y + minRect.Height / 2f, s = 5.5f * S;
                g.DrawLine(p, cx - s, cy, cx + s, cy);
            }

            // Close fades in red, with a light red line growing along the top.
            if (closeT > 0.01f)
            {
                Color red = closeDown ? Color.FromArgb(150, 24, 24) : Color.FromArgb(200, 40, 40);
                using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(closeT * 255), red)))
                    g.FillRectangle(b, closeRect);
                using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(closeT * 255), 255, 90, 90)))
                {
                    // The red line grows leftward from the button's right edge and spans its full
                    // width at full hover; it is at least 2 pixels tall.
                    float h = closeRect.Width * closeT;
                    g.FillRectangle(b, closeRect.Right - h, 0, h, Math.Max(2, 2 * S));
                }
            }

            // X that turns a quarter while it opens.
            int closeBright = 140 + (int)(115 * closeT);
            using (Pen p = new Pen(Color.FromArgb(closeBright, closeBright, closeBright), 1.6f * S) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                float cx = closeRect.X + closeRect.Width / 2f, cy = closeRect.Y + closeRect.Height / 2f;
                // At rest the X is two 45-degree strokes; as closeT reaches 1 the arms grow from
                // 5.5 to 6.3 logical pixels and turn a further 90 degrees.
                float s = (5.5f + closeT * 0.8f) * S;
                double turn = (Math.PI / 4) + closeT * Math.PI / 2;
                for (int i = 0; i < 2; i++)
                {
                    double a = turn + i * Math.PI / 2;
                    float dx = (float)Math.Cos(a) * s, dy = (float)Math.Sin(a) * s;
                    g.DrawLine(p, cx - dx, cy - dy, cx + dx, cy + dy);
                }
            }
        }

        /// <summary>
        /// Only raises the flag; Step performs the fade and the Close. The guard makes repeated
        /// clicks harmless.
        /// </summary>
        void BeginClose()
        {
            if (closing) return;
            closing = true;
        }

        /// <summary>
        /// The bank's top edge is the sum of two sine waves sampled every 4 pixels, sitting between
        /// 3 and 15 logical pixels above the bottom. The polygon is closed through both bottom
        /// corners and runs past the right edge so the last sample covers it.
        /// </summary>
        void DrawSnowBank(Graphics g)
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            List<PointF> points = new List<PointF>();
            points.Add(new PointF(0, h));
            for (int x = 0; x <= w + 4; x += 4)
            {
                double yy = h - Px(5) - Px(4) * (Math.Sin(x / (95.0 * S)) + 1) - Px(2) * Math.Sin(x / (31.0 * S) + 1.3);
                points.Add(new PointF(x, (float)yy));
            }
            points.Add(new PointF(w + 4, h));
            using (SolidBrush b = new SolidBrush(Color.FromArgb(78, 80, 86))) g.FillPolygon(b, points.ToArray());
        }

        /// <summary>
        /// Three lines through the centre, 60 degrees apart, form a six-armed flake twice its
        /// radius across; the pen is never thinner than 1 pixel.
        /// </summary>
        void DrawFlake(Graphics g, Snowflake f)
        {
            using (Pen p = new Pen(Color.FromArgb(f.Alpha, 200, 200, 205), Math.Max(1, 1.1f * S)))
            {
                for (int i = 0; i < 3; i++)
                {
                    double a = f.Rotation + i * Math.PI / 3;
                    float dx = (float)Math.Cos(a) * f.Radius, dy = (float)Math.Sin(a) * f.Radius;
                    g.DrawLine(p, f.X - dx, f.Y - dy, f.X + dx, f.Y + dy);
                }
            }
        }

        /// <summary>
        /// Only the measured width of the link word, centred on the second link line, counts as the
        /// link; the text around it does not. A Graphics is created on each call to measure the
        /// text.
        /// </summary>
        bool OverLink(Point pt)
        {
            if (mode != Mode.Login && mode != Mode.Register) return false;
            using (Graphics g = CreateGraphics())
            {
                string link = mode == Mode.Login ? "Register" : "Login";
                SizeF s = g.MeasureString(link, textFont);
                RectangleF r = new RectangleF((ClientSize.Width - s.Width) / 2, linkLine2.Y, s.Width, linkLine2.Height);
                return r.Contains(pt);
            }
        }

        // Mouse events land on whichever control is under the cursor, so route them here.
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Hover flags aren't repainted here; the next timer tick's Invalidate picks them up.
            base.OnMouseMove(e);
            buttonHover = mode != Mode.Updating && mode != Mode.Chat && buttonRect.Contains(e.Location);
            linkHover = OverLink(e.Location);
            closeHover = closeRect.Contains(e.Location);
            minHover = minRect.Contains(e.Location);
            Cursor = buttonHover || linkHover || closeHover || minHover ? Cursors.Hand : Cursors.Default;
        }

        /// <summary>
        /// Clears every hover and pressed flag so nothing stays highlighted after the pointer
        /// leaves the form.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            buttonHover = linkHover = false;
            buttonDown = false;
            closeHover = closeDown = minHover = minDown = false;
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Only left presses count, checked in order: close, minimize, submit button, link. A press
        /// on a button only marks it; the action happens in OnMouseUp. Anywhere else except the
        /// link starts a window drag.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            if (closeRect.Contains(e.Location)) { closeDown = true; return; }
            if (minRect.Contains(e.Location)) { minDown = true; return; }
            if (mode != Mode.Chat && buttonRect.Contains(e.Location)) { buttonDown = true; return; }
            if (!OverLink(e.Location))
            {
                ReleaseCapture();
                SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);   // drag the borderless window
            }
        }

        /// <summary>
        /// Pressed flags are copied and cleared first, so a release anywhere resets them; a button
        /// acts only when the release lands on the same button that was pressed.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            bool wasClose = closeDown, wasMin = minDown;
            closeDown = minDown = false;
            if (e.Button == MouseButtons.Left && wasClose && closeRect.Contains(e.Location))
            {
                BeginClose();
                return;
            }
            if (e.Button == MouseButtons.Left && wasMin && minRect.Contains(e.Location))
            {
                // Hover state is reset before minimizing so the button isn't drawn highlighted
                // when the window comes back.
                minHover = false;
                minT = 0;
                WindowState = FormWindowState.Minimized;
                return;
            }
            // While busy or in chat, releases only clear the pressed state.
            if (e.Button != MouseButtons.Left || busy || mode == Mode.Chat) { buttonDown = false; return; }
            bool press = buttonDown;
            buttonDown = false;
            if (press && buttonRect.Contains(e.Location)) Submit();
            else if (OverLink(e.Location)) SetMode(mode == Mode.Login ? Mode.Register : Mode.Login);
        }

        /// <summary>
        /// Focus is given before the update check, which immediately switches to the loading
        /// screen.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
            if (ActiveControl != null) ActiveControl.Focus();
            CheckForUpdates();
        }

        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex characters without separators. It is
        /// compared to the server's value with plain string equality, so that value must use the
        /// same form.
        /// </summary>
        static string Sha256Of(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Runs on the UI thread from OnShown; each await resumes there, so fields and controls can
        /// be updated after it. Every path except a successful install ends by filling the bar,
        /// returning to Login and showing the outcome.
        /// </summary>
        async void CheckForUpdates()
        {
            string currentPath = Application.ExecutablePath;
            string dir = Path.GetDirectoryName(currentPath);
            string oldPath = currentPath + ".old";
            string newPath = currentPath + ".new";
            // The previous executable was renamed to this name during the last update and is
            // removed on the next start; failures are ignored so a locked file doesn't stop
            // startup.
            try { if (File.Exists(oldPath)) File.Delete(oldPath); } catch { }   // leftover from the last update

            // The restarted copy is launched with this flag, so it skips the check and stays on
            // the login screen with a success message.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--updated") >= 0)
            {
                ShowStatus("Updated to the latest version.", StatusOk);
                return;
            }

            BeginLoading();
            bool failed = false, latest = false;
            try
            {
                // When the file is present, the check is skipped entirely and no outcome message
                // is shown.
                if (!File.Exists(Path.Combine(dir, "Program.cs")))    // installed copy only, not while developing
                {
                    ApiResult r = await api.GetAsync("api/update", 10000);
                    // A missing result, a failed call or a missing field leaves sha null, which
                    // matches neither branch, so the bar just fills and no message is shown.
                    string sha = r != null && r.Ok ? r.Get("sha256") : null;
                    if (sha != null && sha == Sha256Of(currentPath))
                    {
                        latest = true;
                    }
                    else if (sha != null)
                    {
                        loadingTitle = "Updating";
                        updatePhase = "Downloading update...";
                        // Success needs both the download to report true and the new file's hash
                        // to match; either failing marks the update as failed.
                        if (await api.DownloadAsync("download/AccountLogin.exe", newPath,
                            delegate(float f) { downloadFraction = f; }) && Sha256Of(newPath) == sha)
                        {
                            updatePhase = "Installing...";
                            // Waits for the bar to reach 100%, which takes at least
                            // MinUpdateSeconds from updateStart, before any files are swapped.
                            await FinishLoading();
                            if (IsDisposed) return;
                            // The running executable is renamed aside and the new file takes its
                            // name; if that second move fails, the old name is restored and the
                            // exception is rethrown, so the catch below marks the update as
                            // failed.
                            File.Move(currentPath, oldPath);
                            try { File.Move(newPath, currentPath); }
                            catch { File.Move(oldPath, currentPath); throw; }
                            updatePhase = "Restarting...";
                            Invalidate();
                            await Task.Delay(400);
                            // The new copy starts with the flag that makes it show the updated
                            // message; this instance then stops its timer and closes without the
                            // fade.
                            Process.Start(currentPath, "--updated");
                            timer.Stop();
                            Close();
                            return;
                        }
                        failed = true;
                    }
                }
            }
            catch { failed = true; }

            // Removes any partial or rejected download.
            try { if (File.Exists(newPath)) File.Delete(newPath); } catch { }
            if (IsDisposed) return;
            loadingTitle = "Loading";        // nothing is updating, so don't call it that
            updatePhase = "Loading...";
            // With the download treated as finished, only the time limit holds the bar back, so it
            // completes MinUpdateSeconds after the check began.
            downloadFraction = 1f;
            await FinishLoading();
            if (IsDisposed) return;
            SetBusy(false);
            SetMode(Mode.Login);
            if (ActiveControl != null) ActiveControl.Focus();
            if (failed) ShowStatus("Couldn't update. Try again later.", StatusError);
            else if (latest) ShowStatus("You're on the latest version.", StatusOk);
        }

        // Start the loading bar from empty.
        void BeginLoading()
        {
            // busy blocks Submit and the button and link actions in OnMouseUp until
            // CheckForUpdates clears it.
            busy = true;
            loadingTitle = "Loading";
            updatePhase = "Checking for updates...";
            downloadFraction = 0;
            shownProgress = 0;
            updateStart = DateTime.Now;
            SetMode(Mode.Updating);
        }

        // Wait for the bar to reach 100%, the same way either way.
        async Task FinishLoading()
        {
            while (!IsDisposed && shownProgress < 1f) await Task.Delay(50);
        }

        void ShowStatus(string text, Color color)
        {
            status = text;
            statusColor = color;
            Invalidate();
        }

        void SetBusy(bool on) { SetBusy(on, "Contacting server..."); }

        void SetBusy(bool on, string message)
        {
            // All three fields are made read-only while on. Turning it off does not clear the
            // status text, so the caller's next ShowStatus replaces it.
            busy = on;
            user.Box.ReadOnly = pass.Box.ReadOnly = confirm.Box.ReadOnly = on;
            if (on) ShowStatus(message, StatusInfo);
        }

        /// <summary>
        /// The busy check stops a second submit while an earlier request is still awaited. The
        /// action depends on mode: Welcome logs out, Login signs in, and any other mode registers.
        /// </summary>
        async void Submit()
        {
            if (busy) return;
            string u = user.Box.Text.Trim();
            string p = pass.Box.Text;

            if (mode == Mode.Welcome)
            {
                // Local login state is cleared before the server is told, and the request uses a
                // separate client holding the old token, so clearing api.Token doesn't affect it;
                // the reply is not checked.
                string token = api.Token;
                api.Token = null;
                currentUser = null;
                user.Box.Text = "";
                SetMode(Mode.Login);
                if (token != null)
                {
                    ApiClient bye = new ApiClient();
                    bye.Token = token;
                    await bye.PostAsync("api/logout", null);
                }
                return;
            }

            if (mode == Mode.Login)
            {
                // Login only checks that both values are present; everything else is decided by
                // the server.
                if (u.Length == 0 || p.Length == 0) { ShowStatus("Enter your username and password.", StatusError); return; }
                SetBusy(true);
                ApiResult r = await api.PostAsync("api/login", new Dictionary<string, object> { { "username", u }, { "password", p } });
                SetBusy(false);
                // On failure the password is cleared and focused, and the server's error text is
                // shown.
                if (!r.Ok) { pass.Box.Text = ""; pass.Box.Focus(); ShowStatus(r.Error, StatusError); return; }
                api.Token = r.Get("token");
                // Falls back to the typed name when the response has no username.
                currentUser = r.Get("username") ?? u;
                EnterChat();
            }
            else
            {
                // Accepts 3 to 20 ASCII letters, digits or underscores: "ab" fails, "snow_fox"
                // passes.
                if (!Regex.IsMatch(u, "^[A-Za-z0-9_]{3,20}$")) { ShowStatus("Username: 3-20 letters, numbers or _", StatusError); return; }
                if (p.Length < 6) { ShowStatus("Password must be at least 6 characters.", StatusError); return; }
                if (p != confirm.Box.Text) { ShowStatus("Passwords don't match.", StatusError); return; }
                SetBusy(true);
                ApiResult r = await api.PostAsync("api/register", new Dictionary<string, object> { { "username", u }, { "password", p } });
                SetBusy(false);
                if (!r.Ok) { ShowStatus(r.Error, StatusError); return; }
                // SetMode clears the status line, so the success message has to be shown after it.
                SetMode(Mode.Login);
                ShowStatus("Account created. You can log in now.", StatusOk);
            }
        }

        /// <summary>
        /// Switches to chat without going through SetMode: hides the fields, resizes and centres
        /// the window on its screen, then adds the chat view. PerformLayout runs before Start so
        /// the view already has its bounds.
        /// </summary>
        void EnterChat()
        {
            mode = Mode.Chat;
            status = "";
            user.Visible = pass.Visible = confirm.Visible = false;
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // Up to 1180 by 720 logical pixels, never closer than 40 to the working area's size: a
            // 1366 by 728 area at S = 1 gives 1180 by 688.
            int w = Math.Min(Px(1180), area.Width - Px(40)), h = Math.Min(Px(720), area.Height - Px(40));
            Bounds = new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
            // The minimum is capped by the chosen size, so on a small screen it never exceeds the
            // window itself.
            MinimumSize = new Size(Math.Min(Px(860), w), Math.Min(Px(520), h));   // don't let a window this size be dragged smaller
            chat = new ChatView(api, currentUser, S);
            chat.LoggedOut += ExitChat;
            Controls.Add(chat);
            PerformLayout();
            Invalidate();
            chat.Start();
        }

        // Called when the chat closes itself.
        void ExitChat(string reason)
        {
            // chat is cleared first, so a second call returns at the guard.
            if (chat == null) return;
            ChatView old = chat;
            chat = null;
            BeginInvoke(new Action(delegate { Controls.Remove(old); old.Dispose(); }));  // it called us from within itself
            api.Token = null;
            currentUser = null;
            MinimumSize = Size.Empty;
            WindowState = FormWindowState.Normal;        // back up from maximized
            Rectangle area = Screen.FromControl(this).WorkingArea;
            int w = Px(722), h = Px(494);
            // Restores the login window size centred on the current screen, and refills the snow
            // across the whole height as at startup.
            Bounds = new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
            for (int i = 0; i < flakes.Count; i++) flakes[i] = NewFlake(true);
            user.Box.Text = "";
            SetMode(Mode.Login);
            if (ActiveControl != null) ActiveControl.Focus();
            // A reason from the chat view is shown as an error; without one, a neutral logged-out
            // message is shown.
            if (reason != null) ShowStatus(reason, StatusError);
            else ShowStatus("You've been logged out.", StatusInfo);
        }

        // Resize the borderless window from its edges while the chat is showing.
        protected override void WndProc(ref Message m)
        {
            // The base handler runs first and sets the normal result; this only overrides it near
            // the edges, in chat mode, when the window is neither maximized nor minimized.
            base.WndProc(ref m);
            if (m.Msg != 0x84 || mode != Mode.Chat) return;                 // WM_NCHITTEST
            if (WindowState != FormWindowState.Normal) return;
            // The pointer's screen position is packed into LParam as two 16-bit values; casting to
            // short keeps coordinates that are negative on monitors left of or above the primary
            // one.
            Point p = PointToClient(new Point((short)((long)m.LParam & 0xFFFF), (short)(((long)m.LParam >> 16) & 0xFFFF)));
            int grip = 7;
            int w = ClientSize.Width, h = ClientSize.Height;
            bool left = p.X < grip, right = p.X >= w - grip, top = p.Y < grip, bottom = p.Y >= h - grip;
            int hit = 0;
            // Corners are tested before single edges, so a point near a corner gets the diagonal
            // resize.
            if (top && left) hit = 13;          // HTTOPLEFT
            else if (top && right) hit = 14;    // HTTOPRIGHT
            else if (bottom && left) hit = 16;  // HTBOTTOMLEFT
            else if (bottom && right) hit = 17; // HTBOTTOMRIGHT
            else if (left) hit = 10;            // HTLEFT
            else if (right) hit = 11;           // HTRIGHT
            else if (top) hit = 12;             // HTTOP
            else if (bottom) hit = 15;          // HTBOTTOM
            // With no edge hit, the base result stands and the interior behaves normally.
            if (hit != 0) m.Result = (IntPtr)hit;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is disposed with the form, together with the three fonts created in
                // the constructor.
                timer.Dispose();
                titleFont.Dispose(); textFont.Dispose(); buttonFont.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Screens the form can show; the same window switches between them rather than opening new
        /// ones.
        /// </summary>
        enum Mode
        {
            Login,
            Register,
            Welcome,
            Updating,
            Chat
        }
    }
}
