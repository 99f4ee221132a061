/*
 * Moves clipboard contents into and out of a ClipboardPacket, and provides a flag for cancelling a
 * transfer. Capture and Apply each do their clipboard work on a new STA thread and join it, so
 * callers block until it finishes. Any exception inside those threads is swallowed, leaving a
 * partly filled packet or an unchanged clipboard.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace PrinoRel {
    internal static class ClipboardTools {
        /// <summary>
        /// Kind becomes 2 for files or 1 for text; otherwise it keeps its initial value.
        /// </summary>
        public static ClipboardPacket Capture() {
            ClipboardPacket result = new ClipboardPacket();
            Thread thread = new Thread(delegate () {
                try {
                    if (Clipboard.ContainsFileDropList()) {
                        StringCollection paths = Clipboard.GetFileDropList();
                        // The size is added before the limit check, so a file that pushes the
                        // total over 200 MiB is skipped and ends the loop. For example, files of
                        // 150 MiB then 60 MiB reach 210 MiB, so only the first is read.
                        long total = 0; foreach (string path in paths) if (File.Exists(path)) { FileInfo info = new FileInfo(path); total += info.Length; if (result.Files.Count >= 20 || total > 200L * 1024 * 1024) break; result.Files.Add(new ClipboardFileData { Name = info.Name, Data = File.ReadAllBytes(path) }); }
                        if (result.Files.Count > 0) result.Kind = 2;
                    } else if (Clipboard.ContainsText()) { result.Kind = 1; result.Text = Clipboard.GetText(); }
                } catch { }
            }); thread.SetApartmentState(ApartmentState.STA); thread.Start(); thread.Join(); return result;
        }
        public static void Apply(ClipboardPacket packet, string fileDirectory) {
            Thread thread = new Thread(delegate () {
                try {
                    if (packet.Kind == 2 && packet.Files.Count > 0) {
                        Directory.CreateDirectory(fileDirectory);
                        StringCollection paths = new StringCollection();
                        foreach (ClipboardFileData file in packet.Files) {
                            // GetFileName drops any directory part of the received name before it
                            // is joined to fileDirectory.
                            string path = Path.Combine(fileDirectory, Path.GetFileName(file.Name));
                            File.WriteAllBytes(path, file.Data); paths.Add(path);
                        }
                        Clipboard.SetFileDropList(paths);
                    } else if (packet.Kind == 1) Clipboard.SetText(packet.Text ?? "");
                } catch { }
            }); thread.SetApartmentState(ApartmentState.STA); thread.Start(); thread.Join();
        }
    }
    /// <summary>
    /// The volatile flag lets a Cancel call on one thread be seen by a transfer loop polling on
    /// another.
    /// </summary>
    internal sealed class TransferCancellation { private volatile bool cancelled; public bool IsCancellationRequested { get { return cancelled; } } public void Cancel() { cancelled = true; } public void ThrowIfCancellationRequested() { if (cancelled) throw new OperationCanceledException("Die Übertragung wurde abgebrochen."); } }
}
