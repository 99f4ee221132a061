/*
 * Installs, checks and removes the licence, and keeps the trial counter. license.ini and trial.ini
 * sit in the shared PrinoRel-Config folder as key=value lines, and ReadValues reads both. Every
 * check verifies the stored code again instead of trusting the file's contents.
 * CanStartClientSession combines the licence check with the trial count, and CountTrialSession
 * raises that count by one per call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PrinoRel
{
    /// <summary>
    /// Name and e-mail of a licence whose code passed Verify; only TryGetInstalled and Install
    /// create it.
    /// </summary>
    internal sealed class LicenseInfo
    {
        public string Name;
        public string Email;
    }

    /// <summary>
    /// The licence unlocks outgoing Client connections. An activation code is an RSA signature
    /// (SHA-256, Base64) over the licensee's name and e-mail address, checked offline against the
    /// public key below. Without a licence a Client has AppInfo.TrialSessionLimit trial sessions
    /// of AppInfo.TrialSeconds each; a Host needs none.
    /// </summary>
    internal static class LicenseManager
    {
        /// <summary>
        /// RSA public key in XML form, loaded afresh by Verify for every check.
        /// </summary>
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>mNaGXzsJ6i8ciyo7MIo11vJgSpugSDgZpmznzECuUv0HX/YO/UD2RUfrcpkH3pjOjK3Ja6vKtFxC3l9xTvP+4BqZwbh6Iko2nPuCs9WWh8WwwPlXvJOFxzGx1XK1f7nid/hj8QxJkT9P6YN55+ZfiN1HmAS+6INZP8MYU2DcUoyHynkAUHDePyqQrNi5LQ3CW2rQ7CcadEvEPk+KIq8Dx0lhk0k2CBihE2QFqYWQlF/2gUxW3SSm52P9R/YAoJhV999WkC3gi7yO6FYbSzYidcTLk0yYQDSaeBOTcx/LOFpwyFoAn54IkQ7Z3lfsc4iJzzjAeltlTGK5ZIC2eOKZcw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private static string ConfigFile(string name) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrinoRel-Config", name); }

        public static bool TryGetInstalled(out LicenseInfo info)
        {
            info = null;
            Dictionary<string, string> values = ReadValues(ConfigFile("license.ini"));
            string name, email, code;
            // All three keys must be present and the signature must verify. A missing file, a
            // missing key or a bad code all return false and leave info null.
            if (!values.TryGetValue("Name", out name) || !values.TryGetValue("Email", out email) || !values.TryGetValue("Code", out code) || !Verify(name, email, code)) return false;
            info = new LicenseInfo { Name = name, Email = email };
            return true;
        }

        public static string GetInstalledCode()
        {
            string code;
            // Returns the stored code exactly as written, without verifying it, or an empty string
            // when there is none.
            return ReadValues(ConfigFile("license.ini")).TryGetValue("Code", out code) ? code : "";
        }

        public static bool Install(string name, string email, string code, out LicenseInfo info, out string error)
        {
            info = null; error = null;
            // Name and e-mail are trimmed, and every whitespace character is removed from the
            // code. A code pasted with line breaks or spaces therefore still verifies.
            name = (name ?? "").Trim(); email = (email ?? "").Trim(); code = StripWhiteSpace(code);
            if (name.Length == 0 || email.Length == 0 || code.Length == 0)
            {
                error = L10n.T("Bitte Name, E-Mail-Adresse und Freischaltcode vollständig eingeben.", "Please enter the name, e-mail address and activation code in full.");
                return false;
            }
            // Verification happens before anything is written, so a wrong code never replaces an
            // installed licence.
            if (!Verify(name, email, code))
            {
                error = L10n.T("Der Freischaltcode passt nicht zu Name und E-Mail-Adresse. Bitte prüfen Sie die Angaben aus Ihrer Bestellung.", "The activation code does not match the name and e-mail address. Please check the details from your order.");
                return false;
            }
            try
            {
                string path = ConfigFile("license.ini");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writes the cleaned values in the key=value form ReadValues parses, so
                // TryGetInstalled later checks the same strings that just verified.
                File.WriteAllLines(path, new[] { "Name=" + name, "Email=" + email, "Code=" + code }, new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                error = L10n.T("Die Lizenz konnte nicht gespeichert werden: ", "The licence could not be saved: ") + ex.Message;
                return false;
            }
            info = new LicenseInfo { Name = name, Email = email };
            return true;
        }

        public static void Remove()
        {
            string path = ConfigFile("license.ini");
            // Deletes the file only if it exists; otherwise nothing happens.
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// The check before a Client connects. With a licence it always passes and trial is false.
        /// Without one it passes while fewer than AppInfo.TrialSessionLimit trial sessions have
        /// started; otherwise error says why.
        /// </summary>
        public static bool CanStartClientSession(out bool trial, out string error)
        {
            LicenseInfo info;
            error = null; trial = !TryGetInstalled(out info);
            // For example, with a limit of 3, used counts of 0, 1 and 2 pass and 3 fails. A
            // licensed Client passes without the count being read.
            if (!trial || TrialSessionsUsed() < AppInfo.TrialSessionLimit) return true;
            error = L10n.T("Alle " + AppInfo.TrialSessionLimit + " Testverbindungen sind verbraucht. Bitte schalten Sie PrinoRel über „Lizenz“ frei.", "All " + AppInfo.TrialSessionLimit + " trial connections have been used. Please activate PrinoRel under \"Licence\".");
            return false;
        }

        /// <summary>
        /// Counts a trial session once the Host has accepted it.
        /// </summary>
        public static void CountTrialSession()
        {
            string path = ConfigFile("trial.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A read-modify-write of the whole file. A missing or unreadable count starts from 0,
            // so the first call writes Sessions=1.
            File.WriteAllLines(path, new[] { "Sessions=" + (TrialSessionsUsed() + 1) }, new UTF8Encoding(true));
        }

        private static int TrialSessionsUsed()
        {
            string stored; int used;
            // Falls back to 0 when the file, the key or a parsable number is missing.
            return ReadValues(ConfigFile("trial.ini")).TryGetValue("Sessions", out stored) && int.TryParse(stored, out used) ? used : 0;
        }

        private static bool Verify(string name, string email, string code)
        {
            try
            {
                // Whitespace is stripped again here because TryGetInstalled passes the stored code
                // unchanged.
                byte[] signature = Convert.FromBase64String(StripWhiteSpace(code));
                // The signed data is the trimmed name, a line feed and the trimmed e-mail, encoded
                // as UTF-8. Any change in the case or spelling of either field makes the code
                // fail.
                byte[] data = Encoding.UTF8.GetBytes(name.Trim() + "\n" + email.Trim());
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    // RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 signature over the
                    // SHA-256 hash. Non-Base64 text or a malformed key or signature ends in false
                    // through the catches below, not in an exception.
                    return rsa.VerifyData(data, "SHA256", signature);
                }
            }
            catch (FormatException) { return false; }
            catch (CryptographicException) { return false; }
        }

        private static string StripWhiteSpace(string value)
        {
            var result = new StringBuilder();
            foreach (char c in value ?? "") if (!char.IsWhiteSpace(c)) result.Append(c);
            return result.ToString();
        }

        private static Dictionary<string, string> ReadValues(string path)
        {
            var values = new Dictionary<string, string>();
            try
            {
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        // Splits at the first '=', so Base64 padding such as a trailing "==" stays
                        // in the value. Lines without '=' or starting with it are skipped, and a
                        // repeated key keeps its last value.
                        int split = line.IndexOf('=');
                        if (split > 0) values[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                    }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // A missing file, or a read or permission error, yields an empty dictionary.
            return values;
        }
    }
}
