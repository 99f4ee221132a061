/*
 * Defines three host-side windows for a remote session: a modal dialog that records whether the
 * user wants to end the session, end it and lock, or cancel; a small borderless notice that calls
 * back when clicked; and a toast announcing a connecting client. The dialog exposes the user's
 * pick through Choice, which the caller reads after it closes. The notice is shown without
 * activation and can be moved with the middle mouse button. It hides itself after five seconds
 * unless NotifyHostMouseMovement restarts the countdown. The toast closes itself after nine
 * seconds. Each window passes itself to CaptureProtection.Exclude once shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrinoRel
{
    /// <summary>
    /// Both end buttons close with DialogResult.OK, so callers must read Choice to tell ending
    /// apart from ending and locking; Cancel covers every other way of closing.
    /// </summary>
    internal sealed class HostQuickEndDialog : Form
    {
        public HostSafetyChoice Choice { get; private set; }

        public HostQuickEndDialog()
        {
            // Starts at Cancel so a close that never reaches an end button reports Cancel.
            Choice = HostSafetyChoice.Cancel;
            Text = L10n.T("PrinoRel – Sitzung steuern", "PrinoRel – Control session");
            Icon = AppIcon.Load("Host");
            Size = new Size(700, 425);
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9.5F);
            BackColor = UiTheme.Canvas;

            Panel accent = new Panel();
            accent.BackColor = UiTheme.Danger;
            accent.Dock = DockStyle.Top;
            accent.Height = 7;
            Controls.Add(accent);

            Label title = new Label();
            title.Text = L10n.T("Fernsitzung am Host-PC steuern", "Control remote session on the Host PC");
            title.Font = new Font("Segoe UI Semibold", 15F, FontStyle.Regular);
            title.ForeColor = UiTheme.Navy;
            title.Location = new Point(28, 28);
            title.Size = new Size(630, 36);
            Controls.Add(title);

            Label text = new Label();
            text.Text = L10n.T("Während dieses Fenster angezeigt wird, sind Fernbedienungseingaben gesperrt. Bitte wählen Sie eine Option.", "Remote-control input is blocked while this window is displayed. Please choose an option.");
            text.ForeColor = UiTheme.MutedText;
            text.Location = new Point(31, 74);
            text.Size = new Size(625, 45);
            Controls.Add(text);

            Button end = new Button();
            end.Text = L10n.T("Sitzung beenden", "End session");
            end.Size = new Size(625, 42);
            end.Location = new Point(31, 126);
            end.Click += delegate
            {
                // Choice is set before DialogResult so it is final by the time a modal caller
                // resumes.
                Choice = HostSafetyChoice.EndSession;
                DialogResult = DialogResult.OK;
                Close();
            };
            UiTheme.DangerButton(end);
            Controls.Add(end);

            Button endLock = new Button();
            endLock.Text = L10n.T("Sitzung beenden und weitere Sitzungen sperren", "End session and block further sessions");
            endLock.Size = new Size(625, 42);
            endLock.Location = new Point(31, 179);
            endLock.Click += delegate
            {
                Choice = HostSafetyChoice.EndSessionAndLock;
                DialogResult = DialogResult.OK;
                Close();
            };
            UiTheme.DangerButton(endLock);
            Controls.Add(endLock);

            // Sits directly under the lock button because it explains what that button does to the
            // password.
            Label lockHint = new HintLabel();
            lockHint.Text = L10n.T("Die Sperre macht das bisherige Kennwort ungültig. Um später wieder eine Sitzung zuzulassen, muss im Host-Statusfenster über ‚Kennwort ändern‘ ein neues Kennwort festgelegt werden.", "Blocking invalidates the current password. To allow another session later, set a new password with 'Change password' in the Host status window.");
            lockHint.Location = new Point(34, 228);
            lockHint.Size = new Size(618, 63);
            Controls.Add(lockHint);

            Button cancel = new Button();
            cancel.Text = L10n.T("Abbrechen", "Cancel");
            cancel.Size = new Size(145, 38);
            cancel.Location = new Point(511, 315);
            cancel.Click += delegate
            {
                Choice = HostSafetyChoice.Cancel;
                DialogResult = DialogResult.Cancel;
                Close();
            };
            UiTheme.SecondaryButton(cancel);
            Controls.Add(cancel);

            // Escape triggers the cancel button's click handler, so keyboard dismissal takes the
            // same path and sets Choice explicitly.
            CancelButton = cancel;
            Shown += delegate
            {
                // Runs in Shown, after the window exists, then pulls the dialog to the front and
                // gives it focus even though it is already TopMost.
                CaptureProtection.Exclude(this);
                Activate();
                BringToFront();
            };
            // Closing through the title bar or the system menu sets no result from a button, so
            // Choice is forced back to Cancel here.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (DialogResult == DialogResult.None)
                {
                    Choice = HostSafetyChoice.Cancel;
                }
            };
            // Called after every control has been added, so the whole control tree is present when
            // it runs.
            UiTheme.ApplyToTree(this);
        }
    }

    /// <summary>
    /// The form and both labels share one set of handlers, because a label's mouse events do not
    /// reach the form beneath it.
    /// </summary>
    internal sealed class HostSessionControlForm : Form
    {
        /// <summary>
        /// May be null, in which case clicks do nothing.
        /// </summary>
        private readonly Action showDialog;
        private readonly Timer hideTimer;
        /// <summary>
        /// True from a middle-button press until its release; it also suppresses the click callback
        /// during that time.
        /// </summary>
        private bool moving;
        /// <summary>
        /// Cursor position minus the form's top-left corner, in screen coordinates, so the grab
        /// point stays fixed during a drag. Example: cursor (300,700), form (18,650) gives offset
        /// (282,50); moving the cursor to (400,600) places the form at (118,550).
        /// </summary>
        private Point moveOffset;
        /// <summary>
        /// Kept in the form's client coordinates even when the event comes from a label, so the
        /// ring is drawn at the true pointer spot.
        /// </summary>
        private Point pointerPoint;
        private bool pointerInside;

        public HostSessionControlForm(Screen screen, Action onClick)
        {
            showDialog = onClick;
            Text = L10n.T("PrinoRel – Sitzung beenden", "PrinoRel – End session");
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            // Disables scaling so the fixed pixel layout below stays as written.
            AutoScaleMode = AutoScaleMode.None;
            Size = new Size(226, 62);
            Opacity = 0.84;
            BackColor = Color.FromArgb(151, 88, 94);
            Cursor = Cursors.Hand;
            // Bottom-left corner of the given screen's working area, 18 px in from each edge.
            // Example: a working-area bottom of 1040 gives a top of 1040 - 62 - 18 = 960.
            Location = new Point(screen.WorkingArea.Left + 18, screen.WorkingArea.Bottom - Height - 18);

            Label title = new Label();
            title.Text = L10n.T("Sitzung beenden", "End session");
            title.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Regular);
            title.ForeColor = Color.White;
            title.BackColor = Color.Transparent;
            title.TextAlign = ContentAlignment.MiddleCenter;
            title.Location = new Point(5, 6);
            title.Size = new Size(216, 23);
            title.Cursor = Cursors.Hand;
            Controls.Add(title);

            Label hint = new Label();
            hint.Text = L10n.T("Hinweis mit mittlerer Maustaste verschieben", "Move notice with middle mouse button");
            hint.Font = new Font("Segoe UI", 7.2F, FontStyle.Regular);
            hint.ForeColor = Color.FromArgb(235, 244, 244, 244);
            hint.BackColor = Color.Transparent;
            hint.TextAlign = ContentAlignment.MiddleCenter;
            hint.Location = new Point(5, 30);
            hint.Size = new Size(216, 20);
            hint.Cursor = Cursors.Hand;
            Controls.Add(hint);

            EventHandler openDialog = delegate
            {
                // WinForms raises Click before MouseUp, so releasing the middle button still sees
                // moving set and does not open the dialog.
                if (!moving && showDialog != null)
                {
                    showDialog();
                }
            };
            title.Click += openDialog;
            hint.Click += openDialog;
            Click += openDialog;

            MouseEventHandler mouseDown = delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Middle)
                {
                    moving = true;
                    moveOffset.X = Cursor.Position.X - Left;
                    moveOffset.Y = Cursor.Position.Y - Top;
                }
            };
            MouseEventHandler mouseMove = delegate(object sender, MouseEventArgs e)
            {
                // Uses Cursor.Position rather than e.Location because the labels report
                // coordinates relative to themselves.
                pointerPoint = PointToClient(Cursor.Position);
                pointerInside = true;
                // Repaints on every move so the ring follows the pointer.
                Invalidate();
                if (moving)
                {
                    Location = new Point(Cursor.Position.X - moveOffset.X, Cursor.Position.Y - moveOffset.Y);
                }
            };
            MouseEventHandler mouseUp = delegate(object sender, MouseEventArgs e)
            {
                // Only the middle button ends a drag; releasing any other button leaves moving
                // unchanged.
                if (e.Button == MouseButtons.Middle)
                {
                    moving = false;
                }
            };
            title.MouseDown += mouseDown;
            title.MouseMove += mouseMove;
            title.MouseUp += mouseUp;
            hint.MouseDown += mouseDown;
            hint.MouseMove += mouseMove;
            hint.MouseUp += mouseUp;
            // Each label and the form itself clear the ring on leave, so it also goes when the
            // pointer leaves through the form's own margin.
            title.MouseLeave += delegate
            {
                pointerInside = false;
                Invalidate();
            };
            hint.MouseLeave += delegate
            {
                pointerInside = false;
                Invalidate();
            };
            MouseDown += mouseDown;
            MouseMove += mouseMove;
            MouseUp += mouseUp;
            MouseLeave += delegate
            {
                pointerInside = false;
                Invalidate();
            };

            Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen border = new Pen(Color.FromArgb(205, 160, 164), 1F))
                {
                    // Width - 1 and Height - 1 keep the right and bottom edges of the outline
                    // inside the client area.
                    e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
                }
                if (pointerInside)
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (Pen circle = new Pen(Color.FromArgb(230, 255, 255, 255), 2F))
                    {
                        // Draws an 8 px circle centred on the pointer, which is why 4 is
                        // subtracted from each coordinate.
                        e.Graphics.DrawEllipse(circle, pointerPoint.X - 4, pointerPoint.Y - 4, 8, 8);
                    }
                }
            };

            hideTimer = new Timer();
            hideTimer.Interval = 5000;
            // Stops itself, so each Start gives a single five-second countdown.
            hideTimer.Tick += delegate
            {
                hideTimer.Stop();
                Hide();
            };

            Shown += delegate
            {
                CaptureProtection.Exclude(this);
                BringToFront();
                hideTimer.Stop();
                // Stop followed by Start restarts the countdown from the full interval.
                hideTimer.Start();
            };
        }

        /// <summary>
        /// Brings the notice back if it was hidden and restarts the five-second hide countdown. It
        /// returns early once the form is disposed, so calls made after teardown do nothing.
        /// </summary>
        public void NotifyHostMouseMovement()
        {
            if (IsDisposed)
            {
                return;
            }
            if (!Visible)
            {
                Show();
            }
            // BringToFront runs even when the form is already visible, so the notice is raised
            // above other windows on each call.
            BringToFront();
            hideTimer.Stop();
            hideTimer.Start();
        }

        /// <summary>
        /// Showing the notice or the toast does not take focus from the window the host user is
        /// working in.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Applied as soon as a handle exists, including a recreated one, not only when Shown
            // fires.
            CaptureProtection.Exclude(this);
        }
    }

    /// <summary>
    /// A non-activating, borderless notice in the primary screen's bottom-left corner that closes
    /// on its button or after nine seconds.
    /// </summary>
    internal sealed class HostConnectionToast : Form
    {
        private readonly Timer closeTimer;

        public HostConnectionToast(string clientAddress)
        {
            Text = "PrinoRel";
            Icon = AppIcon.Load("Host");
            Size = new Size(660, 190);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Font = new Font("Segoe UI", 9.5F);
            BackColor = UiTheme.Canvas;

            Panel accent = new Panel();
            accent.BackColor = UiTheme.Primary;
            accent.Dock = DockStyle.Left;
            accent.Width = 7;
            Controls.Add(accent);

            Label title = new Label();
            title.Text = L10n.T("Neue PrinoRel-Verbindung", "New PrinoRel connection");
            title.Font = new Font("Segoe UI Semibold", 13F, FontStyle.Regular);
            title.ForeColor = UiTheme.Navy;
            title.Location = new Point(27, 20);
            title.Size = new Size(590, 30);
            Controls.Add(title);

            Label text = new Label();
            // clientAddress is inserted as given between two localized text fragments.
            text.Text = L10n.T("PrinoRel-Client ", "PrinoRel Client ") + clientAddress + L10n.T(" hat eine Verbindung zu Ihrem PC aufgebaut. Wenn Sie dies nicht wünschen oder die Sitzung unterbrechen möchten, können Sie jederzeit ALT+ESC drücken und den Anweisungen folgen.", " connected to your PC. If you do not want this or wish to interrupt the session, press Alt+Escape at any time and follow the instructions.");
            text.ForeColor = UiTheme.Navy;
            text.Location = new Point(29, 58);
            text.Size = new Size(596, 82);
            Controls.Add(text);

            Label hint = new HintLabel();
            hint.Text = L10n.T("Dieser Hinweis schließt sich automatisch.", "This notification closes automatically.");
            hint.Location = new Point(29, 145);
            hint.Size = new Size(420, 24);
            Controls.Add(hint);

            Button close = new Button();
            close.Text = L10n.T("Schließen", "Close");
            close.Size = new Size(118, 32);
            close.Location = new Point(507, 138);
            close.Click += delegate { Close(); };
            UiTheme.SecondaryButton(close);
            Controls.Add(close);

            closeTimer = new Timer();
            closeTimer.Interval = 9000;
            closeTimer.Tick += delegate
            {
                closeTimer.Stop();
                Close();
            };
            Shown += delegate
            {
                // The position is set in Shown from the primary screen, not from a screen passed
                // in. Example: a working-area bottom of 1040 gives a top of 1040 - 190 - 18 = 832.
                Rectangle work = Screen.PrimaryScreen.WorkingArea;
                Location = new Point(work.Left + 18, work.Bottom - Height - 18);
                CaptureProtection.Exclude(this);
                BringToFront();
                closeTimer.Start();
            };
            // Stops and disposes the timer however the toast closes, whether through the button,
            // the timer or from outside.
            FormClosed += delegate
            {
                closeTimer.Stop();
                closeTimer.Dispose();
            };
            UiTheme.ApplyToTree(this);
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }
    }
}
