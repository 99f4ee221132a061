/*
 * Shows a borderless, always-on-top 56x56 window near the bottom-right corner of the given screen
 * that accepts dropped files and hands them to the transfer delegate passed to the constructor. On
 * each accepted drop, BeginTransfer prepares the UI and a fresh TransferCancellation. The delegate
 * then receives the paths, SetProgress as its progress callback, that cancellation object and
 * EndTransfer as its completion callback. Both callbacks move themselves onto the UI thread when
 * called from another thread. The transferring flag blocks new drops until EndTransfer or its
 * timer clears it. Dragging with Shift and the left button moves the window.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace PrinoRel
{
    internal sealed class ClientDropTargetForm : GradientForm
    {
        private readonly PictureBox iconBox;
        private readonly ProgressBar progressBar;
        private readonly Label percentLabel;
        private readonly Button cancelButton;
        private readonly Image normalImage;
        private readonly Image downloadImage;
        private readonly Image successImage;
        /// <summary>
        /// Called once per accepted drop. From how EndTransfer reads its argument, null means
        /// success, an OperationCanceledException means a cancelled transfer, and any other
        /// exception means a failure.
        /// </summary>
        private readonly Action<string[], Action<int>, TransferCancellation, Action<Exception>> transfer;
        /// <summary>
        /// Replaced in BeginTransfer and set to null when a transfer ends. RequestCancel compares
        /// this reference to tell whether the transfer it asked about is still the current one.
        /// </summary>
        private TransferCancellation transferCancellation;
        private bool moving;
        /// <summary>
        /// Cursor position minus the window's top-left corner, taken at mouse down. Keeping it
        /// fixed keeps the same point of the window under the cursor while moving.
        /// </summary>
        private Point moveOffset;
        private bool transferring;
        /// <summary>
        /// UTC start time of the current transfer, used only by the remaining-time estimate in
        /// SetProgress.
        /// </summary>
        private DateTime transferStarted;

        /// <summary>
        /// Lets the window appear without taking focus from the window the user is working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        public ClientDropTargetForm(
            Screen screen,
            Action<string[], Action<int>, TransferCancellation, Action<Exception>> transfer)
        {
            this.transfer = transfer;

            Text = L10n.T("Datei zum Client-PC", "File to Client PC");
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            AllowDrop = true;
            AutoScaleMode = AutoScaleMode.None;
            Size = new Size(56, 56);
            BackColor = Color.FromArgb(221, 243, 255);
            Icon = AppIcon.Load("Client");
            StartPosition = FormStartPosition.Manual;
            // Keeps a 14 pixel margin from the right and bottom edges of the working area, which
            // excludes the taskbar.
            Location = new Point(
                screen.WorkingArea.Right - Width - 14,
                screen.WorkingArea.Bottom - Height - 14);
            // Clips the window to a rounded rectangle with radius 9. The path is only needed while
            // the region is built, so it is disposed right after.
            using (GraphicsPath path = CreateRoundedRectangle(new Rectangle(0, 0, 56, 56), 9))
                Region = new Region(path);

            // If a file is missing or unreadable, that image falls back to the application bitmap.
            normalImage = LoadTargetImage("PrinoRelHost56.png");
            downloadImage = LoadTargetImage("DownloadTarget56.png");
            successImage = LoadTargetImage("TransferSuccess56.png");

            iconBox = new PictureBox();
            iconBox.Image = normalImage;
            iconBox.SizeMode = PictureBoxSizeMode.Normal;
            iconBox.Location = new Point(0, 0);
            iconBox.Size = new Size(56, 56);
            iconBox.BackColor = Color.Transparent;
            Controls.Add(iconBox);

            progressBar = new ProgressBar();
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Value = 0;
            progressBar.Location = new Point(4, 49);
            progressBar.Size = new Size(48, 5);
            progressBar.Visible = false;
            Controls.Add(progressBar);

            percentLabel = new Label();
            percentLabel.TextAlign = ContentAlignment.MiddleCenter;
            percentLabel.ForeColor = Color.White;
            percentLabel.BackColor = Color.FromArgb(145, 8, 45, 80);
            percentLabel.Font = new Font("Segoe UI Semibold", 8.5f);
            percentLabel.Location = new Point(4, 15);
            percentLabel.Size = new Size(48, 30);
            percentLabel.Visible = false;
            Controls.Add(percentLabel);
            // The label was added after iconBox, so it is brought to the front to be drawn above
            // it.
            percentLabel.BringToFront();

            cancelButton = new Button();
            cancelButton.Size = new Size(16, 16);
            cancelButton.Location = new Point(39, 1);
            UiTheme.CancelButton(cancelButton);
            cancelButton.TabStop = false;
            cancelButton.Visible = false;
            cancelButton.Click += RequestCancel;
            Controls.Add(cancelButton);
            cancelButton.BringToFront();

            // Copy is offered only when the data is a non-empty string array of paths. In every
            // other case Effect is left as it came.
            DragEventHandler entered = delegate(object sender, DragEventArgs e)
            {
                if (!transferring && e.Data != null
                    && e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                    if (files != null && files.Length > 0)
                    {
                        e.Effect = DragDropEffects.Copy;
                        iconBox.Image = downloadImage;
                    }
                }
            };
            // Unlike entered, this checks only the format, not whether the path list is empty.
            DragEventHandler over = delegate(object sender, DragEventArgs e)
            {
                if (!transferring && e.Data != null
                    && e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    e.Effect = DragDropEffects.Copy;
                    iconBox.Image = downloadImage;
                }
            };
            // While a transfer runs, the download image stays and is not reset on leave.
            EventHandler leave = delegate
            {
                if (!transferring)
                    iconBox.Image = normalImage;
            };
            // BeginTransfer must run before transfer is called. It creates the
            // TransferCancellation that is passed as an argument, so reversing the order would
            // hand over the previous object or null.
            DragEventHandler dropped = delegate(object sender, DragEventArgs e)
            {
                iconBox.Image = normalImage;
                if (transferring)
                    return;
                string[] files = e.Data == null
                    ? null
                    : e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0)
                {
                    BeginTransfer();
                    transfer(files, SetProgress, transferCancellation, EndTransfer);
                }
            };

            // Both the children and the form receive drag events, because iconBox and percentLabel
            // cover the form's surface.
            AttachDragEvents(this, entered, over, leave, dropped);
            AttachDragEvents(iconBox, entered, over, leave, dropped);
            AttachDragEvents(percentLabel, entered, over, leave, dropped);

            // Moving starts only with the left button while Shift is held, so a plain click never
            // moves the window.
            MouseEventHandler mouseDown = delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left
                    && (Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                {
                    moving = true;
                    moveOffset = new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top);
                }
            };
            MouseEventHandler mouseMove = delegate
            {
                if (moving)
                {
                    Location = new Point(
                        Cursor.Position.X - moveOffset.X,
                        Cursor.Position.Y - moveOffset.Y);
                }
            };
            MouseEventHandler mouseUp = delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                    moving = false;
            };
            // The same handlers are attached to the form and its children. They use screen
            // coordinates from Cursor.Position, so they work no matter which control raised the
            // event.
            MouseDown += mouseDown;
            MouseMove += mouseMove;
            MouseUp += mouseUp;
            iconBox.MouseDown += mouseDown;
            iconBox.MouseMove += mouseMove;
            iconBox.MouseUp += mouseUp;
            percentLabel.MouseDown += mouseDown;
            percentLabel.MouseMove += mouseMove;
            percentLabel.MouseUp += mouseUp;
        }

        /// <summary>
        /// Reads the image from the application base directory and copies it into a new Bitmap.
        /// This way the file is not held open once the source image is disposed. Any exception is
        /// swallowed, and AppIcon.LoadBitmap(56) is used as the fallback.
        /// </summary>
        private static Image LoadTargetImage(string fileName)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                if (File.Exists(path))
                {
                    using (Image source = Image.FromFile(path))
                        return new Bitmap(source);
                }
            }
            catch
            {
            }

            return AppIcon.LoadBitmap(56);
        }

        /// <summary>
        /// Adds four quarter arcs clockwise, starting at the top-left, each in a square of twice
        /// the radius. CloseFigure then joins them with straight edges. For 56x56 with radius 9,
        /// the diameter is 18, so the right-hand arcs start at x = 56 - 18 = 38.
        /// </summary>
        private static GraphicsPath CreateRoundedRectangle(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// AllowDrop is set on each control, since a child without it would not raise the drag
        /// events.
        /// </summary>
        private static void AttachDragEvents(
            Control control,
            DragEventHandler enter,
            DragEventHandler over,
            EventHandler leave,
            DragEventHandler drop)
        {
            control.AllowDrop = true;
            control.DragEnter += enter;
            control.DragOver += over;
            control.DragLeave += leave;
            control.DragDrop += drop;
        }

        /// <summary>
        /// Resets the progress display to 0 and shows the cancel button above the other controls.
        /// </summary>
        private void BeginTransfer()
        {
            transferring = true;
            transferStarted = DateTime.UtcNow;
            transferCancellation = new TransferCancellation();
            iconBox.Image = downloadImage;
            progressBar.Value = 0;
            progressBar.Visible = true;
            percentLabel.Text = "0 %";
            percentLabel.Visible = true;
            percentLabel.BringToFront();
            cancelButton.Enabled = true;
            cancelButton.Visible = true;
            cancelButton.BringToFront();
        }

        private void RequestCancel(object sender, EventArgs e)
        {
            if (!transferring || transferCancellation == null)
                return;
            // Snapshot taken before the modal question, for the comparison below.
            TransferCancellation asked = transferCancellation;
            DialogResult result = MessageBox.Show(
                L10n.T("Möchten Sie den Upload abbrechen?", "Do you want to cancel the upload?"),
                L10n.T("Übertragung abbrechen", "Cancel transfer"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            // A transfer that ended while the question was open is left as it is, and so is a newer
            // one.
            if (result != DialogResult.Yes || transferCancellation != asked)
                return;

            // The UI is hidden at once, but transferring stays true. Drops are still refused until
            // the delegate reports back through EndTransfer.
            cancelButton.Enabled = false;
            cancelButton.Visible = false;
            progressBar.Visible = false;
            percentLabel.Visible = false;
            iconBox.Image = normalImage;
            transferCancellation.Cancel();
        }

        /// <summary>
        /// Called from the transfer delegate. When called off the UI thread, it posts itself back
        /// through BeginInvoke. It returns early if the form is already disposed.
        /// </summary>
        private void SetProgress(int percent)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int>(SetProgress), percent);
                return;
            }

            // Out-of-range values are clamped. For example, 120 shows as 100 and -5 as 0.
            percent = Math.Max(0, Math.Min(100, percent));
            progressBar.Value = percent;
            string estimate = "";
            // The estimate appears only from 3 up to 99 percent. It scales elapsed time by the
            // remaining share: 10 % after 6 s gives 6 * 90 / 10 = 54, shown as "10 %" with "~ 54
            // s" on a second line. It never shows less than 1 s.
            if (percent >= 3 && percent < 100)
            {
                TimeSpan elapsed = DateTime.UtcNow - transferStarted;
                int seconds = (int)Math.Ceiling(
                    elapsed.TotalSeconds * (100 - percent) / percent);
                estimate = "\r\n~ " + Math.Max(1, seconds) + " s";
            }
            percentLabel.Text = percent + " %" + estimate;
        }

        /// <summary>
        /// Same thread and disposal handling as SetProgress. A cancellation resets the UI
        /// immediately, while success or failure leaves the result visible until the timer below
        /// fires.
        /// </summary>
        private void EndTransfer(Exception error)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<Exception>(EndTransfer), error);
                return;
            }

            cancelButton.Visible = false;
            if (error is OperationCanceledException)
            {
                transferring = false;
                transferCancellation = null;
                progressBar.Visible = false;
                percentLabel.Visible = false;
                iconBox.Image = normalImage;
                return;
            }

            // On success the bar and label jump to 100. On failure they keep the last reported
            // value.
            SetProgress(error == null ? 100 : progressBar.Value);
            if (error == null)
            {
                progressBar.Visible = false;
                percentLabel.Visible = false;
                iconBox.Image = successImage;
            }
            else
            {
                percentLabel.Text = error is OperationCanceledException ? "Abbruch" : "Fehler";
                iconBox.Image = normalImage;
            }
            // This is the Windows Forms Timer, so Tick runs on the UI thread. The timer stops and
            // disposes itself on its first tick, after 1300 ms for success or 1800 ms for a
            // failure. Until then transferring stays true and new drops are refused.
            Timer timer = new Timer();
            timer.Interval = error == null ? 1300 : (error is OperationCanceledException ? 900 : 1800);
            timer.Tick += delegate
            {
                timer.Stop();
                timer.Dispose();
                transferring = false;
                transferCancellation = null;
                progressBar.Visible = false;
                percentLabel.Visible = false;
                iconBox.Image = normalImage;
            };
            timer.Start();
        }

        /// <summary>
        /// The picture box's reference is cleared before the three images it may be showing are
        /// disposed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            iconBox.Image = null;
            normalImage.Dispose();
            downloadImage.Dispose();
            successImage.Dispose();
            base.OnFormClosed(e);
        }
    }
}
