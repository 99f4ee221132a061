/*
 * Builds the Host's own windows for a remote session: a full-screen privacy overlay for one
 * screen, a click-through ring that marks the remote cursor, a preview of the Client desktop whose
 * shape follows the image, and a prompt where the Host resumes or ends the session. The overlay,
 * the preview and the prompt each call CaptureProtection from their Shown handler, once a window
 * handle exists, so that window is left out of screen captures. The overlay and the ring add
 * extended window styles in CreateParams so they never take focus or clicks. The preview takes
 * ownership of every image handed to SetImage and disposes the one it replaces.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace PrinoRel
{
    /// <summary>
    /// Wraps SetWindowDisplayAffinity. Both methods read form.Handle, which creates the native
    /// window if it does not exist yet. Any failure is reported as false instead of an exception,
    /// so a caller may ignore the result.
    /// </summary>
    internal static class CaptureProtection
    {
        private const uint WdaNone = 0x00000000;
        /// <summary>
        /// Passed when a window must be left out of captures; WdaNone returns the window to normal
        /// capture.
        /// </summary>
        private const uint WdaExcludeFromCapture = 0x00000011;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);
        /// <summary>
        /// Called by the forms in this file from their Shown handlers, and every one of those calls
        /// ignores the returned flag.
        /// </summary>
        public static bool Exclude(Form form)
        {
            try { return SetWindowDisplayAffinity(form.Handle, WdaExcludeFromCapture); }
            catch { return false; }
        }
        /// <summary>
        /// Switches exclusion on or off for a form. It returns false if the native call fails or
        /// throws.
        /// </summary>
        public static bool SetExcluded(Form form, bool excluded)
        {
            try { return SetWindowDisplayAffinity(form.Handle, excluded ? WdaExcludeFromCapture : WdaNone); }
            catch { return false; }
        }
    }
    /// Full-screen Host privacy screen. The desktop keeps running underneath;
    /// the overlay is excluded from screen capture and ignores mouse input.
    /// Black blocks local visibility; Night Gray leaves a softened view.
    internal sealed class PrivacyOverlayForm : Form
    {
        /// <summary>
        /// Display mode numbers match those in HostPresentationManager. Mode 1 (black), and any
        /// value other than 2 or 3, gets a black background at full opacity.
        /// </summary>
        private const int BlueMode = 2;
        private const int NightGrayMode = 3;
        /// <summary>
        /// Handled in WndProc so the overlay never claims the mouse.
        /// </summary>
        private const int WmNcHitTest = 0x0084;
        private const int HtTransparent = -1;
        private const int WsExTransparent = 0x00000020;
        private const int WsExToolWindow = 0x00000080;
        /// <summary>
        /// The layered style is needed for the SetLayeredWindowAttributes call in the Shown handler
        /// to take effect.
        /// </summary>
        private const int WsExLayered = 0x00080000;
        private const int WsExNoActivate = 0x08000000;
        private const uint LwaAlpha = 0x00000002;
        private readonly int mode;
        /// <summary>
        /// Holds a private copy of the logo PNG. It stays null if the file is missing or fails to
        /// load, and OnPaint then draws the product name as text instead.
        /// </summary>
        private readonly Image logo;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetLayeredWindowAttributes(
            IntPtr windowHandle,
            uint colorKey,
            byte alpha,
            uint flags);
        /// <summary>
        /// Covers the bounds of the given screen. One instance is made for each screen.
        /// </summary>
        public PrivacyOverlayForm(Screen screen, int displayMode)
        {
            mode = displayMode;
            Text = L10n.T("PrinoRel Schutzanzeige", "PrinoRel privacy display");
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Bounds = screen.Bounds;
            BackColor = mode == BlueMode
                ? Color.FromArgb(7, 27, 69)
                : Color.Black;
            // Night Gray lets 14 % of the desktop show through. The other modes cover it
            // completely.
            Opacity = mode == NightGrayMode ? 0.86 : 1.0;
            try
            {
                var path = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "PrinoRelLogoDark.png");
                if (File.Exists(path))
                    using (var source = Image.FromFile(path))
                        logo = new Bitmap(source);
            }
            catch { }
            Shown += delegate
            {
                CaptureProtection.Exclude(this);
                // Sets the layered alpha to match Opacity. For Night Gray, 0.86 × 255 = 219.3,
                // stored as 219; every other mode stays fully opaque at 255.
                SetLayeredWindowAttributes(Handle, 0,
                    mode == NightGrayMode ? (byte)219 : (byte)255, LwaAlpha);
            };
        }
        /// <summary>
        /// Showing the overlay leaves focus with whatever window had it.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                var parameters = base.CreateParams;
                // Transparent, tool-window, layered and no-activate styles together give a
                // click-through, non-focusable surface that has no taskbar button.
                parameters.ExStyle |= WsExTransparent | WsExToolWindow | WsExLayered | WsExNoActivate;
                return parameters;
            }
        }
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WmNcHitTest)
            {
                // Every hit test is answered with HtTransparent, so the overlay never takes mouse
                // input for itself.
                message.Result = new IntPtr(HtTransparent);
                return;
            }
            base.WndProc(ref message);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Only Blue mode draws a logo and text. Black and Night Gray show nothing but the
            // background colour.
            if (mode != BlueMode) return;
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // The logo width is the client width minus 120, kept within 300–900. A width of 1920
            // gives 1800, clamped to 900; a width of 400 gives 280, raised to 300.
            var imageWidth = Math.Min(900, Math.Max(300, ClientSize.Width - 120));
            // The height follows the logo's aspect ratio: a 1200×300 logo at width 900 becomes 225
            // high. With no logo, a box 100 high holds the fallback text.
            var imageHeight = logo == null
                ? 100
                : Math.Max(1, (int)Math.Round((double)logo.Height * imageWidth / logo.Width));
            // Centres the image horizontally and puts its middle 96 px above the middle of the
            // screen, but never closer than 24 px to the top. For a height of 1080 and an image
            // 225 high: 540 − 112 − 96 = 332.
            var imageRect = new Rectangle(
                (ClientSize.Width - imageWidth) / 2,
                Math.Max(24, (ClientSize.Height / 2) - (imageHeight / 2) - 96),
                imageWidth,
                imageHeight);
            if (logo != null)
            {
                g.DrawImage(logo, imageRect);
            }
            else
            {
                using (var font = new Font("Segoe UI Semibold", 28f))
                    TextRenderer.DrawText(g, "PrinoRel", font, imageRect,
                        Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            // The title sits 28 px below the image, with 40 px margins on each side. The width is
            // kept at 1 or more for very narrow screens.
            var titleRect = new Rectangle(
                40, imageRect.Bottom + 28, Math.Max(1, ClientSize.Width - 80), 48);
            using (var font = new Font("Segoe UI Semibold", 22f))
                TextRenderer.DrawText(g, L10n.T("Fernzugriff aktiv", "Remote access active"), font, titleRect,
                    Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The message line follows 2 px under the title, using the same margins.
            var messageRect = new Rectangle(
                40, titleRect.Bottom + 2, Math.Max(1, ClientSize.Width - 80), 42);
            using (var font = new Font("Segoe UI", 12.5f))
                TextRenderer.DrawText(g, L10n.T("Dieser PC wird gerade sicher über PrinoRel bedient.", "This PC is currently being controlled securely with PrinoRel."), font, messageRect,
                    Color.FromArgb(190, 222, 245),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        protected override void Dispose(bool disposing)
        {
            // The form owns the copied logo, so it disposes it here.
            if (disposing && logo != null) logo.Dispose();
            base.Dispose(disposing);
        }
    }
    /// Small cursor indicator on the Host. It is non-focusable and click-through.
    internal sealed class CursorHighlightForm : Form
    {
        /// <summary>
        /// SetMode clamps any value into the range 0–4. Mode 0 hides the ring.
        /// </summary>
        private const int ModeOff = 0;
        private const int ModeYellow = 1;
        private const int ModeCyan = 2;
        private const int ModeRed = 3;
        private const int ModeClickAnimation = 4;
        private const int WsExTransparent = 0x00000020;
        private const int WsExToolWindow = 0x00000080;
        private const int WsExNoActivate = 0x08000000;
        /// <summary>
        /// Runs only in click-animation mode. Each tick, every 55 ms, advances pulseStep through
        /// 0–19, so one pulse lasts about 1.1 s.
        /// </summary>
        private readonly System.Windows.Forms.Timer pulseTimer;
        private int mode;
        private int pulseStep;
        public CursorHighlightForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            // The indicator has a fixed size; Windows Forms must not rescale it.
            AutoScaleMode = AutoScaleMode.None;
            // A fixed 86×86 square; OnPaint draws the ring inside it.
            Size = new Size(86, 86);
            BackColor = Color.Magenta;
            // Pixels painted in magenta turn transparent, so only the ring shows on screen.
            TransparencyKey = Color.Magenta;
            pulseTimer = new System.Windows.Forms.Timer { Interval = 55 };
            pulseTimer.Tick += delegate
            {
                // Wraps from 19 back to 0 and triggers a repaint for the next animation frame.
                pulseStep = (pulseStep + 1) % 20;
                Invalidate();
            };
        }
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                var parameters = base.CreateParams;
                parameters.ExStyle |= WsExTransparent | WsExToolWindow | WsExNoActivate;
                return parameters;
            }
        }
        /// <summary>
        /// Clamps the value, so 7 becomes 4 and −1 becomes 0. Mode 0 hides the form, but a visible
        /// mode does not show it; MoveToRemotePoint does that on the next move.
        /// </summary>
        public void SetMode(int value)
        {
            mode = Math.Max(ModeOff, Math.Min(ModeClickAnimation, value));
            if (mode == ModeClickAnimation) pulseTimer.Start();
            else pulseTimer.Stop();
            if (mode == ModeOff) Hide();
            Invalidate();
        }
        /// <summary>
        /// Centres the square on the given point: (500, 300) puts its top-left corner at (457,
        /// 257). The call is ignored while the mode is Off.
        /// </summary>
        public void MoveToRemotePoint(Point point)
        {
            if (mode == ModeOff) return;
            Location = new Point(point.X - (Width / 2), point.Y - (Height / 2));
            if (!Visible) Show();
            // Raises the ring again on every move so windows shown later do not cover it.
            BringToFront();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Fills the whole surface with the transparency key so everything outside the ring is
            // see-through.
            e.Graphics.Clear(TransparencyKey);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Mode 1 is yellow, 2 is cyan and 3 is red. Click animation, and Off, use orange.
            var color = mode == ModeYellow
                ? Color.FromArgb(255, 220, 0)
                : mode == ModeCyan
                    ? Color.FromArgb(0, 210, 255)
                    : mode == ModeRed
                        ? Color.FromArgb(235, 45, 58)
                        : Color.FromArgb(255, 170, 28);
            // The inset pulses using integer division: pulseStep 0 gives 8 + 5 = 13, and pulseStep
            // 10 gives 8, so the ring grows and shrinks. Other modes use a fixed inset of 10.
            var inset = mode == ModeClickAnimation ? 8 + (Math.Abs(pulseStep - 10) / 2) : 10;
            // Red uses a thin 2.2 px line. The click animation's stroke swells by up to 10/8 =
            // 1.25 px on top of 4.5. Yellow and cyan use 5.5 px.
            var strokeWidth = mode == ModeRed
                ? 2.2f
                : mode == ModeClickAnimation
                    ? 4.5f + (Math.Abs(pulseStep - 10) / 8f)
                    : 5.5f;
            // A translucent halo, alpha 120 and 6 px wider than the stroke, sits under the
            // animated ring.
            if (mode == ModeClickAnimation)
                using (var glowPen = new Pen(Color.FromArgb(120, color), strokeWidth + 6))
                    e.Graphics.DrawEllipse(glowPen, inset, inset,
                        Width - (inset * 2) - 1, Height - (inset * 2) - 1);
            using (var pen = new Pen(color, strokeWidth))
                e.Graphics.DrawEllipse(pen, inset, inset,
                    Width - (inset * 2) - 1, Height - (inset * 2) - 1);
            // Red adds four short crosshair ticks that cross the ring at the top, bottom, left and
            // right. With inset 10, the top tick runs from y = 3 to y = 18.
            if (mode == ModeRed)
                using (var crossPen = new Pen(color, 1.2f))
                {
                    e.Graphics.DrawLine(crossPen, Width / 2, inset - 7, Width / 2, inset + 8);
                    e.Graphics.DrawLine(crossPen, Width / 2, Height - 4, Width / 2, Height - 19);
                    e.Graphics.DrawLine(crossPen, inset - 7, Height / 2, inset + 8, Height / 2);
                    e.Graphics.DrawLine(crossPen, Width - 4, Height / 2, Width - 19, Height / 2);
                }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) pulseTimer.Dispose();
            base.Dispose(disposing);
        }
    }
    /// Draws the image aspect-fit and centred with high-quality bicubic
    /// interpolation.
    internal sealed class HighQualityPreviewBox : PictureBox
    {
        /// <summary>
        /// Replaces PictureBox painting completely, so SizeMode has no effect here.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            var source = Image;
            // Once the background is cleared, nothing more is drawn if there is no image or the
            // client area has zero size.
            if (source == null || ClientSize.Width < 1 || ClientSize.Height < 1) return;
            // The smaller ratio makes the whole image fit. A 1920×1080 image in a 400×300 box uses
            // min(0.208, 0.278), which gives 400×225 drawn at y = 37.
            var scale = Math.Min(
                (double)ClientSize.Width / source.Width,
                (double)ClientSize.Height / source.Height);
            var drawWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
            var drawHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
            var rect = new Rectangle(
                (ClientSize.Width - drawWidth) / 2,
                (ClientSize.Height - drawHeight) / 2,
                drawWidth,
                drawHeight);
            e.Graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            e.Graphics.DrawImage(source, rect);
        }
    }
    /// Resize grip drawn as a small dot triangle. Pressing it sends
    /// NCLBUTTONDOWN(HTBOTTOMLEFT), handing the resizing itself to Windows.
    internal sealed class PreviewResizeGrip : Control
    {
        public PreviewResizeGrip()
        {
            Size = new Size(30, 30);
            Cursor = Cursors.SizeNESW;
            // SupportsTransparentBackColor must be set, or the transparent BackColor below is
            // rejected.
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var dotBrush = new SolidBrush(Color.FromArgb(225, 232, 241, 249)))
            {
                // The dot triangle points to the bottom-left corner.
                for (var row = 0; row < 3; row++)
                    for (var column = 0; column <= row; column++)
                        e.Graphics.FillEllipse(dotBrush, 5 + (column * 7), 19 - (row * 7), 3.5f, 3.5f);
            }
        }
    }
    /// <summary>
    /// A topmost tool window that shows incoming Client frames. While the user resizes it, the
    /// window keeps the aspect ratio of the last frame. A close by the user only hides it, so later
    /// frames can show it again.
    /// </summary>
    internal sealed class ClientPreviewForm : Form
    {
        private const int WmNcLButtonDown = 0x00A1;
        /// <summary>
        /// Sent with WmNcLButtonDown to start the system's own resize from the bottom-left corner.
        /// </summary>
        private const int HtBottomLeft = 16;
        /// <summary>
        /// For this message, lParam points at the proposed window rectangle and wParam names the
        /// edge being dragged; WndProc edits the rectangle in place.
        /// </summary>
        private const int WmSizing = 0x0214;
        private const int WmszTop = 3;
        private const int WmszTopLeft = 4;
        private const int WmszTopRight = 5;
        private const int WmszBottom = 6;
        [StructLayout(LayoutKind.Sequential)]
        private struct SizingRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(
            IntPtr window,
            int message,
            IntPtr wParam,
            IntPtr lParam);
        private readonly HighQualityPreviewBox picture;
        private readonly PreviewResizeGrip resizeGrip;
        /// <summary>
        /// Width divided by height. It stays at 16:9 until the first frame with a nonzero size
        /// arrives.
        /// </summary>
        private double imageAspect = 16.0 / 9.0;
        /// <summary>
        /// Makes sure the window is resized to fit a frame only once, on the first frame.
        /// </summary>
        private bool fittedToImage;
        public ClientPreviewForm()
        {
            Text = L10n.T("PrinoRel – Client-Desktop", "PrinoRel – client desktop");
            Icon = AppIcon.Load("Client");
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ControlBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(470, 320);
            MinimumSize = new Size(330, 220);
            BackColor = Color.FromArgb(7, 27, 69);
            picture = new HighQualityPreviewBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(12, 20, 32)
            };
            Controls.Add(picture);
            // Resize grip in the bottom-left corner.
            resizeGrip = new PreviewResizeGrip();
            // Starts in the bottom-left of the initial client area, and the anchor keeps it there
            // as the window resizes.
            resizeGrip.Location = new Point(0, ClientSize.Height - resizeGrip.Height);
            resizeGrip.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            resizeGrip.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                // The control captured the mouse on the button press. Releasing that capture lets
                // the system resize loop started by the next message take over the mouse.
                ReleaseCapture();
                SendMessage(Handle, WmNcLButtonDown, new IntPtr(HtBottomLeft), IntPtr.Zero);
            };
            Controls.Add(resizeGrip);
            // Keep the grip above the docked preview.
            resizeGrip.BringToFront();
            Shown += delegate
            {
                CaptureProtection.Exclude(this);
                // When first shown, the window is placed 20 px inside the top-right corner of the
                // primary screen's working area.
                var screen = Screen.PrimaryScreen;
                Location = new Point(screen.WorkingArea.Right - Width - 20,
                    screen.WorkingArea.Top + 20);
            };
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Only a close started by the user is turned into a hide. Other close reasons go
                // ahead normally.
                if (e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                Hide();
            };
        }
        public void SetMonitor(int monitorIndex)
        {
            // The index counts from zero, but the title counts from one, so index 0 shows "1".
            Text = L10n.T("PrinoRel – Client-Monitor ", "PrinoRel – client monitor ") + (monitorIndex + 1);
        }
        /// <summary>
        /// Takes ownership of the image. The old frame is disposed only after the new one is
        /// assigned, so the box never paints a disposed image. A frame with zero size is shown, but
        /// it leaves the aspect ratio unchanged.
        /// </summary>
        public void SetImage(Image image)
        {
            var old = picture.Image;
            if (image.Width > 0 && image.Height > 0)
            {
                imageAspect = image.Width / (double)image.Height;
                // Example: a client width of 454 with a 1920×1080 frame (aspect 1.778) gives a
                // client height of 255.
                if (!fittedToImage)
                {
                    // First frame defaults to the same aspect ratio as the
                    // mirrored Client screen while preserving the chosen width.
                    ClientSize = new Size(
                        ClientSize.Width,
                        Math.Max(1, (int)Math.Round(ClientSize.Width / imageAspect)));
                    fittedToImage = true;
                }
            }
            picture.Image = image;
            picture.Invalidate();
            // The grip is raised again because the docked picture box is repainted underneath it.
            resizeGrip.BringToFront();
            if (old != null) old.Dispose();
            // The first frame, or a frame arriving after the user hid the window, makes the window
            // visible.
            if (!Visible) Show();
        }
        protected override void WndProc(ref Message message)
        {
            // Dragging the top or bottom edge sets the width from the height. Dragging any other
            // edge or corner sets the height from the width. The guard skips the adjustment for
            // degenerate ratios.
            if (message.Msg == WmSizing && imageAspect > 0.1)
            {
                var rect = (SizingRect)Marshal.PtrToStructure(
                    message.LParam, typeof(SizingRect));
                // The border sizes come from the current window and turn the proposed outer
                // rectangle into a client size and back again.
                var borderWidth = Width - ClientSize.Width;
                var borderHeight = Height - ClientSize.Height;
                var width = Math.Max(1, rect.Right - rect.Left - borderWidth);
                var height = Math.Max(1, rect.Bottom - rect.Top - borderHeight);
                var edge = message.WParam.ToInt32();
                if (edge == WmszTop || edge == WmszBottom)
                {
                    // A client height of 300 at 16:9 gives a client width of 533 plus the borders.
                    // Dragging the top edge moves the left side so the right side stays put.
                    var targetWidth = Math.Max(1, (int)Math.Round(height * imageAspect)) + borderWidth;
                    if (edge == WmszTop) rect.Left = rect.Right - targetWidth;
                    else rect.Right = rect.Left + targetWidth;
                }
                else
                {
                    var targetHeight = Math.Max(1, (int)Math.Round(width / imageAspect)) + borderHeight;
                    // The top corners move the top so the bottom stays fixed. The left, right and
                    // bottom edges and the bottom corners move the bottom instead.
                    if (edge == WmszTopLeft || edge == WmszTopRight) rect.Top = rect.Bottom - targetHeight;
                    else rect.Bottom = rect.Top + targetHeight;
                }
                // Writing the rectangle back makes Windows use the corrected size.
                Marshal.StructureToPtr(rect, message.LParam, false);
            }
            base.WndProc(ref message);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes the last frame the form owns and clears the reference.
                if (picture.Image != null)
                {
                    picture.Image.Dispose();
                    picture.Image = null;
                }
            }
            base.Dispose(disposing);
        }
    }
    /// <summary>
    /// A prompt with three actions plus Cancel. Choice starts as Cancel. Each button sets Choice,
    /// then DialogResult, then closes the form, so a caller reads Choice after the dialog returns.
    /// </summary>
    internal sealed class HostSafetyDialog : Form
    {
        public HostSafetyChoice Choice { get; private set; }
        public HostSafetyDialog()
        {
            Choice = HostSafetyChoice.Cancel;
            Text = L10n.T("PrinoRel – Sicherheitsabfrage", "PrinoRel – security prompt");
            Icon = AppIcon.Load("Host");
            Width = 720;
            Height = 455;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            Font = new Font("Segoe UI", 9.5f);
            BackColor = UiTheme.Canvas;
            var header = new Panel { BackColor = UiTheme.Primary, Dock = DockStyle.Top, Height = 7 };
            Controls.Add(header);
            var heading = new Label
            {
                Text = L10n.T("Bildschirm wieder aktivieren oder Sitzung beenden?", "Reactivate the screen or end the session?"),
                Font = new Font("Segoe UI Semibold", 15),
                ForeColor = UiTheme.Navy,
                Location = new Point(28, 28), Size = new Size(650, 38)
            };
            Controls.Add(heading);
            var description = new Label
            {
                Text = L10n.T("Sie (Host-PC) haben die Sitzung mit \"ALT+ESC\" unterbrochen. Während dieses Fenster angezeigt wird, sind alle Fernbedienungseingaben gesperrt. Bitte wählen Sie eine Option.", "You (Host PC) interrupted the session with Alt+Escape. All remote-control input is blocked while this window is displayed. Please choose an option."),
                ForeColor = UiTheme.MutedText, Location = new Point(31, 78), Size = new Size(645, 62)
            };
            Controls.Add(description);
            var restore = new Button
            {
                Text = L10n.T("Bildschirm wieder aktivieren und Sitzung fortsetzen", "Reactivate screen and continue session"),
                Size = new Size(645, 42), Location = new Point(31, 151)
            };
            restore.Click += delegate { Choice = HostSafetyChoice.RestoreDisplay; DialogResult = DialogResult.OK; Close(); };
            UiTheme.PrimaryButton(restore);
            Controls.Add(restore);
            var endSession = new Button
            {
                Text = L10n.T("Fernsitzung beenden", "End remote session"),
                Size = new Size(645, 42), Location = new Point(31, 205)
            };
            endSession.Click += delegate { Choice = HostSafetyChoice.EndSession; DialogResult = DialogResult.OK; Close(); };
            UiTheme.DangerButton(endSession);
            Controls.Add(endSession);
            var endAndLock = new Button
            {
                Text = L10n.T("Fernsitzung beenden und weitere Sitzungen vorerst sperren", "End remote session and temporarily block further sessions"),
                Size = new Size(645, 42), Location = new Point(31, 259)
            };
            endAndLock.Click += delegate { Choice = HostSafetyChoice.EndSessionAndLock; DialogResult = DialogResult.OK; Close(); };
            UiTheme.DangerButton(endAndLock);
            Controls.Add(endAndLock);
            var note = new HintLabel
            {
                Text = L10n.T("Danach ist das bisherige Host-Kennwort ungültig. Für eine neue Sitzung muss am Host-PC ein neues Kennwort festgelegt werden.", "The previous Host password will then be invalid. A new password must be set on the Host PC before another session can start."),
                Location = new Point(34, 309), Size = new Size(638, 42)
            };
            Controls.Add(note);
            var cancel = new Button { Text = L10n.T("Abbrechen", "Cancel"), Size = new Size(142, 36), Location = new Point(534, 359) };
            cancel.Click += delegate { Choice = HostSafetyChoice.Cancel; DialogResult = DialogResult.Cancel; Close(); };
            UiTheme.SecondaryButton(cancel);
            Controls.Add(cancel);
            // Pressing Escape runs the cancel button's handler.
            CancelButton = cancel;
            Shown += delegate
            {
                CaptureProtection.Exclude(this);
                Activate(); BringToFront();
            };
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // If the form is closed without any button, for example from the title bar, Choice
                // stays Cancel.
                if (DialogResult == DialogResult.None) Choice = HostSafetyChoice.Cancel;
            };
            UiTheme.ApplyToTree(this);
        }
    }
}
