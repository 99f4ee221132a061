/*
 * Builds a modal settings window with three owner-drawn tabs, and saves each change to a tracked
 * control the moment it happens, so there is no separate OK step. The constructor works on a
 * Clone() of the passed settings and creates each control with its stored value. It then moves
 * most of the General controls onto the connection tab and lays them out again. Handlers that save
 * are attached only at the end of construction, and the loadingValues flag mutes them whenever
 * code, not the user, changes a control. ApplyImmediately is the single path that reads every
 * control back, saves and reports a copy; a language change instead saves and closes the dialog
 * with Retry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrinoRel
{
    /// <summary>
    /// Owns one settings object for its whole lifetime: callers get copies through the changed
    /// callback while editing, and read the working object through Result afterwards.
    /// </summary>
    internal sealed class SettingsDialog : GradientForm
    {
        /// <summary>
        /// Working object from Clone() in the constructor; ApplyImmediately, LanguageChanged,
        /// ResetAll and the shortcut dialog all change this one instance, and Result returns it
        /// directly.
        /// </summary>
        private readonly UserSettings settings;
        private readonly ComboBox language;
        /// <summary>
        /// Runs from 0 (maximum frame rate) to 10 (high image quality); UpdateVideoQualityHint
        /// disables it while videoQualityAutomatic is checked.
        /// </summary>
        private readonly QualitySlider videoQuality;
        private readonly CheckBox videoQualityAutomatic;
        /// <summary>
        /// Percent of the transmitted resolution, 50 to 100 in steps of 5; videoResolutionValue
        /// shows its current value as text.
        /// </summary>
        private readonly QualitySlider videoResolution;
        private readonly CheckBox useH264;
        private readonly Label videoResolutionValue;
        private readonly CheckBox showStatistics;
        private readonly Label videoQualityHint;
        private readonly Label videoQualityHeading;
        private readonly Label videoQualityLowLabel;
        private readonly Label videoQualityHighLabel;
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
        /// <summary>
        /// Three-state box: Unchecked is stored as 0, Checked as 1 and Indeterminate as 2, the
        /// state the hint text calls the automatic default.
        /// </summary>
        private readonly CheckBox hostCursorDisplay;
        private readonly ComboBox hostConsentMode;
        /// <summary>
        /// Optional callback; it receives the result of Clone() after each save rather than the
        /// working object.
        /// </summary>
        private readonly Action<UserSettings> settingsChanged;
        /// <summary>
        /// While true, ApplyImmediately and LanguageChanged return at once, so changes made by code
        /// neither save nor notify.
        /// </summary>
        private bool loadingValues;

        /// <summary>
        /// Returns the working object itself, so it also holds a display mode set by
        /// SetHostDisplayModeFromHost that was never saved.
        /// </summary>
        public UserSettings Result => settings;

        public SettingsDialog(UserSettings source, Action<UserSettings> changedHandler)
        {
            // Edits go to the object returned by Clone(), not to source.
            settings = source.Clone();
            settingsChanged = changedHandler;
            Text = L10n.T("Einstellungen", "Settings");
            Icon = AppIcon.Load("Client");
            Size = new Size(840, 780);
            MinimumSize = new Size(720, 600);
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox=false; MinimizeBox=false;
            Font = new Font("Segoe UI", 8.0f); BackColor = UiTheme.Canvas;

            var title = new Label { Text = L10n.T("Einstellungen", "Settings"), Font = new Font("Segoe UI Semibold", 17), ForeColor=UiTheme.Navy, AutoSize=true, Location=new Point(28,18) }; Controls.Add(title);
            // OwnerDrawFixed leaves all tab header painting to DrawTab; the Fixed size mode gives
            // every header the same 180×32 box.
            var tabs = new TabControl { Location=new Point(28,62), Size=new Size(780,600), Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right, Font=new Font("Segoe UI Semibold", 8.5f), DrawMode=TabDrawMode.OwnerDrawFixed, ItemSize=new Size(180,32), SizeMode=TabSizeMode.Fixed };
            tabs.DrawItem += DrawTab; Controls.Add(tabs);
            var general = NewTab(L10n.T("Allgemein", "General")); var security = NewTab(L10n.T("Verbindung und Sicherheit", "Connection and security")); var audio = NewTab(L10n.T("Audio", "Audio"));
            // These override the 660×470 minimum set in NewTab; the connection tab needs the
            // taller 660 because after the relayout its left column reaches the consent combo near
            // y 596.
            general.AutoScrollMinSize = new Size(740, 430);
            security.AutoScrollMinSize = new Size(740, 660);
            audio.AutoScrollMinSize = new Size(740, 430);
            tabs.TabPages.Add(general); tabs.TabPages.Add(security); tabs.TabPages.Add(audio);

            // left and rightLeft are the x origins of the two 340-wide columns; x 374 between them
            // holds the vertical separator and is also the threshold used when moving controls to
            // the connection tab.
            int left=18, full=340, rightLeft=390, half=340;
            var languageHeading = Heading(L10n.T("Sprache", "Language"), left, 14);
            general.Controls.Add(languageHeading);
            // Item order is the stored value: index 0 and 1 are what settings.Language holds.
            language=NewCombo(left,36,full); language.Items.Add("Deutsch"); language.Items.Add("English"); language.SelectedIndex=settings.Language; general.Controls.Add(language);
            // ShortcutDialog edits the working settings object directly; on OK, ApplyImmediately
            // is called with a null sender so the new shortcuts are saved and reported together
            // with everything else.
            var shortcuts=new Button{Text=L10n.T("Shortcuts festlegen  ›","Configure shortcuts  ›"),AutoSize=true,MinimumSize=new Size(200,32),Location=new Point(left,78)}; shortcuts.Click += delegate { using(var d=new ShortcutDialog(settings)){ if(d.ShowDialog(this)==DialogResult.OK) ApplyImmediately(null,EventArgs.Empty);} }; UiTheme.SecondaryButton(shortcuts); general.Controls.Add(shortcuts);
            var helpHeading = Heading(L10n.T("Hilfe und Diagnose", "Help and diagnostics"), left, 132); general.Controls.Add(helpHeading);
            // The assistant is shown modally and disposed by the using block once it closes.
            var connectionAssistant=new Button{Text=L10n.T("Verbindungsassistent öffnen  ›","Open connection assistant  ›"),AutoSize=true,MinimumSize=new Size(225,34),Location=new Point(left,157)}; connectionAssistant.Click += delegate { using(var d=new ConnectionAssistantDialog("",45873)) d.ShowDialog(this); }; UiTheme.SecondaryButton(connectionAssistant); general.Controls.Add(connectionAssistant);
            var diagnostics=new Button{Text=L10n.T("Diagnosepaket erstellen  ›","Create diagnostics package  ›"),AutoSize=true,MinimumSize=new Size(225,34),Location=new Point(left,199)}; diagnostics.Click += delegate { DiagnosticPackage.Create(this); }; UiTheme.SecondaryButton(diagnostics); general.Controls.Add(diagnostics);
            // Its Top of 241 passes the move test, so it stays on General only because the move
            // loop excludes it by identity.
            var diagnosticsNote = BodyLabel(left,241,690,62); diagnosticsNote.Text=L10n.T("Das Diagnosepaket enthält Programm-, Windows-, Netzwerk- und Firewallinformationen, aber keine Kennwörter, Lizenzschlüssel oder persönlichen Dateien.","The diagnostics package contains application, Windows, network and firewall information, but no passwords, licence keys or personal files."); general.Controls.Add(diagnosticsNote);

            // A Top of 195 meets the move threshold, so this separator ends up on the connection
            // tab, where it is then hidden.
            var generalSeparator=Separator(left,195,full); general.Controls.Add(generalSeparator);
            videoQualityHeading=Heading(L10n.T("Verbindungsgeschwindigkeit und Bildqualität", "Connection speed and image quality"),left,209); general.Controls.Add(videoQualityHeading);
            // The stored mode is clamped to 0–10 because a TrackBar throws for a Value outside
            // Minimum..Maximum; only the hint handler is attached here, the saving one comes at
            // the end of the constructor.
            videoQuality=new QualitySlider{Minimum=0,Maximum=10,TickFrequency=1,SmallChange=1,LargeChange=2,Value=Math.Max(0,Math.Min(10,settings.VideoQualityMode))}; videoQuality.Location=new Point(left,228); videoQuality.Size=new Size(full,42); videoQuality.ValueChanged += delegate { UpdateVideoQualityHint(); }; general.Controls.Add(videoQuality);
            videoQualityLowLabel=BodyLabel(left,278,155,20); videoQualityLowLabel.Text=L10n.T("Maximale Bildrate","Maximum frame rate"); general.Controls.Add(videoQualityLowLabel);
            videoQualityHighLabel=BodyLabel(left+full-155,278,155,20); videoQualityHighLabel.TextAlign=ContentAlignment.MiddleRight; videoQualityHighLabel.Text=L10n.T("Hohe Bildqualität","High image quality"); general.Controls.Add(videoQualityHighLabel);
            videoQualityAutomatic=new CheckBox{Text=L10n.T("Automatisch an Verbindung anpassen","Automatically adapt to connection"),Checked=settings.VideoQualityAutomatic,AutoSize=true,Location=new Point(left,302)}; videoQualityAutomatic.CheckedChanged += delegate { UpdateVideoQualityHint(); }; general.Controls.Add(videoQualityAutomatic);
            videoQualityHint=BodyLabel(left,328,full,58); general.Controls.Add(videoQualityHint);
            // Has to run after videoQualityHint exists, since it writes that label and sets the
            // enabled state of the slider and its labels from the checkbox.
            UpdateVideoQualityHint();
            var resolutionHeading = Heading(L10n.T("Übertragungsauflösung", "Transmission resolution"), left, 384); general.Controls.Add(resolutionHeading);
            // The stored percent goes through NormalizeVideoResolution first; the slider itself
            // throws for values outside 50–100.
            videoResolution=new QualitySlider{Minimum=50,Maximum=100,TickFrequency=5,SmallChange=5,LargeChange=10,Value=UserSettingsStore.NormalizeVideoResolution(settings.VideoResolutionPercent)};
            videoResolution.Location=new Point(left,404); videoResolution.Size=new Size(full,42); general.Controls.Add(videoResolution);
            var resolutionMin=BodyLabel(left,452,100,20); resolutionMin.Text="50 %"; general.Controls.Add(resolutionMin);
            var resolutionMax=BodyLabel(left+full-100,452,100,20); resolutionMax.Text="100 %"; resolutionMax.TextAlign=ContentAlignment.MiddleRight; general.Controls.Add(resolutionMax);
            videoResolutionValue=BodyLabel(left+115,452,full-230,20); videoResolutionValue.TextAlign=ContentAlignment.MiddleCenter; general.Controls.Add(videoResolutionValue);
            // Keeps the centred label in step with later moves; the assignment below sets the
            // first text, because the initial Value was set before this handler existed.
            videoResolution.ValueChanged += delegate { videoResolutionValue.Text=videoResolution.Value+" %"; };
            videoResolutionValue.Text = videoResolution.Value + " %";

            var passwordSeparator=Separator(left,331,full); general.Controls.Add(passwordSeparator);
            var passwordButton=new Button{Text=L10n.T("Host-Kennwort ändern  ›","Change host password  ›"),AutoSize=true,MinimumSize=new Size(200,32),Location=new Point(left,345)}; passwordButton.Click += delegate { HostPasswordManager.LaunchEditor(this); }; UiTheme.SecondaryButton(passwordButton); general.Controls.Add(passwordButton);
            // Chained assignment: the password button and the consent combo are both enabled
            // unless the configured role equals "Client" ignoring case, e.g. a role of "client"
            // disables both.
            bool hostConsentEnabled = passwordButton.Enabled = !string.Equals(AppConfig.Load().Role,"Client",StringComparison.OrdinalIgnoreCase);
            var passwordNote=BodyLabel(left,383,full,65); passwordNote.Text=L10n.T("Das neue Kennwort gilt anschließend für eingehende Verbindungen zu diesem PC. Gespeicherte Kontakte auf anderen Client-PCs müssen danach ebenfalls aktualisiert werden.","The new password applies to incoming connections to this PC. Saved contacts on other client PCs must also be updated."); general.Controls.Add(passwordNote);

            var inactivitySeparator=Separator(left,453,full); general.Controls.Add(inactivitySeparator);
            var inactivityHeading = Heading(L10n.T("Verbindung bei Inaktivität automatisch beenden nach", "Automatically end inactive connection after"), left, 467); general.Controls.Add(inactivityHeading);
            autoDisconnect=NewCombo(left,490,full);
            autoDisconnect.Items.Add(L10n.T("Nie – Verbindung wird vom Benutzer beendet", "Never – connection is ended by the user"));
            autoDisconnect.Items.Add(L10n.T("30 Minuten", "30 minutes"));
            autoDisconnect.Items.Add(L10n.T("1 Stunde", "1 hour"));
            // Adds 2 to 9 hours, giving eleven entries: index 0 never, 1 thirty minutes, 2 one
            // hour, 3 to 10 two to nine hours.
            for (int hours=2;hours<=9;hours++) autoDisconnect.Items.Add(hours.ToString()+L10n.T(" Stunden", " hours"));
            // AutoDisconnectIndex turns the stored minutes into one of those eleven positions.
            autoDisconnect.SelectedIndex=AutoDisconnectIndex(settings.AutoDisconnectMinutes); general.Controls.Add(autoDisconnect);

            autoReconnect=new CheckBox{Text=L10n.T("Unterbrochene Verbindung automatisch wiederherstellen","Automatically restore an interrupted connection"),Checked=settings.AutoReconnect,AutoSize=true,Location=new Point(left,532)}; general.Controls.Add(autoReconnect);

            var hostSecurityHeading = Heading(L10n.T("Verbindungen am Host-PC zulassen", "Allow connections on the Host PC"), left, 572); general.Controls.Add(hostSecurityHeading);
            hostConsentMode=NewCombo(left,596,full);
            hostConsentMode.Items.Add(L10n.T("Nach richtigem Kennwort automatisch zulassen (Standard)", "Allow automatically after correct password (default)"));
            hostConsentMode.Items.Add(L10n.T("Vor jeder Verbindung am Host-PC nachfragen", "Ask on the Host PC before every connection"));
            // Clamped to 0..1 because ComboBox throws for an index beyond its two entries; index 1
            // means asking on the host before every connection.
            hostConsentMode.SelectedIndex=Math.Max(0,Math.Min(1,settings.HostConsentMode)); general.Controls.Add(hostConsentMode);
            hostConsentMode.Enabled=hostConsentEnabled;

            // Its Left of 374 satisfies the move test, so the divider moves to the connection tab
            // with the right column.
            var verticalSeparator=VerticalSeparator(374,14,555); general.Controls.Add(verticalSeparator);
            var displayHeading=Heading(L10n.T("Anzeige auf den Host-Monitoren","Display on host monitors"),rightLeft,14); general.Controls.Add(displayHeading);
            hostDisplayMode=NewCombo(rightLeft,37,half);
            hostDisplayMode.Items.Add(L10n.T("Unverändert – Host-Desktop bleibt vollständig sichtbar","Unchanged – host desktop remains fully visible"));
            hostDisplayMode.Items.Add(L10n.T("Schwarz – Host-Monitore zeigen keinerlei Inhalt","Black – host monitors show no content"));
            hostDisplayMode.Items.Add(L10n.T("PrinoRel-Schutzbild – Logo und Sitzungshinweis","PrinoRel privacy screen – logo and session notice"));
            hostDisplayMode.Items.Add(L10n.T("Diskret gedimmt – Desktop nur noch schemenhaft sichtbar","Dimmed – desktop remains faintly visible"));
            // Clamped to the four entries above, whose order is the stored mode: 0 unchanged, 1
            // black, 2 privacy screen, 3 dimmed.
            hostDisplayMode.SelectedIndex=Math.Max(0,Math.Min(3,settings.HostDisplayMode)); general.Controls.Add(hostDisplayMode);
            var emergencyHint=BodyLabel(rightLeft,72,half,50); emergencyHint.Text=L10n.T("Die Schutzanzeige erscheint nicht im Fernbild. Physisches ALT+ESC öffnet am Host in jedem Anzeigemodus die Sicherheitsabfrage.","The privacy display is excluded from the remote image. Physical Alt+Escape opens the Host security prompt in every display mode."); general.Controls.Add(emergencyHint);
            var firstRightSeparator=Separator(rightLeft,128,half); general.Controls.Add(firstRightSeparator);
            var cursorHeading = Heading(L10n.T("Mauszeiger Host-PC hervorheben", "Highlight host PC mouse pointer"), rightLeft, 142); general.Controls.Add(cursorHeading);
            cursorHighlightMode=NewCombo(rightLeft,165,half);
            cursorHighlightMode.Items.Add(L10n.T("Aus – normale Windows-Darstellung","Off – normal Windows display"));
            cursorHighlightMode.Items.Add(L10n.T("Leuchtring Gelb – besonders auffällig","Yellow ring – highly visible"));
            cursorHighlightMode.Items.Add(L10n.T("Leuchtring Cyan – passend zum PrinoRel-Design","Cyan ring – matches the PrinoRel design"));
            cursorHighlightMode.Items.Add(L10n.T("Zielkreis Rot – präzises Zeigen","Red target – precise pointing"));
            cursorHighlightMode.Items.Add(L10n.T("Pulsierender Ring – maximale Aufmerksamkeit","Pulsing ring – maximum visibility"));
            // Clamped to 0..4, matching the five highlight entries in the order they were added.
            cursorHighlightMode.SelectedIndex=Math.Max(0,Math.Min(4,settings.CursorHighlightMode)); general.Controls.Add(cursorHighlightMode);
            var cursorHint=BodyLabel(rightLeft,200,half,48); cursorHint.Text=L10n.T("Die Hervorhebung erscheint am Host rund um den ferngesteuerten Mauszeiger.","The highlight appears on the host around the remotely controlled pointer."); general.Controls.Add(cursorHint);
            var cursorSeparator=Separator(rightLeft,254,half); general.Controls.Add(cursorSeparator);
            clientPreview=new CheckBox{Text=L10n.T("Verkleinerten Client-Desktop auf dem Host anzeigen","Show a scaled client desktop on the host"),Checked=settings.ShowClientPreviewOnHost,AutoSize=false,Size=new Size(half,28),Location=new Point(rightLeft,268)}; general.Controls.Add(clientPreview);
            var previewMonitorHeading=Heading(L10n.T("Anzuzeigender Client-Monitor:","Client monitor to display:"),rightLeft+20,299); general.Controls.Add(previewMonitorHeading);
            clientPreviewMonitor=NewCombo(rightLeft+20,322,half-20);
            // Lists the screens of the machine running this dialog, numbered from 1, with the
            // primary one marked.
            var screens=Screen.AllScreens;
            for(int s=0;s<screens.Length;s++) clientPreviewMonitor.Items.Add(L10n.T("Client-Monitor ","Client monitor ")+(s+1)+(screens[s].Primary?L10n.T(" (Hauptmonitor)"," (primary)"):""));
            // With no screens a single placeholder entry keeps index 0 valid.
            if(clientPreviewMonitor.Items.Count==0) clientPreviewMonitor.Items.Add(L10n.T("Client-Monitor 1","Client monitor 1"));
            // The stored index is clamped to the last entry, e.g. a saved 2 with two screens
            // selects index 1; the enabled state is set here because the CheckedChanged handler
            // below does not run for the initial value.
            clientPreviewMonitor.SelectedIndex=Math.Max(0,Math.Min(clientPreviewMonitor.Items.Count-1,settings.ClientPreviewMonitor)); clientPreviewMonitor.Enabled=clientPreview.Checked; general.Controls.Add(clientPreviewMonitor);
            clientPreview.CheckedChanged += delegate { clientPreviewMonitor.Enabled=clientPreview.Checked; };
            var previewHint=BodyLabel(rightLeft+20,357,half-20,58); previewHint.Text=L10n.T("Die Vorschau verwendet das gewählte Bildprofil und behält beim Skalieren immer die Monitorproportionen bei.","The preview uses the selected image profile and always preserves the monitor proportions when resized."); general.Controls.Add(previewHint);
            var specialSeparator=Separator(rightLeft,421,half); general.Controls.Add(specialSeparator);
            var specialHeading = Heading(L10n.T("Medien- und Sondertasten", "Media and special keys"), rightLeft, 435); general.Controls.Add(specialHeading);
            specialKeyMode=NewCombo(rightLeft,458,half);
            specialKeyMode.Items.Add(L10n.T("Nur am Client-PC ausführen (Standard)","Use on client PC only (default)"));
            specialKeyMode.Items.Add(L10n.T("Nur an den Host-PC weiterleiten","Forward to host PC only"));
            specialKeyMode.Items.Add(L10n.T("An Client- und Host-PC weiterleiten","Forward to client and host PCs"));
            // Clamped to the three forwarding choices; 0 keeps special keys on the client only.
            specialKeyMode.SelectedIndex=Math.Max(0,Math.Min(2,settings.SpecialKeyMode)); general.Controls.Add(specialKeyMode);
            var specialHint=BodyLabel(rightLeft,493,half,76); specialHint.Text=L10n.T("Steuert Lautstärke-, Medien- und Browser-Tasten. Strg+Alt+Entf kann aus Sicherheitsgründen nicht übertragen werden.","Controls volume, media and browser keys. Ctrl+Alt+Delete cannot be forwarded for security reasons."); general.Controls.Add(specialHint);
            // Any stored mode other than 0 or 1 shows as Indeterminate and is written back as 2 on
            // the next apply.
            hostCursorDisplay=new CheckBox{Text=L10n.T("Host-Mauszeiger beim Client anzeigen","Show Host mouse pointer on the Client"),ThreeState=true,AutoCheck=true,AutoSize=true,Location=new Point(rightLeft,578),CheckState=settings.HostCursorDisplayMode==0?CheckState.Unchecked:(settings.HostCursorDisplayMode==1?CheckState.Checked:CheckState.Indeterminate)}; general.Controls.Add(hostCursorDisplay);
            var hostCursorHint=BodyLabel(rightLeft,608,half,55); hostCursorHint.Text=L10n.T("Automatisch (Standard) blendet den Host-Mauszeiger nur bei einer tatsächlichen Mausbewegung am Host kurz ein.","Automatic (default) briefly shows the Host pointer only when the mouse is actually moved at the Host."); general.Controls.Add(hostCursorHint);

            // Move the existing right-column controls from General to Security.
            var movedSecurityControls=new System.Collections.Generic.List<Control>();
            // Picks every control at or below y 195 or at or right of x 374: the speed,
            // resolution, password, inactivity and consent block plus the whole right column. The
            // help block is kept on General by identity, as the diagnostics button and note sit
            // below 195. Collecting into a list first avoids changing general.Controls while
            // enumerating it.
            foreach(Control c in general.Controls) if(c.Top>=195 || c.Left>=374) { if(c!=helpHeading && c!=connectionAssistant && c!=diagnostics && c!=diagnosticsNote) movedSecurityControls.Add(c); }
            foreach(var c in movedSecurityControls) { general.Controls.Remove(c); security.Controls.Add(c); }

            // Created directly at the top of the connection tab's left column, so the moved video
            // controls are shifted down beneath it.
            useH264=new CheckBox{Text=L10n.T("H.264 für bewegte Bildinhalte verwenden","Use H.264 for moving image content"),Checked=settings.UseH264,AutoSize=true,Location=new Point(left,14)}; security.Controls.Add(useH264);
            var h264Hint=BodyLabel(left+20,40,full-20,34); h264Hint.Text=L10n.T("Ausschalten für reine Textarbeit und geringere Prozessor-/Grafiklast.","Disable for text-only work and lower CPU/GPU load."); security.Controls.Add(h264Hint);
            var h264Separator=Separator(left,78,full); security.Controls.Add(h264Separator);
            // Moved along with the rest but hidden; h264Separator now divides the H.264 option
            // from the video block.
            generalSeparator.Visible=false;
            // From here both columns of the connection tab are laid out again; the creation
            // coordinates only served the General layout and the move test above.
            videoQualityHeading.Location=new Point(left,92);
            videoQuality.Location=new Point(left,112);
            videoQualityLowLabel.Location=new Point(left,160);
            videoQualityHighLabel.Location=new Point(left+full-155,160);
            videoQualityAutomatic.Location=new Point(left,184);
            videoQualityHint.Location=new Point(left,208); videoQualityHint.Size=new Size(full,46);
            resolutionHeading.Location=new Point(left,258);
            videoResolution.Location=new Point(left,278);
            resolutionMin.Location=new Point(left,326);
            resolutionMax.Location=new Point(left+full-100,326);
            videoResolutionValue.Location=new Point(left+115,326);
            passwordSeparator.Location=new Point(left,354);
            passwordButton.Location=new Point(left,368);
            passwordNote.Location=new Point(left,406); passwordNote.Size=new Size(full,54);
            inactivitySeparator.Location=new Point(left,464);
            inactivityHeading.Location=new Point(left,478);
            autoDisconnect.Location=new Point(left,500);
            autoReconnect.Location=new Point(left,538);
            hostSecurityHeading.Location=new Point(left,574);
            hostConsentMode.Location=new Point(left,596);
            // Shortened to 515 so the divider ends with the shorter right column.
            verticalSeparator.Location=new Point(374,14); verticalSeparator.Size=new Size(3,515);
            displayHeading.Location=new Point(rightLeft,14);
            hostDisplayMode.Location=new Point(rightLeft,36);
            emergencyHint.Location=new Point(rightLeft,68); emergencyHint.Size=new Size(half,40);
            firstRightSeparator.Location=new Point(rightLeft,112);
            cursorHeading.Location=new Point(rightLeft,124);
            cursorHighlightMode.Location=new Point(rightLeft,146);
            cursorHint.Location=new Point(rightLeft,178); cursorHint.Size=new Size(half,32);
            // The host pointer option and its hint now sit under the cursor highlight section,
            // ahead of the preview block, although they were created last.
            hostCursorDisplay.Location=new Point(rightLeft,214);
            hostCursorHint.Location=new Point(rightLeft,238); hostCursorHint.Size=new Size(half,36);
            cursorSeparator.Location=new Point(rightLeft,278);
            clientPreview.Location=new Point(rightLeft,292);
            previewMonitorHeading.Location=new Point(rightLeft+20,320);
            clientPreviewMonitor.Location=new Point(rightLeft+20,342);
            previewHint.Location=new Point(rightLeft+20,374); previewHint.Size=new Size(half-20,36);
            specialSeparator.Location=new Point(rightLeft,414);
            specialHeading.Location=new Point(rightLeft,428);
            specialKeyMode.Location=new Point(rightLeft,450);
            specialHint.Location=new Point(rightLeft,482); specialHint.Size=new Size(half,46);
            // Created after the move and added to General, so it stays there even though its y of
            // 316 is past the move threshold.
            showStatistics=new CheckBox{Text=L10n.T("Statistik anzeigen","Show statistics"),Checked=settings.ShowStatistics,AutoSize=true,Location=new Point(left,316)}; general.Controls.Add(showStatistics);

            // The audio tab is built directly in its final layout; nothing on it is moved.
            var audioHeading=Heading(L10n.T("Ton der Fernsitzung","Remote session audio"),22,18); audio.Controls.Add(audioHeading);
            hostSystemAudio=NewAudioCheck(L10n.T("Abspielton des Host-PCs am Client wiedergeben","Play host PC audio on the client"),settings.HearHostSystemAudio,22,50); audio.Controls.Add(hostSystemAudio);
            hostMicrophone=NewAudioCheck(L10n.T("Mikrofon des Host-PCs am Client wiedergeben","Play host PC microphone on the client"),settings.HearHostMicrophone,22,80); audio.Controls.Add(hostMicrophone);
            clientSystemAudio=NewAudioCheck(L10n.T("Abspielton des Client-PCs am Host wiedergeben","Play client PC audio on the host"),settings.SendClientSystemAudio,22,110); audio.Controls.Add(clientSystemAudio);
            clientMicrophone=NewAudioCheck(L10n.T("Mikrofon des Client-PCs am Host wiedergeben","Play client PC microphone on the host"),settings.SendClientMicrophone,22,140); audio.Controls.Add(clientMicrophone);
            audio.Controls.Add(Separator(22,178,690));
            var qualityHeading=Heading(L10n.T("Audioqualität","Audio quality"),22,194); audio.Controls.Add(qualityHeading);
            var bitrateLabel=Heading(L10n.T("Datenrate:","Bit rate:"),22,228); audio.Controls.Add(bitrateLabel);
            // The same four-value array appears here, in ApplyImmediately and in ResetAll, so the
            // order must match in all three; IndexOfInt falls back to 64 kbps when the normalized
            // value is not among them.
            audioBitrate=NewCombo(145,221,205); foreach(int value in new[]{64,96,128,192}) audioBitrate.Items.Add(value+" kbps"); audioBitrate.SelectedIndex=IndexOfInt(new[]{64,96,128,192},UserSettingsStore.NormalizeAudioBitrate(settings.AudioBitrateKbps)); audio.Controls.Add(audioBitrate);
            var sampleLabel=Heading(L10n.T("Sample-Rate:","Sample rate:"),22,268); audio.Controls.Add(sampleLabel);
            // Same scheme for sample rates; a value not in the array selects 22050 Hz.
            audioSampleRate=NewCombo(145,261,205); foreach(int value in new[]{22050,32000,44100,48000}) audioSampleRate.Items.Add(value+" Hz"); audioSampleRate.SelectedIndex=IndexOfInt(new[]{22050,32000,44100,48000},UserSettingsStore.NormalizeAudioSampleRate(settings.AudioSampleRate)); audio.Controls.Add(audioSampleRate);
            var channelsLabel=Heading(L10n.T("Kanäle:","Channels:"),22,308); audio.Controls.Add(channelsLabel);
            // Any stored channel count other than 1 shows as Stereo; ApplyImmediately writes 1 for
            // index 0 and 2 otherwise.
            audioChannels=NewCombo(145,301,205); audioChannels.Items.Add("Mono"); audioChannels.Items.Add("Stereo"); audioChannels.SelectedIndex=settings.AudioChannels==1?0:1; audio.Controls.Add(audioChannels);
            var audioHint=BodyLabel(22,344,690,60); audioHint.Text=L10n.T("Bei stockendem Ton eine niedrigere Datenrate und Mono verwenden. Headsets vermeiden Echo und Rückkopplungen.","If audio stutters, use a lower bit rate and mono. Headsets prevent echo and feedback."); audio.Controls.Add(audioHint);

            // Both buttons are anchored bottom-right so they follow the form when it is resized.
            var reset=new Button{Text=L10n.T("Alles zurücksetzen","Reset all"),AutoSize=true,MinimumSize=new Size(140,34),Location=new Point(515,680),Anchor=AnchorStyles.Bottom|AnchorStyles.Right}; reset.Click+=ResetAll; UiTheme.SecondaryButton(reset); Controls.Add(reset);
            // Only closes; there is no cancel path because every change has already been saved
            // when it was made.
            var close=new Button{Text=L10n.T("Schließen","Close"),AutoSize=true,MinimumSize=new Size(110,34),Location=new Point(680,680),Anchor=AnchorStyles.Bottom|AnchorStyles.Right}; close.Click+=delegate{Close();}; UiTheme.PrimaryButton(close); Controls.Add(close);
            // Themes the whole control tree once, after every control exists and the moves are
            // done.
            UiTheme.ApplyToTree(this);

            // The saving handlers are attached last, so setting initial values above fires
            // nothing; language gets its own handler because changing it closes the dialog.
            videoQuality.ValueChanged += ApplyImmediately; videoResolution.ValueChanged+=ApplyImmediately; videoQualityAutomatic.CheckedChanged+=ApplyImmediately; useH264.CheckedChanged += ApplyImmediately; hostDisplayMode.SelectedIndexChanged += ApplyImmediately; cursorHighlightMode.SelectedIndexChanged += ApplyImmediately; clientPreview.CheckedChanged += ApplyImmediately; clientPreviewMonitor.SelectedIndexChanged += ApplyImmediately; specialKeyMode.SelectedIndexChanged += ApplyImmediately; hostSystemAudio.CheckedChanged += ApplyImmediately; hostMicrophone.CheckedChanged += ApplyImmediately; clientSystemAudio.CheckedChanged += ApplyImmediately; clientMicrophone.CheckedChanged += ApplyImmediately; audioBitrate.SelectedIndexChanged += ApplyImmediately; audioSampleRate.SelectedIndexChanged += ApplyImmediately; audioChannels.SelectedIndexChanged += ApplyImmediately; autoDisconnect.SelectedIndexChanged+=ApplyImmediately; autoReconnect.CheckedChanged+=ApplyImmediately; hostCursorDisplay.CheckStateChanged+=ApplyImmediately; hostConsentMode.SelectedIndexChanged+=ApplyImmediately; showStatistics.CheckedChanged+=ApplyImmediately; language.SelectedIndexChanged+=LanguageChanged;
        }

        /// <summary>
        /// Linear search giving the position of target, or 0 when it is absent, so an unknown value
        /// selects the first entry instead of leaving the combo empty.
        /// </summary>
        private static int IndexOfInt(int[] values,int target)
        {
            for(int i=0;i<values.Length;i++) if(values[i]==target) return i;
            return 0;
        }

        /// <summary>
        /// Maps minutes onto the eleven inactivity entries: 0 to index 0, 30 to index 1, and whole
        /// hours to hours + 1.
        /// </summary>
        private static int AutoDisconnectIndex(int minutes)
        {
            int normalized = UserSettingsStore.NormalizeAutoDisconnect(minutes);
            if(normalized == 0) return 0;
            if(normalized == 30) return 1;
            // E.g. 120 gives 120/60+1 = 3 (two hours), 60 gives 2 and 540 gives 10; the result is
            // clamped to 2..10, and integer division drops leftover minutes, so 150 would also
            // give 3.
            return Math.Max(2,Math.Min(10,normalized/60+1));
        }
        /// <summary>
        /// Horizontal bars are 4 pixels tall; the vertical variant is 3 pixels wide.
        /// </summary>
        private static Panel Separator(int x,int y,int width) => new ThemeSeparatorPanel { Location=new Point(x,y), Size=new Size(width,4), BackColor=UiTheme.SeparatorColor };
        private static Panel VerticalSeparator(int x,int y,int height) => new ThemeSeparatorPanel { Location=new Point(x,y), Size=new Size(3,height), BackColor=UiTheme.SeparatorColor };

        /// <summary>
        /// Paints one tab header, called for each header because the tab control is owner-drawn.
        /// </summary>
        private static void DrawTab(object sender, DrawItemEventArgs e)
        {
            // Shrinks the item rectangle by 2 pixels per side so neighbouring headers stay
            // visually apart.
            var tabs=(TabControl)sender; bool selected=e.Index==tabs.SelectedIndex; Rectangle bounds=e.Bounds; bounds.Inflate(-2,-2);
            // The selected tab gets the input surface colour with dark text; the others use the
            // primary colour with white text.
            Color fill=selected ? UiTheme.InputSurface : UiTheme.Primary; Color text=selected ? Color.FromArgb(48,53,58) : Color.White;
            // Brush and pen are disposed right after use, as this runs on every header repaint.
            using(var b=new SolidBrush(fill)) e.Graphics.FillRectangle(b,bounds); TextRenderer.DrawText(e.Graphics,tabs.TabPages[e.Index].Text,tabs.Font,bounds,text,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
            using(var p=new Pen(Color.FromArgb(18,22,28))) e.Graphics.DrawRectangle(p,bounds);
        }
        /// <summary>
        /// Scrolling is on for every page; the 660×470 minimum is replaced per tab in the
        /// constructor.
        /// </summary>
        private TabPage NewTab(string text) => new GradientTabPage(text) { ForeColor=Color.White, Padding=new Padding(8), AutoScroll=true, AutoScrollMinSize=new Size(660,470) };
        private static Label Heading(string text,int x,int y) => new Label{Text=text,Font=new Font("Segoe UI Semibold",8.5f),ForeColor=UiTheme.Navy,AutoSize=true,Location=new Point(x,y)};
        /// <summary>
        /// AutoSize is off so the hint text wraps inside the given box instead of growing the
        /// label.
        /// </summary>
        private static Label BodyLabel(int x,int y,int width,int height) => new HintLabel { ForeColor=UiTheme.MutedText, Font=new Font("Segoe UI",7.6f,FontStyle.Regular), AutoSize=false, Location=new Point(x,y), Size=new Size(width,height) };
        /// <summary>
        /// DropDownList rules out typed text, so the selection is one of the listed entries or
        /// none.
        /// </summary>
        private static ComboBox NewCombo(int x,int y,int width) => new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,FlatStyle=FlatStyle.Standard,BackColor=UiTheme.SoftBlue,ForeColor=UiTheme.Navy,Font=new Font("Segoe UI Semibold",8.2f),Location=new Point(x,y),Size=new Size(width,28)};
        private static CheckBox NewAudioCheck(string text,bool value,int x,int y) => new CheckBox{Text=text,Checked=value,AutoSize=true,Location=new Point(x,y)};

        /// <summary>
        /// Rebuilds the stored settings from every control, saves them, restyles the form and
        /// reports a copy; all tracked controls and the shortcut and reset paths end here.
        /// </summary>
        private void ApplyImmediately(object sender,EventArgs e)
        {
            // Skips everything while code is filling the controls, so a batch of updates causes no
            // partial saves.
            if(loadingValues) return;
            // Each save forces the light appearance and colour profile 0, matching the
            // SetAppearance(false,0) call below.
            settings.DarkMode = false;
            settings.ColorProfile = 0;
            settings.Language=Math.Max(0,Math.Min(1,language.SelectedIndex));
            // Indexes are clamped and mapped to stored values: bitrate index 2 becomes 128,
            // autoDisconnect index 1 becomes 30 and index 3 becomes (3-1)*60 = 120 minutes.
            // Math.Max(0, …) turns an index of -1 into the first entry. After saving, the theme is
            // reset, reapplied to the tree and the whole form repainted.
            settings.VideoQualityMode=Math.Max(0,Math.Min(10,videoQuality.Value)); settings.VideoQualityAutomatic=videoQualityAutomatic.Checked; settings.VideoResolutionPercent=UserSettingsStore.NormalizeVideoResolution(videoResolution.Value); settings.UseH264=useH264.Checked; settings.ShowStatistics=showStatistics.Checked; settings.HostDisplayMode=Math.Max(0,Math.Min(3,hostDisplayMode.SelectedIndex)); settings.CursorHighlightMode=Math.Max(0,Math.Min(4,cursorHighlightMode.SelectedIndex)); settings.SpecialKeyMode=Math.Max(0,Math.Min(2,specialKeyMode.SelectedIndex)); settings.HearHostSystemAudio=hostSystemAudio.Checked; settings.HearHostMicrophone=hostMicrophone.Checked; settings.SendClientSystemAudio=clientSystemAudio.Checked; settings.SendClientMicrophone=clientMicrophone.Checked; settings.ShowClientPreviewOnHost=clientPreview.Checked; settings.ClientPreviewMonitor=Math.Max(0,clientPreviewMonitor.SelectedIndex); settings.AudioBitrateKbps=new[]{64,96,128,192}[Math.Max(0,audioBitrate.SelectedIndex)]; settings.AudioSampleRate=new[]{22050,32000,44100,48000}[Math.Max(0,audioSampleRate.SelectedIndex)]; settings.AudioChannels=(audioChannels.SelectedIndex==0)?1:2; settings.AutoDisconnectMinutes=autoDisconnect.SelectedIndex==0?0:(autoDisconnect.SelectedIndex==1?30:(autoDisconnect.SelectedIndex-1)*60); settings.AutoReconnect=autoReconnect.Checked; settings.HostCursorDisplayMode=hostCursorDisplay.CheckState==CheckState.Unchecked?0:(hostCursorDisplay.CheckState==CheckState.Checked?1:2); settings.HostConsentMode=Math.Max(0,Math.Min(1,hostConsentMode.SelectedIndex)); UserSettingsStore.Save(settings); UiTheme.SetAppearance(false,0); UiTheme.ApplyToTree(this); Invalidate(true);
            // The callback gets the result of Clone() rather than the working object.
            settingsChanged?.Invoke(settings.Clone());
        }

        /// <summary>
        /// Shows a display mode chosen on the host after clamping it to 0..3, e.g. 7 becomes 3.
        /// With loadingValues set, the combo's change event reaches ApplyImmediately but returns at
        /// once, so the value lands in settings without being saved or sent back through the
        /// callback.
        /// </summary>
        public void SetHostDisplayModeFromHost(int mode)
        {
            mode=Math.Max(0,Math.Min(3,mode));
            loadingValues=true;
            settings.HostDisplayMode=mode;
            hostDisplayMode.SelectedIndex=mode;
            loadingValues=false;
        }

        /// <summary>
        /// Stores and activates the chosen language, saves, notifies the caller and closes the
        /// dialog.
        /// </summary>
        private void LanguageChanged(object sender,EventArgs e)
        {
            // ResetAll sets the language combo with this flag raised, so a reset never closes the
            // dialog here.
            if(loadingValues) return;
            settings.Language=Math.Max(0,Math.Min(1,language.SelectedIndex));
            L10n.SetLanguage(settings.Language);
            UserSettingsStore.Save(settings);
            settingsChanged?.Invoke(settings.Clone());
            // The caller sees Retry instead of the Cancel that a plain close would produce.
            DialogResult=DialogResult.Retry;
            Close();
        }
        /// <summary>
        /// Restores defaults in the working object and the controls, saves once and confirms with a
        /// small notice.
        /// </summary>
        private void ResetAll(object sender,EventArgs e)
        {
            var defaults=UserSettings.Defaults();
            loadingValues=true;
            // Copies each default field into the working object instead of replacing it, so Result
            // and every holder of this instance see the reset; the shortcut bindings are cloned
            // from the defaults.
            settings.DarkMode=defaults.DarkMode; settings.ColorProfile=defaults.ColorProfile; settings.VideoQualityMode=defaults.VideoQualityMode; settings.VideoQualityAutomatic=defaults.VideoQualityAutomatic; settings.VideoResolutionPercent=defaults.VideoResolutionPercent; settings.UseH264=defaults.UseH264; settings.ShowStatistics=defaults.ShowStatistics; settings.HostDisplayMode=defaults.HostDisplayMode; settings.Language=defaults.Language; settings.CursorHighlightMode=defaults.CursorHighlightMode; settings.HearHostSystemAudio=defaults.HearHostSystemAudio;
            settings.SpecialKeyMode=defaults.SpecialKeyMode; settings.HearHostMicrophone=defaults.HearHostMicrophone; settings.SendClientSystemAudio=defaults.SendClientSystemAudio; settings.SendClientMicrophone=defaults.SendClientMicrophone; settings.ShowClientPreviewOnHost=defaults.ShowClientPreviewOnHost; settings.ClientPreviewMonitor=defaults.ClientPreviewMonitor; settings.AudioBitrateKbps=defaults.AudioBitrateKbps; settings.AudioSampleRate=defaults.AudioSampleRate; settings.AudioChannels=defaults.AudioChannels; settings.AutoDisconnectMinutes=defaults.AutoDisconnectMinutes; settings.AutoReconnect=defaults.AutoReconnect; settings.HostCursorDisplayMode=defaults.HostCursorDisplayMode; settings.HostConsentMode=defaults.HostConsentMode; settings.FullScreen=defaults.FullScreen.Clone(); settings.ToggleLocalRemote=defaults.ToggleLocalRemote.Clone(); settings.MonitorAll=defaults.MonitorAll.Clone(); settings.Monitor1=defaults.Monitor1.Clone(); settings.Monitor2=defaults.Monitor2.Clone(); settings.Monitor3=defaults.Monitor3.Clone(); settings.Monitor4=defaults.Monitor4.Clone();
            // Controls are set while loadingValues is raised, so neither the saving handlers nor
            // LanguageChanged fire. ApplyImmediately then reads them back, so these control values
            // decide what is saved for the fields it covers: the four audio boxes become false,
            // autoDisconnect index 2 becomes 60 minutes and the indeterminate pointer box becomes
            // 2.
            videoQuality.Value=defaults.VideoQualityMode; videoQualityAutomatic.Checked=defaults.VideoQualityAutomatic; videoResolution.Value=defaults.VideoResolutionPercent; useH264.Checked=defaults.UseH264; showStatistics.Checked=defaults.ShowStatistics; hostDisplayMode.SelectedIndex=defaults.HostDisplayMode; language.SelectedIndex=defaults.Language; cursorHighlightMode.SelectedIndex=defaults.CursorHighlightMode; clientPreview.Checked=defaults.ShowClientPreviewOnHost; clientPreviewMonitor.SelectedIndex=0; specialKeyMode.SelectedIndex=defaults.SpecialKeyMode; hostSystemAudio.Checked=false; hostMicrophone.Checked=false; clientSystemAudio.Checked=false; clientMicrophone.Checked=false; audioBitrate.SelectedIndex=IndexOfInt(new[]{64,96,128,192},defaults.AudioBitrateKbps); audioSampleRate.SelectedIndex=IndexOfInt(new[]{22050,32000,44100,48000},defaults.AudioSampleRate); audioChannels.SelectedIndex=(defaults.AudioChannels==2)?1:0; autoDisconnect.SelectedIndex=2; autoReconnect.Checked=defaults.AutoReconnect; hostCursorDisplay.CheckState=CheckState.Indeterminate; hostConsentMode.SelectedIndex=defaults.HostConsentMode; loadingValues=false;
            // One save and one callback for the whole reset; the shortcut fields are not read from
            // controls, so they keep the cloned defaults.
            ApplyImmediately(null,EventArgs.Empty);
            // The notice form is built in code and disposed by using after its modal run.
            using(var information=new GradientForm()) {
                information.Text="PrinoRel"; information.Icon=AppIcon.Load("Client"); information.Size=new Size(440,205); information.StartPosition=FormStartPosition.CenterParent; information.FormBorderStyle=FormBorderStyle.FixedDialog; information.MaximizeBox=false; information.MinimizeBox=false; information.BackColor=UiTheme.Canvas; information.Font=new Font("Segoe UI",10.0f);
                var message=new Label{ Text=L10n.T("Alle Einstellungen wurden zurückgesetzt.","All settings have been reset."), Font=new Font("Segoe UI Semibold",10), ForeColor=UiTheme.Navy, TextAlign=ContentAlignment.MiddleCenter, Location=new Point(24,32), Size=new Size(375,55) };
                information.Controls.Add(message);
                var okButton=new Button{ Text=L10n.T("Schließen","Close"), Size=new Size(120,36), Location=new Point(279,112), DialogResult=DialogResult.OK };
                UiTheme.PrimaryButton(okButton);
                information.Controls.Add(okButton);
                // The same button serves as accept and cancel button, so both Enter and Escape
                // close the notice.
                information.AcceptButton=okButton;
                information.CancelButton=okButton;
                UiTheme.ApplyToTree(information);
                information.ShowDialog(this);
            }
        }

        /// <summary>
        /// Syncs the enabled state of the manual quality controls with the automatic checkbox and
        /// picks the matching hint text.
        /// </summary>
        private void UpdateVideoQualityHint()
        {
            bool manual = !videoQualityAutomatic.Checked;
            videoQuality.Enabled = manual;
            videoQualityHeading.Enabled = manual;
            videoQualityLowLabel.Enabled = manual;
            videoQualityHighLabel.Enabled = manual;
            // In automatic mode the slider and its labels are disabled and the hint ends the
            // method; the resolution slider stays active.
            if(videoQualityAutomatic.Checked) { videoQualityHint.Text=L10n.T("Automatik aktiv: PrinoRel regelt Bildrate und Bildqualität. Die Übertragungsauflösung wird weiterhin manuell gewählt.","Automatic mode active: PrinoRel adjusts frame rate and image quality. Transmission resolution is still selected manually."); return; }
            // Level 0 gets the frame-rate text, 9 and 10 the high-quality text, and 1 to 8 a
            // generic line, e.g. level 4 shows "Slider level 4/10 – …".
            if(videoQuality.Value==0) videoQualityHint.Text=L10n.T("Maximale Bildrate: stärkere Komprimierung und keine künstliche Sendepause. Die Auflösung wird unabhängig mit dem zweiten Regler gewählt.","Maximum frame rate: stronger compression and no artificial send delay. Resolution is selected independently with the second slider."); else if(videoQuality.Value>=9) videoQualityHint.Text=L10n.T("Hohe Bildqualität: bis etwa 10 Mbit/s, dafür höhere Übertragungs- und Bestätigungszeit.","High image quality: up to about 10 Mbps, with higher transfer and acknowledgement time."); else videoQualityHint.Text=L10n.T("Reglerstufe ","Slider level ")+videoQuality.Value+"/10 – "+L10n.T("stufenloser Kompromiss aus Bildrate, Schärfe und Datenmenge.","continuous balance of frame rate, sharpness and data volume.");
        }
    }
}
