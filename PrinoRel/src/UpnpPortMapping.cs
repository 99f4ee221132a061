/*
 * Opens a TCP port on the local router through UPnP and closes it again on Dispose. TryCreate
 * finds a gateway with an SSDP multicast search, downloads its device description, picks the first
 * WANIPConnection or WANPPPConnection service and keeps that service's control URL and type. Each
 * router action then goes through Invoke as a SOAP POST: first GetExternalIPAddress, whose answer
 * must be a public address, then AddPortMapping forwarding the same port number to this PC's
 * address on the router's network. TryCreate reports a failure as a null result plus a
 * two-language message in error, and Dispose sends DeletePortMapping for that port while ignoring
 * any error.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace PrinoRel
{
    internal sealed class UpnpPortMapping : IDisposable
    {
        /// <summary>
        /// Absolute URL that every SOAP call in Invoke posts to, built in TryCreate by resolving
        /// the service's controlURL against the description's location.
        /// </summary>
        private readonly Uri controlUrl;
        /// <summary>
        /// Full serviceType text copied from the description; Invoke uses it as the action
        /// element's namespace and inside the SOAPACTION header, so it must match the router's own
        /// string exactly.
        /// </summary>
        private readonly string serviceType;
        /// <summary>
        /// Serves as both the external and the internal port of the mapping, and Dispose uses it
        /// again to name the mapping to delete.
        /// </summary>
        private readonly int port;

        /// <summary>
        /// Set in TryCreate only after AddPortMapping has returned without an exception.
        /// </summary>
        public IPAddress ExternalAddress { get; private set; }
        public int Port { get { return port; } }

        private UpnpPortMapping(Uri control, string service, int mappedPort)
        {
            controlUrl = control;
            serviceType = service;
            port = mappedPort;
        }

        /// <summary>
        /// On success, returns the mapping and leaves error null. On each failure path, including
        /// any exception, it returns null and sets error; an exception's message is appended to a
        /// generic text.
        /// </summary>
        public static UpnpPortMapping TryCreate(int port, out string error)
        {
            error = null;
            try
            {
                Uri location = DiscoverGateway();
                if (location == null)
                {
                    error = L10n.T("Keine automatische Router-Freigabe gefunden. Prüfen Sie, ob UPnP-Portfreigaben im Router erlaubt sind. Alternativ können Sie TCP-Port " + port + " manuell an diesen Host-PC weiterleiten. Eine öffentliche IPv4-Adresse ist dafür erforderlich.", "No automatic router mapping was found. Check whether UPnP port mappings are allowed in the router. Alternatively, forward TCP port " + port + " manually to this host PC. A public IPv4 address is required.");
                    return null;
                }

                XmlDocument desc = new XmlDocument();
                // With a null resolver, the loader fetches no DTD or external entity that the
                // router's document refers to.
                desc.XmlResolver = null;
                using (WebClient client = new WebClient())
                    desc.LoadXml(client.DownloadString(location));

                XmlNode serviceNode = null;
                // local-name() matches elements whatever namespace prefix the device uses; the
                // first matching WAN IP or PPP connection service in document order is taken.
                foreach (XmlNode node in desc.SelectNodes("//*[local-name()='service']"))
                {
                    XmlNode typeNode = node.SelectSingleNode("./*[local-name()='serviceType']");
                    if (typeNode != null && (typeNode.InnerText.Contains("WANIPConnection") || typeNode.InnerText.Contains("WANPPPConnection")))
                    {
                        serviceNode = node;
                        break;
                    }
                }
                if (serviceNode == null)
                {
                    error = L10n.T("Der Router bietet keine kompatible Internet-Freigabe an.", "The router offers no compatible internet mapping service.");
                    return null;
                }

                string service = serviceNode.SelectSingleNode("./*[local-name()='serviceType']").InnerText;
                // If the chosen service has no controlURL element, SelectSingleNode returns null
                // and reading InnerText throws; the outer catch then reports it.
                string controlPath = serviceNode.SelectSingleNode("./*[local-name()='controlURL']").InnerText;
                // A relative controlURL such as /ctl/IPConn keeps the scheme, host and port of the
                // description's location and replaces only the path; an absolute one replaces the
                // whole URL.
                Uri control = new Uri(location, controlPath);
                UpnpPortMapping mapping = new UpnpPortMapping(control, service, port);

                // This runs before anything is mapped, so a connection without a public address is
                // rejected without leaving a mapping on the router.
                string externalResponse = mapping.Invoke("GetExternalIPAddress", "");
                string externalText = ReadXmlValue(externalResponse, "NewExternalIPAddress");
                IPAddress external;
                // A reply without the element yields null, which TryParse rejects, so that case
                // also ends with the CGNAT message.
                if (!IPAddress.TryParse(externalText, out external) || NetworkTools.IsPrivateAddress(external))
                {
                    error = L10n.T("Der Internetanbieter stellt keine direkt erreichbare öffentliche IPv4-Adresse bereit (möglicherweise CGNAT).", "The internet provider does not supply a directly reachable public IPv4 address (possibly CGNAT).");
                    return null;
                }

                // The internal client must be the address the router sees for this PC, so it is
                // taken from the route toward the control URL's host.
                string localAddress = LocalAddressFor(control);
                if (localAddress == null)
                {
                    error = L10n.T("Keine lokale IPv4-Adresse gefunden.", "No local IPv4 address found.");
                    return null;
                }
                // Under the UPnP IGD AddPortMapping action, an empty NewRemoteHost accepts any
                // remote host, and a lease duration of 0 asks for a mapping that does not expire;
                // that is why Dispose removes it explicitly.
                string arguments = "<NewRemoteHost></NewRemoteHost>" +
                    "<NewExternalPort>" + port + "</NewExternalPort>" +
                    "<NewProtocol>TCP</NewProtocol>" +
                    "<NewInternalPort>" + port + "</NewInternalPort>" +
                    "<NewInternalClient>" + localAddress + "</NewInternalClient>" +
                    "<NewEnabled>1</NewEnabled>" +
                    "<NewPortMappingDescription>PrinoRel Connect</NewPortMappingDescription>" +
                    "<NewLeaseDuration>0</NewLeaseDuration>";
                // A router refusal comes back as an HTTP error status, which GetResponse throws as
                // a WebException and the catch below turns into the error text.
                mapping.Invoke("AddPortMapping", arguments);
                mapping.ExternalAddress = external;
                return mapping;
            }
            catch (Exception ex)
            {
                error = L10n.T("PrinoRel Connect konnte nicht automatisch eingerichtet werden: ", "PrinoRel Connect could not be configured automatically: ") + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Sends one SSDP M-SEARCH per search target. It returns the LOCATION of the first reply
        /// that names a gateway or WAN connection; failing that, the first LOCATION of any other
        /// device, or null if none arrives.
        /// </summary>
        private static Uri DiscoverGateway()
        {
            Uri otherDevice = null;
            using (UdpClient client = new UdpClient())
            {
                // Each Receive gives up after 2.2 s of silence by throwing SocketException, which
                // ends the wait. The 3.2 s deadline is checked only between receives, so a receive
                // started just before it can extend the total to about 5.4 s.
                client.Client.ReceiveTimeout = 2200;
                string[] targets = new string[] { "urn:schemas-upnp-org:device:InternetGatewayDevice:1", "urn:schemas-upnp-org:device:InternetGatewayDevice:2", "urn:schemas-upnp-org:service:WANIPConnection:1", "urn:schemas-upnp-org:service:WANIPConnection:2", "upnp:rootdevice" };
                IPEndPoint multicast = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
                foreach (string target in targets)
                {
                    // MX 2 asks each device to answer within 2 seconds of receiving the search.
                    string request =
                        "M-SEARCH * HTTP/1.1\r\n" +
                        "HOST: 239.255.255.250:1900\r\n" +
                        "MAN: \"ssdp:discover\"\r\n" +
                        "MX: 2\r\n" +
                        "ST: " + target + "\r\n\r\n";
                    byte[] data = Encoding.ASCII.GetBytes(request);
                    // A failed send for one target is ignored, so the remaining targets are still
                    // sent.
                    try { client.Send(data, data.Length, multicast); } catch { }
                }
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(3200);
                while (DateTime.UtcNow < deadline)
                {
                    try
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] buffer = client.Receive(ref from);
                        string response = Encoding.ASCII.GetString(buffer);
                        string[] lines = response.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string line in lines)
                        {
                            if (line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))
                            {
                                // Everything after the header's first colon is taken, so the
                                // colons inside the URL itself stay intact.
                                string url = line.Substring(line.IndexOf(':') + 1).Trim();
                                // A TV or NAS may answer the root-device search before the router.
                                if (response.Contains("InternetGatewayDevice") || response.Contains("WANIPConnection") || response.Contains("WANPPPConnection"))
                                    return new Uri(url);
                                // Only the first non-gateway LOCATION is kept as the fallback.
                                if (otherDevice == null) otherDevice = new Uri(url);
                            }
                        }
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                }
            }
            return otherDevice;
        }

        /// <summary>
        /// Connecting a UDP socket sends no packet; it only makes the OS choose the local address
        /// it would route through to reach the router. A host name resolves to its first DNS
        /// address, and a URI without a port uses 80. Any failure, including a non-IPv4 remote
        /// address, falls back to NetworkTools.GetPrimaryLanAddress, whose result the caller still
        /// checks for null.
        /// </summary>
        private static string LocalAddressFor(Uri destination)
        {
            try
            {
                IPAddress remote;
                if (!IPAddress.TryParse(destination.Host, out remote))
                    remote = Dns.GetHostAddresses(destination.Host)[0];
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.Connect(new IPEndPoint(remote, destination.Port > 0 ? destination.Port : 80));
                    return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
                }
            }
            catch { return NetworkTools.GetPrimaryLanAddress(); }
        }

        /// <summary>
        /// Posts one SOAP request for the given action and returns the raw response body. arguments
        /// must already be XML child elements; they are inserted as given between the action's
        /// start and end tags. The 4.5 s timeout applies to opening the request stream and to
        /// waiting for the response.
        /// </summary>
        private string Invoke(string action, string arguments)
        {
            string body =
                "<?xml version=\"1.0\"?>" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                "<s:Body><u:" + action + " xmlns:u=\"" + serviceType + "\">" + arguments + "</u:" + action + "></s:Body></s:Envelope>";
            byte[] data = Encoding.UTF8.GetBytes(body);
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(controlUrl);
            http.Method = "POST";
            http.ContentType = "text/xml; charset=\"utf-8\"";
            http.Headers["SOAPACTION"] = "\"" + serviceType + "#" + action + "\"";
            http.ContentLength = data.Length;
            http.Timeout = 4500;
            using (Stream stream = http.GetRequestStream()) stream.Write(data, 0, data.Length);
            using (WebResponse response = http.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Parses a SOAP reply and returns the text of the first element with that local name at
        /// any depth, or null if there is none; malformed XML throws from LoadXml.
        /// </summary>
        private static string ReadXmlValue(string xml, string localName)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.LoadXml(xml);
            XmlNode node = document.SelectSingleNode("//*[local-name()='" + localName + "']");
            return node == null ? null : node.InnerText;
        }

        /// <summary>
        /// Identifies the mapping by port and protocol only. Errors are swallowed, and each call
        /// sends the delete request again.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Invoke("DeletePortMapping", "<NewRemoteHost></NewRemoteHost><NewExternalPort>" + port + "</NewExternalPort><NewProtocol>TCP</NewProtocol>");
            }
            catch { }
        }
    }
}
