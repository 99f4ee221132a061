/*
 * Manages the Host's shared secret and provides a connection check for Clients. Setting a password
 * draws a fresh salt, derives a key with DeriveKey, and rewrites config.ini through WriteConfig
 * with the lock cleared. Locking rewrites the same file with the stored salt and key and the lock
 * set. WriteConfig rebuilds the whole file from a freshly loaded AppConfig, so role, port and
 * exchange folder survive either change. The connection assistant reads an address, runs
 * TestConnection on a worker thread and posts the resulting sentence back to its label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PrinoRel
{
    /// <summary>
    /// Sets the Host password and the host lock. Both rewrite config.ini in the PrinoRel-Config
    /// folder in the form AppConfig.Load reads.
    /// </summary>
    internal static class HostPasswordManager
    {
        /// <summary>
        /// Shows a modal dialog with two masked fields. The password is stored inside the Save
        /// handler while the dialog is still open. Closing with Cancel or Escape writes nothing,
        /// and the confirmation box appears only after a successful store.
        /// </summary>
        public static void LaunchEditor(IWin32Window owner)
        {
            using (var dialog = new Form())
            {
                dialog.Text = L10n.T("PrinoRel – Host-Kennwort ändern", "PrinoRel – Change host password");
                dialog.Icon = AppIcon.Load("Host");
                dialog.Size = new Size(520, 330); dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.MaximizeBox = false; dialog.MinimizeBox = false;
                dialog.Font = new Font("Segoe UI", 10); dialog.BackColor = UiTheme.Canvas;
                var heading = new Label { Text = L10n.T("Neues Host-Kennwort", "New host password"), Font = new Font("Segoe UI Semibold", 16), ForeColor = UiTheme.Navy, AutoSize = true, Location = new Point(28, 22) };
                dialog.Controls.Add(heading);
                var passwordLabel = new Label { Text = L10n.T("Kennwort", "Password"), AutoSize = true, Location = new Point(30, 72) }; dialog.Controls.Add(passwordLabel);
                var password = new TextBox { UseSystemPasswordChar = true, Location = new Point(30, 96), Size = new Size(440, 29) }; dialog.Controls.Add(password);
                var repeatLabel = new Label { Text = L10n.T("Kennwort wiederholen", "Repeat password"), AutoSize = true, Location = new Point(30, 136) }; dialog.Controls.Add(repeatLabel);
                var repeat = new TextBox { UseSystemPasswordChar = true, Location = new Point(30, 160), Size = new Size(440, 29) }; dialog.Controls.Add(repeat);
                var cancel = new Button { Text = L10n.T("Abbrechen", "Cancel"), Size = new Size(115, 36), Location = new Point(232, 220), DialogResult = DialogResult.Cancel };
                UiTheme.SecondaryButton(cancel); dialog.Controls.Add(cancel);
                var save = new Button { Text = L10n.T("Speichern", "Save"), Size = new Size(115, 36), Location = new Point(355, 220) };
                // Save has no DialogResult of its own, so a failed check leaves the dialog open
                // with a warning and the user can correct the entries. Only a stored password sets
                // OK and closes the dialog.
                save.Click += delegate
                {
                    string error;
                    if (!TrySetPassword(password.Text, repeat.Text, out error)) { MessageBox.Show(dialog, error, "PrinoRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    dialog.DialogResult = DialogResult.OK; dialog.Close();
                };
                UiTheme.PrimaryButton(save); dialog.Controls.Add(save);
                // Makes Escape act like the Cancel button, which returns DialogResult.Cancel
                // without touching config.ini.
                dialog.CancelButton = cancel;
                UiTheme.ApplyToTree(dialog);
                // Runs after the dialog has been hidden and is shown over the owner window.
                if (dialog.ShowDialog(owner) == DialogResult.OK)
                    MessageBox.Show(owner, L10n.T("Das neue Host-Kennwort wurde gespeichert.", "The new host password was saved."), "PrinoRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Refuses an empty password or two entries that differ, writing nothing. Otherwise stores
        /// a new salt and the PBKDF2 key of the password, and clears the host lock.
        /// </summary>
        public static bool TrySetPassword(string password, string repetition, out string error)
        {
            error = null;
            // The empty check comes first, so two empty fields report "enter a password" rather
            // than a mismatch. The comparison that follows is ordinal and case sensitive.
            if (string.IsNullOrEmpty(password)) { error = L10n.T("Bitte ein Kennwort eingeben.", "Please enter a password."); return false; }
            if (password != repetition) { error = L10n.T("Die beiden Eingaben stimmen nicht überein.", "The two entries do not match."); return false; }
            // Sixteen bytes come from a cryptographic random generator. Because every change gets
            // a new salt, setting the same password twice still stores a different key.
            byte[] salt = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            // The iteration count is stored next to the salt. HostSession sends both in its Hello
            // message so the Client can derive the same key from what its user typed.
            const int iterations = 180000;
            // Passing false clears the host lock, so setting a password always lifts a lock set by
            // LockHost.
            WriteConfig(AppConfig.Load(), salt, iterations, DeriveKey(password, salt, iterations), false);
            return true;
        }

        /// <summary>
        /// Returns 32 bytes of PBKDF2 output. The Host stores this key, and ClientSession derives
        /// one from the typed password with the salt and iteration count from Hello. Both sides
        /// must use identical inputs for the HMAC answers to match. For example, the same password
        /// with a different salt gives an unrelated key, and the Host answers RefusedPassword.
        /// </summary>
        public static byte[] DeriveKey(string password, byte[] salt, int iterations)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, iterations)) return kdf.GetBytes(32);
        }

        /// <summary>
        /// Blocks further sessions until a new password is set.
        /// </summary>
        public static void LockHost()
        {
            // Reloads config.ini so the lock keeps the current salt, iterations and key. The
            // password itself does not change, but Authenticate refuses every connection while
            // HostLocked is set.
            AppConfig config = AppConfig.Load();
            WriteConfig(config, config.Salt, config.Iterations, config.AuthKey, true);
        }

        /// <summary>
        /// Rebuilds config.ini in full from current plus the secret fields passed in. A setting
        /// that is neither listed here nor added by AppendPermanentConnectSettings is not written
        /// back.
        /// </summary>
        private static void WriteConfig(AppConfig current, byte[] salt, int iterations, byte[] key, bool locked)
        {
            // A fixed per-machine folder under the common application-data path, the same folder
            // LicenseManager uses.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrinoRel-Config");
            // The key is wrapped with DPAPI in CurrentUser scope, so only the same Windows account
            // can unwrap it. An empty key is written as an empty value instead of being protected.
            var lines = new List<string> {
                "Role=" + current.Role,
                "Port=" + current.Port,
                "Salt=" + Convert.ToBase64String(salt),
                "Iterations=" + iterations,
                "AuthKeyProtected=" + (key.Length == 0 ? "" : Convert.ToBase64String(ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser))),
                "HostLocked=" + (locked ? "1" : "0"),
                "ExchangeDirectory=" + current.ExchangeDirectory };
            AppConfig.AppendPermanentConnectSettings(lines);
            // Creates the folder on first use and does nothing if it already exists.
            Directory.CreateDirectory(dir);
            // Overwrites the previous file completely, in UTF-8 with a byte-order mark.
            File.WriteAllLines(Path.Combine(dir, "config.ini"), lines.ToArray(), new UTF8Encoding(true));
        }
    }

    /// <summary>
    /// Help for "cannot connect": this PC's addresses, a connection test to an address and port,
    /// and the LAN search.
    /// </summary>
    internal sealed class ConnectionAssistantDialog : GradientForm
    {
        private readonly TextBox addressBox;
        private readonly Label result;
        /// <summary>
        /// Not readonly because the LAN search can replace it with the port of a found host. Each
        /// test uses the value current at the moment of the click.
        /// </summary>
        private int port;

        public ConnectionAssistantDialog(string address, int port)
        {
            this.port = port;
            Text = L10n.T("PrinoRel – Verbindungsassistent", "PrinoRel – Connection assistant"); Icon = AppIcon.Load("Client"); Size = new Size(620, 470); StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10F); BackColor = UiTheme.Canvas;
            Label header = new Label { Text = L10n.T("Verbindung prüfen", "Check connection"), Font = new Font("Segoe UI Semibold", 17F), AutoSize = true, Location = new Point(24, 22) }; Controls.Add(header);
            // These addresses of this PC are only displayed; the test does not use them.
            List<string> addresses = NetworkTools.FindLanAddresses();
            string own = addresses.Count == 0 ? L10n.T("keine LAN-Adresse gefunden", "no LAN address found") : string.Join(", ", addresses.ToArray());
            Label local = new HintLabel { Text = L10n.T("Dieser PC: ", "This PC: ") + own + L10n.T(" – Port ", " – port ") + port + L10n.T(". Ein Host muss laufen und der Port in der Firewall freigegeben sein.", ". A host must be running and the port allowed in the firewall."), Location = new Point(26, 66), Size = new Size(550, 48) }; Controls.Add(local);
            Label addressLabel = new Label { Text = L10n.T("Host-Adresse, IP-Adresse oder DW1-Code", "Host address, IP address or DW1 code"), AutoSize = true, Location = new Point(26, 124) }; Controls.Add(addressLabel);
            // A null address shows as an empty box.
            addressBox = new TextBox { Text = address ?? "", Location = new Point(26, 150), Size = new Size(550, 29) }; Controls.Add(addressBox);
            result = new Label { Location = new Point(27, 196), Size = new Size(550, 90) }; Controls.Add(result);
            Button test = new Button { Text = L10n.T("Verbindung testen", "Test connection"), Size = new Size(170, 38), Location = new Point(26, 300) };
            test.Click += delegate
            {
                // The text is read here on the UI thread, because the worker thread below must not
                // touch the TextBox.
                string input = addressBox.Text; result.Text = L10n.T("Test läuft …", "Testing …");
                // The test can block for up to three seconds, so it runs on a background thread.
                // Its answer is posted back with BeginInvoke and is dropped if the form has
                // already been disposed.
                new Thread(delegate () { string text = TestConnection(input, this.port); if (!IsDisposed) BeginInvoke(new MethodInvoker(delegate { result.Text = text; })); }) { IsBackground = true }.Start();
            };
            UiTheme.PrimaryButton(test); Controls.Add(test);
            Button search = new Button { Text = L10n.T("Im LAN suchen …", "Search LAN …"), Size = new Size(170, 38), Location = new Point(206, 300) };
            // A chosen host replaces both the address text and the stored port. Cancelling the
            // picker, or returning no host, changes neither.
            search.Click += delegate { using (var picker = new LanHostPickerDialog()) if (picker.ShowDialog(this) == DialogResult.OK && picker.SelectedHost != null) { addressBox.Text = picker.SelectedHost.Address; this.port = picker.SelectedHost.Port; } };
            UiTheme.SecondaryButton(search); Controls.Add(search);
            Button close = new Button { Text = L10n.T("Schließen", "Close"), Size = new Size(110, 38), Location = new Point(466, 370), DialogResult = DialogResult.Cancel }; UiTheme.SecondaryButton(close); Controls.Add(close);
            CancelButton = close;
            UiTheme.ApplyToTree(this);
        }

        /// <summary>
        /// Tries a TCP connection with a three-second timeout and says whether it was answered or
        /// why not. A DW1 code gives both address and port.
        /// </summary>
        public static string TestConnection(string input, int port)
        {
            // For a DW1 code, ResolveAddressInput can replace port through ref. A null input is
            // treated as empty, and an empty result means there is nothing to test.
            string address = NetworkTools.ResolveAddressInput(input ?? "", ref port);
            if (address.Length == 0) return L10n.T("Bitte eine Adresse eingeben.", "Please enter an address.");
            string target = address + L10n.T(" Port ", " port ") + port;
            try
            {
                using (var client = new TcpClient())
                {
                    // Waiting on the handle for 3000 ms bounds the attempt. On timeout the using
                    // block disposes the client and abandons the pending connect.
                    IAsyncResult pending = client.BeginConnect(address, port, null, null);
                    if (!pending.AsyncWaitHandle.WaitOne(3000)) return target + L10n.T(": keine Antwort (Zeitüberschreitung). Firewall, Router oder Adresse prüfen.", ": no answer (timed out). Check the firewall, router or address.");
                    // EndConnect rethrows a failed attempt as the SocketException handled below.
                    // Success only means a TCP connection on that port was accepted; no PrinoRel
                    // message is exchanged.
                    client.EndConnect(pending);
                    return target + L10n.T(": Verbindung erfolgreich – der PrinoRel-Host ist erreichbar.", ": connection successful – the PrinoRel host is reachable.");
                }
            }
            catch (SocketException ex)
            {
                // ConnectionRefused and the three name-lookup errors get their own sentences. Any
                // other socket error is reported with its system message.
                if (ex.SocketErrorCode == SocketError.ConnectionRefused) return target + L10n.T(": Verbindung abgelehnt. Läuft der Host auf diesem Port?", ": connection refused. Is the host running on this port?");
                if (ex.SocketErrorCode == SocketError.HostNotFound || ex.SocketErrorCode == SocketError.NoData || ex.SocketErrorCode == SocketError.TryAgain) return target + L10n.T(": unbekannter Name.", ": unknown name.");
                return target + ": " + ex.Message;
            }
        }
    }
}
