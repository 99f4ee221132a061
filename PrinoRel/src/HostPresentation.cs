/*
 * Keeps the Host's local display in step with the session options. HostPresentationManager
 * rebuilds the privacy overlays on every Apply, hides the system cursors in the Black and Blue
 * modes, and drives the cursor ring and the Client preview. SystemCursorPrivacy swaps each listed
 * system cursor for a blank one and restores them all by reloading the system cursors. Before the
 * first hide, it starts a second copy of the executable given this process's id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace PrinoRel
{
    internal static class SystemCursorPrivacy
    {
        private const uint SpiSetCursors = 0x0057;
        /// <summary>
        /// Serialises hiding and restoring. SetHidden calls Restore while already holding this
        /// lock, which works because C# locks are re-entrant.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly uint[] CursorIds =
        {
            32512, 32513, 32514, 32515, 32516, 32642, 32643, 32644, 32645,
            32646, 32648, 32649, 32650, 32651, 32671, 32672
        };
        private static bool hidden;
        private static bool restoreGuardStarted;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr CreateCursor(IntPtr instance, int hotX, int hotY,
            int width, int height, byte[] andMask, byte[] xorMask);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetSystemCursor(IntPtr cursor, uint id);
        [DllImport("user32.dll")]
        private static extern bool DestroyCursor(IntPtr cursor);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(
            uint action, uint parameter, IntPtr value, uint flags);
        /// <summary>
        /// Returns at once if nothing changes. True swaps in blank cursors, and false restores the
        /// system set.
        /// </summary>
        public static void SetHidden(bool value)
        {
            lock (Gate)
            {
                if (value == hidden) return;
                if (value)
                {
                    // Crash recovery is best-effort; the normal path is Restore().
                    StartRestoreGuard();
                    // Masks for a 32×32, 1-bit cursor take 128 bytes each. An AND mask of all ones
                    // with a XOR mask of all zeros leaves every pixel under the cursor unchanged,
                    // so the cursor is invisible.
                    var and = new byte[32 * 32 / 8];
                    var xor = new byte[32 * 32 / 8];
                    for (var i = 0; i < and.Length; i++) and[i] = 0xFF;
                    foreach (var id in CursorIds)
                    {
                        var cursor = CreateCursor(IntPtr.Zero, 0, 0, 32, 32, and, xor);
                        if (cursor == IntPtr.Zero) continue;
                        // On success, the system cursor takes ownership of the new handle. If the
                        // swap fails, the handle is destroyed here so it is not leaked.
                        if (!SetSystemCursor(cursor, id)) DestroyCursor(cursor);
                    }
                    // Set even if some of the cursors could not be replaced.
                    hidden = true;
                }
                else
                {
                    Restore();
                }
            }
        }
        public static void Restore()
        {
            lock (Gate)
            {
                // SPI_SETCURSORS reloads every system cursor, which undoes all the swaps at once.
                SystemParametersInfo(SpiSetCursors, 0, IntPtr.Zero, 0);
                hidden = false;
            }
        }
        private static void StartRestoreGuard()
        {
            // Starts at most one guard per process. If starting it fails, the flag stays false, so
            // the next hide tries again.
            if (restoreGuardStarted) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    Application.ExecutablePath,
                    "--restore-cursors-after " + System.Diagnostics.Process.GetCurrentProcess().Id)
                { UseShellExecute = false, CreateNoWindow = true });
                restoreGuardStarted = true;
            }
            catch { }
        }
    }
    /// Owns Host-local presentation: privacy surfaces, cursor indicator and
    /// optional Client preview. Each Host monitor receives its own surface.
    internal sealed class HostPresentationManager : IDisposable
    {
        /// <summary>
        /// Any mode above 0 gets overlays. Mode 3, which is not listed here, gets an overlay but
        /// keeps the cursor visible.
        /// </summary>
        private const int DisplayNormal = 0;
        private const int DisplayBlack = 1;
        private const int DisplayBlue = 2;
        private const int CursorHighlightOff = 0;
        private readonly List<PrivacyOverlayForm> privacyForms =
            new List<PrivacyOverlayForm>();
        private readonly CursorHighlightForm cursorForm = new CursorHighlightForm();
        private ClientPreviewForm previewForm;
        private SessionOptions options = new SessionOptions();
        private bool privacyCursorHidden;
        /// <summary>
        /// Disposes the old overlays and creates one for every screen on each call. The system
        /// cursor is changed only when the hidden state changes. The ring is off while the cursor
        /// is hidden. The preview is created here but only appears when SetImage receives a frame.
        /// </summary>
        public void Apply(SessionOptions value)
        {
            options = value ?? new SessionOptions();
            foreach (var form in privacyForms) form.Dispose();
            privacyForms.Clear();
            if (options.HostDisplayMode > DisplayNormal)
            {
                foreach (var screen in Screen.AllScreens)
                {
                    var form = new PrivacyOverlayForm(
                        screen, options.HostDisplayMode);
                    privacyForms.Add(form);
                    form.Show();
                }
            }
            var shouldHideCursor =
                options.HostDisplayMode == DisplayBlack ||
                options.HostDisplayMode == DisplayBlue;
            if (shouldHideCursor != privacyCursorHidden)
            {
                SystemCursorPrivacy.SetHidden(shouldHideCursor);
                privacyCursorHidden = shouldHideCursor;
            }
            cursorForm.SetMode(shouldHideCursor
                ? CursorHighlightOff : options.CursorHighlightMode);
            if (!options.ShowClientPreviewOnHost && previewForm != null)
                previewForm.Hide();
            if (options.ShowClientPreviewOnHost)
            {
                if (previewForm == null || previewForm.IsDisposed)
                    previewForm = new ClientPreviewForm();
                previewForm.SetMonitor(options.ClientPreviewMonitor);
            }
        }
        public void MoveRemoteCursor(Point point)
        {
            cursorForm.MoveToRemotePoint(point);
        }
        /// <summary>
        /// Takes ownership of the image: it is disposed right away when the preview is off, and
        /// otherwise handed to the preview window.
        /// </summary>
        public void SetClientPreview(Image image)
        {
            if (!options.ShowClientPreviewOnHost)
            {
                image.Dispose();
                return;
            }
            if (previewForm == null || previewForm.IsDisposed)
                previewForm = new ClientPreviewForm();
            previewForm.SetImage(image);
            cursorForm.BringToFront();
        }
        /// <summary>
        /// Applies a fresh SessionOptions, then hides the ring and the preview.
        /// </summary>
        public void Clear()
        {
            Apply(new SessionOptions());
            cursorForm.Hide();
            if (previewForm != null) previewForm.Hide();
        }
        public void Dispose()
        {
            // Clear already applies fresh options. This check restores the cursors if they are
            // still hidden after that.
            Clear();
            if (privacyCursorHidden)
            {
                SystemCursorPrivacy.SetHidden(false);
                privacyCursorHidden = false;
            }
            cursorForm.Dispose();
            if (previewForm != null) previewForm.Dispose();
        }
    }
}
