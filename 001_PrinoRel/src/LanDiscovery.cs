using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Xml;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Media;
using System.Web.Script.Serialization;

namespace PrinoRel {
    /// <summary>
    /// One host that answered discovery. Port is the port that host reported in its reply.
    /// </summary>
    internal sealed class LanHostInfo {
        public string Name;
        public string Address;
        public int Port;
        public bool IsThisComputer;
        public override string ToString(){return Name + "  –  " + Address + (IsThisComputer?L10n.T("  (dieser PC)", "  (this PC)"):"");}
    }

    /// <summary>
    /// Answers UDP discovery requests with this machine's name and port. Any other payload is
    /// ignored.
    /// </summary>
    internal sealed class LanDiscoveryResponder : IDisposable {
        public const int DiscoveryPort=45874;
        private readonly int prinoRelPort;
        private UdpClient udp;
        private Thread thread;
        private volatile bool running;
        public LanDiscoveryResponder(int port){prinoRelPort=port;}
        /// <summary>
        /// ReuseAddress lets more than one instance bind the discovery port on the same machine.
        /// </summary>
        public void Start(){ udp=new UdpClient(); udp.ExclusiveAddressUse=false; udp.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,true); udp.Client.Bind(new IPEndPoint(IPAddress.Any,DiscoveryPort)); running=true; thread=new Thread(new ThreadStart(Loop)); thread.IsBackground=true; thread.Start(); }
        /// <summary>
        /// The reply format is "PRINOREL-LAN-HOST-1|name|port". Any '|' is removed from the machine
        /// name so the reply always splits into exactly three fields. A SocketException after
        /// Dispose ends the loop, and other errors are skipped.
        /// </summary>
        private void Loop(){ while(running){ try{ IPEndPoint remote=new IPEndPoint(IPAddress.Any,0); byte[] data=udp.Receive(ref remote); string request=Encoding.UTF8.GetString(data); if(request!="PRINOREL-LAN-DISCOVER-1")continue; byte[] response=Encoding.UTF8.GetBytes("PRINOREL-LAN-HOST-1|"+Environment.MachineName.Replace("|","")+"|"+prinoRelPort); udp.Send(response,response.Length,remote); }catch(SocketException){ if(!running)break; }catch{} } }
        /// <summary>
        /// Closing the socket unblocks Receive, which then throws so the loop can exit.
        /// </summary>
        public void Dispose(){ running=false; try{ if(udp!=null)udp.Close(); }catch{} }
    }

    internal static class LanDiscovery {
        /// <summary>
        /// Broadcasts one discovery request and collects replies until the timeout. Replies are
        /// keyed by sender address, so a host that answers several broadcasts appears only once and
        /// its latest reply wins.
        /// </summary>
        public static List<LanHostInfo> FindHosts(int timeoutMilliseconds){
            Dictionary<string,LanHostInfo> foundByAddress=new Dictionary<string,LanHostInfo>(StringComparer.OrdinalIgnoreCase);
            using(UdpClient client=new UdpClient()){
                // The short receive timeout makes Receive return regularly, so the deadline is
                // checked even when nobody answers.
                client.EnableBroadcast=true; client.Client.ReceiveTimeout=180;
                byte[] message=Encoding.UTF8.GetBytes("PRINOREL-LAN-DISCOVER-1");
                foreach(IPAddress broadcast in BroadcastAddresses()){ try{ client.Send(message,message.Length,new IPEndPoint(broadcast,LanDiscoveryResponder.DiscoveryPort)); }catch{} }
                DateTime end=DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
                while(DateTime.UtcNow<end){
                    try{
                        IPEndPoint remote=new IPEndPoint(IPAddress.Any,0);
                        string response=Encoding.UTF8.GetString(client.Receive(ref remote));
                        string[] parts=response.Split('|');
                        if(parts.Length==3 && parts[0]=="PRINOREL-LAN-HOST-1"){
                            int port; if(!int.TryParse(parts[2],out port)) continue;
                            // The local machine answers too, so it is flagged by comparing its
                            // name.
                            foundByAddress[remote.Address.ToString()]=new LanHostInfo{Name=parts[1],Address=remote.Address.ToString(),Port=port,IsThisComputer=string.Equals(parts[1],Environment.MachineName,StringComparison.OrdinalIgnoreCase)};
                        }
                    }catch(SocketException){}
                }
            }
            return new List<LanHostInfo>(foundByAddress.Values);
        }
        private static IEnumerable<IPAddress> BroadcastAddresses(){
            // The limited broadcast goes first. After it, each subnet's directed broadcast is
            // added, since the limited broadcast may not reach every interface.
            yield return IPAddress.Broadcast;
            foreach(NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()){
                if(nic.OperationalStatus!=OperationalStatus.Up || nic.NetworkInterfaceType==NetworkInterfaceType.Loopback)continue;
                foreach(UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses){
                    if(address.Address.AddressFamily!=AddressFamily.InterNetwork || address.IPv4Mask==null)continue;
                    byte[] ip=address.Address.GetAddressBytes(), mask=address.IPv4Mask.GetAddressBytes(), b=new byte[4];
                    for(int i=0;i<4;i++)b[i]=(byte)(ip[i]|~mask[i]);
                    yield return new IPAddress(b);
                }
            }
        }
    }

    /// <summary>
    /// The code format is "DW1-" followed by 8 hex digits of IPv4, then 4 hex digits of port, then
    /// the first 2 SHA-256 bytes of those 6 bytes as a checksum. It catches typing mistakes but
    /// does nothing to secure the code.
    /// </summary>
    internal static class PrinoRelConnectCode {
        public static string Create(IPAddress address,int port){
            byte[] ip=address.MapToIPv4().GetAddressBytes();
            // The port is stored big-endian. For example, port 5000 (0x1388) is stored as bytes
            // 0x13 and 0x88.
            byte[] local=new byte[6]; Buffer.BlockCopy(ip,0,local,0,4); local[4]=(byte)(port>>8); local[5]=(byte)port;
            byte[] hash; using(SHA256 sha=SHA256.Create()) hash=sha.ComputeHash(local);
            return "DW1-"+BitConverter.ToString(local,0,4).Replace("-","")+"-"+BitConverter.ToString(local,4,2).Replace("-","")+"-"+hash[0].ToString("X2")+hash[1].ToString("X2");
        }
        public static bool TryParse(string value,out string address,out int port){
            // Dashes and spaces are removed, so "DW1" plus 12 data digits plus 4 check digits
            // makes 19 characters.
            address=null; port=0; string clean=(value??"").Trim().ToUpperInvariant().Replace("-","").Replace(" ","");
            if(!clean.StartsWith("DW1") || clean.Length!=19)return false;
            try{
                byte[] local=new byte[6]; for(int i=0;i<6;i++) local[i]=Convert.ToByte(clean.Substring(3+i*2,2),16);
                byte[] hash; using(SHA256 sha=SHA256.Create()) hash=sha.ComputeHash(local);
                string expected=hash[0].ToString("X2")+hash[1].ToString("X2");
                if(clean.Substring(15,4)!=expected)return false;
                address=new IPAddress(new byte[]{local[0],local[1],local[2],local[3]}).ToString(); port=(local[4]<<8)|local[5];
                // A port of zero is rejected even when the checksum matches.
                return port>0;
            }catch{return false;}
        }
    }

    internal sealed class UpnpPortMapping : IDisposable {
        public IPAddress ExternalAddress { get; private set; }
        private readonly Uri controlUrl; private readonly string serviceType; private readonly int port;
        private UpnpPortMapping(Uri control,string service,int mappedPort){ controlUrl=control; serviceType=service; port=mappedPort; }
        /// <summary>
        /// Finds the router by SSDP, reads its device description, checks for a public external
        /// IPv4 address, then maps TCP port to the same port on this PC. Returns null with a
        /// localized error at the first step that fails.
        /// </summary>
        public static UpnpPortMapping TryCreate(int port,out string error){
            error=null;
            try{
                Uri rootUrl=DiscoverGateway();
                if(rootUrl==null){ error=L10n.T("Keine automatische Router-Freigabe gefunden. Prüfen Sie, ob UPnP-Portfreigaben im Router erlaubt sind. Alternativ können Sie TCP-Port "+port+" manuell an diesen Host-PC weiterleiten. Eine öffentliche IPv4-Adresse ist dafür erforderlich.","No automatic router mapping was found. Check whether UPnP port mappings are allowed in the router. Alternatively, forward TCP port "+port+" manually to this host PC. A public IPv4 address is required."); return null; }
                XmlDocument document; using(WebClient client=new WebClient()){ document=new XmlDocument(); document.LoadXml(client.DownloadString(rootUrl)); }
                XmlNode service=null;
                foreach(XmlNode node in document.SelectNodes("//*[local-name()='service']")){
                    XmlNode type=node.SelectSingleNode("./*[local-name()='serviceType']");
                    // The first WAN IP or WAN PPP connection service found is used.
                    if(type!=null && (type.InnerText.Contains("WANIPConnection") || type.InnerText.Contains("WANPPPConnection"))){ service=node; break; }
                }
                if(service==null){ error=L10n.T("Der Router bietet keine kompatible Internet-Freigabe an.","The router offers no compatible internet mapping service."); return null; }
                string type2=service.SelectSingleNode("./*[local-name()='serviceType']").InnerText;
                string relative=service.SelectSingleNode("./*[local-name()='controlURL']").InnerText;
                Uri control=new Uri(rootUrl,relative);
                UpnpPortMapping mapping=new UpnpPortMapping(control,type2,port);
                // A private or CGNAT external address would make the mapping useless from the
                // internet, so the mapping is never added in that case.
                IPAddress external; if(!IPAddress.TryParse(ReadXmlValue(mapping.Invoke("GetExternalIPAddress",""),"NewExternalIPAddress"),out external) || NetworkTools.IsPrivateAddress(external)){ error=L10n.T("Der Internetanbieter stellt keine direkt erreichbare öffentliche IPv4-Adresse bereit (möglicherweise CGNAT).","The internet provider does not supply a directly reachable public IPv4 address (possibly CGNAT)."); return null; }
                string localAddress=LocalAddressFor(control); if(localAddress==null){ error=L10n.T("Keine lokale IPv4-Adresse gefunden.","No local IPv4 address found."); return null; }
                // A lease duration of 0 asks the router for a mapping with no expiry. It is
                // removed again only by Dispose.
                string addArgs="<NewRemoteHost></NewRemoteHost><NewExternalPort>"+port+"</NewExternalPort><NewProtocol>TCP</NewProtocol><NewInternalPort>"+port+"</NewInternalPort><NewInternalClient>"+localAddress+"</NewInternalClient><NewEnabled>1</NewEnabled><NewPortMappingDescription>PrinoRel Connect</NewPortMappingDescription><NewLeaseDuration>0</NewLeaseDuration>";
                mapping.Invoke("AddPortMapping",addArgs);
                mapping.ExternalAddress=external; return mapping;
            }catch(Exception ex){ error=L10n.T("PrinoRel Connect konnte nicht automatisch eingerichtet werden: ","PrinoRel Connect could not be configured automatically: ")+ex.Message; return null; }
        }
        private static Uri DiscoverGateway(){
            using(UdpClient udp=new UdpClient()){
                udp.Client.ReceiveTimeout=2200;
                // Several search targets are sent because routers answer different ones.
                string[] searchTargets=new[]{"urn:schemas-upnp-org:device:InternetGatewayDevice:1","urn:schemas-upnp-org:device:InternetGatewayDevice:2","urn:schemas-upnp-org:service:WANIPConnection:1","urn:schemas-upnp-org:service:WANIPConnection:2","upnp:rootdevice"};
                IPEndPoint ssdp=new IPEndPoint(IPAddress.Parse("239.255.255.250"),1900);
                foreach(string searchTarget in searchTargets){
                    string request="M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: "+searchTarget+"\r\n\r\n";
                    byte[] bytes=Encoding.ASCII.GetBytes(request);
                    try{ udp.Send(bytes,bytes.Length,ssdp); }catch{}
                }
                DateTime end=DateTime.UtcNow.AddMilliseconds(3200);
                while(DateTime.UtcNow<end){
                    try{ IPEndPoint remote=new IPEndPoint(IPAddress.Any,0); string reply=Encoding.ASCII.GetString(udp.Receive(ref remote));
                        // The first reply that has a LOCATION header wins. A receive timeout ends
                        // the search early.
                        foreach(string line in reply.Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries)) if(line.StartsWith("LOCATION:",StringComparison.OrdinalIgnoreCase)) return new Uri(line.Substring(line.IndexOf(':')+1).Trim());
                    }catch(SocketException){break;}
                }
            }
            return null;
        }
        /// <summary>
        /// Connecting a UDP socket sends no packets. It only selects the route, which shows the
        /// local address the router sees.
        /// </summary>
        private static string LocalAddressFor(Uri destination){
            try{
                IPAddress target; if(!IPAddress.TryParse(destination.Host,out target)) target=Dns.GetHostAddresses(destination.Host)[0];
                using(System.Net.Sockets.Socket socket=new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,System.Net.Sockets.SocketType.Dgram,System.Net.Sockets.ProtocolType.Udp)){
                    socket.Connect(new IPEndPoint(target,destination.Port>0?destination.Port:80));
                    return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
                }
            }catch{ return NetworkTools.GetPrimaryLanAddress(); }
        }
        private string Invoke(string action,string innerArguments){
            // The action name and arguments are inserted into the XML without escaping, so callers
            // pass only fixed names and numeric values.
            string envelope="<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:"+action+" xmlns:u=\""+serviceType+"\">"+innerArguments+"</u:"+action+"></s:Body></s:Envelope>";
            byte[] data=Encoding.UTF8.GetBytes(envelope);
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(controlUrl); request.Method="POST"; request.ContentType="text/xml; charset=\"utf-8\""; request.Headers["SOAPACTION"]="\""+serviceType+"#"+action+"\""; request.ContentLength=data.Length; request.Timeout=4500;
            using(Stream stream=request.GetRequestStream()) stream.Write(data,0,data.Length);
            using(WebResponse response=request.GetResponse()) using(StreamReader reader=new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
        }
        private static string ReadXmlValue(string xml,string localName){ XmlDocument d=new XmlDocument(); d.LoadXml(xml); XmlNode n=d.SelectSingleNode("//*[local-name()='"+localName+"']"); return n==null?null:n.InnerText;}
        /// <summary>
        /// Removes the mapping from the router. Failures are ignored so that closing down never
        /// throws.
        /// </summary>
        public void Dispose(){ try{ Invoke("DeletePortMapping","<NewRemoteHost></NewRemoteHost><NewExternalPort>"+port+"</NewExternalPort><NewProtocol>TCP</NewProtocol>"); }catch{} }
    }

    internal static class NetworkTools {
	        /// <summary>
	        /// Only one router mapping exists per process. It is shared by every
	        /// EnablePrinoRelConnect call.
	        /// </summary>
	        private static UpnpPortMapping connectMapping;

        public static List<string> FindLanAddresses() {
            List<string> result=new List<string>();
            foreach(NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
                if(nic.OperationalStatus!=OperationalStatus.Up || nic.NetworkInterfaceType==NetworkInterfaceType.Loopback) continue;
                foreach(UnicastIPAddressInformation a in nic.GetIPProperties().UnicastAddresses) {
                    if(a.Address.AddressFamily==AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address) && IsLocalLanAddress(a.Address)) result.Add(a.Address.ToString());
                }
            }
            return result;
        }
	        public static string GetPrimaryLanAddress() {
            List<string> items=FindLanAddresses();
            return items.Count==0?null:items[0];
        }
	        private static bool IsLocalLanAddress(IPAddress address) {
		            byte[] b=address.GetAddressBytes();
		            // Only RFC 1918 ranges count, so link-local and CGNAT addresses are not
		            // offered as LAN addresses.
		            return (b[0]==10) || (b[0]==172 && b[1]>=16 && b[1]<=31) || (b[0]==192 && b[1]==168);
		        }
        public static bool IsPrivateAddress(IPAddress address) {
            byte[] b=address.MapToIPv4().GetAddressBytes();
            // This check is wider than the LAN one. It also rejects loopback, link-local
            // 169.254/16 and the CGNAT range 100.64/10.
            return b[0]==10 || b[0]==127 || (b[0]==169 && b[1]==254) || (b[0]==172 && b[1]>=16 && b[1]<=31) || (b[0]==192 && b[1]==168) || (b[0]==100 && b[1]>=64 && b[1]<=127);
        }
		
        public static string EnablePrinoRelConnect(int port,out string error) {
            // A mapping that already exists is reused and only the code is rebuilt, which avoids a
            // second router round-trip.
            if(connectMapping!=null){error=null; return PrinoRelConnectCode.Create(connectMapping.ExternalAddress,port);}
            connectMapping=UpnpPortMapping.TryCreate(port,out error);
            return connectMapping==null?null:PrinoRelConnectCode.Create(connectMapping.ExternalAddress,port);
        }
        public static void DisablePrinoRelConnect(){if(connectMapping!=null){connectMapping.Dispose();connectMapping=null;}}
	        /// <summary>
	        /// A valid connect code replaces both the address and the port. Any other input is
	        /// returned trimmed as a host name or address, and the port is left unchanged.
	        /// </summary>
	        public static string ResolveAddressInput(string input,ref int port){
            string address; int parsedPort;
            if(PrinoRelConnectCode.TryParse(input,out address,out parsedPort)){port=parsedPort;return address;}
            return input.Trim();
        }
    }
}
