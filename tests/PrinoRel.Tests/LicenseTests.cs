using System;
using System.IO;
using Xunit;

namespace PrinoRel.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// Every test starts from a reset config folder.
        /// </summary>
        public LicenseTests() { Fresh.Reset(); }

        [Fact]
        public void InstallRefusesAnEmptyFieldAndAForgedCode()
        {
            LicenseInfo info; string error;
            Assert.False(LicenseManager.Install("Erika Muster", "", "AAAA", out info, out error));
            Assert.Contains("vollständig", error);
            // This is valid base64, so the refusal has to come from the code check and not from
            // the format.
            string forged = Convert.ToBase64String(new byte[256]);
            Assert.False(LicenseManager.Install("Erika Muster", "erika@example.org", forged, out info, out error));
            Assert.Contains("passt nicht", error);
            Assert.False(LicenseManager.Install("Erika Muster", "erika@example.org", "kein base64!", out info, out error));
            Assert.False(LicenseManager.TryGetInstalled(out info));
            // None of the failed installs may leave a license.ini behind.
            Assert.False(File.Exists(Path.Combine(Fresh.ConfigFolder, "license.ini")));
        }

        [Fact]
        public void LicenseFileWrittenByHandIsNoLicence()
        {
            // A file in the right layout is not enough: without a code that passes the check,
            // there is no licence and info is null.
            File.WriteAllLines(Path.Combine(Fresh.ConfigFolder, "license.ini"), new[] { "Name=Erika Muster", "Email=erika@example.org", "Code=" + Convert.ToBase64String(new byte[256]) });
            LicenseInfo info;
            Assert.False(LicenseManager.TryGetInstalled(out info));
            Assert.Null(info);
        }

        [Fact]
        public void TrialSessionsEndAtTheLimit()
        {
            bool trial; string error;
            // Exactly TrialSessionLimit sessions are allowed, each counted after it starts; the
            // next one is refused.
            for (int i = 0; i < AppInfo.TrialSessionLimit; i++)
            {
                Assert.True(LicenseManager.CanStartClientSession(out trial, out error));
                Assert.True(trial);
                LicenseManager.CountTrialSession();
            }
            Assert.False(LicenseManager.CanStartClientSession(out trial, out error));
            Assert.Contains("Lizenz", error);
        }
    }
}
