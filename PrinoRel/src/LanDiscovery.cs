/*
 * Finds and announces PrinoRel hosts on the local network and turns an address and port into a
 * short connect code. A client's FindHosts broadcasts a discover message to UDP port 45874 and
 * collects replies for a fixed time, while a host runs LanDiscoveryResponder on a background
 * thread to answer each such message with its machine name and service port. PrinoRelConnectCode
 * packs an IPv4 address and port with a two-byte SHA-256 checksum, and NetworkTools uses it for
 * the code built after a router port mapping is set up and for reading codes the user types.
 */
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
    internal sealed class LanHostInfo {
        public string Name;
        public string Address;
        public int Port;
        public bool IsThisComputer;
        public override string ToString(){return Name + "  –  " + Address + (IsThisComputer?L10n.T("  (dieser PC)", "  (this PC)"):"");}
    }

    internal sealed class LanDiscoveryResponder : IDisposable {
        public const int DiscoveryPort=45874;
        private readonly int prinoRelPort;
        private UdpClient udp;
        private Thread thread;
        private volatile bool running;
        public LanDiscoveryResponder(int port){prinoRelPort=port;}
        /// <summary>
        /// ReuseAddress with ExclusiveAddressUse off lets this bind to port 45874 share the port
        /// with other sockets.
        /// </summary>
        public void Start(){ udp=new UdpClient(); udp.ExclusiveAddressUse=false; udp.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,true); udp.Client.Bind(new IPEndPoint(IPAddress.Any,DiscoveryPort)); running=true; thread=new Thread(new ThreadStart(Loop)); thread.IsBackground=true; thread.Start(); }
        /// <summary>
        /// The reply format is "PRINOREL-LAN-HOST-1|name|port". Any '|' is removed from the machine
        /// name so the reply always splits into exactly three fields. A SocketException after
        /// Dispose ends the loop, and other errors are skipped.
        /// </summary>
        private void Loop(){ while(running){ try{ IPEndPoint remote=new IPEndPoint(IPAddress.Any,0); byte[] data=udp.Receive(ref remote); string request=Encoding.UTF8.GetString(data); if(request!="PRINOREL-LAN-DISCOVER-1")continue; byte[] response=Encoding.UTF8.GetBytes("PRINOREL-LAN-HOST-1|"+Environment.MachineName.Replace("|","")+"|"+prinoRelPort); udp.Send(response,response.Length,remote); }catch(SocketException){ if(!running)break; }catch{} } }
        /// <summary>
        /// running is cleared before Close, so the Receive that Close interrupts ends the loop
        /// instead of being retried.
        /// </summary>
        public void Dispose(){ running=false; try{ if(udp!=null)udp.Close(); }catch{} }
    }

    internal static class LanDiscovery {
        public static List<LanHostInfo> FindHosts(int timeoutMilliseconds){
            Dictionary<string,LanHostInfo> foundByAddress=new Dictionary<string,LanHostInfo>(StringComparer.OrdinalIgnoreCase);
            using(UdpClient client=new UdpClient()){
                // The short receive timeout makes Receive return about every 180 ms so the
                // deadline is checked; each timeout raises a SocketException, which is caught and
                // the loop goes on.
                client.EnableBroadcast=true; client.Client.ReceiveTimeout=180;
                byte[] message=Encoding.UTF8.GetBytes("PRINOREL-LAN-DISCOVER-1");
                // A failed send on one broadcast address is ignored so the others are still tried.
                foreach(IPAddress broadcast in BroadcastAddresses()){ try{ client.Send(message,message.Length,new IPEndPoint(broadcast,LanDiscoveryResponder.DiscoveryPort)); }catch{} }
                DateTime end=DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
                while(DateTime.UtcNow<end){
                    try{
                        IPEndPoint remote=new IPEndPoint(IPAddress.Any,0);
                        string response=Encoding.UTF8.GetString(client.Receive(ref remote));
                        string[] parts=response.Split('|');
                        // Any reply not of the form tag|name|port, or with a non-numeric port, is
                        // skipped.
                        if(parts.Length==3 && parts[0]=="PRINOREL-LAN-HOST-1"){
                            int port; if(!int.TryParse(parts[2],out port)) continue;
                            // Replies are keyed by sender address, so a host reached through
                            // several broadcast addresses appears once, with its latest reply;
                            // IsThisComputer compares the reported name with this machine's name,
                            // ignoring case.
                            foundByAddress[remote.Address.ToString()]=new LanHostInfo{Name=parts[1],Address=remote.Address.ToString(),Port=port,IsThisComputer=string.Equals(parts[1],Environment.MachineName,StringComparison.OrdinalIgnoreCase)};
                        }
                    }catch(SocketException){}
                }
            }
            return new List<LanHostInfo>(foundByAddress.Values);
        }
        private static IEnumerable<IPAddress> BroadcastAddresses(){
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

    internal static class PrinoRelConnectCode {
        public static string Create(IPAddress address,int port){
            byte[] ip=address.MapToIPv4().GetAddressBytes();
            // The port is stored high byte first; the byte casts keep only its low 16 bits.
            byte[] local=new byte[6]; Buffer.BlockCopy(ip,0,local,0,4); local[4]=(byte)(port>>8); local[5]=(byte)port;
            byte[] hash; using(SHA256 sha=SHA256.Create()) hash=sha.ComputeHash(local);
            return "DW1-"+BitConverter.ToString(local,0,4).Replace("-","")+"-"+BitConverter.ToString(local,4,2).Replace("-","")+"-"+hash[0].ToString("X2")+hash[1].ToString("X2");
        }
        public static bool TryParse(string value,out string address,out int port){
            // Case, surrounding space, hyphens and inner spaces are ignored, leaving "DW1" plus 16
            // hex digits, 19 characters in all.
            address=null; port=0; string clean=(value??"").Trim().ToUpperInvariant().Replace("-","").Replace(" ","");
            if(!clean.StartsWith("DW1") || clean.Length!=19)return false;
            try{
                // A non-hex pair makes Convert.ToByte throw, which is turned into false.
                byte[] local=new byte[6]; for(int i=0;i<6;i++) local[i]=Convert.ToByte(clean.Substring(3+i*2,2),16);
                byte[] hash; using(SHA256 sha=SHA256.Create()) hash=sha.ComputeHash(local);
                string expected=hash[0].ToString("X2")+hash[1].ToString("X2");
                // A mistyped digit is rejected unless the changed bytes happen to give the same
                // two checksum bytes; port 0 is rejected even with a matching checksum.
                if(clean.Substring(15,4)!=expected)return false;
                address=new IPAddress(new byte[]{local[0],local[1],local[2],local[3]}).ToString(); port=(local[4]<<8)|local[5];
                return port>0;
            }catch{return false;}
        }
    }

    internal static class NetworkTools {
	        /// <summary>
	        /// Only one router mapping exists per process. It is shared by every
	        /// EnablePrinoRelConnect call.
	        /// </summary>
	        private static UpnpPortMapping connectMapping;

        /// <summary>
        /// Only addresses in 10/8, 172.16/12 and 192.168/16 are kept, in interface order;
        /// GetPrimaryLanAddress returns the first of them or null.
        /// </summary>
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
		            return (b[0]==10) || (b[0]==172 && b[1]>=16 && b[1]<=31) || (b[0]==192 && b[1]==168);
		        }
        public static bool IsPrivateAddress(IPAddress address) {
            byte[] b=address.MapToIPv4().GetAddressBytes();
            // Broader than IsLocalLanAddress: also loopback 127/8, link-local 169.254/16 and the
            // 100.64/10 shared range; the address goes through MapToIPv4 first, so IPv4-mapped
            // IPv6 forms are recognized too.
            return b[0]==10 || b[0]==127 || (b[0]==169 && b[1]==254) || (b[0]==172 && b[1]>=16 && b[1]<=31) || (b[0]==192 && b[1]==168) || (b[0]==100 && b[1]>=64 && b[1]<=127);
        }
		
        public static string EnablePrinoRelConnect(int port,out string error) {
            // A mapping that already exists for this port is reused and only the code is rebuilt,
            // which avoids a second router round-trip. One for another port is removed first.
            if(connectMapping!=null&&connectMapping.Port==port){error=null; return PrinoRelConnectCode.Create(connectMapping.ExternalAddress,port);}
            DisablePrinoRelConnect();
            // When no mapping is created the result is null and error comes from TryCreate's out
            // parameter.
            connectMapping=UpnpPortMapping.TryCreate(port,out error);
            return connectMapping==null?null:PrinoRelConnectCode.Create(connectMapping.ExternalAddress,port);
        }
        public static void DisablePrinoRelConnect(){if(connectMapping!=null){connectMapping.Dispose();connectMapping=null;}}
	        /// <summary>
	        /// A valid connect code replaces port with its own; any other input is returned trimmed
	        /// as an address or name, with port left as passed in.
	        /// </summary>
	        public static string ResolveAddressInput(string input,ref int port){
            string address; int parsedPort;
            if(PrinoRelConnectCode.TryParse(input,out address,out parsedPort)){port=parsedPort;return address;}
            return input.Trim();
        }
    }
}
