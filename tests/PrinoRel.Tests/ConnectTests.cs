using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        private static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ConnectTests).Assembly.Location), "../../../../.."));

        /// <summary>
        /// Runs the router stand-in with this external address; its output lines are collected.
        /// </summary>
        private static void WithRouter(string external, Action<List<string>> work)
        {
            var lines = new List<string>();
            var info = new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs/upnp_router.py") + "\" --address 10.77.0.2 --external " + external) { UseShellExecute = false, RedirectStandardOutput = true };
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
                string code = NetworkTools.EnablePrinoRelConnect(45991, out error);
                try
                {
                    Assert.Null(error);
                    string address; int port;
                    Assert.True(PrinoRelConnectCode.TryParse(code, out address, out port));
                    Assert.Equal("203.0.113.10", address);
                    Assert.Equal(45991, port);
                    lock (lines) Assert.Contains("added TCP 45991 -> 10.77.0.2:45991", lines);
                }
                finally { NetworkTools.DisablePrinoRelConnect(); }
                Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Contains("deleted TCP 45991"); }, 5000));
            });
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
                lock (lines) Assert.DoesNotContain(lines, line => line.StartsWith("added"));
            });
        }

        [Fact]
        public void LanSearchFindsARunningResponder()
        {
            using (var responder = new LanDiscoveryResponder(45992))
            {
                responder.Start();
                LanHostInfo host = LanDiscovery.FindHosts(1500).FirstOrDefault(h => h.Port == 45992);
                Assert.NotNull(host);
                Assert.True(host.IsThisComputer);
            }
        }
    }
}
