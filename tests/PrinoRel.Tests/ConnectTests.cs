using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace PrinoRel.Tests
{
    /// <summary>
    /// PrinoRel Connect against the router stand-in and the LAN search, in the test script's
    /// private network namespace, where 10.77.0.2 is on the veth.
    /// </summary>
    public class ConnectTests
    {
        /// <summary>
        /// Five directory levels up from the test assembly's folder is the repository root, where
        /// stubs/ lives.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ConnectTests).Assembly.Location), "../../../../.."));

        /// <summary>
        /// Runs the router stand-in with this external address; its output lines are collected.
        /// </summary>
        private static void WithRouter(string external, Action<List<string>> work, string replyDelay = "0")
        {
            // Filled on the process's output thread and read by the test, so every access takes
            // the lock.
            var lines = new List<string>();
            var info = new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs/upnp_router.py") + "\" --address 10.77.0.2 --external " + external + " --reply-delay " + replyDelay) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process router = Process.Start(info))
            {
                router.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                router.BeginOutputReadLine();
                try
                {
                    Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Count > 0; }, 10000));
                    work(lines);
                }
                finally { router.Kill(); router.WaitForExit(); }
            }
        }

        [Fact]
        public void ConnectCodeCarriesTheRoutersExternalAddressAndTheMappingEndsWithDisable()
        {
            WithRouter("203.0.113.10", lines =>
            {
                string error;
                // The returned code carries the router's external address and the port; error
                // stays null on success.
                string code = NetworkTools.EnablePrinoRelConnect(45991, out error);
                try
                {
                    Assert.Null(error);
                    string address; int port;
                    Assert.True(PrinoRelConnectCode.TryParse(code, out address, out port));
                    Assert.Equal("203.0.113.10", address);
                    Assert.Equal(45991, port);
                    // The mapping points the same external port at this namespace's address.
                    lock (lines) Assert.Contains("added TCP 45991 -> 10.77.0.2:45991", lines);

                    // Another port replaces the mapping.
                    code = NetworkTools.EnablePrinoRelConnect(45993, out error);
                    Assert.True(PrinoRelConnectCode.TryParse(code, out address, out port));
                    Assert.Equal(45993, port);
                    // Skipping the ready line and the first add leaves exactly these two lines, in
                    // this order: the old mapping goes before the new one is added.
                    lock (lines) Assert.Equal(new[] { "deleted TCP 45991", "added TCP 45993 -> 10.77.0.2:45993" }, lines.Skip(2));
                }
                finally { NetworkTools.DisablePrinoRelConnect(); }
                Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Contains("deleted TCP 45993"); }, 5000));
            });
        }

        /// <summary>
        /// A media device on the LAN that answers the root-device search at once, with a
        /// description that has no WAN service; the router answers half a second later.
        /// </summary>
        [Fact]
        public void ADeviceThatAnswersBeforeTheRouterIsPassedOver()
        {
            var description = new HttpListener();
            description.Prefixes.Add("http://10.77.0.2:45996/");
            description.Start();
            description.BeginGetContext(result =>
            {
                HttpListenerContext context;
                try { context = description.EndGetContext(result); }
                catch (ObjectDisposedException) { return; }
                catch (HttpListenerException) { return; }
                // The only service is RenderingControl, with no WAN service, so this device cannot
                // take a port mapping.
                byte[] body = Encoding.UTF8.GetBytes("<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType><serviceList><service><serviceType>urn:schemas-upnp-org:service:RenderingControl:1</serviceType><controlURL>/rc</controlURL></service></serviceList></device></root>");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            // Address reuse lets this socket share port 1900 with other SSDP listeners in the
            // namespace.
            var ssdp = new UdpClient { ExclusiveAddressUse = false };
            ssdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            ssdp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
            ssdp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint sender = null;
                        // Only root-device searches get an answer; all other datagrams are
                        // ignored.
                        if (!Encoding.ASCII.GetString(ssdp.Receive(ref sender)).Contains("ST: upnp:rootdevice")) continue;
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nLOCATION: http://10.77.0.2:45996/tv.xml\r\nST: upnp:rootdevice\r\nUSN: uuid:tv::upnp:rootdevice\r\n\r\n");
                        ssdp.Send(answer, answer.Length, sender);
                    }
                }
                catch (ObjectDisposedException) { }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
            try
            {
                // The "0.5" reply delay makes the router answer after the media device, so the
                // search must go on past the first reply.
                WithRouter("203.0.113.10", lines =>
                {
                    string error;
                    string code = NetworkTools.EnablePrinoRelConnect(45991, out error);
                    // Disable runs before the asserts so no mapping is left behind when one fails.
                    NetworkTools.DisablePrinoRelConnect();
                    Assert.Null(error);
                    Assert.NotNull(code);
                }, "0.5");
            }
            finally { ssdp.Close(); description.Close(); }
        }

        [Fact]
        public void NoRouterAndAPrivateExternalAddressAreReported()
        {
            string error;
            Assert.Null(NetworkTools.EnablePrinoRelConnect(45991, out error));
            Assert.StartsWith("Keine automatische Router-Freigabe gefunden", error);
            WithRouter("10.77.0.9", lines =>
            {
                Assert.Null(NetworkTools.EnablePrinoRelConnect(45991, out error));
                Assert.Contains("CGNAT", error);
                // The refusal comes before any mapping is added.
                lock (lines) Assert.DoesNotContain(lines, line => line.StartsWith("added"));
            });
        }

        [Fact]
        public void LanSearchFindsARunningResponder()
        {
            using (var responder = new LanDiscoveryResponder(45992))
            {
                responder.Start();
                // Other hosts may answer the 1.5-second search, so only the answer on this
                // responder's port counts.
                LanHostInfo host = LanDiscovery.FindHosts(1500).FirstOrDefault(h => h.Port == 45992);
                Assert.NotNull(host);
                Assert.True(host.IsThisComputer);
            }
        }
    }
}
