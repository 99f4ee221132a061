/*
 * Shows a dialog that lists hosts found by LanDiscovery.FindHosts and lets the user pick one. A
 * search runs on a background thread when the dialog is first shown and again on "Search again".
 * Each search clears the list, disables "Use" and posts its results back to the UI thread. A
 * double-click or "Use" closes the dialog with DialogResult.OK, and the caller reads SelectedHost.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PrinoRel {
internal sealed class LanHostPickerDialog : Form {
 private readonly ListBox hosts=new ListBox();
 private readonly Label state=new Label();
 private readonly Button use=new Button();
 /// <summary>
 /// Only StartSearch changes this and only the posted callback reads it, both on the UI thread, so
 /// no locking is needed.
 /// </summary>
 private int searchNumber;
 /// <summary>
 /// Null when nothing is selected or the selected item is not a LanHostInfo.
 /// </summary>
 public LanHostInfo SelectedHost { get { return hosts.SelectedItem as LanHostInfo; } }
 public LanHostPickerDialog() {
  Text=L10n.T("PrinoRel-Hosts im lokalen Netzwerk","PrinoRel hosts on the local network");
  Icon=AppIcon.Load("Client"); Size=new Size(620,430); StartPosition=FormStartPosition.CenterParent; Font=new Font("Segoe UI",10);
  BackColor=UiTheme.Canvas;
  Label title=new Label{Text=L10n.T("LAN-Verbindung auswählen","Select LAN connection"),Font=new Font("Segoe UI Semibold",17),AutoSize=true,Location=new Point(24,22)}; Controls.Add(title);
  Label hint=new HintLabel{Text=L10n.T("PrinoRel sucht automatisch nach laufenden Hosts im selben lokalen Netzwerk. Der eigene PC wird gekennzeichnet; mehrere eigene Einträge entstehen durch mehrere aktive Netzwerkadapter, zum Beispiel WLAN, Netzwerkkabel oder VPN.","PrinoRel automatically searches for running hosts on the same local network. This PC is marked; multiple local entries result from multiple active network adapters, such as Wi-Fi, Ethernet or VPN."),Location=new Point(26,62),Size=new Size(550,42)}; Controls.Add(hint);
  // A double-click on empty space leaves SelectedHost null and does nothing.
  hosts.Location=new Point(26,105); hosts.Size=new Size(550,190); hosts.DoubleClick+=delegate{ if(SelectedHost!=null){DialogResult=DialogResult.OK;Close();} }; Controls.Add(hosts);
  state.Location=new Point(27,305); state.Size=new Size(360,30); state.ForeColor=UiTheme.MutedText; Controls.Add(state);
  Button again=new Button{Text=L10n.T("Erneut suchen","Search again"),Size=new Size(135,38),Location=new Point(26,342)}; again.Click+=delegate{StartSearch();}; UiTheme.SecondaryButton(again); Controls.Add(again);
  Button cancel=new Button{Text=L10n.T("Abbrechen","Cancel"),Size=new Size(110,38),Location=new Point(344,342),DialogResult=DialogResult.Cancel}; UiTheme.SecondaryButton(cancel); Controls.Add(cancel);
  use.Text=L10n.T("Übernehmen","Use"); use.Size=new Size(112,38); use.Location=new Point(464,342); use.Enabled=false;
  use.Click+=delegate{if(SelectedHost!=null){DialogResult=DialogResult.OK;Close();}}; UiTheme.PrimaryButton(use); Controls.Add(use);
  // Keeps "Use" enabled only while a host is selected.
  hosts.SelectedIndexChanged+=delegate{use.Enabled=SelectedHost!=null;};
  // Starting on Shown rather than in the constructor means the window handle already exists when
  // BeginInvoke is called.
  Shown+=delegate{StartSearch();};
 }
 private void StartSearch() {
  hosts.Items.Clear(); use.Enabled=false; state.Text=L10n.T("Suche läuft …","Searching …");
  // Only the latest search fills the list; an earlier one still running is ignored.
  int number=++searchNumber;
  // The blocking discovery call runs off the UI thread so the dialog stays responsive.
  var thread=new System.Threading.Thread(delegate(){List<LanHostInfo> result=LanDiscovery.FindHosts(1500);
   // Results are added through BeginInvoke because list controls may only be touched on the UI
   // thread; the IsDisposed check and the catch skip this when the dialog was closed during the
   // search.
   if(IsDisposed)return; try{BeginInvoke((MethodInvoker)delegate{if(number!=searchNumber)return;foreach(var h in result)hosts.Items.Add(h);
    // Setting the index raises SelectedIndexChanged, which enables "Use".
    if(hosts.Items.Count>0)hosts.SelectedIndex=0;
    state.Text=result.Count==0?L10n.T("Kein PrinoRel-Host gefunden. Prüfen Sie Host und Windows-Firewall.","No PrinoRel host found. Check the host and Windows Firewall."):L10n.T(result.Count+" Host(s) gefunden",result.Count+" host(s) found");
   });}catch(System.InvalidOperationException){}
  });
  // A background thread does not keep the process alive after the dialog closes.
  thread.IsBackground=true; thread.Start();
 }
}}
