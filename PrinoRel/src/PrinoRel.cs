/*
 * Reads and writes machine-wide settings kept as key=value lines in config.ini under the common
 * application data folder, and builds the window title text. Load starts from the field defaults
 * and overlays each recognised key. Protected values are decrypted with Windows DPAPI in
 * current-user scope, so only the Windows account that wrote them can read them.
 * SavePermanentConnect rewrites the same file, replacing only the permanent-connect entries.
 * AppendPermanentConnectSettings rebuilds those entries from a fresh Load for a caller that
 * assembles its own lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace PrinoRel
{
    /// <summary>
    /// Holds the settings; a default here survives whenever its key is absent from the file or not
    /// applied by Load.
    /// </summary>
    internal sealed class AppConfig
    {
        public string Role = "Client";
        public int Port = 45873;
        public byte[] Salt = new byte[0];
        public int Iterations = 180000;
        public byte[] AuthKey = new byte[0];
        public string PermanentConnectCode = "";
        public string PermanentConnectSecret = "";
        /// <summary>
        /// Becomes true only for the exact value "1"; any other value, such as "true", gives false.
        /// </summary>
        public bool HostLocked;
        // Default auf “aus”: Ein Computer ist standardmäßig NICHT dauerhaft verbindbar.
        public bool PermanentConnectEnabled;
        /// <summary>
        /// The default lies in the shared public Documents folder, so every user on the machine
        /// gets the same path.
        /// </summary>
        public string ExchangeDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "PrinoRel-Austausch");

        public static AppConfig Load()
        {
            AppConfig config = new AppConfig();
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrinoRel-Config", "config.ini");
            // A missing or unreadable file returns the bare defaults, and the exchange directory
            // is then not created.
            if (!File.Exists(path)) return config;
            string[] lines;
            try { lines = File.ReadAllLines(path, Encoding.UTF8); }
            catch (UnauthorizedAccessException) { return config; }
            catch (IOException) { return config; }
            foreach (string raw in lines)
            {
                // Splitting at the first '=' lets values contain '='. Lines with no '=', or with
                // nothing before it, are skipped. Keys are trimmed and matched case-sensitively,
                // and a repeated key overwrites the earlier one.
                int split = raw.IndexOf('=');
                if (split <= 0) continue;
                string key = raw.Substring(0, split).Trim();
                string value = raw.Substring(split + 1).Trim();
                if (key == "Role") config.Role = value;
                else if (key == "Port") int.TryParse(value, out config.Port);
                else if (key == "Salt" && value.Length > 0) config.Salt = Convert.FromBase64String(value);
                else if (key == "Iterations") int.TryParse(value, out config.Iterations);
                else if (key == "AuthKey" && value.Length > 0) config.AuthKey = Convert.FromBase64String(value);
                else if (key == "AuthKeyProtected" && value.Length > 0)
                {
                    // AuthKey and AuthKeyProtected fill the same field, so whichever line comes
                    // later wins.
                    try
                    {
                        byte[] ciphertext = Convert.FromBase64String(value);
                        config.AuthKey = ProtectedData.Unprotect(ciphertext, null, DataProtectionScope.CurrentUser);
                    }
                    catch (CryptographicException)
                    {
                        // Lesbar, aber von anderem Windows-Profil geschützt: behandle als “kein Invite” (kein Crash).
                        config.AuthKey = new byte[0];
                    }
                }
                else if (key == "HostLocked") config.HostLocked = value == "1";
                else if (key == "PermanentConnectEnabled") config.PermanentConnectEnabled = value == "1";
                else if (key == "PermanentConnectCode") config.PermanentConnectCode = Connect2Code.Format(value);
                else if (key == "PermanentConnectSecretProtected" && value.Length > 0)
                {
                    // On any failure the secret is cleared and the feature is turned off.
                    // SavePermanentConnect writes the enabled flag before this entry, so in files
                    // it writes no later line turns the feature back on.
                    try
                    {
                        byte[] ciphertext = Convert.FromBase64String(value);
                        byte[] plain = ProtectedData.Unprotect(ciphertext, null, DataProtectionScope.CurrentUser);
                        config.PermanentConnectSecret = Encoding.UTF8.GetString(plain);
                    }
                    catch
                    {
                        config.PermanentConnectSecret = "";
                        config.PermanentConnectEnabled = false;
                    }
                }
                else if (key == "ExchangeDirectory" && value.Length > 0) config.ExchangeDirectory = value;
            }
            // Creates the configured or default exchange folder before returning; an existing
            // folder is left as it is.
            Directory.CreateDirectory(config.ExchangeDirectory);
            return config;
        }

        /// <summary>
        /// Keeps every other line of config.ini, drops earlier permanent-connect entries regardless
        /// of case, then appends new ones. The flag is always written. Code and secret are written
        /// only when enabled, the code passes Connect2Code.IsValid and the secret is non-empty, so
        /// disabling also discards the stored code and secret.
        /// </summary>
        public static void SavePermanentConnect(string code, string secret, bool enabled)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrinoRel-Config");
            string path = Path.Combine(dir, "config.ini");
            Directory.CreateDirectory(dir);
            List<string> lines = File.Exists(path)
                ? new List<string>(File.ReadAllLines(path, Encoding.UTF8))
                : new List<string>();
            lines.RemoveAll(delegate(string line) {
                return line.StartsWith("PermanentConnectEnabled=", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("PermanentConnectCode=", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("PermanentConnectSecretProtected=", StringComparison.OrdinalIgnoreCase);
            });
            lines.Add("PermanentConnectEnabled=" + (enabled ? "1" : "0"));
            if (enabled && Connect2Code.IsValid(code) && !string.IsNullOrEmpty(secret))
            {
                // Encrypted for the current Windows user only; Load under another profile falls
                // back to an empty secret and turns the feature off.
                byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser);
                lines.Add("PermanentConnectCode=" + Connect2Code.Normalize(code));
                lines.Add("PermanentConnectSecretProtected=" + Convert.ToBase64String(cipher));
            }
            File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Reloads the file and appends its permanent-connect entries to the caller's list in the
        /// same form SavePermanentConnect writes, encrypting the decrypted secret again. If the
        /// secret could not be decrypted, only the flag line is appended.
        /// </summary>
        public static void AppendPermanentConnectSettings(List<string> lines)
        {
            AppConfig current = AppConfig.Load();
            lines.Add("PermanentConnectEnabled=" + (current.PermanentConnectEnabled ? "1" : "0"));
            if (current.PermanentConnectEnabled
                && Connect2Code.IsValid(current.PermanentConnectCode)
                && !string.IsNullOrEmpty(current.PermanentConnectSecret))
            {
                byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(current.PermanentConnectSecret), null, DataProtectionScope.CurrentUser);
                lines.Add("PermanentConnectCode=" + Connect2Code.Normalize(current.PermanentConnectCode));
                lines.Add("PermanentConnectSecretProtected=" + Convert.ToBase64String(cipher));
            }
        }
    }

    internal static class AppInfo
    {
        public const string Version = "3.9.45";
        public const string Author = "Garlelix";
        public const int TrialSeconds = 300; // 5 Minuten
        public const int TrialSessionLimit = 5;

        public static string WindowTitle(string role)
        {
            // For example, role "Host" gives "PrinoRel - Host - v. 3.9.45 (by " followed by Author
            // and ")".
            return "PrinoRel - " + role + " - v. " + Version + " (by " + Author + ")";
        }
    }
}
