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
    sealed class HostSessionControlForm:Form
    {
        readonly Action showDialog; readonly System.Windows.Forms.Timer hideTimer; bool moving; Point moveOffset;
        Point pointerPoint; bool pointerInside;
        /// <summary>
        /// Returning true lets the panel appear over the host desktop without taking keyboard focus
        /// from the active window.
        /// </summary>
        protected override bool ShowWithoutActivation{get{return true;}}
        public HostSessionControlForm (Screen screen, Action onClick)
        {
            showDialog=onClick; Text=PrinoRel.L10n.T("PrinoRel – Sitzung beenden","PrinoRel – End session");
            FormBorderStyle=FormBorderStyle.None; ShowInTaskbar=false; TopMost=true; StartPosition=FormStartPosition.Manual;
            AutoScaleMode=System.Windows.Forms.AutoScaleMode.None; Size=new Size(226,78); Opacity=.84;
            BackColor=Color.FromArgb(151,88,94); Cursor=Cursors.Hand;
            // Starts in the bottom-left corner of the working area, 18 px in from the left and
            // bottom edges, so the taskbar never covers it.
            Location=new Point(screen.WorkingArea.Left+18,screen.WorkingArea.Bottom-Height-18);
            Label title=new Label{Text=PrinoRel.L10n.T("Sitzung beenden","End session"),Font=new Font("Segoe UI Semibold",9),ForeColor=Color.White,BackColor=Color.Transparent,TextAlign=ContentAlignment.MiddleCenter,Location=new Point(5,6),Size=new Size(216,23),Cursor=Cursors.Hand};
            Controls.Add(title);
            Label hint=new Label{Text=PrinoRel.L10n.T("Dieses Feld können Sie mit der\r\nmittleren Maustaste verschieben","You can move this field with the\r\nmiddle mouse button"),Font=new Font("Segoe UI",7.2F),ForeColor=Color.FromArgb(235,244,244,244),BackColor=Color.Transparent,TextAlign=ContentAlignment.MiddleCenter,Location=new Point(5,29),Size=new Size(216,38),Cursor=Cursors.Hand};
            Controls.Add(hint);
            // While a middle-button drag is in progress, a click does not open the dialog.
            EventHandler click=(a,b)=>{if(!moving && showDialog!=null)showDialog();};
            title.Click+=click; hint.Click+=click; Click+=click;
            // The offset uses screen coordinates from Cursor.Position rather than e.Location, so
            // the same handler works whether the form or one of the labels raised the event.
            MouseEventHandler mouseDown=(sender,e)=>{if(e.Button==MouseButtons.Middle){moving=true;moveOffset=new Point(Cursor.Position.X-Left,Cursor.Position.Y-Top);}};
            // PointToClient is called on the form, so the ring position is always in form
            // coordinates, even when the pointer is over a label.
            MouseEventHandler mouseMove=(a,b)=>{pointerPoint=PointToClient(Cursor.Position);pointerInside=true;Invalidate();if(moving)Location=new Point(Cursor.Position.X-moveOffset.X,Cursor.Position.Y-moveOffset.Y);};
            MouseEventHandler mouseUp=(sender,e)=>{if(e.Button==MouseButtons.Middle)moving=false;};
            title.MouseDown+=mouseDown; title.MouseMove+=mouseMove; title.MouseUp+=mouseUp;
            hint.MouseDown+=mouseDown; hint.MouseMove+=mouseMove; hint.MouseUp+=mouseUp;
            title.MouseLeave+=delegate{pointerInside=false;Invalidate();};
            hint.MouseLeave+=delegate{pointerInside=false;Invalidate();};
            MouseDown+=mouseDown; MouseMove+=mouseMove; MouseUp+=mouseUp;
            Paint+=delegate(object sender,PaintEventArgs e){
                // Width-1 and Height-1 keep the 1 px border inside the client area.
                using(Pen border=new Pen(Color.FromArgb(205,160,164)))e.Graphics.DrawRectangle(border,0,0,Width-1,Height-1);
                // The ring is 8×8 and centred on the pointer, so it is offset by 4 in each
                // direction.
                if(pointerInside){e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;using(Pen pointerPen=new Pen(Color.FromArgb(230,255,255,255),2)){e.Graphics.DrawEllipse(pointerPen,pointerPoint.X-4,pointerPoint.Y-4,8,8);}}
            };
            // Hides the panel after 5 s with no host mouse movement.
            hideTimer=new System.Windows.Forms.Timer{Interval=5000}; hideTimer.Tick+=delegate{hideTimer.Stop();Hide();};
            // Calling Stop before Start restarts the countdown; Start alone does not reset a timer
            // that is already running.
            Shown+=delegate{CaptureProtection.Exclude(this);BackColor=Color.FromArgb(151,88,94);BringToFront();hideTimer.Stop();hideTimer.Start();};
        }
        /// <summary>
        /// The IsDisposed check prevents Show from being called on a panel that has already been
        /// closed.
        /// </summary>
        public void NotifyHostMouseMovement(){ if(IsDisposed)return; if(!Visible)Show(); BringToFront(); hideTimer.Stop(); hideTimer.Start(); }
        protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);CaptureProtection.Exclude(this);}
        /// <summary>
        /// Paints a horizontal gradient (angle 0 runs left to right) instead of filling with
        /// BackColor.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e){using(LinearGradientBrush brush=new LinearGradientBrush(ClientRectangle,Color.FromArgb(184,67,78),Color.FromArgb(126,34,48),0F)){e.Graphics.FillRectangle(brush,ClientRectangle);}}
    }
    static class L10n
    {
        public static bool English{get;private set;}
        /// <summary>
        /// Only 1 selects English; every other value means German.
        /// </summary>
        public static void SetLanguage(int language){English=language==1;}
        public static string T(string german,string english){return English?english:german;}
        public static string Characters(int count){return count.ToString()+(English?" characters":" Zeichen");}
        public static string Status(string value)
        {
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
    static class LanDiscovery
    {
        public static List<LanHostInfo> FindHosts(int timeoutMilliseconds)
        {
            // Replies are keyed by responder address, so repeated answers to the several
            // broadcasts overwrite each other. A host reached through several adapters still shows
            // up once per address.
            Dictionary<string,LanHostInfo> results=new Dictionary<string,LanHostInfo>(StringComparer.OrdinalIgnoreCase);
            using(UdpClient udp=new UdpClient())
            {
                // The short receive timeout makes Receive return regularly so the deadline is
                // checked. As a result, the total wait can run up to about 180 ms past
                // timeoutMilliseconds.
                udp.EnableBroadcast=true; udp.Client.ReceiveTimeout=180;
                byte[] query=Encoding.UTF8.GetBytes("PRINOREL-LAN-DISCOVER-1");
                foreach(IPAddress broadcast in BroadcastAddresses())
                {
                    // A failed send on one address is ignored so the remaining addresses are still
                    // tried. The port must equal LanDiscoveryResponder.DiscoveryPort.
                    try{udp.Send(query,query.Length,new IPEndPoint(broadcast,45874));}catch{}
                }
                DateTime until=DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
                while(DateTime.UtcNow<until)
                {
                    try
                    {
                        IPEndPoint remote=new IPEndPoint(IPAddress.Any,0);
                        string[] parts=Encoding.UTF8.GetString(udp.Receive(ref remote)).Split('|');
                        // Only replies with exactly three parts and a numeric port are accepted.
                        // The responder strips '|' from the machine name to keep that count.
                        int port; if(parts.Length==3&&parts[0]=="PRINOREL-LAN-HOST-1"&&int.TryParse(parts[2],out port))
                        results[remote.Address.ToString()]=new LanHostInfo{Name=parts[1],Address=remote.Address.ToString(),Port=port,IsThisComputer=String.Equals(parts[1],Environment.MachineName,StringComparison.OrdinalIgnoreCase)};
                    }catch(SocketException){}
                }
            }
            return new List<LanHostInfo>(results.Values);
        }
        static IEnumerable<IPAddress> BroadcastAddresses()
        {
            yield return IPAddress.Broadcast;
            NetworkInterface[] interfaces=NetworkInterface.GetAllNetworkInterfaces();
            foreach(NetworkInterface nic in interfaces)
            {
                if(nic.OperationalStatus!=OperationalStatus.Up || nic.NetworkInterfaceType==NetworkInterfaceType.Loopback) continue;
                foreach(UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                {
                    if(ip.Address.AddressFamily!=AddressFamily.InterNetwork || ip.IPv4Mask==null) continue;
                    byte[] addressBytes=ip.Address.GetAddressBytes(), maskBytes=ip.IPv4Mask.GetAddressBytes();
                    byte[] broadcast=new byte[4];
                    for(int i=0;i<4;i++) broadcast[i]=(byte)(addressBytes[i]|~maskBytes[i]);
                    yield return new IPAddress(broadcast);
                }
            }
        }
    }
    sealed class LanDiscoveryResponder:IDisposable
    {
        public const int DiscoveryPort=45874;
        readonly int prinoRelPort; UdpClient udp; Thread thread; volatile bool running;
        public LanDiscoveryResponder(int port){prinoRelPort=port;}
        public void Start()
        {
            udp=new UdpClient();
        // v3.9.43: multiple concurrently active interfaces must be
        // possible. The LAN host therefore listens on all interfaces,
        // keeps its dedicated discovery port separate from the main
        // PrinoRel sockets and always replies to the exact sender
        // address that initiated the discovery request.
        udp.ExclusiveAddressUse=false;
            // Socket options must be set before Bind to have any effect.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any,DiscoveryPort));
            // The thread is a background thread so it does not keep the process alive.
            running=true; thread=new Thread(Loop); thread.IsBackground=true; thread.Start();
        }
        void Loop()
        {
            while(running)
            {
                try
                {
                    IPEndPoint remote=new IPEndPoint(IPAddress.Any,0);
                    byte[] request=udp.Receive(ref remote);
                    // The request must match the query text sent by LanDiscovery exactly.
                    if(Encoding.UTF8.GetString(request)!="PRINOREL-LAN-DISCOVER-1") continue;
                    byte[] response=Encoding.UTF8.GetBytes("PRINOREL-LAN-HOST-1|"+Environment.MachineName.Replace("|","")+"|"+prinoRelPort);
                    udp.Send(response,response.Length,remote);
                }catch(SocketException){if(!running)break;}catch{}
            }
        }
        /// <summary>
        /// running is cleared before Close so that the exception raised by Close ends the loop.
        /// </summary>
        public void Dispose(){running=false;try{if(udp!=null)udp.Close();}catch{}}
    }
    /// <summary>
    /// The ListBox uses this text for each entry.
    /// </summary>
    sealed class LanHostInfo{public string Name,Address;public int Port;public bool IsThisComputer;public override string ToString(){return Name+"  –  "+Address+(IsThisComputer?L10n.T("  (dieser PC)","  (this PC)"):"");}}
    sealed class LanHostPickerDialog:GradientForm
    {
        readonly ListBox hosts=new ListBox(); readonly Label state=new Label(); readonly Button use=new Button();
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
            hosts.Location=new Point(26,105); hosts.Size=new Size(550,190); hosts.DoubleClick+=delegate{if(SelectedHost!=null){DialogResult=DialogResult.OK;Close();}}; Controls.Add(hosts);
            state.Location=new Point(27,305); state.Size=new Size(360,30); state.ForeColor=UiTheme.MutedText; Controls.Add(state);
            Button search=new Button{Text=L10n.T("Erneut suchen","Search again"),Size=new Size(135,38),Location=new Point(26,342)}; search.Click+=delegate{StartSearch();}; UiTheme.SecondaryButton(search); Controls.Add(search);
            Button cancel=new Button{Text=L10n.T("Abbrechen","Cancel"),Size=new Size(110,38),Location=new Point(344,342),DialogResult=DialogResult.Cancel}; UiTheme.SecondaryButton(cancel); Controls.Add(cancel);
            use.Text=L10n.T("Übernehmen","Use"); use.Size=new Size(112,38); use.Location=new Point(464,342); use.Enabled=false; use.Click+=delegate{if(SelectedHost!=null){DialogResult=DialogResult.OK;Close();}}; UiTheme.PrimaryButton(use); Controls.Add(use);
            // Searching starts on Shown, so the dialog is visible during the wait.
            hosts.SelectedIndexChanged+=delegate{use.Enabled=SelectedHost!=null;}; Shown+=delegate{StartSearch();};
        }
        void StartSearch()
        {
            hosts.Items.Clear(); use.Enabled=false; state.Text=L10n.T("Suche läuft …","Searching …");
            // The 1.5 s search runs off the UI thread, and its results are marshalled back with
            // BeginInvoke. Preselecting the first entry enables Use through SelectedIndexChanged.
            new Thread(delegate(){List<LanHostInfo> found=LanDiscovery.FindHosts(1500);if(!IsDisposed)BeginInvoke(new MethodInvoker(delegate(){foreach(LanHostInfo host in found)hosts.Items.Add(host);if(hosts.Items.Count>0)hosts.SelectedIndex=0;state.Text=found.Count==0?L10n.T("Kein PrinoRel-Host gefunden. Prüfen Sie Host und Windows-Firewall.","No PrinoRel host found. Check the host and Windows Firewall."):L10n.T(found.Count.ToString()+" Host(s) gefunden",found.Count.ToString()+" host(s) found");}));}){IsBackground=true}.Start();
        }
    }
}
