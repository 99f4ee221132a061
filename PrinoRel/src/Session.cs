/*
 * Runs a remote session over one TCP connection. SessionChannel frames every message as a type
 * byte, an Int32 length and a payload, and holds the shared encoders for options, clipboard and
 * JPEG frames. On the Host, HostSessionServer accepts connections and runs one HostSession at a
 * time on its own thread. The session checks a challenge answer against the key in config.ini,
 * opens its windows, then sends a desktop frame each time the Client reports the previous one
 * shown. ClientSession connects, answers the challenge, shows frames in ClientViewerForm and sends
 * pointer, options, clipboard and preview back; files travel from Host to Client. Windows are
 * touched only through Invoke or BeginInvoke on the ui control each side receives.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PrinoRel
{
    /// <summary>
    /// One TCP connection between Host and Client. Each message is a type byte, an Int32 length
    /// and the payload. Send may be called from any thread.
    /// </summary>
    internal sealed class SessionChannel : IDisposable
    {
        /// <summary>
        /// Message type bytes. Each Handle method ignores any type it does not test for. The Host
        /// sends Hello, Accepted, Refused, Frame, DisplayMode and the file messages. The Client
        /// sends Authenticate, Options, FrameShown, Pointer, Preview and ClipboardRequest; both
        /// sides send Clipboard and Bye.
        /// </summary>
        public const byte Hello = 1, Authenticate = 2, Accepted = 3, Refused = 4, Options = 5, Frame = 6, FrameShown = 7, Pointer = 8, DisplayMode = 9, Bye = 10;
        public const byte FileStart = 11, FileData = 12, TransferEnd = 13, TransferAbort = 14, Clipboard = 15, ClipboardRequest = 16, Preview = 17;
        /// <summary>
        /// Reasons carried by Refused; the Client words them in its own language.
        /// </summary>
        public const int RefusedLocked = 1, RefusedNoConfiguration = 2, RefusedPassword = 3, RefusedByHost = 4, RefusedBusy = 5;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        /// <summary>
        /// Serialises writes so the header and payload of one message are never interleaved with
        /// another thread's message. The receive thread, FrameLoop, file transfers and the UI
        /// thread all send on the same channel.
        /// </summary>
        private readonly object writeGate = new object();

        public SessionChannel(TcpClient connected)
        {
            // NoDelay turns off Nagle's algorithm, so small messages such as pointer moves and
            // FrameShown go out at once.
            client = connected; client.NoDelay = true; stream = client.GetStream();
        }

        /// <summary>
        /// Returns an empty string once the socket is closed or has no remote end point.
        /// </summary>
        public string RemoteAddress { get { try { return ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(); } catch { return ""; } } }

        public void Send(byte type, byte[] payload)
        {
            payload = payload ?? new byte[0];
            // A null payload is sent with length 0. For example, Options carries 21 bytes (five
            // Int32 and one Boolean), so its header is the type 5 followed by 21 in BitConverter's
            // byte order, then the 21 bytes.
            byte[] header = new byte[5]; header[0] = type; Buffer.BlockCopy(BitConverter.GetBytes(payload.Length), 0, header, 1, 4);
            // Both writes happen under the lock. They can block while the peer is slow to read,
            // and they throw once the connection is closed.
            lock (writeGate) { stream.Write(header, 0, 5); stream.Write(payload, 0, payload.Length); }
        }

        public void Send(byte type, Action<BinaryWriter> write)
        {
            using (var buffer = new MemoryStream())
            {
                // leaveOpen keeps the buffer usable after the writer is disposed, and disposing
                // the writer flushes it, so ToArray sees every byte written by the callback.
                using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true)) write(writer);
                Send(type, buffer.ToArray());
            }
        }

        /// <summary>
        /// Blocks for the next message; false when the connection has ended.
        /// </summary>
        public bool Receive(out byte type, out byte[] payload)
        {
            type = 0; payload = null;
            byte[] header = ReadExactly(5);
            if (header == null) return false;
            // The length is read in the same byte order that Send wrote it.
            int length = BitConverter.ToInt32(header, 1);
            // A negative length, or one above 256 MiB, is treated like a closed connection instead
            // of being allocated.
            if (length < 0 || length > 256 * 1024 * 1024) return false;
            // A length of 0 yields an empty array, not null, so empty messages such as Accepted or
            // FrameShown are received normally.
            payload = ReadExactly(length);
            type = header[0];
            // type is filled in even when the payload read failed, but the false result ends the
            // caller's loop.
            return payload != null;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] data = new byte[count];
            try
            {
                for (int read = 0; read < count;)
                {
                    // Read can return fewer bytes than asked, so the loop continues until count is
                    // filled. A return of 0 means the peer closed mid-message and gives null, like
                    // an I/O error or a disposed stream.
                    int n = stream.Read(data, read, count - read);
                    if (n <= 0) return null;
                    read += n;
                }
            }
            catch (IOException) { return null; }
            catch (ObjectDisposedException) { return null; }
            return data;
        }

        /// <summary>
        /// Reads with UTF-8, matching Send's BinaryWriter, so Write(string) values come back
        /// through ReadString.
        /// </summary>
        public static BinaryReader Reader(byte[] payload) { return new BinaryReader(new MemoryStream(payload), Encoding.UTF8); }

        public static byte[] Hmac(byte[] key, byte[] challenge)
        {
            // HMAC-SHA256 yields 32 bytes. The Host calls this with its stored key, the Client
            // with the key derived from the typed password.
            using (var hmac = new HMACSHA256(key)) return hmac.ComputeHash(challenge);
        }

        public static void WriteOptions(BinaryWriter writer, SessionOptions options)
        {
            // The payload carries no field names, so this order must match ReadOptions exactly; a
            // new field has to be added to both methods.
            writer.Write(options.HostDisplayMode); writer.Write(options.CursorHighlightMode); writer.Write(options.ShowClientPreviewOnHost); writer.Write(options.ClientPreviewMonitor); writer.Write(options.VideoQualityMode); writer.Write(options.VideoResolutionPercent);
        }

        public static SessionOptions ReadOptions(BinaryReader reader)
        {
            return new SessionOptions { HostDisplayMode = reader.ReadInt32(), CursorHighlightMode = reader.ReadInt32(), ShowClientPreviewOnHost = reader.ReadBoolean(), ClientPreviewMonitor = reader.ReadInt32(), VideoQualityMode = reader.ReadInt32(), VideoResolutionPercent = reader.ReadInt32() };
        }

        public static void WriteClipboard(BinaryWriter writer, ClipboardPacket packet)
        {
            // Layout: an Int32 kind, a length-prefixed text (null written as empty), an Int32 file
            // count, then for each file its name, an Int32 length and the raw bytes. ReadClipboard
            // reads in the same order.
            writer.Write(packet.Kind); writer.Write(packet.Text ?? ""); writer.Write(packet.Files.Count);
            foreach (ClipboardFileData file in packet.Files) { writer.Write(file.Name); writer.Write(file.Data.Length); writer.Write(file.Data); }
        }

        public static ClipboardPacket ReadClipboard(BinaryReader reader)
        {
            var packet = new ClipboardPacket { Kind = reader.ReadInt32(), Text = reader.ReadString() };
            // The file count drives the loop, so a count of 0 or less adds no files.
            for (int count = reader.ReadInt32(); count > 0; count--) packet.Files.Add(new ClipboardFileData { Name = reader.ReadString(), Data = reader.ReadBytes(reader.ReadInt32()) });
            return packet;
        }

        /// <summary>
        /// JPEG of image scaled by percent, with a quality of 30 (setting 0) to 95 (setting 10).
        /// </summary>
        public static byte[] EncodeJpeg(Image image, int percent, int qualityMode)
        {
            // Integer scaling with a floor of one pixel. For example, a 1920×1080 desktop at 75
            // percent becomes 1440×810.
            int width = Math.Max(1, image.Width * percent / 100), height = Math.Max(1, image.Height * percent / 100);
            using (var scaled = new Bitmap(width, height))
            using (var buffer = new MemoryStream())
            {
                // Draws into a new bitmap of the target size; the source image is untouched and
                // stays the caller's to dispose.
                using (Graphics graphics = Graphics.FromImage(scaled)) { graphics.InterpolationMode = InterpolationMode.HighQualityBilinear; graphics.DrawImage(image, 0, 0, width, height); }
                ImageCodecInfo codec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
                using (var parameters = new EncoderParameters(1))
                {
                    // The setting is clamped to 0–10 and mapped with integer division. For
                    // example, setting 3 gives 30 + 195 / 10 = 49, and setting 10 gives 95.
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)(30 + Math.Max(0, Math.Min(10, qualityMode)) * 65 / 10));
                    scaled.Save(buffer, codec, parameters);
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Closing the client also closes its stream, so a blocked Receive returns false. Errors
        /// during close are ignored, so Dispose may run more than once.
        /// </summary>
        public void Dispose() { try { client.Close(); } catch { } }
    }

    /// <summary>
    /// The Host's listener. One Client at a time; every connection reads config.ini anew, so a
    /// lock or a new password applies to the next session.
    /// </summary>
    internal sealed class HostSessionServer : IDisposable
    {
        private readonly Control ui;
        private readonly Action<string> status;
        private readonly TcpListener listener;
        /// <summary>
        /// The running session or null. AcceptLoop sets it, and the session's own thread clears it
        /// when Run returns.
        /// </summary>
        private HostSession current;
        /// <summary>
        /// Volatile because Dispose clears it on a different thread from AcceptLoop.
        /// </summary>
        private volatile bool running;

        public HostSessionServer(Control uiControl, int port, Action<string> statusChanged)
        {
            ui = uiControl; status = statusChanged;
            // Listens on every local interface. Start throws SocketException when the port is
            // taken, which HostWindow.ReadConfig catches.
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start(); running = true;
            // A background thread, so the accept loop does not keep the process alive.
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public HostSession Current { get { return current; } }

        private void AcceptLoop()
        {
            while (running)
            {
                TcpClient client;
                // listener.Stop in Dispose makes AcceptTcpClient throw. With running cleared the
                // loop returns; otherwise a socket error just waits for the next client.
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { if (!running) return; continue; }
                catch (ObjectDisposedException) { return; }
                var channel = new SessionChannel(client);
                // While a session runs, a new connection gets Refused with RefusedBusy as a 4-byte
                // payload and is closed. Errors while refusing are ignored.
                if (current != null) { try { channel.Send(SessionChannel.Refused, w => w.Write(SessionChannel.RefusedBusy)); } catch { } channel.Dispose(); continue; }
                HostSession session = new HostSession(ui, channel, status);
                // current is set before the session thread starts, so a connection accepted right
                // afterwards is already refused as busy.
                current = session;
                // The finally block clears current even when Run throws, so the server accepts
                // again after any kind of session end.
                new Thread(delegate () { try { session.Run(); } finally { current = null; } }) { IsBackground = true }.Start();
            }
        }

        public void Dispose()
        {
            running = false;
            try { listener.Stop(); } catch { }
            HostSession session = current;
            // Ending with sayBye true sends Bye before the channel closes, so the Client reports
            // an ended rather than a broken session.
            if (session != null) session.End(true);
        }
    }

    /// <summary>
    /// The Host side of one session: checks the Client's password, then shows the session's
    /// windows, sends frames and follows the Client's pointer and options.
    /// </summary>
    internal sealed class HostSession
    {
        private readonly Control ui;
        private readonly SessionChannel channel;
        private readonly Action<string> status;
        /// <summary>
        /// Starts signalled, so the first frame goes out without waiting; after that, each
        /// FrameShown releases exactly one more frame. End and Run's cleanup also set it, so a
        /// waiting FrameLoop wakes and sees running cleared.
        /// </summary>
        private readonly AutoResetEvent frameShown = new AutoResetEvent(true);
        /// <summary>
        /// Loaded in Authenticate. Its ExchangeDirectory receives clipboard data sent by the
        /// Client.
        /// </summary>
        private AppConfig config;
        /// <summary>
        /// Used until the Client's first Options message is handled.
        /// </summary>
        private SessionOptions options = new SessionOptions { VideoQualityMode = 3, VideoResolutionPercent = 75 };
        private HostPresentationManager presentation;
        private HostSessionControlForm controlForm;
        private ClientDropTargetForm dropTarget;
        private PhysicalEscapeGuard escapeGuard;
        private System.Windows.Forms.Timer mouseWatch;
        /// <summary>
        /// Let the mouse watch tell movement by the Host user apart from moves caused by the
        /// Client's pointer.
        /// </summary>
        private Point lastMouse, lastSessionPointer;
        /// <summary>
        /// Volatile because the receive thread, FrameLoop and the UI thread all read them.
        /// dialogOpen blocks pointer moves, and endedHere chooses "ended" over "disconnected" for
        /// the final status.
        /// </summary>
        private volatile bool running, dialogOpen, endedHere;

        public HostSession(Control uiControl, SessionChannel connected, Action<string> statusChanged)
        {
            ui = uiControl; channel = connected; status = statusChanged;
        }

        public void Run()
        {
            try
            {
                // A refused or failed authentication returns here with running still false and no
                // windows open, so the cleanup below reports nothing.
                if (!Authenticate()) return;
                running = true;
                // Invoke waits until the windows exist on the UI thread, so presentation is set
                // before any frame is sent or message handled.
                ui.Invoke(new MethodInvoker(StartWindows));
                status("Client verbunden");
                new Thread(FrameLoop) { IsBackground = true }.Start();
                // Messages are handled one at a time on this thread until Bye, End or a closed
                // connection stops the loop.
                byte type; byte[] payload;
                while (running && channel.Receive(out type, out payload)) Handle(type, payload);
            }
            catch (Exception) { }
            finally
            {
                // Records whether authentication succeeded before running is cleared.
                bool wasRunning = running;
                // Setting frameShown releases a waiting FrameLoop, and disposing the channel makes
                // any later send fail.
                running = false; frameShown.Set(); channel.Dispose();
                if (wasRunning || presentation != null)
                {
                    // An InvalidOperationException here means the Host window no longer has a
                    // handle; it is ignored.
                    try { ui.Invoke(new MethodInvoker(StopWindows)); } catch (InvalidOperationException) { }
                    // HostWindow.SetStatus compares these exact raw texts to append the lock
                    // notice.
                    status(endedHere ? "Verbindung beendet" : "Verbindung getrennt");
                }
            }
        }

        private bool Authenticate()
        {
            config = AppConfig.Load();
            // The lock is checked before a missing key or salt, so a locked Host reports
            // RefusedLocked even without a password. In either case the Client receives Refused as
            // its first message, before any challenge.
            int refusal = config.HostLocked ? SessionChannel.RefusedLocked : (config.AuthKey.Length == 0 || config.Salt.Length == 0 ? SessionChannel.RefusedNoConfiguration : 0);
            if (refusal != 0) { channel.Send(SessionChannel.Refused, w => w.Write(refusal)); return false; }
            // A fresh 32-byte random challenge is drawn for every connection, so each one expects
            // a different answer.
            byte[] challenge = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(challenge);
            // Payload order: Int32 salt length, the salt, Int32 iterations, then 32 challenge
            // bytes. For example, a 16-byte salt gives 4 + 16 + 4 + 32 = 56 bytes;
            // ClientSession.Run reads the fields in the same order.
            channel.Send(SessionChannel.Hello, w => { w.Write(config.Salt.Length); w.Write(config.Salt); w.Write(config.Iterations); w.Write(challenge); });
            byte type; byte[] payload;
            // A message of any other type, or a closed connection, ends the attempt without a
            // reply.
            if (!channel.Receive(out type, out payload) || type != SessionChannel.Authenticate) return false;
            byte[] expected = SessionChannel.Hmac(config.AuthKey, challenge);
            // Starts from the XOR of the lengths and ORs in the XOR of each byte pair, walking the
            // whole shorter array without stopping early. Any mismatched byte or length leaves a
            // non-zero result.
            int difference = payload.Length ^ expected.Length;
            for (int i = 0; i < Math.Min(payload.Length, expected.Length); i++) difference |= payload[i] ^ expected[i];
            if (difference != 0) { channel.Send(SessionChannel.Refused, w => w.Write(SessionChannel.RefusedPassword)); return false; }
            // With consent mode 1 the Host user is asked on the UI thread; Invoke blocks this
            // thread until the user answers.
            if (UserSettingsStore.Load().HostConsentMode == 1)
            {
                DialogResult answer = DialogResult.No;
                ui.Invoke(new MethodInvoker(delegate { answer = MessageBox.Show(ui, L10n.T("PrinoRel-Client ", "PrinoRel Client ") + channel.RemoteAddress + L10n.T(" möchte eine Verbindung zu diesem PC aufbauen. Zulassen?", " wants to connect to this PC. Allow?"), "PrinoRel", MessageBoxButtons.YesNo, MessageBoxIcon.Question); }));
                // answer starts as No, so anything but an explicit Yes refuses with RefusedByHost.
                if (answer != DialogResult.Yes) { channel.Send(SessionChannel.Refused, w => w.Write(SessionChannel.RefusedByHost)); return false; }
            }
            // Accepted has an empty payload; the Client only checks its type.
            channel.Send(SessionChannel.Accepted, new byte[0]);
            return true;
        }

        private void StartWindows()
        {
            presentation = new HostPresentationManager();
            // Applies the default options, since the Client's Options message is only read once
            // the receive loop starts.
            presentation.Apply(options);
            new HostConnectionToast(channel.RemoteAddress).Show();
            controlForm = new HostSessionControlForm(Screen.PrimaryScreen, ShowQuickEndDialog);
            controlForm.Show();
            dropTarget = new ClientDropTargetForm(Screen.PrimaryScreen, SendFiles);
            dropTarget.Show();
            // The guard may act only while the session runs and no dialog is open. Its callback
            // posts the safety dialog to the UI thread.
            escapeGuard = new PhysicalEscapeGuard(() => running && !dialogOpen, () => ui.BeginInvoke(new MethodInvoker(ShowSafetyDialog)));
            lastMouse = Cursor.Position; lastSessionPointer = lastMouse;
            mouseWatch = new System.Windows.Forms.Timer { Interval = 150 };
            mouseWatch.Tick += delegate
            {
                Point now = Cursor.Position;
                // Every 150 ms, a cursor that moved since the last tick and is not where the
                // Client's last pointer put it counts as movement by the Host user and is reported
                // to the control form.
                if (now != lastMouse && now != lastSessionPointer) controlForm.NotifyHostMouseMovement();
                lastMouse = now;
            };
            mouseWatch.Start();
        }

        private void StopWindows()
        {
            // Each part is checked for null because StopWindows also runs when StartWindows
            // stopped part-way after creating presentation.
            if (mouseWatch != null) mouseWatch.Dispose();
            if (escapeGuard != null) escapeGuard.Dispose();
            if (controlForm != null) controlForm.Close();
            if (dropTarget != null) dropTarget.Close();
            if (presentation != null) { presentation.Clear(); presentation.Dispose(); }
        }

        private void ShowQuickEndDialog()
        {
            // dialogOpen prevents a second dialog and makes Handle drop pointer moves while this
            // one is shown.
            if (dialogOpen) return;
            dialogOpen = true;
            HostSafetyChoice choice;
            // ShowDialog blocks until the user chooses. Apply runs only after dialogOpen is
            // cleared.
            using (var dialog = new HostQuickEndDialog()) { dialog.ShowDialog(); choice = dialog.Choice; }
            dialogOpen = false;
            Apply(choice);
        }

        private void ShowSafetyDialog()
        {
            // Also skipped once the session has stopped, since the guard's request is posted and
            // can arrive late.
            if (dialogOpen || !running) return;
            dialogOpen = true;
            HostSafetyChoice choice;
            using (var dialog = new HostSafetyDialog()) { dialog.ShowDialog(); choice = dialog.Choice; }
            dialogOpen = false;
            Apply(choice);
        }

        /// <summary>
        /// Carries out a choice of the safety or quick-end dialog.
        /// </summary>
        internal void Apply(HostSafetyChoice choice)
        {
            // RestoreDisplay keeps the session running. EndSessionAndLock writes HostLocked
            // through LockHost before ending, so later connections are refused until a new
            // password is set. EndSession ends only this session, and any other choice does
            // nothing.
            if (choice == HostSafetyChoice.RestoreDisplay)
            {
                options.HostDisplayMode = 0; presentation.Apply(options);
                // Mode 0 is sent as a 4-byte DisplayMode message, so the Client's settings follow
                // the Host's change.
                TrySend(SessionChannel.DisplayMode, BitConverter.GetBytes(0));
            }
            else if (choice == HostSafetyChoice.EndSessionAndLock) { HostPasswordManager.LockHost(); End(true); }
            else if (choice == HostSafetyChoice.EndSession) End(true);
        }

        public void End(bool sayBye)
        {
            // Marked first, so Run's final status says ended rather than disconnected.
            endedHere = true;
            // Bye goes out before the channel closes; TrySend ignores a connection that is already
            // gone.
            if (sayBye) TrySend(SessionChannel.Bye, null);
            running = false; frameShown.Set(); channel.Dispose();
        }

        private void TrySend(byte type, byte[] payload)
        {
            // Swallows the errors a closed or disposed channel raises, so ending or aborting works
            // on a dead connection.
            try { channel.Send(type, payload); } catch (IOException) { } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        }

        private void Handle(byte type, byte[] payload)
        {
            BinaryReader reader = SessionChannel.Reader(payload);
            if (type == SessionChannel.Options)
            {
                SessionOptions received = SessionChannel.ReadOptions(reader);
                // Replaced as a whole. FrameLoop picks up the new resolution and quality on its
                // next frame.
                options = received;
                // received, not the field, is captured, so the UI thread applies exactly the set
                // that arrived even if another follows.
                ui.BeginInvoke(new MethodInvoker(delegate { if (presentation != null) presentation.Apply(received); }));
            }
            else if (type == SessionChannel.FrameShown) frameShown.Set();
            else if (type == SessionChannel.Pointer)
            {
                // Two Int32 values in Host screen coordinates, as ClientViewerForm computes them.
                // dialogOpen is checked again on the UI thread because a dialog can open between
                // receipt and execution. lastSessionPointer tells the mouse watch to ignore this
                // move.
                Point point = new Point(reader.ReadInt32(), reader.ReadInt32());
                // While a safety dialog is open the Client's pointer is ignored.
                if (!dialogOpen) ui.BeginInvoke(new MethodInvoker(delegate { if (presentation == null || dialogOpen) return; lastSessionPointer = point; Cursor.Position = point; presentation.MoveRemoteCursor(point); }));
            }
            else if (type == SessionChannel.Clipboard) ClipboardTools.Apply(SessionChannel.ReadClipboard(reader), config.ExchangeDirectory);
            else if (type == SessionChannel.ClipboardRequest)
            {
                ClipboardPacket packet = ClipboardTools.Capture();
                // Answers the Client's request only when the capture holds something; a packet of
                // Kind 0 sends nothing.
                if (packet.Kind != 0) channel.Send(SessionChannel.Clipboard, w => SessionChannel.WriteClipboard(w, packet));
            }
            else if (type == SessionChannel.Preview)
            {
                // The Preview payload is the bare JPEG, because the Client writes the byte array
                // without a length prefix.
                Image image = Image.FromStream(new MemoryStream(payload));
                // The image is handed to presentation, or disposed when the windows are already
                // gone.
                ui.BeginInvoke(new MethodInvoker(delegate { if (presentation != null) presentation.SetClientPreview(image); else image.Dispose(); }));
            }
            else if (type == SessionChannel.Bye) { endedHere = true; running = false; }
        }

        /// <summary>
        /// Sends the desktop whenever the Client has shown the previous frame.
        /// </summary>
        private void FrameLoop()
        {
            // If a failure occurs while the session is still running, the session ends without
            // Bye. After a normal stop, the exception is ignored.
            try
            {
                while (running)
                {
                    // Blocks until FrameShown arrives, so at most one frame is in flight and a
                    // slow Client lowers the frame rate instead of queueing frames.
                    frameShown.WaitOne();
                    if (!running) return;
                    // The virtual screen spans all monitors and can start at negative coordinates.
                    // Its bounds travel with each frame so the Client can map pointer positions
                    // back.
                    Rectangle bounds = SystemInformation.VirtualScreen;
                    Bitmap desktop;
                    if (!DesktopDuplicationCapture.TryCapture(bounds, out desktop))
                    {
                        // When TryCapture returns false, a GDI screen copy of the same bounds is
                        // used instead.
                        desktop = new Bitmap(bounds.Width, bounds.Height);
                        using (Graphics graphics = Graphics.FromImage(desktop)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    }
                    byte[] jpeg;
                    // using disposes the capture right after encoding. The resolution passes
                    // through NormalizeVideoResolution before EncodeJpeg scales by it.
                    using (desktop) jpeg = SessionChannel.EncodeJpeg(desktop, UserSettingsStore.NormalizeVideoResolution(options.VideoResolutionPercent), options.VideoQualityMode);
                    // Payload: four Int32 bounds (16 bytes), then the raw JPEG with no length
                    // prefix. ClientSession.Handle decodes the image from offset 16.
                    channel.Send(SessionChannel.Frame, w => { w.Write(bounds.X); w.Write(bounds.Y); w.Write(bounds.Width); w.Write(bounds.Height); w.Write(jpeg); });
                    // The 40 ms pause caps the rate at 25 frames per second, even when the Client
                    // answers instantly.
                    Thread.Sleep(40);
                }
            }
            catch (Exception) { if (running) End(false); }
        }

        /// <summary>
        /// The drop target's transfer: sends the dropped files and folders to the Client in
        /// pieces. It runs off the UI thread and reports through the form's callbacks.
        /// </summary>
        internal void SendFiles(string[] paths, Action<int> progress, TransferCancellation cancellation, Action<Exception> completed)
        {
            // Runs on its own thread and shares the channel with FrameLoop; writeGate keeps file
            // messages whole between frames.
            new Thread(delegate ()
            {
                status("Dateien/Ordner werden auf dem Client-Desktop gespeichert …");
                try
                {
                    var files = new List<KeyValuePair<string, string>>();
                    foreach (string path in paths)
                    {
                        // root is the parent of the dropped item. TrimEnd removes a trailing
                        // separator that would otherwise make the item itself count as the parent.
                        string root = Path.GetDirectoryName(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar));
                        // For example, dropping C:\Data\Photos that holds C:\Data\Photos\a\b.jpg
                        // gives the name Photos\a\b.jpg. Only files are listed, so empty folders
                        // are not sent.
                        if (Directory.Exists(path)) { foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories)) files.Add(new KeyValuePair<string, string>(file, file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar))); }
                        else files.Add(new KeyValuePair<string, string>(path, Path.GetFileName(path)));
                    }
                    long total = 0, sent = 0;
                    int reported = -1;
                    // All sizes are summed before sending, so progress is a share of the whole
                    // transfer.
                    foreach (var file in files) total += new FileInfo(file.Key).Length;
                    byte[] buffer = new byte[64 * 1024];
                    foreach (var file in files)
                    {
                        // Cancellation is checked before each file and before each piece; the
                        // exception lands in the catch below.
                        cancellation.ThrowIfCancellationRequested();
                        // Separators become '/', and the Client turns them back into its own
                        // separator.
                        channel.Send(SessionChannel.FileStart, w => w.Write(file.Value.Replace(Path.DirectorySeparatorChar, '/')));
                        using (FileStream input = File.OpenRead(file.Key))
                            for (int n; (n = input.Read(buffer, 0, buffer.Length)) > 0;)
                            {
                                cancellation.ThrowIfCancellationRequested();
                                // Send(byte, byte[]) sends the whole array, so a short last read
                                // needs its own array of exactly n bytes.
                                byte[] piece = new byte[n]; Buffer.BlockCopy(buffer, 0, piece, 0, n);
                                channel.Send(SessionChannel.FileData, piece);
                                sent += n;
                                // Only a whole new percentage is reported: each report queues one update on the UI thread.
                                int percent = total == 0 ? 100 : (int)(sent * 100 / total);
                                // For example, 2.5 MB sent of 10 MB reports 25. A transfer of only
                                // empty files (total 0) reports 100 at once.
                                if (percent != reported) progress(reported = percent);
                            }
                    }
                    // TransferEnd tells the Client to move the staged files onto its desktop.
                    channel.Send(SessionChannel.TransferEnd, new byte[0]);
                    progress(100);
                    status("Datei-/Ordnerübertragung abgeschlossen – auf dem Client-Desktop gespeichert");
                    completed(null);
                }
                catch (Exception ex)
                {
                    // After a cancel or an error, TransferAbort lets the Client delete what it has
                    // staged; TrySend tolerates a dead channel.
                    TrySend(SessionChannel.TransferAbort, null);
                    status(ex is OperationCanceledException ? "Datei-/Ordnerübertragung wurde abgebrochen" : "Datei-/Ordnerübertragung fehlgeschlagen: " + ex.Message);
                    // completed gets the exception, including OperationCanceledException for a
                    // cancel; null means success.
                    completed(ex);
                }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// The Client side of one session: connects, answers the Host's challenge, shows the frames in
    /// a viewer and sends the pointer, options, clipboard and preview; receives files on the
    /// desktop.
    /// </summary>
    internal sealed class ClientSession
    {
        private readonly Control ui;
        private readonly Action<string> status;
        /// <summary>
        /// Posted to the UI thread when the Host sends DisplayMode.
        /// </summary>
        private readonly Action<int> displayModeFromHost;
        /// <summary>
        /// Invoked on the UI thread during Run's cleanup, once per session.
        /// </summary>
        private readonly Action ended;
        private UserSettings settings;
        private SessionChannel channel;
        private ClientViewerForm viewer;
        private System.Windows.Forms.Timer trialTimer, previewTimer;
        /// <summary>
        /// running keeps the receive loop going. connected means Accepted arrived, which changes
        /// the failure texts. endedHere means this side called Disconnect or received Bye.
        /// </summary>
        private volatile bool running, connected, endedHere;
        /// <summary>
        /// Temporary folder of the transfer in progress. The first FileStart creates it, and
        /// DiscardIncoming removes it.
        /// </summary>
        private string staging;
        /// <summary>
        /// The staged file currently being written; FileData appends to it.
        /// </summary>
        private FileStream incoming;

        public ClientSession(Control uiControl, UserSettings current, Action<string> statusChanged, Action<int> hostDisplayMode, Action sessionEnded)
        {
            ui = uiControl; settings = current; status = statusChanged; displayModeFromHost = hostDisplayMode; ended = sessionEnded;
        }

        internal ClientViewerForm Viewer { get { return viewer; } }

        /// <summary>
        /// Connects off the UI thread; a trial session ends after AppInfo.TrialSeconds.
        /// </summary>
        public void Start(string address, int port, string password, bool trial)
        {
            // Runs on a background thread so the connect wait never blocks the UI.
            new Thread(delegate () { Run(address, port, password, trial); }) { IsBackground = true }.Start();
        }

        private void Run(string address, int port, string password, bool trial)
        {
            // Before Accepted, a failure is reported with its message. Afterwards it counts as a
            // disconnect, unless a Bye or Disconnect ended the session.
            try
            {
                var client = new TcpClient();
                IAsyncResult pending = client.BeginConnect(address, port, null, null);
                // After 8000 ms the client is closed and a TimedOut SocketException is raised, so
                // the catch reports it like any other failure.
                if (!pending.AsyncWaitHandle.WaitOne(8000)) { client.Close(); throw new SocketException((int)SocketError.TimedOut); }
                client.EndConnect(pending);
                channel = new SessionChannel(client);
                byte type; byte[] payload;
                if (!channel.Receive(out type, out payload)) throw new IOException(L10n.T("Der Host hat die Verbindung geschlossen.", "The host closed the connection."));
                // Hello is optional. A Host that refuses at once (locked, busy or without a
                // password) sends Refused first, which goes straight to the check below.
                if (type == SessionChannel.Hello)
                {
                    BinaryReader hello = SessionChannel.Reader(payload);
                    // Reads the Hello fields in the order Authenticate wrote them.
                    byte[] salt = hello.ReadBytes(hello.ReadInt32()); int iterations = hello.ReadInt32(); byte[] challenge = hello.ReadBytes(32);
                    // Only the HMAC of the challenge under the derived key is sent; the password
                    // itself is used just for DeriveKey. A null password counts as empty.
                    channel.Send(SessionChannel.Authenticate, SessionChannel.Hmac(HostPasswordManager.DeriveKey(password ?? "", salt, iterations), challenge));
                    if (!channel.Receive(out type, out payload)) throw new IOException(L10n.T("Der Host hat die Verbindung geschlossen.", "The host closed the connection."));
                }
                // Refused carries a 4-byte reason. Any other type, or a shorter payload, gives
                // reason 0 and the general text. For example, RefusedBusy (5) produces the
                // "already running" sentence.
                if (type != SessionChannel.Accepted) { status("Verbindung fehlgeschlagen: " + RefusalText(type == SessionChannel.Refused && payload.Length >= 4 ? BitConverter.ToInt32(payload, 0) : 0)); return; }
                running = connected = true;
                // The trial session is counted only after the Host accepted, so a refused or
                // failed attempt costs nothing.
                if (trial) LicenseManager.CountTrialSession();
                // Options go out before the viewer opens, so the Host applies the Client's
                // settings from the start of its receive loop.
                SendOptions();
                // Invoke waits, so the viewer and its timers exist before the first frame is
                // handled.
                ui.Invoke(new MethodInvoker(delegate { OpenViewer(trial); }));
                status("Verbunden");
                while (running && channel.Receive(out type, out payload)) Handle(type, payload);
                // Here the connection closed without a Bye, unless this side or the Host had ended
                // it.
                if (!endedHere) status("Verbindung getrennt");
            }
            catch (Exception ex) { if (!connected) status("Verbindung fehlgeschlagen: " + ex.Message); else if (!endedHere) status("Verbindung getrennt"); }
            finally
            {
                // Cleanup order: stop, close the channel, delete unfinished files, report, then
                // close the viewer and notify the window on the UI thread.
                running = false;
                if (channel != null) channel.Dispose();
                DiscardIncoming();
                // "Ended" is reported only for a session that was running and was closed by
                // Disconnect or a Bye from the Host.
                if (connected && endedHere) status("Verbindung beendet");
                // An InvalidOperationException means the Client window is gone, so SessionEnded
                // cannot run and is skipped.
                try { ui.Invoke(new MethodInvoker(delegate { CloseViewer(); ended(); })); } catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Maps the reason numbers from SessionChannel to texts; 0 and any unknown number give the
        /// general refusal.
        /// </summary>
        private static string RefusalText(int reason)
        {
            if (reason == SessionChannel.RefusedLocked) return L10n.T("Neue Sitzungen sind am Host gesperrt.", "New sessions are blocked on the host.");
            if (reason == SessionChannel.RefusedNoConfiguration) return L10n.T("Am Host ist kein Kennwort festgelegt.", "No password is set on the host.");
            if (reason == SessionChannel.RefusedPassword) return L10n.T("Das Kennwort ist falsch.", "The password is wrong.");
            if (reason == SessionChannel.RefusedByHost) return L10n.T("Der Benutzer am Host hat die Verbindung abgelehnt.", "The user at the host declined the connection.");
            if (reason == SessionChannel.RefusedBusy) return L10n.T("Am Host läuft bereits eine Sitzung.", "A session is already running on the host.");
            return L10n.T("Der Host hat die Verbindung abgelehnt.", "The host refused the connection.");
        }

        public void UpdateSettings(UserSettings changed)
        {
            settings = changed;
            // Sends only while the session runs. Before Accepted, Run's own SendOptions call uses
            // the latest settings.
            if (running) SendOptions();
        }

        private void SendOptions()
        {
            // A local copy, so all fields come from the same settings object even if
            // UpdateSettings replaces it meanwhile.
            UserSettings s = settings;
            var options = new SessionOptions { HostDisplayMode = s.HostDisplayMode, CursorHighlightMode = s.CursorHighlightMode, ShowClientPreviewOnHost = s.ShowClientPreviewOnHost, ClientPreviewMonitor = s.ClientPreviewMonitor, VideoQualityMode = s.VideoQualityMode, VideoResolutionPercent = s.VideoResolutionPercent };
            TrySend(SessionChannel.Options, w => SessionChannel.WriteOptions(w, options));
        }

        public void Disconnect()
        {
            endedHere = true;
            // Bye has an empty payload. Disposing the channel afterwards makes the blocked Receive
            // in Run return false.
            TrySend(SessionChannel.Bye, w => { });
            running = false;
            if (channel != null) channel.Dispose();
        }

        private void TrySend(byte type, Action<BinaryWriter> write)
        {
            // Swallows the errors a closed or disposed channel raises, so sends after the end are
            // silently dropped.
            try { channel.Send(type, write); } catch (IOException) { } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        }

        private void OpenViewer(bool trial)
        {
            viewer = new ClientViewerForm(this);
            // Closing the viewer window ends a running session.
            viewer.FormClosed += delegate { if (running) Disconnect(); };
            // When the viewer gains focus, the local clipboard is pushed to the Host; an empty
            // capture (Kind 0) sends nothing.
            viewer.Activated += delegate { if (!running) return; ClipboardPacket packet = ClipboardTools.Capture(); if (packet.Kind != 0) TrySend(SessionChannel.Clipboard, w => SessionChannel.WriteClipboard(w, packet)); };
            // When the viewer loses focus, the Host is asked for its clipboard, which returns as a
            // Clipboard message handled below.
            viewer.Deactivate += delegate { if (running) TrySend(SessionChannel.ClipboardRequest, w => { }); };
            viewer.Show();
            if (trial)
            {
                // Fires once after AppInfo.TrialSeconds seconds: the tick stops the timer and
                // disconnects.
                trialTimer = new System.Windows.Forms.Timer { Interval = AppInfo.TrialSeconds * 1000 };
                trialTimer.Tick += delegate { trialTimer.Stop(); Disconnect(); };
                trialTimer.Start();
            }
            previewTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            // While the option is on, each second a preview is captured on a pool thread, so the
            // screen copy stays off the UI thread. The monitor is read from the settings current
            // at each tick.
            previewTimer.Tick += delegate { if (running && settings.ShowClientPreviewOnHost) ThreadPool.QueueUserWorkItem(delegate { SendPreview(settings.ClientPreviewMonitor); }); };
            previewTimer.Start();
        }

        private void CloseViewer()
        {
            // Disposing the timers also stops them, so no trial tick or preview fires after the
            // session.
            if (trialTimer != null) trialTimer.Dispose();
            if (previewTimer != null) previewTimer.Dispose();
            if (viewer != null && !viewer.IsDisposed) viewer.Close();
        }

        /// <summary>
        /// A JPEG of the chosen monitor, at most 480 pixels wide.
        /// </summary>
        private void SendPreview(int monitor)
        {
            // Any failure skips this preview, and the next tick tries again.
            try
            {
                Screen[] screens = Screen.AllScreens;
                // The monitor index is clamped into range, so an out-of-range setting uses the
                // nearest existing monitor.
                Rectangle bounds = screens[Math.Max(0, Math.Min(screens.Length - 1, monitor))].Bounds;
                using (var shot = new Bitmap(bounds.Width, bounds.Height))
                {
                    using (Graphics graphics = Graphics.FromImage(shot)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    // A percent of 48000 / width keeps the preview near 480 pixels wide. For
                    // example, 1920 gives 25 % (480 px), 3840 gives 12 % (460 px), and 400 gives
                    // 120, clamped to 100.
                    byte[] jpeg = SessionChannel.EncodeJpeg(shot, Math.Max(1, Math.Min(100, 48000 / Math.Max(1, bounds.Width))), settings.VideoQualityMode);
                    TrySend(SessionChannel.Preview, w => w.Write(jpeg));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Dropped when the session is not running, so the viewer can send pointer moves at any
        /// time.
        /// </summary>
        internal void SendPointer(Point hostPoint) { if (running) TrySend(SessionChannel.Pointer, w => { w.Write(hostPoint.X); w.Write(hostPoint.Y); }); }

        private void Handle(byte type, byte[] payload)
        {
            BinaryReader reader = SessionChannel.Reader(payload);
            if (type == SessionChannel.Frame)
            {
                // The first 16 bytes are the Host's desktop bounds; the JPEG follows them.
                Rectangle bounds = new Rectangle(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
                // Decoded on the receive thread, so the UI thread only swaps images.
                Image image = Image.FromStream(new MemoryStream(payload, 16, payload.Length - 16));
                ui.BeginInvoke(new MethodInvoker(delegate
                {
                    // If the viewer is gone, the image is disposed and no FrameShown is sent.
                    if (viewer == null || viewer.IsDisposed) { image.Dispose(); return; }
                    viewer.ShowFrame(image, bounds);
                    // FrameShown is sent only once the frame is on screen, which releases the
                    // Host's next frame.
                    TrySend(SessionChannel.FrameShown, w => { });
                }));
            }
            else if (type == SessionChannel.DisplayMode)
            {
                int mode = reader.ReadInt32();
                ui.BeginInvoke(new MethodInvoker(delegate { displayModeFromHost(mode); }));
            }
            else if (type == SessionChannel.Bye) { endedHere = true; running = false; }
            else if (type == SessionChannel.Clipboard) ClipboardTools.Apply(SessionChannel.ReadClipboard(reader), AppConfig.Load().ExchangeDirectory);
            else if (type == SessionChannel.FileStart)
            {
                // A FileStart while a file is still open closes that file first. All files of one
                // transfer go into the same staging folder.
                if (incoming != null) incoming.Dispose();
                // The staging folder gets a random name under the temp path and is created with
                // the transfer's first file.
                if (staging == null) { staging = Path.Combine(Path.GetTempPath(), "PrinoRel-Empfang-" + Guid.NewGuid().ToString("N")); status("Dateien/Ordner werden auf dem Client-Desktop gespeichert …"); }
                // '/' is mapped back to the local separator, and GetFullPath resolves any ".."
                // segments.
                string path = Path.GetFullPath(Path.Combine(staging, reader.ReadString().Replace('/', Path.DirectorySeparatorChar)));
                // A name that resolves outside the staging folder throws; the exception leaves
                // Handle and ends the session through Run's catch.
                if (!path.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new IOException(L10n.T("Ungültiger Dateiname", "Invalid file name"));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // File.Create overwrites a staged file of the same name.
                incoming = File.Create(path);
            }
            else if (type == SessionChannel.FileData) incoming.Write(payload, 0, payload.Length);
            else if (type == SessionChannel.TransferEnd)
            {
                // Closes the last file so it can be moved.
                if (incoming != null) { incoming.Dispose(); incoming = null; }
                // A TransferEnd with nothing staged does nothing.
                if (staging == null) return;
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                Directory.CreateDirectory(desktop);
                // Only top-level entries move, so a dropped folder arrives as a whole with its
                // subfolders.
                foreach (string entry in Directory.GetFileSystemEntries(staging))
                {
                    string target = Path.Combine(desktop, Path.GetFileName(entry));
                    // Clashing names get a counter. For example, with report.pdf already on the
                    // desktop, the next one becomes "report (2).pdf", then "report (3).pdf"; a
                    // folder Photos becomes "Photos (2)".
                    for (int n = 2; File.Exists(target) || Directory.Exists(target); n++) target = Path.Combine(desktop, Path.GetFileNameWithoutExtension(entry) + " (" + n + ")" + Path.GetExtension(entry));
                    if (Directory.Exists(entry)) Directory.Move(entry, target); else File.Move(entry, target);
                }
                // The staging folder is now empty. DiscardIncoming deletes it and resets the
                // fields for the next transfer.
                DiscardIncoming();
                status("Datei-/Ordnerübertragung abgeschlossen – auf dem Client-Desktop gespeichert");
            }
            else if (type == SessionChannel.TransferAbort) { DiscardIncoming(); status("Datei-/Ordnerübertragung wurde abgebrochen"); }
        }

        /// <summary>
        /// Drops a transfer that did not end, so no half-written file reaches the desktop.
        /// </summary>
        private void DiscardIncoming()
        {
            if (incoming != null) { incoming.Dispose(); incoming = null; }
            // Deletes recursively. On an IOException the folder is left behind but forgotten all
            // the same.
            if (staging != null) { try { Directory.Delete(staging, true); } catch (IOException) { } staging = null; }
        }
    }

    /// <summary>
    /// The Client's picture of the Host desktop, drawn aspect-fit. Pointer moves over the picture
    /// are sent in Host coordinates.
    /// </summary>
    internal sealed class ClientViewerForm : Form
    {
        private readonly HighQualityPreviewBox picture;
        /// <summary>
        /// The Host desktop bounds of the current frame. Its width is 0 until the first frame
        /// arrives, which keeps pointer moves from being sent.
        /// </summary>
        private Rectangle hostBounds;
        /// <summary>
        /// The last point sent, so a mouse move that maps to the same Host pixel is not sent again.
        /// </summary>
        private Point lastSent;

        public ClientViewerForm(ClientSession session)
        {
            Text = L10n.T("PrinoRel – Fernsitzung", "PrinoRel – Remote session"); Icon = AppIcon.Load("Client");
            Size = new Size(1024, 640); StartPosition = FormStartPosition.CenterScreen; BackColor = Color.Black;
            picture = new HighQualityPreviewBox { Dock = DockStyle.Fill, BackColor = Color.Black };
            picture.MouseMove += delegate (object sender, MouseEventArgs e)
            {
                Image image = picture.Image;
                if (image == null || hostBounds.Width < 1) return;
                // Aspect-fit scale. For example, a 1000×600 box and a 1440×810 frame give
                // min(0.694, 0.741) = 0.694. The frame is drawn 1000×562.5, with an 18.75-pixel
                // band above and below.
                double scale = Math.Min((double)picture.ClientSize.Width / image.Width, (double)picture.ClientSize.Height / image.Height);
                double left = (picture.ClientSize.Width - image.Width * scale) / 2, top = (picture.ClientSize.Height - image.Height * scale) / 2;
                // Position inside the drawn image as a fraction from 0 to 1. Continuing the
                // example, the mouse at (500, 300) gives 0.5 and 0.5.
                double x = (e.X - left) / (image.Width * scale), y = (e.Y - top) / (image.Height * scale);
                // Moves over the black bands, or outside the image, send nothing.
                if (x < 0 || y < 0 || x >= 1 || y >= 1) return;
                // Maps onto the full Host bounds, not the JPEG size, so the resolution percent
                // does not shift the pointer. The example yields (960, 540) for a 1920×1080
                // desktop at origin 0,0.
                Point point = new Point(hostBounds.X + (int)(x * hostBounds.Width), hostBounds.Y + (int)(y * hostBounds.Height));
                if (point != lastSent) { lastSent = point; session.SendPointer(point); }
            };
            Controls.Add(picture);
        }

        internal Image Frame { get { return picture.Image; } }

        public void ShowFrame(Image image, Rectangle bounds)
        {
            hostBounds = bounds;
            Image old = picture.Image;
            picture.Image = image;
            // The old image is disposed only after the box shows the new one.
            if (old != null) old.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the last frame shown; every earlier one was disposed by ShowFrame.
            if (disposing && picture.Image != null) { picture.Image.Dispose(); picture.Image = null; }
            base.Dispose(disposing);
        }
    }
}
