/*
 * Provides the two top-level windows. HostWindow loads config.ini, starts a LanDiscoveryResponder
 * on the configured port, and starts a HostSessionServer once a key and salt are stored. It
 * reloads the configuration after the password or settings dialog closes so the status line stays
 * current. ClientWindow validates address and port, asks LicenseManager whether a session may
 * start, then hands its status, display-mode and end callbacks to a ClientSession. Its button
 * reads Disconnect until SessionEnded runs. Both windows accept status texts from worker threads
 * and translate them on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace PrinoRel
{
    /// <summary>
    /// The Host status window: its status, this PC's LAN addresses and port, the LAN discovery
    /// answer, the session listener and PrinoRel Connect.
    /// </summary>
    internal sealed class HostWindow : GradientForm
    {
        private readonly Label statusLabel;
        private readonly Label addressLabel;
        private readonly TextBox connectCode;
        private readonly Button connectButton;
        private UserSettings settings;
        /// <summary>
        /// Replaced by every ReadConfig; ToggleConnect takes its port from here.
        /// </summary>
        private AppConfig config;
        /// <summary>
        /// Stays null when the discovery port could not be bound; the window then runs without it.
        /// </summary>
        private LanDiscoveryResponder responder;
        /// <summary>
        /// Created at most once, by the first ReadConfig that finds both a key and a salt, and
        /// disposed when the window closes.
        /// </summary>
        private HostSessionServer server;
        /// <summary>
        /// True only while a PrinoRel Connect code is shown; the next click on the button turns
        /// Connect off.
        /// </summary>
        private bool connectActive;

        public HostWindow(AppConfig loaded, UserSettings current)
        {
            config = loaded; settings = current;
            Text = AppInfo.WindowTitle("Host"); Icon = AppIcon.Load("Host"); Size = new Size(640, 420); StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; Font = new Font("Segoe UI", 10F); BackColor = UiTheme.Canvas;
            Label header = new Label { Text = L10n.T("PrinoRel-Host", "PrinoRel Host"), Font = new Font("Segoe UI Semibold", 17F), AutoSize = true, Location = new Point(24, 20) }; Controls.Add(header);
            statusLabel = new Label { Font = new Font("Segoe UI Semibold", 11F), Location = new Point(26, 66), Size = new Size(580, 48) }; Controls.Add(statusLabel);
            addressLabel = new HintLabel { Location = new Point(26, 116), Size = new Size(580, 40) }; Controls.Add(addressLabel);
            Button password = new Button { Text = L10n.T("Kennwort ändern", "Change password"), Size = new Size(180, 38), Location = new Point(26, 170) };
            // After the editor closes, the configuration is read again. A newly stored password
            // then starts the listener or lifts the locked status.
            password.Click += delegate { HostPasswordManager.LaunchEditor(this); ReadConfig(); };
            UiTheme.PrimaryButton(password); Controls.Add(password);
            Button settingsButton = new Button { Text = L10n.T("Einstellungen", "Settings"), Size = new Size(180, 38), Location = new Point(216, 170) };
            // Re-reads the configuration as well, so the address line and status reflect any
            // change.
            settingsButton.Click += delegate { ShowSettings(); ReadConfig(); };
            UiTheme.SecondaryButton(settingsButton); Controls.Add(settingsButton);
            connectButton = new Button { Text = L10n.T("PrinoRel Connect", "PrinoRel Connect"), Size = new Size(180, 38), Location = new Point(406, 170) };
            connectButton.Click += delegate { ToggleConnect(); };
            UiTheme.SecondaryButton(connectButton); Controls.Add(connectButton);
            connectCode = new TextBox { ReadOnly = true, Multiline = true, Location = new Point(26, 226), Size = new Size(560, 110) }; Controls.Add(connectCode);
            UiTheme.ApplyToTree(this);
            // A SocketException from the responder, for example a port already in use, only leaves
            // responder null. Other exceptions are not caught here.
            try { responder = new LanDiscoveryResponder(config.Port); responder.Start(); }
            catch (SocketException) { responder = null; }
            ReadConfig();
            // Closing the window disposes the server, which ends a running session with Bye. It
            // also stops the responder and turns PrinoRel Connect off.
            FormClosed += delegate
            {
                if (server != null) server.Dispose();
                if (responder != null) responder.Dispose();
                NetworkTools.DisablePrinoRelConnect();
            };
        }

        internal HostSessionServer Server { get { return server; } }
        internal string StatusText { get { return statusLabel.Text; } }

        /// <summary>
        /// Reads config.ini again; the listener starts once there is a password.
        /// </summary>
        private void ReadConfig()
        {
            config = AppConfig.Load();
            List<string> addresses = NetworkTools.FindLanAddresses();
            // Shows the addresses and the port from the freshly loaded configuration, or a dash
            // when no LAN address was found.
            addressLabel.Text = L10n.T("LAN-Adressen: ", "LAN addresses: ") + (addresses.Count == 0 ? "–" : string.Join(", ", addresses.ToArray())) + L10n.T("   Port ", "   port ") + config.Port;
            // Without a stored key or salt, no listener starts and only the status changes.
            if (config.AuthKey.Length == 0 || config.Salt.Length == 0) { SetStatus("Keine gültige Host-Konfiguration gefunden"); return; }
            // The server is created once; later calls keep the existing listener and only update
            // the status text.
            if (server == null)
            {
                // A bind failure leaves server null, so the next ReadConfig tries again.
                try { server = new HostSessionServer(this, config.Port, SetStatus); }
                catch (SocketException ex) { SetStatus("Fehler: " + ex.Message); return; }
            }
            // The status depends on the lock flag only. Sessions themselves are refused by
            // HostSession.Authenticate, which reads config.ini anew.
            SetStatus(config.HostLocked ? "Neue Sitzungen gesperrt – bitte Host-Kennwort ändern" : "bereit – wartet auf eine Verbindung");
        }

        private void SetStatus(string text)
        {
            // A session thread may report after the window has closed; that report is dropped.
            if (InvokeRequired) { try { BeginInvoke(new Action<string>(SetStatus), text); } catch (InvalidOperationException) { } return; }
            // Compares the raw German texts HostSession reports, before L10n.Status translates
            // them. The configuration is re-read so that a lock set by the session that just ended
            // shows at once.
            if ((text == "Verbindung beendet" || text == "Verbindung getrennt") && AppConfig.Load().HostLocked) text += " – Neue Sitzungen gesperrt – bitte Host-Kennwort ändern";
            statusLabel.Text = L10n.Status(text);
        }

        /// <summary>
        /// Reopens the settings dialog for as long as it returns Retry. The change callback keeps
        /// settings current while a dialog is still open.
        /// </summary>
        private void ShowSettings()
        {
            DialogResult result;
            do
            {
                // dialog.Result replaces settings after every close, whatever button was used.
                using (var dialog = new SettingsDialog(settings, changed => settings = changed)) { result = dialog.ShowDialog(this); settings = dialog.Result; }
            } while (result == DialogResult.Retry);
        }

        private void ToggleConnect()
        {
            // A second click while Connect is active turns it off and clears the shown code.
            if (connectActive) { NetworkTools.DisablePrinoRelConnect(); connectActive = false; connectCode.Text = ""; return; }
            // The button stays disabled while the worker runs, so a second click cannot start a
            // parallel attempt.
            connectButton.Enabled = false; connectCode.Text = L10n.T("Router wird gesucht …", "Searching for the router …");
            // The port is copied on the UI thread because the worker thread must not read config
            // while ReadConfig could replace it.
            int port = config.Port;
            new Thread(delegate ()
            {
                // Returns a code on success, or null with a text in error.
                string error; string code = NetworkTools.EnablePrinoRelConnect(port, out error);
                // BeginInvoke throws InvalidOperationException when the window is gone. Connect is
                // then turned off again so it is not left active with no window to control it.
                try
                {
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        // connectActive becomes true only when a code arrived, so a failed attempt
                        // leaves the next click trying again.
                        connectButton.Enabled = true; connectActive = code != null;
                        connectCode.Text = code != null ? L10n.T("Diesen Code an den Helfer weitergeben: ", "Pass this code on to the helper: ") + code : error;
                    }));
                }
                catch (InvalidOperationException) { NetworkTools.DisablePrinoRelConnect(); }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// The Client window: address, port and password of the Host, the LAN search, Connect and
    /// Disconnect, settings and licence.
    /// </summary>
    internal sealed class ClientWindow : GradientForm
    {
        internal readonly TextBox AddressBox;
        internal readonly TextBox PortBox;
        internal readonly TextBox PasswordBox;
        internal readonly Button ConnectButton;
        private readonly Label statusLabel;
        private UserSettings settings;
        /// <summary>
        /// Non-null from Connect until SessionEnded; it also decides whether the button connects or
        /// disconnects.
        /// </summary>
        private ClientSession session;
        /// <summary>
        /// Set only while the settings dialog is open, so a display mode sent by the Host can
        /// update the dialog in place.
        /// </summary>
        private SettingsDialog openSettings;

        public ClientWindow(UserSettings current)
        {
            settings = current;
            Text = AppInfo.WindowTitle("Client"); Icon = AppIcon.Load("Client"); Size = new Size(640, 420); StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; Font = new Font("Segoe UI", 10F); BackColor = UiTheme.Canvas;
            Label header = new Label { Text = L10n.T("PrinoRel-Client", "PrinoRel Client"), Font = new Font("Segoe UI Semibold", 17F), AutoSize = true, Location = new Point(24, 20) }; Controls.Add(header);
            Label addressLabel = new Label { Text = L10n.T("Host-Adresse, IP-Adresse oder DW1-Code", "Host address, IP address or DW1 code"), AutoSize = true, Location = new Point(26, 66) }; Controls.Add(addressLabel);
            AddressBox = new TextBox { Location = new Point(26, 92), Size = new Size(420, 29) }; Controls.Add(AddressBox);
            Button search = new Button { Text = L10n.T("LAN-Suche", "LAN search"), Size = new Size(140, 32), Location = new Point(456, 90) };
            // A chosen host fills both address and port. Cancelling, or returning no host, leaves
            // both boxes unchanged.
            search.Click += delegate { using (var picker = new LanHostPickerDialog()) if (picker.ShowDialog(this) == DialogResult.OK && picker.SelectedHost != null) { AddressBox.Text = picker.SelectedHost.Address; PortBox.Text = picker.SelectedHost.Port.ToString(); } };
            UiTheme.SecondaryButton(search); Controls.Add(search);
            Label portLabel = new Label { Text = L10n.T("Port", "Port"), AutoSize = true, Location = new Point(26, 132) }; Controls.Add(portLabel);
            PortBox = new TextBox { Text = "45873", Location = new Point(26, 158), Size = new Size(120, 29) }; Controls.Add(PortBox);
            Label passwordLabel = new Label { Text = L10n.T("Kennwort", "Password"), AutoSize = true, Location = new Point(166, 132) }; Controls.Add(passwordLabel);
            PasswordBox = new TextBox { UseSystemPasswordChar = true, Location = new Point(166, 158), Size = new Size(280, 29) }; Controls.Add(PasswordBox);
            ConnectButton = new Button { Text = L10n.T("Verbinden", "Connect"), Size = new Size(140, 38), Location = new Point(456, 154) };
            ConnectButton.Click += delegate { Connect(); };
            UiTheme.ConnectionButton(ConnectButton, false); Controls.Add(ConnectButton);
            statusLabel = new Label { Font = new Font("Segoe UI Semibold", 10.5F), Location = new Point(26, 206), Size = new Size(570, 70) }; Controls.Add(statusLabel);
            Button settingsButton = new Button { Text = L10n.T("Einstellungen", "Settings"), Size = new Size(160, 38), Location = new Point(26, 300) };
            settingsButton.Click += delegate { ShowSettings(); };
            UiTheme.SecondaryButton(settingsButton); Controls.Add(settingsButton);
            Button license = new Button { Text = L10n.T("Lizenz", "Licence"), Size = new Size(160, 38), Location = new Point(196, 300) };
            license.Click += delegate { using (var dialog = new LicenseDialog()) dialog.ShowDialog(this); };
            UiTheme.SecondaryButton(license); Controls.Add(license);
            UiTheme.ApplyToTree(this);
            // Closing the window disconnects a running session, which sends Bye to the Host.
            FormClosing += delegate { if (session != null) session.Disconnect(); };
        }

        internal ClientSession Session { get { return session; } }
        internal string StatusText { get { return statusLabel.Text; } }

        private void SetStatus(string text)
        {
            // A session thread may report after the window has closed; that report is dropped.
            if (InvokeRequired) { try { BeginInvoke(new Action<string>(SetStatus), text); } catch (InvalidOperationException) { } return; }
            statusLabel.Text = L10n.Status(text);
        }

        /// <summary>
        /// Connect reads a DW1 code as address and port; the licence's trial check comes before
        /// the connection. Pressed during a session it disconnects.
        /// </summary>
        private void Connect()
        {
            // Pressed during a session it only disconnects. The button text changes back later,
            // when ClientSession calls SessionEnded.
            if (session != null) { session.Disconnect(); return; }
            int port;
            // For example, 45873 passes, while 0, 70000 or non-numeric text fail before the
            // address is even read.
            if (!int.TryParse(PortBox.Text.Trim(), out port) || port < 1 || port > 65535) { SetStatus("Fehler: " + L10n.T("ungültiger Port", "invalid port")); return; }
            // A DW1 code in the address box can replace the port through ref.
            string address = NetworkTools.ResolveAddressInput(AddressBox.Text, ref port);
            if (address.Length == 0) { SetStatus("Fehler: " + L10n.T("bitte eine Host-Adresse eingeben", "please enter a host address")); return; }
            // The resolved address and port are written back, so the boxes show where the session
            // actually connects.
            AddressBox.Text = address; PortBox.Text = port.ToString();
            bool trial; string error;
            // The licence check runs after input validation, so a wrong address never uses up the
            // check. The trial flag travels to the session, which counts the session only once the
            // Host accepts.
            if (!LicenseManager.CanStartClientSession(out trial, out error)) { SetStatus(error); return; }
            SetStatus(L10n.T("Verbindung zu ", "Connecting to ") + address + " …");
            // The session reports through these callbacks from its own thread: status, the Host's
            // display mode and its end.
            session = new ClientSession(this, settings, SetStatus, ShowHostDisplayMode, SessionEnded);
            ConnectButton.Text = L10n.T("Trennen", "Disconnect"); UiTheme.ConnectionButton(ConnectButton, true);
            // Start returns at once; connecting and authentication run on a background thread.
            session.Start(address, port, PasswordBox.Text, trial);
        }

        /// <summary>
        /// Called on the UI thread from ClientSession's final cleanup; it makes the next button
        /// press start a new session.
        /// </summary>
        private void SessionEnded()
        {
            session = null;
            ConnectButton.Text = L10n.T("Verbinden", "Connect"); UiTheme.ConnectionButton(ConnectButton, false);
        }

        /// <summary>
        /// Receives a display mode sent by the Host, for example 0 after the Host user restores the
        /// display. It updates the stored settings and an open settings dialog.
        /// </summary>
        private void ShowHostDisplayMode(int mode)
        {
            settings.HostDisplayMode = mode;
            if (openSettings != null) openSettings.SetHostDisplayModeFromHost(mode);
        }

        private void ShowSettings()
        {
            DialogResult result;
            do
            {
                // Each change is forwarded to a running session, which sends it to the Host as
                // Options.
                using (openSettings = new SettingsDialog(settings, changed => { settings = changed; if (session != null) session.UpdateSettings(changed); }))
                {
                    result = openSettings.ShowDialog(this); settings = openSettings.Result;
                }
                // Cleared once the dialog closes, so ShowHostDisplayMode never reaches a disposed
                // dialog.
                openSettings = null;
            } while (result == DialogResult.Retry);
        }
    }
}
