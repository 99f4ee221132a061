using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PrinoRel.Tests
{
    /// <summary>
    /// Host and Client windows in one process on 127.0.0.1, joined as the program joins them.
    /// </summary>
    public class SessionTests : IDisposable
    {
        private readonly int port;
        private HostWindow host;
        private ClientWindow client;

        public SessionTests()
        {
            // Every test starts from a reset config folder.
            Fresh.Reset();
            // The system picks a free port; the probe releases it so the host can listen there.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Fresh.WriteConfig("Role=Host", "Port=" + port);
            string error;
            // Sets the key the client has to prove with "Richtig-1".
            Assert.True(HostPasswordManager.TrySetPassword("Richtig-1", "Richtig-1", out error));
        }

        private void Start(UserSettings clientSettings)
        {
            // Both windows are created on the UI thread, in this one process.
            Ui.Run(() =>
            {
                host = new HostWindow(AppConfig.Load(), UserSettings.Defaults()); host.Show();
                client = new ClientWindow(clientSettings); client.Show();
            });
        }

        /// <summary>
        /// Display mode 0: black and blue also hide the system cursors, which starts the test
        /// runner as the cursor guard.
        /// </summary>
        private static UserSettings NoPrivacyScreen() { UserSettings settings = UserSettings.Defaults(); settings.HostDisplayMode = 0; return settings; }

        private void Connect(string address, string password)
        {
            // The fields are filled and the click made in one UI call, so the connect reads all
            // three values.
            Ui.Run(() => { client.AddressBox.Text = address; client.PortBox.Text = port.ToString(); client.PasswordBox.Text = password; client.ConnectButton.PerformClick(); });
        }

        /// <summary>
        /// Only visible forms count, so a form that is hidden but not yet disposed counts as
        /// closed.
        /// </summary>
        private T OpenForm<T>() where T : Form { return Ui.Run(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)); }

        /// <summary>
        /// Ends a running session from the Client before both windows close.
        /// </summary>
        public void Dispose()
        {
            // While a session runs, the Connect button ends it.
            if (client != null && Ui.Run(() => client.Session != null)) Ui.Run(() => client.ConnectButton.PerformClick());
            // Both session forms must be gone before the main windows close.
            Ui.WaitUntil(() => OpenForm<ClientViewerForm>() == null && OpenForm<HostSessionControlForm>() == null, 10000);
            Ui.Run(() => { if (client != null) client.Close(); if (host != null) host.Close(); });
        }

        [Fact]
        public void ConnectByConnectCodeShowsTheHostDesktopAndMovesTheRing()
        {
            UserSettings settings = NoPrivacyScreen();
            settings.CursorHighlightMode = 1;
            Start(settings);
            Connect(PrinoRelConnectCode.Create(IPAddress.Loopback, port), "Richtig-1");
            Assert.True(Ui.WaitUntil(() => client.Session != null && client.Session.Viewer != null && client.Session.Viewer.Frame != null));
            // The port comes out of the connect code and into the port box.
            Assert.Equal(port.ToString(), client.PortBox.Text);
            Assert.True(Ui.WaitUntil(() => host.StatusText == "Client verbunden"));
            Assert.NotNull(OpenForm<HostSessionControlForm>());

            // Host and Client share one screen here: the viewer moves away from the point, or its
            // own pointer moves would be sent back.
            Ui.Run(() => client.Session.Viewer.Bounds = new Rectangle(700, 450, 400, 300));
            client.Session.SendPointer(new Point(300, 200));
            Assert.True(Ui.WaitUntil(() => Cursor.Position == new Point(300, 200)));
            // The ring's top-left sits 43 px up and left of the pointer: 300 − 43 = 257, 200 − 43
            // = 157.
            Assert.True(Ui.WaitUntil(() => { CursorHighlightForm ring = OpenForm<CursorHighlightForm>(); return ring != null && ring.Location == new Point(257, 157); }));

            Ui.Run(() => client.ConnectButton.PerformClick());
            Assert.True(Ui.WaitUntil(() => host.StatusText == "Verbindung beendet" && client.StatusText == "Verbindung beendet"));
            Assert.Null(OpenForm<HostSessionControlForm>());
        }

        [Fact]
        public void WrongPasswordAndLockedHostAreRefused()
        {
            Start(NoPrivacyScreen());
            Connect("127.0.0.1", "Falsch-1");
            Assert.True(Ui.WaitUntil(() => client.StatusText.Contains("Kennwort ist falsch") && client.Session == null));

            Connect("127.0.0.1", "Richtig-1");
            Assert.True(Ui.WaitUntil(() => host.Server.Current != null && OpenForm<HostSessionControlForm>() != null));
            // Ending with a lock must end the client's session and save HostLocked in the config.
            Ui.Run(() => host.Server.Current.Apply(HostSafetyChoice.EndSessionAndLock));
            Assert.True(Ui.WaitUntil(() => client.StatusText == "Verbindung beendet" && client.Session == null));
            Assert.True(AppConfig.Load().HostLocked);
            Assert.Contains("gesperrt", Ui.Run(() => host.StatusText));

            Connect("127.0.0.1", "Richtig-1");
            // While the host is locked, even the right password is refused.
            Assert.True(Ui.WaitUntil(() => client.StatusText.Contains("gesperrt") && client.Session == null));
        }

        [Fact]
        public void RestoreDisplayDropsThePrivacyScreen()
        {
            UserSettings settings = UserSettings.Defaults();
            // Mode 3 shows the privacy screen while the session runs.
            settings.HostDisplayMode = 3;
            Start(settings);
            Connect("127.0.0.1", "Richtig-1");
            Assert.True(Ui.WaitUntil(() => OpenForm<PrivacyOverlayForm>() != null));
            Ui.Run(() => host.Server.Current.Apply(HostSafetyChoice.RestoreDisplay));
            Assert.True(Ui.WaitUntil(() => OpenForm<PrivacyOverlayForm>() == null));
            // The overlay must stay gone and the session must keep running.
            Thread.Sleep(500);
            Assert.Null(OpenForm<PrivacyOverlayForm>());
            Assert.NotNull(host.Server.Current);
        }

        [Fact]
        public void TrialLimitRefusesTheSessionPastIt()
        {
            // The trial count is already at the limit before the connect.
            File.WriteAllText(Path.Combine(Fresh.ConfigFolder, "trial.ini"), "Sessions=" + AppInfo.TrialSessionLimit);
            Start(NoPrivacyScreen());
            Connect("127.0.0.1", "Richtig-1");
            // The status is read right after the click, so the refusal comes before any
            // connection; after half a second the host still has no session.
            Assert.Contains("Testverbindungen sind verbraucht", Ui.Run(() => client.StatusText));
            Thread.Sleep(500);
            Assert.Null(host.Server.Current);
        }

        [Fact]
        public void DroppedFolderArrivesOnTheClientDesktopAndACancelledOneLeavesNothing()
        {
            string source = Path.Combine(Path.GetTempPath(), "prinorel-drop-" + Guid.NewGuid().ToString("N"), "Bericht");
            Directory.CreateDirectory(Path.Combine(source, "Anhang"));
            File.WriteAllText(Path.Combine(source, "notiz.txt"), "Hallo Client");
            // Seed 7 gives the same 300 KiB every run.
            byte[] large = new byte[300 * 1024]; new Random(7).NextBytes(large);
            File.WriteAllBytes(Path.Combine(source, "Anhang", "bild.bin"), large);
            Start(NoPrivacyScreen());
            Connect("127.0.0.1", "Richtig-1");
            Assert.True(Ui.WaitUntil(() => OpenForm<ClientDropTargetForm>() != null && client.Session != null));
            ClientDropTargetForm target = OpenForm<ClientDropTargetForm>();

            Ui.Run(() => DragAndDrop.Drop(target, source));
            Assert.True(Ui.WaitUntil(() => client.StatusText.Contains("abgeschlossen – auf dem Client-Desktop gespeichert")));
            Assert.Equal("Hallo Client", File.ReadAllText(Path.Combine(Fresh.Desktop, "Bericht", "notiz.txt")));
            Assert.Equal(large, File.ReadAllBytes(Path.Combine(Fresh.Desktop, "Bericht", "Anhang", "bild.bin")));
            Assert.True(Ui.WaitUntil(() => host.StatusText.Contains("abgeschlossen")));

            Directory.Delete(Path.Combine(Fresh.Desktop, "Bericht"), true);
            // Large enough that the transfer is still running when the cancel comes.
            string big = Path.Combine(Path.GetDirectoryName(source), "Gross");
            Directory.CreateDirectory(big);
            File.WriteAllBytes(Path.Combine(big, "gross.bin"), new byte[40 * 1024 * 1024]);
            // The private field is found by its name; it is null while no transfer runs, so
            // renaming it breaks this test.
            FieldInfo pending = typeof(ClientDropTargetForm).GetField("transferCancellation", BindingFlags.Instance | BindingFlags.NonPublic);
            // The first transfer has to be over before the next drop.
            Assert.True(Ui.WaitUntil(() => pending.GetValue(target) == null));
            Ui.Run(() =>
            {
                // Drop and cancel in one UI call, so the cancel arrives before the 40 MiB transfer
                // can end.
                DragAndDrop.Drop(target, big);
                ((TransferCancellation)pending.GetValue(target)).Cancel();
            });
            Assert.True(Ui.WaitUntil(() => client.StatusText.Contains("wurde abgebrochen")));
            // A cancelled transfer leaves nothing on the desktop and no PrinoRel-Empfang-* receive
            // folder in temp.
            Assert.Empty(Directory.GetFileSystemEntries(Fresh.Desktop));
            Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "PrinoRel-Empfang-*"));

            // The cancel question stays open while its transfer ends and a newer one is dropped:
            // its Yes leaves the newer one running. The pointer leaves the viewer first: Host and Client
            // share one screen here, and its moves would be sent back.
            Ui.Run(() => Cursor.Position = new Point(1270, 10));
            // The cancel button is the form's only button.
            Button cancel = Ui.Run(() => target.Controls.OfType<Button>().Single());
            bool answered = false;
            // Post, not Run: the click opens a modal question that blocks the call, and answered
            // only turns true once it is answered.
            Ui.Post(() => { DragAndDrop.Drop(target, big); cancel.PerformClick(); answered = true; });
            Assert.True(Ui.WaitUntil(() => client.StatusText.Contains("abgeschlossen – auf dem Client-Desktop gespeichert") && pending.GetValue(target) == null));
            // The newer transfer starts while the older one's question is still open.
            TransferCancellation newer = Ui.Run(() => { DragAndDrop.Drop(target, source); return (TransferCancellation)pending.GetValue(target); });
            // Confirms the question, with Yes, about the transfer that has since ended.
            Ui.ConfirmMessage("abbrechen");
            Assert.True(Ui.WaitUntil(() => answered));
            // The Yes applies only to the transfer it was asked for, never to the newer one.
            Assert.False(newer.IsCancellationRequested);
            Assert.True(Ui.WaitUntil(() => pending.GetValue(target) == null));
        }

        [Fact]
        public void PreviewReachesTheHostOnlyWhileItIsOn()
        {
            Start(NoPrivacyScreen());
            Connect("127.0.0.1", "Richtig-1");
            Assert.True(Ui.WaitUntil(() => client.Session != null && client.Session.Viewer != null && client.Session.Viewer.Frame != null));
            // With the preview off, no preview form may appear within 2.5 seconds of the first
            // frame.
            Thread.Sleep(2500);
            Assert.Null(OpenForm<ClientPreviewForm>());

            UserSettings on = NoPrivacyScreen(); on.ShowClientPreviewOnHost = true;
            // The setting changes inside the running session; the preview must follow.
            client.Session.UpdateSettings(on);
            Assert.True(Ui.WaitUntil(() => OpenForm<ClientPreviewForm>() != null));
        }

        [Fact]
        public void ClipboardTextCrossesToTheHostAndBack()
        {
            Start(NoPrivacyScreen());
            AppConfig config = AppConfig.Load();
            using (var peer = new TcpClient("127.0.0.1", port))
            {
                // A raw connection acts as the client: the hello holds a length-prefixed salt, the
                // iteration count and a 32-byte challenge, and the answer is the HMAC of the
                // challenge under the derived key.
                var channel = new SessionChannel(peer);
                byte type; byte[] payload;
                Assert.True(channel.Receive(out type, out payload));
                BinaryReader hello = SessionChannel.Reader(payload);
                byte[] salt = hello.ReadBytes(hello.ReadInt32()); int iterations = hello.ReadInt32(); byte[] challenge = hello.ReadBytes(32);
                channel.Send(SessionChannel.Authenticate, SessionChannel.Hmac(HostPasswordManager.DeriveKey("Richtig-1", salt, iterations), challenge));
                Assert.True(channel.Receive(out type, out payload));
                Assert.Equal(SessionChannel.Accepted, type);

                var packet = new ClipboardPacket { Kind = 1, Text = "vom Client" };
                channel.Send(SessionChannel.Clipboard, w => SessionChannel.WriteClipboard(w, packet));
                Assert.True(Ui.WaitUntil(() => Clipboard.GetText() == "vom Client"));

                Ui.Run(() => Clipboard.SetText("vom Host"));
                channel.Send(SessionChannel.ClipboardRequest, new byte[0]);
                ClipboardPacket answer = null;
                // Other message types are skipped until a clipboard answer comes; if the channel
                // closes first, answer stays null and the next line throws.
                while (answer == null && channel.Receive(out type, out payload))
                    if (type == SessionChannel.Clipboard) answer = SessionChannel.ReadClipboard(SessionChannel.Reader(payload));
                Assert.Equal(1, answer.Kind);
                Assert.Equal("vom Host", answer.Text);
                channel.Send(SessionChannel.Bye, new byte[0]);
                // Bye ends the session on the host.
                Assert.True(Ui.WaitUntil(() => host.Server.Current == null));
            }
        }
    }
}
