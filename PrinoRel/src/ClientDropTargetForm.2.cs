/*
 * Shows a small borderless, always-on-top window near a screen's bottom-right corner that takes
 * files dropped onto it and hands them to a transfer delegate supplied by the caller. A drop runs
 * BeginTransfer and then the delegate, which reports back through SetProgress and EndTransfer;
 * both can be called from another thread and queue themselves onto the UI thread. The transferring
 * flag and the current TransferCancellation are shared by these steps: drops are refused while
 * transferring is set, and cancelling acts only on the transfer that was current when asked. A
 * left drag with Ctrl held moves the window.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Media;
using System.Web.Script.Serialization;

namespace PrinoRel {
    internal sealed class ClientDropTargetForm : Form {
        private readonly PictureBox iconBox; private readonly ProgressBar progressBar; private readonly Label percentLabel; private readonly Button cancelButton;
        private readonly Image normalImage, downloadImage, successImage;
        /// <summary>
        /// Gets the paths, a 0 to 100 progress callback, this transfer's cancellation and a
        /// completion callback that takes null on success; transferring is cleared only through
        /// EndTransfer, so no further drop is accepted until that callback runs.
        /// </summary>
        private readonly Action<string[], Action<int>, TransferCancellation, Action<Exception>> transfer;
        private TransferCancellation transferCancellation;
        private bool moving; private Point moveOffset; private bool transferring; private DateTime transferStarted;

        public ClientDropTargetForm(Screen screen, Action<string[], Action<int>, TransferCancellation, Action<Exception>> transfer) {
            this.transfer = transfer;
            Text = L10n.T("Datei zum Client-PC", "File to Client PC");
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; AllowDrop = true;
            AutoScaleMode = AutoScaleMode.None; Size = new Size(56,56); BackColor = Color.FromArgb(221,243,255);
            Icon = AppIcon.Load("Client"); StartPosition = FormStartPosition.Manual;
            // Sits 14 px in from the right and bottom edges of the screen's working area.
            Location = new Point(screen.WorkingArea.Right - Width - 14, screen.WorkingArea.Bottom - Height - 14);
            // Clips the window to a shape with 9 px rounded corners; the path is needed only to
            // build the region.
            using (GraphicsPath path = CreateRoundedRectangle(new Rectangle(0,0,56,56), 9)) Region = new Region(path);

            normalImage = LoadTargetImage("PrinoRelHost56.png"); downloadImage = LoadTargetImage("DownloadTarget56.png"); successImage = LoadTargetImage("TransferSuccess56.png");
            iconBox = new PictureBox { Image = normalImage, SizeMode = PictureBoxSizeMode.Normal, Location = new Point(0,0), Size = new Size(56,56), BackColor = Color.Transparent };
            Controls.Add(iconBox);
            progressBar = new ProgressBar { Minimum=0, Maximum=100, Value=0, Location=new Point(4,49), Size=new Size(48,5), Visible=false };
            Controls.Add(progressBar);
            percentLabel = new Label { TextAlign=ContentAlignment.MiddleCenter, ForeColor=Color.White, BackColor=Color.FromArgb(145,8,45,80), Font=new Font("Segoe UI Semibold",8.5f), Location=new Point(4,15), Size=new Size(48,30), Visible=false };
            Controls.Add(percentLabel); percentLabel.BringToFront();
            cancelButton = new Button { Size=new Size(16,16), Location=new Point(39,1) };
            UiTheme.CancelButton(cancelButton); cancelButton.TabStop=false; cancelButton.Visible=false; cancelButton.Click += RequestCancel;
            Controls.Add(cancelButton); cancelButton.BringToFront();

            // Offers a copy and shows the download image only for a non-empty file list while no
            // transfer runs; otherwise Effect is left as it came and the drop is not offered.
            DragEventHandler entered = delegate(object sender, DragEventArgs e) {
                if (transferring || e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[]; if (files == null || files.Length == 0) return;
                e.Effect = DragDropEffects.Copy; iconBox.Image = downloadImage;
            };
            DragEventHandler over = delegate(object sender, DragEventArgs e) { if (!transferring && e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Effect = DragDropEffects.Copy; iconBox.Image = downloadImage; } };
            EventHandler leave = delegate { if (!transferring) iconBox.Image = normalImage; };
            DragEventHandler dropped = delegate(object sender, DragEventArgs e) {
                iconBox.Image = normalImage; if (transferring) return;
                string[] files = e.Data == null ? null : e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files == null || files.Length == 0) return;
                // BeginTransfer runs first because it creates the TransferCancellation handed to
                // the delegate and sets transferring before any progress can arrive.
                BeginTransfer();
                transfer(files, SetProgress, transferCancellation, EndTransfer);
            };
            // The icon and label cover the form, so each needs the same handlers for a drop to
            // land anywhere on the window.
            AttachDragEvents(this, entered, over, leave, dropped); AttachDragEvents(iconBox, entered, over, leave, dropped); AttachDragEvents(percentLabel, entered, over, leave, dropped);

            MouseEventHandler down = delegate(object sender, MouseEventArgs e) {
                // moveOffset is the cursor's offset from the window's corner in screen
                // coordinates, e.g. cursor (1500,900) and window (1460,880) give (40,20); using
                // Cursor.Position lets the form and its children share one handler.
                if (e.Button != MouseButtons.Left || (ModifierKeys & Keys.Control) != Keys.Control) return;
                moving=true; moveOffset=new Point(Cursor.Position.X-Left, Cursor.Position.Y-Top);
            };
            MouseEventHandler move = delegate { if (moving) Location=new Point(Cursor.Position.X-moveOffset.X, Cursor.Position.Y-moveOffset.Y); };
            MouseEventHandler up = delegate(object sender,MouseEventArgs e){ if(e.Button==MouseButtons.Left) moving=false; };
            MouseDown += down; MouseMove += move; MouseUp += up;
            iconBox.MouseDown+=down; iconBox.MouseMove+=move; iconBox.MouseUp+=up;
            percentLabel.MouseDown+=down; percentLabel.MouseMove+=move; percentLabel.MouseUp+=up;
        }
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// Image.FromFile keeps the file open while the image lives, so it is copied into a new
        /// Bitmap; a missing or unreadable file falls back to the 56 px application icon.
        /// </summary>
        private static Image LoadTargetImage(string fileName) {
            try {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                if (File.Exists(path)) using (Image source = Image.FromFile(path)) return new Bitmap(source);
            } catch {}
            return AppIcon.LoadBitmap(56);
        }

        private static GraphicsPath CreateRoundedRectangle(Rectangle bounds, int radius) {
            int diameter = radius * 2; GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure(); return path;
        }
        private static void AttachDragEvents(Control control, DragEventHandler enter, DragEventHandler over, EventHandler leave, DragEventHandler drop) {
            control.AllowDrop=true; control.DragEnter+=enter; control.DragOver+=over; control.DragLeave+=leave; control.DragDrop+=drop;
        }
        private void BeginTransfer() {
            // A new TransferCancellation per transfer lets RequestCancel tell transfers apart by
            // reference.
            transferring=true; transferStarted=DateTime.UtcNow; transferCancellation=new TransferCancellation();
            iconBox.Image=downloadImage; progressBar.Value=0; progressBar.Visible=true;
            percentLabel.Text="0 %"; percentLabel.Visible=true; percentLabel.BringToFront();
            cancelButton.Enabled=true; cancelButton.Visible=true; cancelButton.BringToFront();
        }
        private void RequestCancel(object sender, EventArgs e) {
            if (!transferring || transferCancellation == null) return;
            TransferCancellation asked = transferCancellation;
            // A transfer that ended while the question was open is left as it is, and so is a newer
            // one.
            if (MessageBox.Show(L10n.T("Möchten Sie den Upload abbrechen?","Do you want to cancel the upload?"), L10n.T("Übertragung abbrechen","Cancel transfer"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes || transferCancellation != asked) return;
            // The progress display is hidden at once, but transferring stays set until EndTransfer
            // reports the end, so drops are still refused meanwhile.
            cancelButton.Enabled=false; cancelButton.Visible=false; progressBar.Visible=false; percentLabel.Visible=false; iconBox.Image=normalImage;
            transferCancellation.Cancel();
        }
        private void SetProgress(int percent) {
            if (IsDisposed) return;
            // BeginInvoke queues the call onto the UI thread without blocking the transfer; the
            // IsDisposed check drops reports that arrive after the window is gone.
            if (InvokeRequired) { BeginInvoke(new Action<int>(SetProgress), percent); return; }
            percent = Math.Max(0, Math.Min(100, percent)); progressBar.Value = percent;
            string seconds = "";
            if (percent >= 3 && percent < 100) {
                // Elapsed time is scaled by the share still to go: 20 s at 25 % gives 20 × 75 / 25
                // = 60 s. No estimate is shown below 3 % or at 100 %, and it never shows less than
                // 1 s.
                int remaining = (int)Math.Ceiling((DateTime.UtcNow - transferStarted).TotalSeconds * (100 - percent) / percent);
                seconds = "\r\n~ " + Math.Max(1,remaining).ToString() + " s";
            }
            percentLabel.Text = percent.ToString() + " %" + seconds;
        }
        private void EndTransfer(Exception error) {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action<Exception>(EndTransfer), error); return; }
            cancelButton.Visible=false;
            // A cancelled transfer resets the window at once, with no pause.
            if (error is OperationCanceledException) {
                transferring=false; transferCancellation=null; progressBar.Visible=false; percentLabel.Visible=false; iconBox.Image=normalImage; return;
            }
            // After an error the bar keeps its last value and the label then reads "Fehler"
            // instead of the percentage.
            SetProgress(error == null ? 100 : progressBar.Value);
            if (error == null) { progressBar.Visible=false; percentLabel.Visible=false; iconBox.Image=successImage; }
            else { percentLabel.Text=error is OperationCanceledException ? "Abbruch" : "Fehler"; iconBox.Image = normalImage; }
            // The result stays shown for 1.3 s after success or 1.8 s after an error; transferring
            // is cleared only when the timer fires, which it does once before disposing itself.
            System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer { Interval=error == null ? 1300 : (error is OperationCanceledException ? 900 : 1800) };
            timer.Tick += delegate { timer.Stop(); timer.Dispose(); transferring=false; transferCancellation=null; progressBar.Visible=false; percentLabel.Visible=false; iconBox.Image=normalImage; };
            timer.Start();
        }
        protected override void OnFormClosed(FormClosedEventArgs e) {
            // The PictureBox lets go of its image before the images are disposed.
            iconBox.Image=null;
            normalImage.Dispose(); downloadImage.Dispose(); successImage.Dispose();
            base.OnFormClosed(e);
        }
    }
}
