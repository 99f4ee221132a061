/*
 * Holds the program's entry point, which either watches another process and then restores the
 * system cursors, or opens the Host or Client window. It also holds the German/English text helper
 * used by all the shown UI text, and a dialog that lists PrinoRel hosts found on the local
 * network. The language must be chosen before any window is built, because each form reads its
 * texts through L10n.T once, in its constructor. The picker dialog runs each search on a
 * background thread and shows only the results of the newest search.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PrinoRel
{
    static class Program
    {
        /// <summary>
        /// "--restore-cursors-after PID", as SystemCursorPrivacy starts it, waits until that
        /// process has ended, restores the system cursors and ends without a window. Otherwise the
        /// Host status window opens, or the Client window where config.ini says Role=Client.
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            // Parsed process id of the watched process; used only in the cursor-restore mode.
            int watched;
            // All three conditions are needed, so a wrong argument count or a non-numeric id falls
            // through to normal startup.
            if(args.Length==2&&args[0]=="--restore-cursors-after"&&int.TryParse(args[1],out watched))
            {
                // Polls every 250 ms. GetProcessById throws ArgumentException once no process with
                // that id is running, which also ends the wait, as does HasExited.
                while(true){try{using(System.Diagnostics.Process process=System.Diagnostics.Process.GetProcessById(watched)){if(process.HasExited)break;}}catch(ArgumentException){break;}Thread.Sleep(250);}
                // Runs only after the watched process has gone, then returns before any visual
                // styles or windows are set up.
                SystemCursorPrivacy.Restore(); return;
            }
            Application.EnableVisualStyles();
            // Loaded first, because every form built afterwards takes its captions from L10n at
            // construction time.
            UserSettings settings=UserSettingsStore.Load(); L10n.SetLanguage(settings.Language); UiTheme.SetAppearance(false,0);
            AppConfig config=AppConfig.Load();
            // The role comparison ignores case, so "client" also opens the Client window. Any
            // other role, including an empty one, opens the Host window.
            Application.Run(string.Equals(config.Role,"Client",StringComparison.OrdinalIgnoreCase)?(Form)new ClientWindow(settings):new HostWindow(config,settings));
        }
    }
    static class L10n
    {
        /// <summary>
        /// Only SetLanguage writes this, so the language stays as it was at startup unless
        /// SetLanguage is called again.
        /// </summary>
        public static bool English{get;private set;}
        /// <summary>
        /// Only 1 selects English; every other value means German.
        /// </summary>
        public static void SetLanguage(int language){English=language==1;}
        public static string T(string german,string english){return English?english:german;}
        /// <summary>
        /// For example, a count of 12 gives "12 characters" in English and "12 Zeichen" otherwise.
        /// </summary>
        public static string Characters(int count){return count.ToString()+(English?" characters":" Zeichen");}
        public static string Status(string value)
        {
            // German mode needs no translation, since status texts are produced in German. Null or
            // empty values come back unchanged rather than throwing on Replace.
            if(!English || string.IsNullOrEmpty(value)) return value;
            // The order of these replacements matters: longer phrases must come before their
            // substrings. For example, "Verbindung fehlgeschlagen" becomes "Connection failed"; if
            // "fehlgeschlagen" were replaced first, the result would be "Verbindung failed".
            return value.Replace("bereit – wartet auf eine Verbindung","ready – waiting for a connection")
                .Replace("Client verbunden","Client connected").Replace("Verbunden","Connected")
                .Replace("Verbindung getrennt","Disconnected").Replace("Verbindung beendet","Connection ended")
                .Replace("Verbindung fehlgeschlagen","Connection failed")
                .Replace("Dateien/Ordner werden","Files/folders are being")
                .Replace("Datei-/Ordnerübertragung","File/folder transfer")
                .Replace("Dateiübertragung","File transfer").Replace("wurde abgebrochen","was cancelled")
                .Replace("abgeschlossen","completed").Replace("fehlgeschlagen","failed")
                .Replace("auf dem Client-Desktop gespeichert","saved on the Client desktop")
                .Replace("auf dem Host-Desktop gespeichert","saved on the Host desktop")
                .Replace("Keine gültige Host-Konfiguration gefunden","No valid Host configuration found")
                .Replace("Neue Sitzungen gesperrt – bitte Host-Kennwort ändern","New sessions blocked – please change the Host password")
                .Replace("Fehler","Error");
        }
    }
    /// <summary>
    /// Modal chooser. A caller reads SelectedHost after the dialog returns DialogResult.OK.
    /// </summary>
    sealed class LanHostPickerDialog:GradientForm
    {
        /// <summary>
        /// searchNumber counts the searches started, so late results from an older search can be
        /// recognised and dropped.
        /// </summary>
        readonly ListBox hosts=new ListBox(); readonly Label state=new Label(); readonly Button use=new Button(); int searchNumber;
        /// <summary>
        /// Null when nothing is selected.
        /// </summary>
        public LanHostInfo SelectedHost{get{return hosts.SelectedItem as LanHostInfo;}}
        public LanHostPickerDialog()
        {
            Text=L10n.T("PrinoRel-Hosts im lokalen Netzwerk","PrinoRel hosts on the local network"); Icon=AppIcon.Load("Client"); Size=new Size(620,430); StartPosition=FormStartPosition.CenterParent;
            Font=new Font("Segoe UI",10F); BackColor=UiTheme.Canvas;
            Label header=new Label{Text=L10n.T("LAN-Verbindung auswählen","Select LAN connection"),Font=new Font("Segoe UI Semibold",17F),AutoSize=true,Location=new Point(24,22)}; Controls.Add(header);
            Label explanation=new HintLabel{Text=L10n.T("PrinoRel sucht automatisch nach laufenden Hosts im selben lokalen Netzwerk. Der eigene PC wird gekennzeichnet; mehrere eigene Einträge entstehen durch mehrere aktive Netzwerkadapter, zum Beispiel WLAN, Netzwerkkabel oder VPN.","PrinoRel automatically searches for running hosts on the same local network. This PC is marked; multiple local entries result from multiple active network adapters, such as Wi-Fi, Ethernet or VPN."),Location=new Point(26,62),Size=new Size(550,42)}; Controls.Add(explanation);
            // A double-click on empty space leaves SelectedHost null and does nothing.
            hosts.Location=new Point(26,105); hosts.Size=new Size(550,190); hosts.DoubleClick+=delegate{if(SelectedHost!=null){DialogResult=DialogResult.OK;Close();}}; Controls.Add(hosts);
            state.Location=new Point(27,305); state.Size=new Size(360,30); state.ForeColor=UiTheme.MutedText; Controls.Add(state);
            Button search=new Button{Text=L10n.T("Erneut suchen","Search again"),Size=new Size(135,38),Location=new Point(26,342)}; search.Click+=delegate{StartSearch();}; UiTheme.SecondaryButton(search); Controls.Add(search);
            // Setting DialogResult on the button lets WinForms close the modal dialog with Cancel
            // without a click handler.
            Button cancel=new Button{Text=L10n.T("Abbrechen","Cancel"),Size=new Size(110,38),Location=new Point(344,342),DialogResult=DialogResult.Cancel}; UiTheme.SecondaryButton(cancel); Controls.Add(cancel);
            use.Text=L10n.T("Übernehmen","Use"); use.Size=new Size(112,38); use.Location=new Point(464,342); use.Enabled=false; use.Click+=delegate{if(SelectedHost!=null){DialogResult=DialogResult.OK;Close();}}; UiTheme.PrimaryButton(use); Controls.Add(use);
            // Searching starts on Shown, so the dialog is visible during the wait.
            hosts.SelectedIndexChanged+=delegate{use.Enabled=SelectedHost!=null;}; Shown+=delegate{StartSearch();};
        }
        void StartSearch()
        {
            // Use is disabled here, so an entry from an earlier search cannot be accepted while a
            // new one runs.
            hosts.Items.Clear(); use.Enabled=false; state.Text=L10n.T("Suche läuft …","Searching …");
            // Each search captures its own number. For example, if Search again is pressed twice,
            // threads 1 and 2 run. When thread 1 finishes, searchNumber is already 2, so its list
            // is discarded. The window handle can vanish between the IsDisposed check and
            // BeginInvoke; the InvalidOperationException raised then is caught and the results are
            // dropped.
            int number=++searchNumber;
            // The 1.5 s search runs off the UI thread, and its results are marshalled back with
            // BeginInvoke, only for the latest search and while the dialog is open. Preselecting the
            // first entry enables Use through SelectedIndexChanged.
            new Thread(delegate(){List<LanHostInfo> found=LanDiscovery.FindHosts(1500);try{if(!IsDisposed)BeginInvoke(new MethodInvoker(delegate(){if(number!=searchNumber)return;foreach(LanHostInfo host in found)hosts.Items.Add(host);if(hosts.Items.Count>0)hosts.SelectedIndex=0;state.Text=found.Count==0?L10n.T("Kein PrinoRel-Host gefunden. Prüfen Sie Host und Windows-Firewall.","No PrinoRel host found. Check the host and Windows Firewall."):L10n.T(found.Count.ToString()+" Host(s) gefunden",found.Count.ToString()+" host(s) found");}));}catch(InvalidOperationException){}}){IsBackground=true}.Start();
        }
    }
}
