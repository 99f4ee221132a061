/*
 * Builds a modal, tabbed settings window that edits a private copy of a UserSettings object and
 * saves each change as soon as a control changes. The constructor creates every control, places it
 * and fills it from the copy. It then moves most of the General tab onto the Connection tab and
 * subscribes the change handlers last, so filling the controls saves nothing. ApplyImmediately
 * reads all controls back into the copy, stores it through UserSettingsStore and hands a clone to
 * the optional callback. The loadingValues flag lets ResetAll and SetHostDisplayModeFromHost set
 * controls from code without each change saving. A language change saves, then closes the dialog
 * with DialogResult.Retry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrinoRel
{
    /// <summary>
    /// The combo-box and check-box fields are the controls that ApplyImmediately reads back into
    /// settings; plain labels and buttons stay local to the constructor.
    /// </summary>
    internal sealed class SettingsDialog : Form
    {
        /// <summary>
        /// The dialog's own working copy, cloned from the caller's object. Every handler writes
        /// into this same instance and Result returns it.
        /// </summary>
        private readonly UserSettings settings;
        private readonly ComboBox language;
        private readonly ComboBox videoQuality;
        private readonly Label videoQualityHint;
        private readonly ComboBox hostDisplayMode;
        private readonly ComboBox cursorHighlightMode;
        private readonly ComboBox specialKeyMode;
        private readonly CheckBox clientPreview;
        private readonly ComboBox clientPreviewMonitor;
        private readonly CheckBox hostSystemAudio;
        private readonly CheckBox hostMicrophone;
        private readonly CheckBox clientSystemAudio;
        private readonly CheckBox clientMicrophone;
        private readonly ComboBox audioBitrate;
        private readonly ComboBox audioSampleRate;
        private readonly ComboBox audioChannels;
        private readonly ComboBox autoDisconnect;
        private readonly CheckBox autoReconnect;
        private readonly CheckBox hostCursorDisplay;
        private readonly ComboBox hostConsentMode;
        /// <summary>
        /// Optional callback, null-checked before each call. It receives a clone after every save,
        /// never the working copy itself.
        /// </summary>
        private readonly Action<UserSettings> settingsChanged;
        /// <summary>
        /// True while code sets control values. ApplyImmediately and LanguageChanged return at once
        /// while it is set, so programmatic updates neither save, notify, nor close the dialog.
        /// </summary>
        private bool loadingValues;
        public UserSettings Result { get { return settings; } }
        /// <summary>
        /// The caller's object is never edited. Changes reach the caller through the saved store,
        /// the callback, or Result after the dialog closes.
        /// </summary>
        public SettingsDialog(UserSettings source, Action<UserSettings> changedHandler)
        {
            // Cloning first means the controls below are filled from, and write into, an instance
            // the caller does not hold.
            settings = source.Clone();
            settingsChanged = changedHandler;
            Text = L10n.T("Einstellungen", "Settings");
            Icon = AppIcon.Load("Client");
            Size = new Size(840, 780);
            MinimumSize = new Size(720, 600);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 8.0f);
            BackColor = UiTheme.Canvas;

            Label title = new Label();
            title.Text = L10n.T("Einstellungen", "Settings");
            title.Font = new Font("Segoe UI Semibold", 17.0f);
            title.ForeColor = UiTheme.Navy;
            title.AutoSize = true;
            title.Location = new Point(28, 18);
            Controls.Add(title);

            TabControl tabs = new TabControl();
            tabs.Location = new Point(28, 62);
            tabs.Size = new Size(780, 600);
            tabs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tabs.Font = new Font("Segoe UI Semibold", 8.5f);
            // Owner drawing with a fixed item size hands all tab header painting to DrawTab;
            // without that handler the headers would show no text.
            tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabs.ItemSize = new Size(180, 32);
            tabs.SizeMode = TabSizeMode.Fixed;
            tabs.DrawItem += DrawTab;
            Controls.Add(tabs);

            TabPage generalTab = NewTab(L10n.T("Allgemein", "General"));
            TabPage connectionTab = NewTab(L10n.T("Verbindung und Sicherheit", "Connection and security"));
            TabPage audioTab = NewTab(L10n.T("Audio", "Audio"));
            // These per-tab scroll sizes replace the 660 by 470 default set in NewTab, so each
            // page scrolls only once the window is smaller than its content.
            generalTab.AutoScrollMinSize = new Size(740, 430);
            connectionTab.AutoScrollMinSize = new Size(740, 540);
            audioTab.AutoScrollMinSize = new Size(740, 430);
            tabs.TabPages.Add(generalTab);
            tabs.TabPages.Add(connectionTab);
            tabs.TabPages.Add(audioTab);

            // General tab
            int leftX = 18; int leftWidth = 340;
            // The left column spans x 18 to 358 and the right column starts at 390. The vertical
            // separator at x 374 sits between them, and the relocation pass below uses that x
            // value to pick right-column controls.
            int rightX = 390; int rightWidth = 340;
            Label languageTitle = Heading(L10n.T("Sprache", "Language"), leftX, 14); generalTab.Controls.Add(languageTitle);
            language = NewCombo(leftX, 36, leftWidth);
            language.Items.Add("Deutsch"); language.Items.Add("English");
            // Item 0 is German and item 1 is English, matching the 0 to 1 range that
            // LanguageChanged and ApplyImmediately store.
            language.SelectedIndex = settings.Language;
            generalTab.Controls.Add(language);
            Button shortcutButton = new Button();
            shortcutButton.Text = L10n.T("Shortcuts festlegen  ›", "Configure shortcuts  ›");
            shortcutButton.AutoSize = true; shortcutButton.MinimumSize = new Size(200, 32);
            shortcutButton.Location = new Point(leftX, 78);
            // The shortcut editor receives the working copy. On OK, ApplyImmediately runs by hand
            // because no control change would otherwise save the result or notify the callback.
            shortcutButton.Click += delegate {
                using (ShortcutDialog shortcutDialog = new ShortcutDialog(settings)) {
                    if (shortcutDialog.ShowDialog(this) == DialogResult.OK) ApplyImmediately(null, EventArgs.Empty);
                }
            };
            UiTheme.SecondaryButton(shortcutButton);
            generalTab.Controls.Add(shortcutButton);

            Label helpTitle = Heading(L10n.T("Hilfe und Diagnose", "Help and diagnostics"), leftX, 132); generalTab.Controls.Add(helpTitle);
            Button assistantButton = new Button();
            assistantButton.Text = L10n.T("Verbindungsassistent öffnen  ›", "Open connection assistant  ›");
            assistantButton.AutoSize = true;
            assistantButton.MinimumSize = new Size(225, 34);
            assistantButton.Location = new Point(leftX, 157);
            assistantButton.Click += delegate {
                // Opens the connection assistant modally with an empty string and a fixed number,
                // and disposes it when it closes; nothing it returns is used here.
                using (ConnectionAssistantDialog assistant = new ConnectionAssistantDialog("", 45873)) assistant.ShowDialog(this);
            };
            UiTheme.SecondaryButton(assistantButton);
            generalTab.Controls.Add(assistantButton);
            Button diagnosticsButton = new Button();
            diagnosticsButton.Text = L10n.T("Diagnosepaket erstellen  ›", "Create diagnostics package  ›");
            diagnosticsButton.AutoSize = true;
            diagnosticsButton.MinimumSize = new Size(225, 34);
            diagnosticsButton.Location = new Point(leftX, 199);
            // Diagnostics creation is handed off entirely, with this dialog passed as the owner
            // window.
            diagnosticsButton.Click += delegate { DiagnosticPackage.Create(this); };
            UiTheme.SecondaryButton(diagnosticsButton);
            generalTab.Controls.Add(diagnosticsButton);
            Label diagnosticsInfo = BodyLabel(leftX, 241, 690, 62);
            diagnosticsInfo.Text = L10n.T("Das Diagnosepaket enthält Programm-, Windows-, Netzwerk- und Firewallinformationen, aber keine Kennwörter, Lizenzschlüssel oder persönlichen Dateien.", "The diagnostics package contains application, Windows, network and firewall information, but no passwords, licence keys or personal files.");
            generalTab.Controls.Add(diagnosticsInfo);

            Panel leftSeparator = Separator(leftX, 195, leftWidth);
            generalTab.Controls.Add(leftSeparator);
            Label qualityHeading = Heading(L10n.T("Verbindungsgeschwindigkeit und Bildqualität", "Connection speed and image quality"), leftX, 209); generalTab.Controls.Add(qualityHeading);
            videoQuality = NewCombo(leftX, 232, leftWidth);
            videoQuality.Items.Add(L10n.T("Kurze Latenz – geringere Bildqualität", "Low latency – lower image quality"));
            videoQuality.Items.Add(L10n.T("Ausgewogen – normale Latenz und mittlere Bildqualität", "Balanced – normal latency and medium image quality"));
            videoQuality.Items.Add(L10n.T("Hohe Bildqualität – längere Latenz", "High image quality – higher latency"));
            videoQuality.Items.Add(L10n.T("Automatisch – passt sich der Verbindung an", "Automatic – adapts to the connection"));
            // Clamping to 0 to 3 keeps an out-of-range stored value from throwing when assigned to
            // SelectedIndex; for example, a stored 9 selects item 3, Automatic.
            videoQuality.SelectedIndex = Math.Max(0, Math.Min(3, settings.VideoQualityMode));
            // This hint handler is attached before ApplyImmediately, so a user change updates the
            // hint text first and then saves.
            videoQuality.SelectedIndexChanged += delegate { UpdateVideoQualityHint(); };
            generalTab.Controls.Add(videoQuality);
            videoQualityHint = BodyLabel(leftX, 267, leftWidth, 58);
            generalTab.Controls.Add(videoQualityHint);
            // SelectedIndex was set before the hint handler existed, so the first hint text has to
            // be filled in here by hand.
            UpdateVideoQualityHint();

            Panel hostPasswordSeparator = Separator(leftX, 331, leftWidth);
            generalTab.Controls.Add(hostPasswordSeparator);
            Button hostPasswordButton = new Button();
            hostPasswordButton.Text = L10n.T("Host-Kennwort ändern  ›", "Change host password  ›");
            hostPasswordButton.AutoSize = true; hostPasswordButton.MinimumSize = new Size(200, 32);
            hostPasswordButton.Location = new Point(leftX, 345);
            hostPasswordButton.Click += delegate { HostPasswordManager.LaunchEditor(this); };
            UiTheme.SecondaryButton(hostPasswordButton); generalTab.Controls.Add(hostPasswordButton);
            // Any role other than "Client", compared without regard to case, counts as a host
            // setup. That includes an empty or unrecognised role.
            bool isHostConfiguration = !String.Equals(AppConfig.Load().Role, "Client",
                StringComparison.OrdinalIgnoreCase);
            // The password button and the consent combo below are only usable on a host setup; on
            // a client they stay visible but disabled.
            hostPasswordButton.Enabled = isHostConfiguration;
            Label hostPasswordInfo = BodyLabel(leftX, 383, leftWidth, 65);
            hostPasswordInfo.Text = L10n.T("Das neue Kennwort gilt anschließend für eingehende Verbindungen zu diesem PC. Gespeicherte Verbindungen auf anderen Client-PCs müssen danach ebenfalls aktualisiert werden.", "The new password applies to incoming connections to this PC. Saved connections on other client PCs must also be updated.");
            generalTab.Controls.Add(hostPasswordInfo);

            Panel connectionSeparator = Separator(leftX, 453, leftWidth);
            generalTab.Controls.Add(connectionSeparator);
            Label autoClose = Heading(L10n.T("Verbindung automatisch beenden nach", "Automatically end connection after"), leftX, 467);
            generalTab.Controls.Add(autoClose);
            autoDisconnect = NewCombo(leftX, 490, leftWidth);
            autoDisconnect.Items.Add(L10n.T("Nie", "Never"));
            autoDisconnect.Items.Add(L10n.T("30 Minuten", "30 minutes"));
            autoDisconnect.Items.Add(L10n.T("1 Stunde", "1 hour"));
            // The loop adds items 3 to 10 for 2 to 9 hours, giving 11 items. AutoDisconnectIndex
            // and ApplyImmediately depend on that exact order.
            for (int hour = 2; hour <= 9; hour++) autoDisconnect.Items.Add(hour + L10n.T(" Stunden", " hours"));
            // The stored minutes go through AutoDisconnectIndex, which normalises them first and
            // then maps them to an item index.
            autoDisconnect.SelectedIndex = AutoDisconnectIndex(settings.AutoDisconnectMinutes);
            generalTab.Controls.Add(autoDisconnect);
            autoReconnect = new CheckBox();
            autoReconnect.Text = L10n.T("Unterbrochene Verbindung automatisch wiederherstellen", "Automatically restore an interrupted connection");
            autoReconnect.Checked = settings.AutoReconnect; autoReconnect.AutoSize = true; autoReconnect.Location = new Point(leftX, 532);
            generalTab.Controls.Add(autoReconnect);

            Label hostConsent = Heading(L10n.T("Verbindungen am Host-PC zulassen", "Allow connections on the Host PC"), leftX, 572);
            generalTab.Controls.Add(hostConsent);
            hostConsentMode = NewCombo(leftX, 596, leftWidth);
            hostConsentMode.Items.Add(L10n.T("Nach richtigem Kennwort automatisch zulassen (Standard)", "Allow automatically after correct password (default)"));
            hostConsentMode.Items.Add(L10n.T("Vor jeder Verbindung am Host-PC nachfragen", "Ask on the Host PC before every connection"));
            // Only two consent modes exist, so any stored value outside 0 to 1 is clamped into
            // that range.
            hostConsentMode.SelectedIndex = Math.Max(0, Math.Min(1, settings.HostConsentMode));
            generalTab.Controls.Add(hostConsentMode);
            hostConsentMode.Enabled = isHostConfiguration;

            // Its x of 374 is the column boundary that the relocation pass tests with Left >= 374.
            // Its height is reset after the move.
            Panel verticalSeparator = VerticalSeparator(374, 14, 555);
            generalTab.Controls.Add(verticalSeparator);
            Label hostMode = Heading(L10n.T("Anzeige auf den Host-Monitoren", "Display on host monitors"), rightX, 14); generalTab.Controls.Add(hostMode);
            hostDisplayMode = NewCombo(rightX, 37, rightWidth);
            hostDisplayMode.Items.Add(L10n.T("Unverändert – Host-Desktop bleibt vollständig sichtbar", "Unchanged – host desktop remains fully visible"));
            hostDisplayMode.Items.Add(L10n.T("Schwarz – Host-Monitore zeigen keinerlei Inhalt", "Black – host monitors show no content"));
            hostDisplayMode.Items.Add(L10n.T("PrinoRel-Schutzbild – Logo und Sitzungshinweis", "PrinoRel privacy screen – logo and session notice"));
            hostDisplayMode.Items.Add(L10n.T("Diskret gedimmt – Desktop nur noch schemenhaft sichtbar", "Dimmed – desktop remains faintly visible"));
            hostDisplayMode.SelectedIndex = Math.Max(0, Math.Min(3, settings.HostDisplayMode));
            generalTab.Controls.Add(hostDisplayMode);
            Label hostHint = BodyLabel(rightX, 72, rightWidth, 50);
            hostHint.Text = L10n.T("Die Schutzanzeige erscheint nicht im Fernbild. Physisches ALT+ESC öffnet am Host in jedem Anzeigemodus die Sicherheitsabfrage.", "The privacy display is excluded from the remote image. Physical Alt+Escape opens the Host security prompt in every display mode.");
            generalTab.Controls.Add(hostHint);
            Panel rightSeparator = Separator(rightX, 128, rightWidth);
            generalTab.Controls.Add(rightSeparator);
            Label cursorEmphasis = Heading(L10n.T("Mauszeiger Host-PC hervorheben", "Highlight host PC mouse pointer"), rightX, 142); generalTab.Controls.Add(cursorEmphasis);
            cursorHighlightMode = NewCombo(rightX, 165, rightWidth);
            cursorHighlightMode.Items.Add(L10n.T("Aus – normale Windows-Darstellung", "Off – normal Windows display"));
            cursorHighlightMode.Items.Add(L10n.T("Leuchtring Gelb – besonders auffällig", "Yellow ring – highly visible"));
            cursorHighlightMode.Items.Add(L10n.T("Leuchtring Cyan – passend zum PrinoRel-Design", "Cyan ring – matches the PrinoRel design"));
            cursorHighlightMode.Items.Add(L10n.T("Zielkreis Rot – präzises Zeigen", "Red target – precise pointing"));
            cursorHighlightMode.Items.Add(L10n.T("Pulsierender Ring – maximale Aufmerksamkeit", "Pulsing ring – maximum visibility"));
            cursorHighlightMode.SelectedIndex = Math.Max(0, Math.Min(4, settings.CursorHighlightMode));
            generalTab.Controls.Add(cursorHighlightMode);
            Label cursorHint = BodyLabel(rightX, 200, rightWidth, 48);
            cursorHint.Text = L10n.T("Die Hervorhebung erscheint am Host rund um den ferngesteuerten Mauszeiger.", "The highlight appears on the host around the remotely controlled pointer.");
            generalTab.Controls.Add(cursorHint);

            Panel clientPreviewSeparator = Separator(rightX, 254, rightWidth);
            generalTab.Controls.Add(clientPreviewSeparator);
            clientPreview = new CheckBox();
            clientPreview.Text = L10n.T("Verkleinerten Client-Desktop auf dem Host anzeigen", "Show a scaled client desktop on the host");
            clientPreview.Checked = settings.ShowClientPreviewOnHost; clientPreview.AutoSize = false; clientPreview.Size = new Size(rightWidth, 28); clientPreview.Location = new Point(rightX, 268);
            generalTab.Controls.Add(clientPreview);

            Label clientPreviewMonitorLabel = Heading(L10n.T("Anzuzeigender Client-Monitor:", "Client monitor to display:"), rightX + 20, 299);
            generalTab.Controls.Add(clientPreviewMonitorLabel);
            clientPreviewMonitor = NewCombo(rightX + 20, 322, rightWidth - 20);
            // The monitor list is built from the screens of the PC running this dialog, numbered
            // from 1 in Screen.AllScreens order and marking the primary one.
            Screen[] clientScreens = Screen.AllScreens;
            for (int index = 0; index < clientScreens.Length; index++) {
                clientPreviewMonitor.Items.Add(L10n.T("Client-Monitor ", "Client monitor ") + (index + 1).ToString() + (clientScreens[index].Primary ? L10n.T(" (Hauptmonitor)", " (primary)") : ""));
            }
            // Falls back to a single entry so the list is never empty and the SelectedIndex
            // assignment below stays valid.
            if (clientPreviewMonitor.Items.Count == 0) clientPreviewMonitor.Items.Add(L10n.T("Client-Monitor 1", "Client monitor 1"));
            // Clamps the stored monitor to the list just built. A stored index of 3 on a PC with
            // two screens selects index 1.
            clientPreviewMonitor.SelectedIndex = Math.Max(0, Math.Min(clientPreviewMonitor.Items.Count - 1, settings.ClientPreviewMonitor));
            clientPreviewMonitor.Enabled = clientPreview.Checked;
            generalTab.Controls.Add(clientPreviewMonitor);
            // The monitor choice only makes sense while the preview is on, so its Enabled state
            // follows the check box. ApplyImmediately still stores its index either way.
            clientPreview.CheckedChanged += delegate { clientPreviewMonitor.Enabled = clientPreview.Checked; };
            Label clientPreviewHint = BodyLabel(rightX + 20, 357, rightWidth - 20, 58);
            clientPreviewHint.Text = L10n.T("Die Vorschau verwendet das gewählte Bildprofil und behält beim Skalieren immer die Monitorproportionen bei.", "The preview uses the selected image profile and always preserves the monitor proportions when resized.");
            generalTab.Controls.Add(clientPreviewHint);

            Panel hotkeySeparator = Separator(rightX, 421, rightWidth);
            generalTab.Controls.Add(hotkeySeparator);
            Label specialKeys = Heading(L10n.T("Medien- und Sondertasten", "Media and special keys"), rightX, 435);
            generalTab.Controls.Add(specialKeys);
            specialKeyMode = NewCombo(rightX, 458, rightWidth);
            specialKeyMode.Items.Add(L10n.T("Nur am Client-PC ausführen (Standard)", "Use on client PC only (default)"));
            specialKeyMode.Items.Add(L10n.T("Nur an den Host-PC weiterleiten", "Forward to host PC only"));
            specialKeyMode.Items.Add(L10n.T("An Client- und Host-PC weiterleiten", "Forward to client and host PCs"));
            specialKeyMode.SelectedIndex = Math.Max(0, Math.Min(2, settings.SpecialKeyMode));
            generalTab.Controls.Add(specialKeyMode);
            Label specialKeyHint = BodyLabel(rightX, 493, rightWidth, 76);
            specialKeyHint.Text = L10n.T("Steuert Lautstärke-, Medien- und Browser-Tasten. Strg+Alt+Entf kann aus Sicherheitsgründen nicht übertragen werden.", "Controls volume, media and browser keys. Ctrl+Alt+Delete cannot be forwarded for security reasons.");
            generalTab.Controls.Add(specialKeyHint);

            hostCursorDisplay = new CheckBox();
            hostCursorDisplay.Text = L10n.T("Host-Mauszeiger beim Client anzeigen", "Show Host mouse pointer on the Client");
            hostCursorDisplay.ThreeState = true; hostCursorDisplay.AutoCheck = true; hostCursorDisplay.AutoSize = true;
            hostCursorDisplay.Location = new Point(rightX, 578);
            // Stored 0 maps to Unchecked, 1 to Checked, and any other value to Indeterminate,
            // which the hint text calls Automatic. ApplyImmediately writes Indeterminate back as
            // 2.
            hostCursorDisplay.CheckState = settings.HostCursorDisplayMode == 0 ? CheckState.Unchecked : settings.HostCursorDisplayMode == 1 ? CheckState.Checked : CheckState.Indeterminate;
            generalTab.Controls.Add(hostCursorDisplay);
            Label hostCursorHint = BodyLabel(rightX, 608, rightWidth, 55);
            hostCursorHint.Text = L10n.T("Automatisch (Standard) blendet den Host-Mauszeiger nur bei einer tatsächlichen Mausbewegung am Host kurz ein.", "Automatic (default) briefly shows the Host pointer only when the mouse is actually moved at the Host.");
            generalTab.Controls.Add(hostCursorHint);

            // Every control was first laid out as one long General page. This pass moves
            // everything below y 195 or right of x 374 to the Connection tab, leaving language,
            // shortcuts and help on General.
            System.Collections.Generic.List<Control> connectionControls = new System.Collections.Generic.List<Control>();
            foreach (Control presentationControl in generalTab.Controls) {
                // 195 is the y of the left separator and 374 the x of the vertical separator, so
                // the test relies on positions that are still unmoved. It must run before any
                // Location is changed below.
                if (presentationControl.Top >= 195 || presentationControl.Left >= 374) {
                    // The diagnostics button (y 199) and its info label (y 241) fall under the y
                    // test but belong to the help block. They are excluded by reference so they
                    // stay on General; the help heading and assistant button already sit above
                    // 195.
                    if (!object.ReferenceEquals(presentationControl, helpTitle) &&
                        !object.ReferenceEquals(presentationControl, assistantButton) &&
                        !object.ReferenceEquals(presentationControl, diagnosticsButton) &&
                        !object.ReferenceEquals(presentationControl, diagnosticsInfo)) {
                        connectionControls.Add(presentationControl);
                    }
                }
            }
            // The controls to move are gathered in a list first, so the removal does not happen
            // while the same collection is being enumerated.
            foreach (Control connectionControl in connectionControls) {
                generalTab.Controls.Remove(connectionControl);
                connectionTab.Controls.Add(connectionControl);
            }
            // The left separator was moved too, but it would sit just above the video quality
            // heading at the top of the new tab, so it is hidden instead of being placed.
            leftSeparator.Visible = false;
            // From here the moved controls get new, tighter positions on the Connection tab; these
            // values, not the ones given at creation, are what the user sees.
            qualityHeading.Location = new Point(leftX, 14);
            videoQuality.Location = new Point(leftX, 36);
            videoQualityHint.Location = new Point(leftX, 68); videoQualityHint.Size = new Size(leftWidth, 46);
            hostPasswordSeparator.Location = new Point(leftX, 118);
            hostPasswordButton.Location = new Point(leftX, 132);
            hostPasswordInfo.Location = new Point(leftX, 170); hostPasswordInfo.Size = new Size(leftWidth, 54);
            connectionSeparator.Location = new Point(leftX, 228);
            autoClose.Location = new Point(leftX, 242);
            autoDisconnect.Location = new Point(leftX, 264);
            autoReconnect.Location = new Point(leftX, 302);
            hostConsent.Location = new Point(leftX, 338);
            hostConsentMode.Location = new Point(leftX, 360);
            // Shortened from 555 to 515 to match the compacted columns on the Connection tab.
            verticalSeparator.Location = new Point(374, 14); verticalSeparator.Size = new Size(3, 515);
            hostMode.Location = new Point(rightX, 14);
            hostDisplayMode.Location = new Point(rightX, 36);
            hostHint.Location = new Point(rightX, 68); hostHint.Size = new Size(rightWidth, 40);
            rightSeparator.Location = new Point(rightX, 112);
            cursorEmphasis.Location = new Point(rightX, 124);
            cursorHighlightMode.Location = new Point(rightX, 146);
            cursorHint.Location = new Point(rightX, 178); cursorHint.Size = new Size(rightWidth, 32);
            // The host pointer option moves up from the bottom of the right column to sit under
            // the cursor highlight block, and the preview and special key blocks shift down to
            // make room.
            hostCursorDisplay.Location = new Point(rightX, 214);
            hostCursorHint.Location = new Point(rightX, 238); hostCursorHint.Size = new Size(rightWidth, 36);
            clientPreviewSeparator.Location = new Point(rightX, 278);
            clientPreview.Location = new Point(rightX, 292);
            clientPreviewMonitorLabel.Location = new Point(rightX + 20, 320);
            clientPreviewMonitor.Location = new Point(rightX + 20, 342);
            clientPreviewHint.Location = new Point(rightX + 20, 374); clientPreviewHint.Size = new Size(rightWidth - 20, 36);
            hotkeySeparator.Location = new Point(rightX, 414);
            specialKeys.Location = new Point(rightX, 428);
            specialKeyMode.Location = new Point(rightX, 450);
            specialKeyHint.Location = new Point(rightX, 482); specialKeyHint.Size = new Size(rightWidth, 46);

            Label sound = Heading(L10n.T("Ton der Fernsitzung", "Remote session audio"), 22, 18); audioTab.Controls.Add(sound);
            // The four audio check boxes are built by one helper and placed 30 pixels apart
            // starting at y 50.
            hostSystemAudio = NewAudioCheck(L10n.T("Abspielton des Host-PCs am Client wiedergeben", "Play host PC audio on the client"), settings.HearHostSystemAudio, 22, 50);
            audioTab.Controls.Add(hostSystemAudio);
            hostMicrophone = NewAudioCheck(L10n.T("Mikrofon des Host-PCs am Client wiedergeben", "Play host PC microphone on the client"), settings.HearHostMicrophone, 22, 80);
            audioTab.Controls.Add(hostMicrophone);
            clientSystemAudio = NewAudioCheck(L10n.T("Abspielton des Client-PCs am Host wiedergeben", "Play client PC audio on the host"), settings.SendClientSystemAudio, 22, 110);
            audioTab.Controls.Add(clientSystemAudio);
            clientMicrophone = NewAudioCheck(L10n.T("Mikrofon des Client-PCs am Host wiedergeben", "Play client PC microphone on the host"), settings.SendClientMicrophone, 22, 140);
            audioTab.Controls.Add(clientMicrophone);
            audioTab.Controls.Add(Separator(22, 178, 690));
            Label audioQualityHeading = Heading(L10n.T("Audioqualität", "Audio quality"), 22, 194); audioTab.Controls.Add(audioQualityHeading);
            Label bitrateLabel = Heading(L10n.T("Datenrate:", "Bit rate:"), 22, 228); audioTab.Controls.Add(bitrateLabel);
            audioBitrate = NewCombo(145, 221, 205);
            // The bit rate list here, the one in IndexOfInt below and the one in ApplyImmediately
            // must share the same order. The item index is what gets converted back to kbps.
            foreach (int bitrate in new int[] { 64, 96, 128, 192 }) audioBitrate.Items.Add(bitrate + " kbps");
            // The stored rate is normalised first, and IndexOfInt then falls back to index 0, 64
            // kbps, for any value still not in the list.
            audioBitrate.SelectedIndex = IndexOfInt(new int[] { 64, 96, 128, 192 }, UserSettingsStore.NormalizeAudioBitrate(settings.AudioBitrateKbps));
            audioTab.Controls.Add(audioBitrate);
            Label rateLabel = Heading(L10n.T("Sample-Rate:", "Sample rate:"), 22, 268); audioTab.Controls.Add(rateLabel);
            audioSampleRate = NewCombo(145, 261, 205);
            foreach (int rate in new int[] { 22050, 32000, 44100, 48000 }) audioSampleRate.Items.Add(rate + " Hz");
            audioSampleRate.SelectedIndex = IndexOfInt(new int[] { 22050, 32000, 44100, 48000 }, UserSettingsStore.NormalizeAudioSampleRate(settings.AudioSampleRate));
            audioTab.Controls.Add(audioSampleRate);
            Label channelLabel = Heading(L10n.T("Kanäle:", "Channels:"), 22, 308); audioTab.Controls.Add(channelLabel);
            audioChannels = NewCombo(145, 301, 205);
            audioChannels.Items.Add("Mono"); audioChannels.Items.Add("Stereo");
            // Only a stored 1 selects Mono; any other value, including 0 or 6, shows Stereo, which
            // ApplyImmediately then saves as 2.
            audioChannels.SelectedIndex = settings.AudioChannels == 1 ? 0 : 1;
            audioTab.Controls.Add(audioChannels);
            Label audioInfo = BodyLabel(22, 344, 690, 60);
            audioInfo.Text = L10n.T("Bei stockendem Ton eine niedrigere Datenrate und Mono verwenden. Headsets vermeiden Echo und Rückkopplungen.", "If audio stutters, use a lower bit rate and mono. Headsets prevent echo and feedback.");
            audioTab.Controls.Add(audioInfo);

            Button reset = new Button();
            reset.Text = L10n.T("Alles zurücksetzen", "Reset all"); reset.AutoSize = true; reset.MinimumSize = new Size(140, 34);
            // Anchored bottom-right, so the Reset and Close buttons follow the window edge when it
            // is resized.
            reset.Location = new Point(515, 680); reset.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            reset.Click += ResetAll; UiTheme.SecondaryButton(reset); Controls.Add(reset);
            Button close = new Button();
            close.Text = L10n.T("Schließen", "Close"); close.AutoSize = true; close.MinimumSize = new Size(110, 34);
            close.Location = new Point(680, 680); close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            close.Click += delegate { Close(); }; UiTheme.PrimaryButton(close); Controls.Add(close);

            // The theme is applied to the finished control tree before any change handler is
            // attached, so styling cannot trigger a save.
            UiTheme.ApplyToTree(this);
            // Change handlers are attached only now, after every control holds its stored value,
            // so building the dialog fires no saves and no callbacks.
            videoQuality.SelectedIndexChanged += ApplyImmediately;
            hostDisplayMode.SelectedIndexChanged += ApplyImmediately;
            cursorHighlightMode.SelectedIndexChanged += ApplyImmediately;
            clientPreview.CheckedChanged += ApplyImmediately;
            clientPreviewMonitor.SelectedIndexChanged += ApplyImmediately;
            specialKeyMode.SelectedIndexChanged += ApplyImmediately;
            hostSystemAudio.CheckedChanged += ApplyImmediately;
            hostMicrophone.CheckedChanged += ApplyImmediately;
            clientSystemAudio.CheckedChanged += ApplyImmediately;
            clientMicrophone.CheckedChanged += ApplyImmediately;
            audioBitrate.SelectedIndexChanged += ApplyImmediately;
            audioSampleRate.SelectedIndexChanged += ApplyImmediately;
            audioChannels.SelectedIndexChanged += ApplyImmediately;
            autoDisconnect.SelectedIndexChanged += ApplyImmediately;
            autoReconnect.CheckedChanged += ApplyImmediately;
            hostCursorDisplay.CheckStateChanged += ApplyImmediately;
            hostConsentMode.SelectedIndexChanged += ApplyImmediately;
            // Language gets its own handler because a change to it closes and hands back the
            // dialog rather than saving in place.
            language.SelectedIndexChanged += LanguageChanged;
        }

        /// <summary>
        /// Linear search that returns the first matching position, or 0 when the value is missing,
        /// so an unknown value quietly selects the first item.
        /// </summary>
        private static int IndexOfInt(int[] values, int target)
        {
            for (int i = 0; i < values.Length; i++) if (values[i] == target) return i;
            return 0;
        }

        /// <summary>
        /// Maps minutes to an auto-disconnect item: 0 gives Never and 30 gives the 30-minute item.
        /// Other values use whole hours plus one, clamped to items 2 to 10. For example, 120 gives
        /// 120 / 60 + 1 = 3, the 2 hours item, and 90 gives 1 + 1 = 2, the 1 hour item.
        /// </summary>
        private static int AutoDisconnectIndex(int minutes)
        {
            int normalized = UserSettingsStore.NormalizeAutoDisconnect(minutes);
            if (normalized == 0) return 0;
            if (normalized == 30) return 1;
            // Integer division rounds down, and the clamp keeps results such as 45 minutes (0 + 1
            // = 1) and 900 minutes (16) inside items 2 to 10.
            return Math.Max(2, Math.Min(10, normalized / 60 + 1));
        }

        /// <summary>
        /// Horizontal rule 4 pixels high. The vertical variant below is 3 pixels wide; both use the
        /// theme separator colour.
        /// </summary>
        private static Panel Separator(int x, int y, int width)
        {
            return new ThemeSeparatorPanel { Location = new Point(x, y), Size = new Size(width, 4), BackColor = UiTheme.SeparatorColor };
        }

        private static Panel VerticalSeparator(int x, int y, int height)
        {
            return new ThemeSeparatorPanel { Location = new Point(x, y), Size = new Size(3, height), BackColor = UiTheme.SeparatorColor };
        }

        /// <summary>
        /// Paints one tab header. The selected tab gets the primary colour with white text and a
        /// teal underline; the others get soft blue with navy text.
        /// </summary>
        private static void DrawTab(object sender, DrawItemEventArgs e)
        {
            TabControl tabs = (TabControl)sender;
            bool selected = e.Index == tabs.SelectedIndex;
            // Shrinks the header rectangle by 2 pixels on each side, which leaves a visible gap
            // between neighbouring tabs.
            Rectangle bounds = e.Bounds; bounds.Inflate(-2, -2);
            Color fill = selected ? UiTheme.Primary : UiTheme.SoftBlue;
            Color textColor = selected ? Color.White : UiTheme.Navy;
            using (SolidBrush fillBrush = new SolidBrush(fill)) e.Graphics.FillRectangle(fillBrush, bounds);
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, tabs.Font, bounds, textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The 3-pixel underline is drawn one pixel above the inset bottom edge and indented 3
            // pixels at each end.
            if (selected) using (Pen indicatorPen = new Pen(UiTheme.Teal, 3.0f)) e.Graphics.DrawLine(indicatorPen, bounds.Left + 3, bounds.Bottom - 1, bounds.Right - 3, bounds.Bottom - 1);
        }

        /// <summary>
        /// Each page scrolls on its own. The 660 by 470 minimum here is overridden for all three
        /// pages in the constructor.
        /// </summary>
        private TabPage NewTab(string text)
        {
            return new TabPage(text) { BackColor = UiTheme.Surface, ForeColor = UiTheme.Navy, Padding = new Padding(8), AutoScroll = true, AutoScrollMinSize = new Size(660, 470) };
        }

        private static Label Heading(string text, int x, int y)
        {
            return new Label { Text = text, Font = new Font("Segoe UI Semibold", 8.5f), ForeColor = UiTheme.Navy, AutoSize = true, Location = new Point(x, y) };
        }

        /// <summary>
        /// Hint text uses fixed size with AutoSize off, so long text wraps inside the given width
        /// and height instead of widening the label.
        /// </summary>
        private static Label BodyLabel(int x, int y, int width, int height)
        {
            return new HintLabel { ForeColor = UiTheme.MutedText, Font = new Font("Segoe UI", 7.6f, FontStyle.Regular), AutoSize = false, Location = new Point(x, y), Size = new Size(width, height) };
        }

        /// <summary>
        /// DropDownList allows only the listed items, so SelectedIndex is the only value the
        /// handlers have to read back.
        /// </summary>
        private static ComboBox NewCombo(int x, int y, int width)
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard, BackColor = UiTheme.SoftBlue, ForeColor = UiTheme.Navy, Font = new Font("Segoe UI Semibold", 8.2f), Location = new Point(x, y), Size = new Size(width, 28) };
        }

        private static CheckBox NewAudioCheck(string text, bool value, int x, int y)
        {
            return new CheckBox { Text = text, Checked = value, AutoSize = true, Location = new Point(x, y) };
        }

        /// <summary>
        /// Event handler for every control except language, and also called directly after shortcut
        /// editing and reset. It rebuilds the whole working copy from the controls, saves it and
        /// notifies the caller, so any one change rewrites every setting.
        /// </summary>
        private void ApplyImmediately(object sender, EventArgs e)
        {
            // Skips everything while values are set from code; ResetAll instead makes a single
            // explicit call once the flag is cleared.
            if (loadingValues) return;
            // Dark mode and colour profile are forced to their base values on every save. The
            // matching SetAppearance call below keeps the live theme in line with them.
            settings.DarkMode = false; settings.ColorProfile = 0;
            settings.Language = Math.Max(0, Math.Min(1, language.SelectedIndex));
            settings.VideoQualityMode = Math.Max(0, Math.Min(3, videoQuality.SelectedIndex));
            settings.HostDisplayMode = Math.Max(0, Math.Min(3, hostDisplayMode.SelectedIndex));
            settings.CursorHighlightMode = Math.Max(0, Math.Min(4, cursorHighlightMode.SelectedIndex));
            settings.SpecialKeyMode = Math.Max(0, Math.Min(2, specialKeyMode.SelectedIndex));
            settings.HearHostSystemAudio = hostSystemAudio.Checked;
            settings.HearHostMicrophone = hostMicrophone.Checked;
            settings.SendClientSystemAudio = clientSystemAudio.Checked;
            settings.SendClientMicrophone = clientMicrophone.Checked;
            settings.ShowClientPreviewOnHost = clientPreview.Checked;
            // Only the lower bound is clamped, turning a missing selection (-1) into monitor 0.
            settings.ClientPreviewMonitor = Math.Max(0, clientPreviewMonitor.SelectedIndex);
            // Converts the item index back to kbps through the same four-entry list; a missing
            // selection (-1) becomes index 0, 64 kbps.
            settings.AudioBitrateKbps = (new int[] { 64, 96, 128, 192 })[Math.Max(0, audioBitrate.SelectedIndex)];
            settings.AudioSampleRate = (new int[] { 22050, 32000, 44100, 48000 })[Math.Max(0, audioSampleRate.SelectedIndex)];
            settings.AudioChannels = audioChannels.SelectedIndex == 0 ? 1 : 2;
            // Reverses AutoDisconnectIndex: item 0 gives 0, item 1 gives 30, and item n from 2
            // upward gives (n - 1) * 60. For example, item 3 gives 120 minutes and item 10 gives
            // 540.
            settings.AutoDisconnectMinutes = autoDisconnect.SelectedIndex == 0 ? 0 : autoDisconnect.SelectedIndex == 1 ? 30 : (autoDisconnect.SelectedIndex - 1) * 60;
            settings.AutoReconnect = autoReconnect.Checked;
            // Three-state mapping back to storage: Unchecked gives 0, Checked gives 1, and
            // Indeterminate gives 2.
            settings.HostCursorDisplayMode = hostCursorDisplay.CheckState == CheckState.Unchecked ? 0 : hostCursorDisplay.CheckState == CheckState.Checked ? 1 : 2;
            settings.HostConsentMode = Math.Max(0, Math.Min(1, hostConsentMode.SelectedIndex));
            // The save happens before the callback, so the store holds the new values by the time
            // the caller hears about them.
            UserSettingsStore.Save(settings);
            // Reapplies the forced light theme to this dialog and repaints it and all its
            // children.
            UiTheme.SetAppearance(false, 0); UiTheme.ApplyToTree(this); Invalidate(true);
            // The callback gets a clone, so the receiver never holds the dialog's working
            // instance.
            if (settingsChanged != null) settingsChanged(settings.Clone());
        }

        /// <summary>
        /// Lets outside code push a host display mode into the open dialog. The loadingValues guard
        /// keeps the combo change from saving or calling the callback again. A mode of 7 is clamped
        /// to 3 and -2 to 0.
        /// </summary>
        public void SetHostDisplayModeFromHost(int mode)
        {
            mode = Math.Max(0, Math.Min(3, mode));
            // The flag must be set before SelectedIndex changes, because that assignment fires
            // ApplyImmediately at once.
            loadingValues = true;
            settings.HostDisplayMode = mode;
            hostDisplayMode.SelectedIndex = mode;
            loadingValues = false;
        }

        /// <summary>
        /// Switches the localisation language, saves and notifies the callback. It then closes the
        /// dialog, since every control text here was fixed at construction in the old language.
        /// </summary>
        private void LanguageChanged(object sender, EventArgs e)
        {
            if (loadingValues) return;
            settings.Language = Math.Max(0, Math.Min(1, language.SelectedIndex));
            L10n.SetLanguage(settings.Language);
            UserSettingsStore.Save(settings);
            if (settingsChanged != null) settingsChanged(settings.Clone());
            // Retry tells whoever showed the dialog that it closed because of a language change
            // rather than a normal close.
            DialogResult = DialogResult.Retry;
            Close();
        }

        /// <summary>
        /// Copies the defaults field by field into the existing working copy, so Result keeps
        /// pointing at the same object. It then sets the controls with handlers muted, makes one
        /// explicit apply, and shows a confirmation box.
        /// </summary>
        private void ResetAll(object sender, EventArgs e)
        {
            UserSettings defaults = UserSettings.Defaults();
            // Muting here also stops the language assignment below from reaching LanguageChanged,
            // which would otherwise close the dialog during the reset.
            loadingValues = true;
            settings.DarkMode = defaults.DarkMode; settings.ColorProfile = defaults.ColorProfile;
            settings.VideoQualityMode = defaults.VideoQualityMode; settings.HostDisplayMode = defaults.HostDisplayMode; settings.Language = defaults.Language; settings.CursorHighlightMode = defaults.CursorHighlightMode; settings.HearHostSystemAudio = defaults.HearHostSystemAudio;
            settings.SpecialKeyMode = defaults.SpecialKeyMode;
            settings.HearHostMicrophone = defaults.HearHostMicrophone; settings.SendClientSystemAudio = defaults.SendClientSystemAudio; settings.SendClientMicrophone = defaults.SendClientMicrophone;
            settings.ShowClientPreviewOnHost = defaults.ShowClientPreviewOnHost; settings.ClientPreviewMonitor = defaults.ClientPreviewMonitor;
            settings.AudioBitrateKbps = defaults.AudioBitrateKbps; settings.AudioSampleRate = defaults.AudioSampleRate; settings.AudioChannels = defaults.AudioChannels; settings.AutoDisconnectMinutes = defaults.AutoDisconnectMinutes; settings.AutoReconnect = defaults.AutoReconnect; settings.HostCursorDisplayMode = defaults.HostCursorDisplayMode; settings.HostConsentMode = defaults.HostConsentMode;
            // The shortcut entries are cloned from the defaults object rather than assigned, so
            // the working copy does not hold the same shortcut objects as the defaults.
            settings.FullScreen = defaults.FullScreen.Clone(); settings.ToggleLocalRemote = defaults.ToggleLocalRemote.Clone(); settings.MonitorAll = defaults.MonitorAll.Clone(); settings.Monitor1 = defaults.Monitor1.Clone(); settings.Monitor2 = defaults.Monitor2.Clone(); settings.Monitor3 = defaults.Monitor3.Clone(); settings.Monitor4 = defaults.Monitor4.Clone();
            videoQuality.SelectedIndex = defaults.VideoQualityMode;
            hostDisplayMode.SelectedIndex = defaults.HostDisplayMode;
            // The preview monitor, audio, auto-disconnect and host cursor controls below are set
            // to fixed positions rather than read from defaults. The apply call afterwards stores
            // whatever these controls show.
            language.SelectedIndex = defaults.Language;
            cursorHighlightMode.SelectedIndex = defaults.CursorHighlightMode;
            clientPreview.Checked = defaults.ShowClientPreviewOnHost;
            clientPreviewMonitor.SelectedIndex = 0;
            specialKeyMode.SelectedIndex = defaults.SpecialKeyMode;
            // All four audio check boxes are cleared; after the apply call these false values end
            // up in settings.
            hostSystemAudio.Checked = false; hostMicrophone.Checked = false; clientSystemAudio.Checked = false; clientMicrophone.Checked = false;
            audioBitrate.SelectedIndex = 0; audioSampleRate.SelectedIndex = 0; audioChannels.SelectedIndex = 0;
            autoDisconnect.SelectedIndex = 2; autoReconnect.Checked = defaults.AutoReconnect;
            hostCursorDisplay.CheckState = CheckState.Indeterminate;
            hostConsentMode.SelectedIndex = defaults.HostConsentMode;
            // The flag is cleared before the explicit apply, since ApplyImmediately returns at
            // once while it is set.
            loadingValues = false;
            // This single call turns the reset control states into the working copy, saves it, and
            // notifies the callback once instead of once per control.
            ApplyImmediately(null, EventArgs.Empty);
            // A small modal box built in place confirms the reset. Its one button acts as both
            // Accept and Cancel, so Enter and Escape both close it, and the using block disposes
            // it afterwards.
            using (Form confirmation = new Form()) {
                confirmation.Text = "PrinoRel"; confirmation.Icon = AppIcon.Load("Client"); confirmation.Size = new Size(440, 205); confirmation.StartPosition = FormStartPosition.CenterParent;
                confirmation.FormBorderStyle = FormBorderStyle.FixedDialog; confirmation.MaximizeBox = false; confirmation.MinimizeBox = false;
                confirmation.BackColor = UiTheme.Canvas; confirmation.Font = new Font("Segoe UI", 10.0f);
                Label message = new Label(); message.Text = L10n.T("Alle Einstellungen wurden zurückgesetzt.", "All settings have been reset."); message.Font = new Font("Segoe UI Semibold", 10.0f); message.ForeColor = UiTheme.Navy; message.TextAlign = ContentAlignment.MiddleCenter; message.Location = new Point(24, 32); message.Size = new Size(375, 55); confirmation.Controls.Add(message);
                Button ok = new Button(); ok.Text = L10n.T("Schließen", "Close"); ok.Size = new Size(120, 36); ok.Location = new Point(279, 112); ok.DialogResult = DialogResult.OK; UiTheme.PrimaryButton(ok); confirmation.Controls.Add(ok);
                confirmation.AcceptButton = ok; confirmation.CancelButton = ok; UiTheme.ApplyToTree(confirmation); confirmation.ShowDialog(this);
            }
        }

        /// <summary>
        /// Picks the hint text from the selected profile: 0 low latency, 2 high quality, 3
        /// automatic, and anything else, including 1 and -1, gets the balanced text.
        /// </summary>
        private void UpdateVideoQualityHint()
        {
            if (videoQuality.SelectedIndex == 0) videoQualityHint.Text = L10n.T("Für langsame oder schwankende Verbindungen: kleinere Bilder, stärkere Komprimierung und schnellere Aktualisierung.", "For slow or unstable connections: smaller images, stronger compression and faster updates.");
            else if (videoQuality.SelectedIndex == 2) videoQualityHint.Text = L10n.T("Für schnelle, stabile Verbindungen: native Auflösung und sehr hohe Bildqualität.", "For fast, stable connections: native resolution and very high image quality.");
            else if (videoQuality.SelectedIndex == 3) videoQualityHint.Text = L10n.T("Misst Latenz und Datenrate und passt das Profil automatisch an.", "Measures latency and data rate and adjusts the profile automatically.");
            else videoQualityHint.Text = L10n.T("Empfohlener Standard: ausgewogenes Verhältnis aus Reaktionszeit, Schärfe und Datenmenge.", "Recommended default: balanced response time, sharpness and data volume.");
        }
    }
}
