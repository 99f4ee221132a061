/*
 * Provides three pieces of desktop UI support: a dialog that edits seven keyboard gestures held in
 * a UserSettings object, a dialog that shows, installs or removes a licence through
 * LicenseManager, and a static helper that writes a diagnostics zip to the desktop. The shortcut
 * dialog writes into the caller's settings object only after Save passes a duplicate check, and
 * reports the outcome through DialogResult. The licence dialog re-reads the installed state after
 * each install or removal so its buttons and fields match it. The diagnostics helper collects
 * environment, configuration and network adapter details plus the output of three netsh firewall
 * queries, each stored as its own text entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PrinoRel
{
    /// <summary>
    /// Modal editor for seven shortcut gestures; the caller reads DialogResult to learn whether the
    /// settings object was changed.
    /// </summary>
    internal sealed class ShortcutDialog : Form
    {
        /// <summary>
        /// The caller's object itself, not a copy; SaveClick assigns into it, so Cancel or closing
        /// the window leaves it untouched.
        /// </summary>
        private readonly UserSettings settings;
        private readonly ShortcutInputBox[] inputs;
        /// <summary>
        /// Display names by index; the order must match the gesture arrays in the constructor,
        /// LoadValues and the index assignments in SaveClick, because SaveClick also uses these
        /// names to report a duplicate pair.
        /// </summary>
        private readonly string[] names = new string[] { L10n.T("Vollbild","Full screen"), L10n.T("Zwischen Fern- und Client-PC wechseln","Switch between remote and client PC"), L10n.T("Alle Monitore","All monitors"), "Monitor 1", "Monitor 2", "Monitor 3", "Monitor 4" };

        public ShortcutDialog(UserSettings workingSettings)
        {
            settings = workingSettings;
            Text = L10n.T("Einstellungen – Shortcuts", "Settings – Shortcuts");
            Icon = AppIcon.Load("Client");
            Size = new Size(650, 470); MinimumSize = new Size(610, 440); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Segoe UI", 10); BackColor = UiTheme.Canvas;
            var heading = new Label { Text = L10n.T("Eigene Tastenkürzel", "Custom keyboard shortcuts"), Font = new Font("Segoe UI Semibold", 18), ForeColor = UiTheme.Navy, AutoSize = true, Location = new Point(28, 22) };
            Controls.Add(heading);
            var hint = new Label { Text = L10n.T("Feld anklicken und gewünschte Tastenkombination drücken. Entf löscht eine Belegung.", "Click a field and press the desired key combination. Delete clears an assignment."), ForeColor = UiTheme.MutedText, AutoSize = true, Location = new Point(31, 62) };
            Controls.Add(hint);
            // Fixes the index mapping used throughout: 0 full screen, 1 remote/client toggle, 2
            // all monitors, 3 to 6 monitors 1 to 4.
            var source = new[] { settings.FullScreen, settings.ToggleLocalRemote, settings.MonitorAll, settings.Monitor1, settings.Monitor2, settings.Monitor3, settings.Monitor4 };
            inputs = new ShortcutInputBox[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                // Rows are 39 pixels apart, so the last row (i = 6) has its label at y = 345 and
                // its box at y = 340, ending at 367, just above the buttons at y = 379.
                var label = new Label { Text = names[i], AutoSize = true, ForeColor = UiTheme.Navy, Location = new Point(32, 111 + i * 39) };
                Controls.Add(label);
                inputs[i] = new ShortcutInputBox(source[i]) { Location = new Point(330, 106 + i * 39), Size = new Size(270, 27) };
                Controls.Add(inputs[i]);
            }
            var reset = new Button { Text = L10n.T("Zurücksetzen","Reset"), Size = new Size(130, 36), Location = new Point(32, 379) };
            // Only refills the input boxes from the defaults; nothing reaches settings until Save,
            // so Reset followed by Cancel keeps the old values.
            reset.Click += delegate { LoadValues(UserSettings.Defaults()); };
            UiTheme.SecondaryButton(reset); Controls.Add(reset);
            var cancel = new Button { Text = L10n.T("Abbrechen","Cancel"), Size = new Size(115, 36), Location = new Point(366, 379) };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            UiTheme.SecondaryButton(cancel); Controls.Add(cancel);
            var save = new Button { Text = L10n.T("Speichern","Save"), Size = new Size(115, 36), Location = new Point(489, 379) };
            save.Click += SaveClick;
            UiTheme.PrimaryButton(save); Controls.Add(save);
            UiTheme.ApplyToTree(this);
        }

        /// <summary>
        /// Pushes seven gestures into the boxes in the same fixed index order as the constructor;
        /// used by Reset.
        /// </summary>
        private void LoadValues(UserSettings source)
        {
            var values = new[] { source.FullScreen, source.ToggleLocalRemote, source.MonitorAll, source.Monitor1, source.Monitor2, source.Monitor3, source.Monitor4 };
            for (int i = 0; i < inputs.Length; i++) inputs[i].SetGesture(values[i]);
        }

        /// <summary>
        /// Compares every pair of boxes (21 pairs for seven boxes) by serialized gesture and stops
        /// at the first match without saving anything. For example, Monitor 1 and Monitor 3 holding
        /// the same combination is found at i = 3, j = 5 and reported as "Monitor 1 and Monitor 3".
        /// </summary>
        private void SaveClick(object sender, EventArgs e)
        {
            for (int i = 0; i < inputs.Length; i++)
                for (int j = i + 1; j < inputs.Length; j++)
                    if (inputs[i].Gesture.Key != Keys.None && inputs[i].Gesture.Serialize() == inputs[j].Gesture.Serialize())
                    {
                        MessageBox.Show(L10n.T("Die Tastenkombination ist doppelt vergeben:\r\n\r\n","This keyboard shortcut is assigned twice:\r\n\r\n") + names[i] + L10n.T(" und "," and ") + names[j], "Shortcuts", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
            // Stores the Clone() result rather than the box's own Gesture object, so later edits
            // in the box do not act on the saved value.
            settings.FullScreen = inputs[0].Gesture.Clone();
            settings.ToggleLocalRemote = inputs[1].Gesture.Clone();
            settings.MonitorAll = inputs[2].Gesture.Clone();
            settings.Monitor1 = inputs[3].Gesture.Clone();
            settings.Monitor2 = inputs[4].Gesture.Clone();
            settings.Monitor3 = inputs[5].Gesture.Clone();
            settings.Monitor4 = inputs[6].Gesture.Clone();
            DialogResult = DialogResult.OK; Close();
        }
    }

    /// <summary>
    /// Shows whether a licence is installed and lets the user activate one from name, email and
    /// code, or remove the stored one.
    /// </summary>
    internal sealed class LicenseDialog : Form
    {
        private readonly TextBox nameBox;
        private readonly TextBox emailBox;
        private readonly TextBox codeBox;
        private readonly Label stateLabel;
        private readonly Button buyButton;
        private readonly Button removeButton;
        private readonly Button activateButton;

        public LicenseDialog()
        {
            Text = L10n.T("PrinoRel – Lizenz","PrinoRel – Licence");
            Icon = AppIcon.Load("Client");
            Size = new Size(720, 610); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Segoe UI", 10); BackColor = UiTheme.Canvas;
            var top = new Panel { BackColor = UiTheme.Primary, Dock = DockStyle.Top, Height = 7 };
            Controls.Add(top);
            var heading = new Label { Text = L10n.T("PrinoRel freischalten", "Activate PrinoRel"), Font = new Font("Segoe UI Semibold", 17), ForeColor = UiTheme.Navy, AutoSize = true, Location = new Point(30, 28) };
            Controls.Add(heading);
            stateLabel = new Label { Location = new Point(33, 72), Size = new Size(640, 48), ForeColor = UiTheme.Teal, Font = new Font("Segoe UI Semibold", 10) };
            Controls.Add(stateLabel);
            var nameLabel = new Label { Text = L10n.T("Name des Lizenznehmers","Licensee name"), AutoSize = true, Location = new Point(33, 132) }; Controls.Add(nameLabel);
            nameBox = new TextBox { Location = new Point(33, 158), Size = new Size(640, 29), TabIndex = 0 }; Controls.Add(nameBox);
            var emailLabel = new Label { Text = L10n.T("E-Mail-Adresse der Bestellung","Order email address"), AutoSize = true, Location = new Point(33, 205) }; Controls.Add(emailLabel);
            emailBox = new TextBox { Location = new Point(33, 231), Size = new Size(640, 29), TabIndex = 1 }; Controls.Add(emailBox);
            var codeLabel = new Label { Text = L10n.T("Persönlicher Freischaltcode","Personal activation code"), AutoSize = true, Location = new Point(33, 278) }; Controls.Add(codeLabel);
            // Multiline so a long pasted code can wrap and scroll instead of running off in one
            // line.
            codeBox = new TextBox { Location = new Point(33, 304), Size = new Size(640, 108), Multiline = true, ScrollBars = ScrollBars.Vertical, TabIndex = 2 }; Controls.Add(codeBox);
            var hint = new HintLabel { Text = L10n.T("Die Lizenz schaltet ausgehende Client-Verbindungen frei und darf auf mehreren eigenen PCs verwendet werden. Der Host zum Annehmen von Fernhilfe bleibt kostenlos.","The licence unlocks outgoing client connections and may be used on several of your own PCs. The host for receiving remote help remains free."), Location = new Point(35, 423), Size = new Size(635, 42) };
            Controls.Add(hint);
            buyButton = new Button { Text = L10n.T("Vollversion für 24,95 € kaufen","Buy full version for €24.95"), Size = new Size(230, 40), Location = new Point(33, 493) };
            // Opens the purchase page through the shell; any failure to start it is swallowed, so
            // the user sees no error.
            buyButton.Click += delegate { try { Process.Start("https://www.store.example/kaufen"); } catch {} };
            UiTheme.SecondaryButton(buyButton); Controls.Add(buyButton);
            removeButton = new Button { Text = L10n.T("Lizenz entfernen","Remove licence"), Size = new Size(150, 40), Location = new Point(275, 493) };
            removeButton.Click += RemoveLicense; UiTheme.SecondaryButton(removeButton); Controls.Add(removeButton);
            activateButton = new Button { Text = L10n.T("Freischalten","Activate"), Size = new Size(118, 40), Location = new Point(433, 493) };
            activateButton.Click += ActivateLicense; UiTheme.PrimaryButton(activateButton); Controls.Add(activateButton);
            var close = new Button { Text = L10n.T("Schließen","Close"), Size = new Size(112, 40), Location = new Point(561, 493) };
            close.Click += delegate { Close(); }; UiTheme.SecondaryButton(close); Controls.Add(close);
            // Makes Escape close the dialog the same way as the Close button.
            CancelButton = close;
            // Runs before the dialog is shown so the state text, the field contents and which
            // buttons are visible already reflect the installed licence.
            LoadState();
            UiTheme.ApplyToTree(this);
        }

        /// <summary>
        /// Switches the dialog between its licensed form (buttons Remove only) and its unlicensed
        /// form (buttons Buy and Activate); it is called again after each install or removal.
        /// </summary>
        private void LoadState()
        {
            LicenseInfo info;
            if (LicenseManager.TryGetInstalled(out info))
            {
                stateLabel.Text = L10n.T("Vollversion aktiviert – lizenziert für ","Full version activated – licensed to ") + info.Name;
                // Fills the fields from the installed licence so the user can see what is stored;
                // the code is read separately through GetInstalledCode.
                nameBox.Text = info.Name; emailBox.Text = info.Email; codeBox.Text = LicenseManager.GetInstalledCode();
                buyButton.Visible = false; activateButton.Visible = false; removeButton.Visible = true;
            }
            else
            {
                // The unlicensed branch does not clear the fields, so typed input survives a
                // failed activation.
                stateLabel.Text = L10n.T("Trial-Version – fünf vollständige Testverbindungen mit jeweils fünf Minuten stehen zur Verfügung.","Trial version – five full trial connections of five minutes each are available.");
                buyButton.Visible = true; activateButton.Visible = true; removeButton.Visible = false;
            }
        }

        /// <summary>
        /// Passes the raw text of the three boxes to LicenseManager.Install; on failure its error
        /// text is shown and the dialog stays unchanged. On success LoadState hides Buy and
        /// Activate before the confirmation appears.
        /// </summary>
        private void ActivateLicense(object sender, EventArgs e)
        {
            LicenseInfo info; string error;
            if (!LicenseManager.Install(nameBox.Text, emailBox.Text, codeBox.Text, out info, out error))
            {
                MessageBox.Show(this, error, "PrinoRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            LoadState();
            MessageBox.Show(this, L10n.T("PrinoRel wurde erfolgreich freigeschaltet. Die Vollversion kann sofort verwendet werden.","PrinoRel was activated successfully. The full version can be used immediately."), "PrinoRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Any answer other than Yes leaves the licence in place. After removal the boxes are
        /// cleared explicitly because LoadState's unlicensed branch does not clear them.
        /// </summary>
        private void RemoveLicense(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, L10n.T("Möchten Sie die gespeicherte Lizenz wirklich von diesem PC entfernen?","Do you really want to remove the saved licence from this PC?"), "PrinoRel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            LicenseManager.Remove(); nameBox.Clear(); emailBox.Clear(); codeBox.Clear(); LoadState();
        }
    }

    /// <summary>
    /// Builds a zip of support information on the user's desktop and tells the user where it went
    /// or why it failed.
    /// </summary>
    internal static class DiagnosticPackage
    {
        public static void Create(IWin32Window owner)
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The timestamp has one-second resolution; with FileMode.CreateNew a second
                // package in the same second throws, and the catch below reports it rather than
                // overwriting.
                string path = Path.Combine(desktop, "PrinoRel-Diagnose-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
                // The archive is disposed before the file stream, so the zip is fully written and
                // closed before the success message names the path.
                using (FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (ZipArchive archive = new ZipArchive(file, ZipArchiveMode.Create))
                {
                    StringBuilder text = new StringBuilder();
                    text.AppendLine("PrinoRel Diagnosepaket");
                    text.AppendLine("Erstellt: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    text.AppendLine("PrinoRel-Version: 3.9.0");
                    text.AppendLine("Windows: " + Environment.OSVersion.VersionString);
                    text.AppendLine("64-Bit-Betriebssystem: " + Environment.Is64BitOperatingSystem);
                    text.AppendLine(".NET: " + Environment.Version);
                    // Loads the application configuration so the role, port, host lock and
                    // permanent ID flag appear in the report.
                    AppConfig config = AppConfig.Load();
                    text.AppendLine("Installierte Rolle: " + config.Role);
                    text.AppendLine("PrinoRel-Port: " + config.Port);
                    text.AppendLine("Host gesperrt: " + config.HostLocked);
                    text.AppendLine("Dauerhafte Connect-ID aktiv: " + config.PermanentConnectEnabled);
                    text.AppendLine();
                    text.AppendLine("Netzwerkadapter:");
                    // Lists each adapter with its type and status, followed by every unicast
                    // address on it, IPv4 and IPv6 alike.
                    foreach (NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        text.AppendLine("- " + i.Name + " | " + i.NetworkInterfaceType + " | " + i.OperationalStatus);
                        foreach (UnicastIPAddressInformation address in i.GetIPProperties().UnicastAddresses)
                            text.AppendLine("  " + address.Address);
                    }
                    AddText(archive, "PrinoRel-Diagnose.txt", text.ToString());
                    // Each firewall query gets its own entry; if netsh fails to start, the entry
                    // holds the exception message instead, so one failed query does not stop the
                    // package.
                    AddText(archive, "Firewall-PrinoRel-Host.txt", Run("netsh.exe", "advfirewall firewall show rule name=\"PrinoRel Host\" verbose"));
                    AddText(archive, "Firewall-PrinoRel-LAN-Erkennung.txt", Run("netsh.exe", "advfirewall firewall show rule name=\"PrinoRel LAN-Erkennung\" verbose"));
                    AddText(archive, "Firewall-PrinoRel-Connect.txt", Run("netsh.exe", "advfirewall firewall show rule name=\"PrinoRel Connect 2.0\" verbose"));
                }
                MessageBox.Show(owner, L10n.T("Das Diagnosepaket wurde auf dem Desktop gespeichert:\r\n\r\n","The diagnostics package was saved to the desktop:\r\n\r\n") + path, "PrinoRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure while creating the desktop file, reading the config or writing the
                // zip ends here with the exception message; a partly written file may remain on
                // the desktop.
                MessageBox.Show(owner, L10n.T("Das Diagnosepaket konnte nicht erstellt werden:\r\n","The diagnostics package could not be created:\r\n") + ex.Message, "PrinoRel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Writes one text entry with a UTF-8 byte order mark; a null value gives an empty entry
        /// instead of an exception.
        /// </summary>
        private static void AddText(ZipArchive archive, string name, string value)
        {
            ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            using (StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(true))) writer.Write(value ?? "");
        }
        /// <summary>
        /// Runs a console program without a window and returns its standard output, followed by
        /// standard error after a blank line when any error text was written.
        /// </summary>
        private static string Run(string file, string arguments)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(file, arguments);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                using (Process process = Process.Start(info))
                {
                    // Standard output is read to the end first and standard error afterwards, so
                    // both are complete before the text is combined.
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    // The wait happens after both streams have ended, and its result is ignored,
                    // so the method returns the captured text even if the process has not exited
                    // within five seconds.
                    process.WaitForExit(5000);
                    return output + (error.Length == 0 ? "" : "\r\n" + error);
                }
            }
            catch (Exception ex) { return ex.Message; }
        }
    }

}
