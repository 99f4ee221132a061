using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PrinoRel.Tests
{
    public class HostPasswordTests
    {
        /// <summary>
        /// Every test starts from a reset config folder.
        /// </summary>
        public HostPasswordTests() { Fresh.Reset(); }

        [Fact]
        public void NewPasswordIsReadBackByAppConfigAndClearsTheLock()
        {
            // The other keys must come through a password change unchanged.
            Fresh.WriteConfig("Role=Host", "Port=47001", "HostLocked=1", "ExchangeDirectory=/tmp/prinorel-exchange", "PermanentConnectEnabled=0");
            string error;
            Assert.True(HostPasswordManager.TrySetPassword("Geheim-42", "Geheim-42", out error));
            AppConfig config = AppConfig.Load();
            // The stored key equals the derivation from the password with the stored salt and
            // iteration count; a password one character off gives a different key.
            Assert.Equal(HostPasswordManager.DeriveKey("Geheim-42", config.Salt, config.Iterations), config.AuthKey);
            Assert.NotEqual(HostPasswordManager.DeriveKey("Geheim-43", config.Salt, config.Iterations), config.AuthKey);
            Assert.Equal(180000, config.Iterations);
            Assert.False(config.HostLocked);
            Assert.Equal("Host", config.Role);
            Assert.Equal(47001, config.Port);
            Assert.Equal("/tmp/prinorel-exchange", config.ExchangeDirectory);
            // AppConfig returns the key, but config.ini itself must hold no AuthKey line.
            Assert.DoesNotContain("AuthKey=", File.ReadAllText(Path.Combine(Fresh.ConfigFolder, "config.ini")));
        }

        [Fact]
        public void MismatchOrEmptyPasswordWritesNothing()
        {
            Fresh.WriteConfig("Role=Host");
            string before = File.ReadAllText(Path.Combine(Fresh.ConfigFolder, "config.ini")), error;
            Assert.False(HostPasswordManager.TrySetPassword("eins", "zwei", out error));
            Assert.False(HostPasswordManager.TrySetPassword("", "", out error));
            // Both refusals leave config.ini byte for byte as before.
            Assert.Equal(before, File.ReadAllText(Path.Combine(Fresh.ConfigFolder, "config.ini")));
        }

        [Fact]
        public void AssistantTestTellsAListeningPortFromAClosedOne()
        {
            // Port 0 lets the system choose a free port; once the listener stops, the same port
            // must be reported as refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.Contains("erfolgreich", ConnectionAssistantDialog.TestConnection("127.0.0.1", port));
            listener.Stop();
            Assert.Contains("abgelehnt", ConnectionAssistantDialog.TestConnection("127.0.0.1", port));
        }
    }
}
